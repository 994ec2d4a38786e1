using System;
using elnoTo.Common;
using elnoTo.Common.Install;
using elnoTo.Security;

namespace elnoTo.Agents
{
    /// <summary>
    /// Keeps the server certificate that the HTTPS endpoints (WcfHostAgent, WebServerAgent) serve with: when the
    /// server has a host name (Checks.StreamMyiTunesFQDN), the certificate is made for it if it is missing or was
    /// made for another name (the same "zero-touch" step the install switch runs), and its hash is logged.
    /// </summary>
    class SecurityAgent : AgentBase
    {
        #region AgentBase implementation

        protected override void InitProc()
        {
            Name = "Security";
            Description = "Keeps the server certificate for the server's host name";
            Stage = StartupStage.NotScheduled;
            Categories = AgentKind.Standard;
        }

        protected override bool StartProc()
        {
            string hostName = Checks.StreamMyiTunesFQDN;
            if (hostName != null && hostName != "")
            {
                if (CertificateHelper.EnsureServerCertificate(hostName))
                    Logger.LogVerbose("Server certificate made for " + hostName);
            }
            else
            {
                Logger.LogVerbose("No host name set - the server certificate is left as it is");
            }

            try
            {
                string hash = CertificateHelper.GetServerCertificateHash();
                Logger.LogVerbose(hash != null && hash != "" ? "Server certificate: " + hash : "No server certificate - HTTPS is not available");
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("No server certificate - HTTPS is not available: " + ex.Message);
            }
            return true;
        }

        #endregion
    }
}
