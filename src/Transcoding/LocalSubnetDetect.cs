using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using elnoTo.Common;

namespace elnoTo.Transcoding
{
    /// <summary>
    /// Tells whether a client address is on this machine or on the subnet of one of its network interfaces
    /// (a "local" client) rather than coming from outside.
    /// </summary>
    internal static class LocalSubnetDetect
    {
        /// <summary>
        /// Loopback always counts as local, so the interface scan is skipped for it.
        /// </summary>
        public static bool IsInLocalSubnet(IPAddress address)
        {
            if (IPAddress.IsLoopback(address))
                return true;

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are not up are ignored, so an address still assigned to a
                // disconnected adapter does not make a client local.
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;

                foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    // An exact match with any interface address counts as local, IPv6 included.
                    if (unicast.Address.Equals(address))
                        return true;

                    // The subnet test is IPv4 only; an IPv6 client is local only through loopback
                    // or the exact match above.
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    IPAddress mask = null;
                    try
                    {
                        // Reading the mask can throw on some platforms; that case is treated like
                        // having no mask.
                        mask = unicast.IPv4Mask;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose("LocalSubnetDetect: no subnet mask for " + unicast.Address + ": " + ex.Message);
                    }
                    if (mask == null)
                        continue;

                    byte[] local = unicast.Address.GetAddressBytes();
                    byte[] remote = address.GetAddressBytes();
                    byte[] bits = mask.GetAddressBytes();
                    bool same = true;
                    for (int i = 0; i < 4; i++)
                    {
                        if ((local[i] & bits[i]) != (remote[i] & bits[i]))
                        {
                            same = false;
                            break;
                        }
                    }
                    if (same)
                        return true;
                }
            }
            return false;
        }
    }
}
