using System;

namespace elnoTo.Common.Install
{
    /// <summary>
    /// Moves the firewall rule and the HTTP URL reservation of a service port from the old port to the new one
    /// (with the server certificate for HTTPS). What this takes here comes with issue #13.
    /// </summary>
    internal static class URLReservationManager
    {
        public static void UpdateFirewallRules(int oldPort, int newPort, string ruleName)
        {
            throw new NotImplementedException("issue #13");
        }

        public static void DoReservation(int oldPort, int newPort, string url)
        {
            DoReservation(oldPort, newPort, url, null);
        }

        public static void DoReservation(int oldPort, int newPort, string url, string certificateHash)
        {
            throw new NotImplementedException("issue #13");
        }
    }
}
