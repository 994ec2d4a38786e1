/*
 * Runs the embedded WebServer that serves the default website over HTTP, and over HTTPS when a
 * server certificate can be found, on the same web and secure ports the WCF agent reads. StartProc
 * first clears old transcoding directories and reads both ports. It drops HTTPS when no
 * certificate is available, then builds listener prefixes and starts the server. After that it
 * publishes the port and local IPv4 address to ServerState.ServerStatus and notifies
 * HomeServerService. A plain port of 0 or less disables the site but still counts as success. Any
 * exception is reported as a user message and makes StartProc return false.
 */
namespace elnoTo.Agents {
    using System;
    using elnoTo.Common;
    using elnoTo.WCF;
    using elnoTo.Web;
    using System.Security.Cryptography.X509Certificates;

    internal class WebServerAgent : AgentBase {
        /// <summary>
        /// Null until StartProc creates the server.
        /// </summary>
        public WebServer WebServerHost {
            get {
                return m_WebServer;
            }
            private set {
                m_WebServer = value;
            }
        }

        public override bool IsLicensed {
            get {
                return ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.WebServer);
            }
        }

        #region Initialization

        /// <summary>
        /// Core stage, started after ActivationMonitorAgent, which is listed as a dependency.
        /// DisplayOrder 4 places its status entry after the WCF agent's 3.
        /// </summary>
        protected override void InitProc() {
            Name = "WebServer";
            Description = "Default Website - ASP.NET Handling";
            Stage = StartupStage.Core;
            DependentAgents.Add(typeof(ActivationMonitorAgent));
            Categories = AgentKind.WebServer;

            Status.DisplayOrder = 4;
        }
        #endregion

        /// <summary>
        /// Returns the HTTP port the site was last started on. It stays 0 if the site is disabled
        /// or has not started.
        /// </summary>
        public int ConfiguredPort {
            get {
                return m_DefaultWebsitePort;
            }
        }

        #region Service Startup / Shutdown

        protected override bool StartProc() {
            int GeneralHTTPListenPort = 0;
            int HttpsListenPort = 0;
            try {
                // Old transcoding directories are cleared before the ports are read, and StopProc
                // clears them again.
                Transcoding.TranscodeManager.CleanupOldDirectories();

                GeneralHTTPListenPort = Convert.ToInt32(ServerState.Config.GetParameter(ParameterNames.WebVersionServicePort));
                HttpsListenPort = Convert.ToInt32(ServerState.Config.GetParameter(ParameterNames.WebVersionServiceSecurePort));

                X509Certificate2 cert = null;
                // A failed certificate store lookup is only logged and then handled like a missing
                // certificate.
                try {
                    cert = Security.CertificateHelper.FindServerCertificate();
                } catch (Exception ex) {
                    Logger.LogVerbose("Could not open the certificate store: " + ex.Message);
                }
                // Without a certificate HTTPS is dropped. For example, with secure port 8443
                // configured but no certificate, HttpsListenPort becomes 0 and only the http
                // prefixes are registered.
                if (cert == null) {
                    Logger.LogVerbose("Security root certificate not found - falling back on http protocol");
                    HttpsListenPort = 0;
                }

                // its nice to know we at least have done the above.. :)
                if (GeneralHTTPListenPort > 0) {
                    Logger.LogVerbose("Starting default website at TCP port " + GeneralHTTPListenPort);
                    if (HttpsListenPort > 0) Logger.LogVerbose("Secure default website at TCP port " + HttpsListenPort);

                    // Mono's HttpListener gives "/elnoTo_1_0/..." to the WCF JSON endpoints' "http(s)://*:port/elnoTo/" unless a longer prefix takes it.
                    string[] prefixes;
                    if (HttpsListenPort > 0) {
                        prefixes = new string[] { "http://+:" + GeneralHTTPListenPort + "/", "http://*:" + GeneralHTTPListenPort + "/elnoTo_1_0/", "https://+:" + HttpsListenPort + "/", "https://*:" + HttpsListenPort + "/elnoTo_1_0/" };
                        Network.NATControl.AutomaticallySetPorts();
                    } else {
                        prefixes = new string[] { "http://+:" + GeneralHTTPListenPort + "/", "http://*:" + GeneralHTTPListenPort + "/elnoTo_1_0/" };
                    }

                    // The port and status are only recorded after Run returns without throwing. If
                    // Run fails, ConfiguredPort keeps its old value.
                    WebServerHost = new WebServer(prefixes);
                    WebServerHost.Run();

                    m_DefaultWebsitePort = GeneralHTTPListenPort;
                    // Publishes the web port and the local IPv4 address, then
                    // HomeServerService.NotifyCurrentStatus announces the updated status.
                    ServerState.ServerStatus.WebPort = GeneralHTTPListenPort;
                    ServerState.ServerStatus.IPAddress = Utils.GetLocalhostIP4Address().ToString();
                    HomeServerService.NotifyCurrentStatus();
                    Logger.LogVerbose("Default Website Started");
                } else {
                    Logger.LogVerbose("DefaultWebsite is disabled");
                }
                return true;
            } catch (Exception ex) {
                Logger.LogVerbose("Error starting default web site service: " + ex.ToString());

                // HttpsListenPort is already 0 here if no certificate was found, or if the error
                // happened before the ports were read. In those cases the shorter message is
                // queued.
                if (HttpsListenPort > 0) {
                    ServerState.Messages.AddMessage(new Message(Message.ServerErrors,
                        "An error occured setting up the local internet service. Other computers are not able to connect to this computer," +
                        " because it cannot communicate on the configured port number (" + GeneralHTTPListenPort + ") and/or the secure https port (" + HttpsListenPort +
                        "). Please check if you have set up the correct settings in the settings.xml configuration file. " +
                        "The error message was: " + ex.ToString() + ". " +
                        "Please configure the server manually to resolve the problem and restart the service.",
                        MessageSeverity.Error, MessageType.General));
                } else {
                    ServerState.Messages.AddMessage(new Message(Message.ServerErrors,
                        "An error occured setting up the local internet service. Other computers are not able to connect to this computer," +
                        " because it cannot communicate on the configured port number (" + GeneralHTTPListenPort + "). " +
                        "Please check if you have set up the correct settings in the settings.xml configuration file. " +
                        "The error message was: " + ex.ToString() + ". " +
                        "Please configure the server manually to resolve the problem and restart the service.",
                        MessageSeverity.Error, MessageType.General));
                }
                return false;
            }
        }

        /// <summary>
        /// Returns early if the server was never created. Otherwise it stops the server and clears
        /// old transcoding directories, as StartProc does.
        /// </summary>
        protected override void StopProc(bool WaitForStop) {
            if (WebServerHost == null) {
                Logger.LogVerbose("Default Web Server is not running");
                return;
            }

            Logger.LogVerbose("Terminating Default Web Server");
            WebServerHost.Stop();
            Transcoding.TranscodeManager.CleanupOldDirectories();
            Logger.LogVerbose("Default Web Server Terminated");
        }
        #endregion

        /// <summary>
        /// Backing field for WebServerHost.
        /// </summary>
        private WebServer m_WebServer = null;
        /// <summary>
        /// Backing field for ConfiguredPort, set only after a successful Run.
        /// </summary>
        private int m_DefaultWebsitePort = 0;
    }
}
