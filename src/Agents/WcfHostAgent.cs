/*
 * Hosts HomeServerService over WCF as an agent. StartProc builds one ServiceHost with a net.tcp
 * endpoint and, in Normal run mode only, a plain JSON HTTP endpoint and a message-secured WS-HTTP
 * command endpoint on the configured web port. It may also build a second ServiceHost for an HTTPS
 * JSON endpoint. Each endpoint's setup failure is logged and queued in ServerState.Messages
 * without stopping the others, and port settings that clash are reset to 0 in the stored
 * configuration. Only a failure to open the hosts, or an error outside the inner handlers, makes
 * StartProc return false. StopProc closes or aborts both hosts and clears them so that StartProc
 * can build them again.
 */
namespace elnoTo.Agents {
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.ServiceModel.Web;
    using elnoTo.Common;
    using elnoTo.Common.Install;
    using elnoTo.WCF;
    using elnoTo.Web;

    internal class WcfHostAgent : AgentBase {
        /// <summary>
        /// Holds the net.tcp port chosen by the last StartProc, including a randomly picked one,
        /// and stays 0 until StartProc has run.
        /// </summary>
        public int ListenPort {
            get { return m_internetAccessPort; }
            private set { m_internetAccessPort = value; }
        }

        #region Initialization

        /// <summary>
        /// Core stage. DisplayOrder 3 ranks this agent's status entry against the others, for
        /// example WebServerAgent uses 4.
        /// </summary>
        protected override void InitProc() {
            Name = "WCF";
            Description = "Processing Engine Service Queue";
            Stage = StartupStage.Core;
            Categories = AgentKind.Wcf;

            Status.DisplayOrder = 3;
        }

        #endregion

        #region Service Startup / Shutdown

        protected override bool StartProc() {
            Logger.LogVerbose("WCF.StartProc()");

            try {
                // Behaviors added to the host description apply to every endpoint added to this
                // host below.
                m_WCFService = new ServiceHost(typeof(HomeServerService));
                m_WCFService.Description.Behaviors.Add(new ScriptServiceBehavior());

                // Setup service thread handling.
                ServiceThrottlingBehavior throttle = new ServiceThrottlingBehavior();
                // Each limit is capped at 40. The same throttle instance is added to the secure
                // host as well, so both hosts use these limits.
                throttle.MaxConcurrentCalls = 40;
                throttle.MaxConcurrentInstances = 40;
                throttle.MaxConcurrentSessions = 40;
                m_WCFService.Description.Behaviors.Add(throttle);

                /////////////////////////////
                //  NetTcpBinding handling //
                /////////////////////////////
                int NetTcpServicePort;
                // The configured port is only read in Normal run mode. Every other mode forces 0,
                // so a random port is used.
                if (ServerState.RunMode == elnoToRunMode.Normal) {
                    NetTcpServicePort = Convert.ToInt32(ServerState.Config.GetParameter(ParameterNames.NetTcpServicePort));
                } else {
                    NetTcpServicePort = 0;
                }
                // A port of 0 is replaced by a random unused port that is cached in
                // m_NetTcpServicePort. For example, if the first start picks port 50000, a later
                // StartProc on the same agent instance reuses 50000 instead of picking again,
                // because StopProc does not reset the cache.
                if (NetTcpServicePort == 0) {
                    if (m_NetTcpServicePort == 0) m_NetTcpServicePort = Utils.GetRandomUnusedPort();
                    NetTcpServicePort = m_NetTcpServicePort;
                }

                // ListenPort is set before the endpoint is created, so it reports the chosen port
                // even if the endpoint setup below fails.
                ListenPort = NetTcpServicePort;

                // A negative configured port skips the endpoint. A value of 0 only reaches the
                // else branch if Utils.GetRandomUnusedPort itself returned 0 or less.
                if (NetTcpServicePort > 0) {
                    try {
                        Logger.LogVerbose("Trying to setup listening port for NetTcpBinding at TCP port " + NetTcpServicePort);

                        // Configire and add NetTcpBinding endpoint for full access to everything.
                        var nettcpBinding = new NetTcpBinding(SecurityMode.None);
                        // The quota pattern repeats for every binding in this method. MaxDepth,
                        // MaxStringContentLength and MaxNameTableCharCount all take
                        // WCFMaxArrayLength, and MaxBytesPerRead takes the message size limit.
                        nettcpBinding.MaxReceivedMessageSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
                        nettcpBinding.ReaderQuotas.MaxArrayLength = ConfigurationStatic.WCFMaxArrayLength;
                        nettcpBinding.ReaderQuotas.MaxDepth = ConfigurationStatic.WCFMaxArrayLength;
                        nettcpBinding.ReaderQuotas.MaxStringContentLength = ConfigurationStatic.WCFMaxArrayLength;
                        nettcpBinding.ReaderQuotas.MaxBytesPerRead = ConfigurationStatic.WCFMaxReceivedMessageSize;
                        nettcpBinding.ReaderQuotas.MaxNameTableCharCount = ConfigurationStatic.WCFMaxArrayLength;
                        ServiceEndpoint ep = m_WCFService.AddServiceEndpoint(typeof(IElnoTo), nettcpBinding, "net.tcp://localhost:" + NetTcpServicePort + "/elnoToSecure");

                        Logger.LogVerbose("Setup of NetTcpBinding listening port succeeded");
                    } catch (Exception e) {
                        Logger.LogVerbose("Setup of NetTcpBinding listening port failed with: " + e.ToString());
                        ServerState.Messages.AddMessage(new Common.Message(Common.Message.LocalInternetServiceStartFailed, "An error occured setting up the local internet service. Other computers are not able to connect to this computer, because it cannot communicate on the configured port number (" + NetTcpServicePort + "). Please check if you have set up the correct settings in the settings.xml configuration file. The error message was: " + e.ToString() + ". Please configure the elnoTo manually up and restart the service.", Common.MessageSeverity.Error, Common.MessageType.General));
                    }
                } else {
                    Logger.LogVerbose("Configuring of NetTcpBinding listening port for secure remote connections failed. Please configure the listening port number (current is " + NetTcpServicePort + ", and should have value greater than 0)");
                }

                //////////////////////////
                //  WebHttp Handling    //
                //////////////////////////
                int WebVersionServicePort;
                if (ServerState.RunMode == elnoToRunMode.Normal) {
                    WebVersionServicePort = Convert.ToInt32(ServerState.Config.GetParameter(ParameterNames.WebVersionServicePort));

                    // Validate WebVersionServicePort.
                    if (WebVersionServicePort > 0) {
                        // If the web port equals the net.tcp port (for example both 8080), the
                        // stored web port is set to "0", the web service is marked disabled, and
                        // the local value becomes -1 so that the block below is skipped. The
                        // comparison uses the port chosen above, which may be the random one.
                        if ((WebVersionServicePort == NetTcpServicePort) && (WebVersionServicePort > 0)) {
                            Logger.LogVerbose("WebVersionServicePort value (" + WebVersionServicePort + ") is the same as NetTcpServicePort value. Will not use that setting, but use 0 instead.");
                            ServerState.Messages.AddMessage(new Common.Message(Common.Message.ServerErrors, "WebVersionServicePort value is the same as NetTcpServicePort value. Will not use that setting, but use 0 instead.", Common.MessageSeverity.Error, Common.MessageType.General));
                            ServerState.Config.SetParameter(ParameterNames.WebVersionServicePort, "0");
                            ServerState.Config.SetParameter(ParameterNames.WebVersionServiceEnabled, false.ToString());
                            WebVersionServicePort = -1;
                        }
                    }

                    // Reached with -1 after a collision, or with a configured port of 0 or less.
                    // All of these cases take the else branch, which logs that the port is not
                    // configured.
                    if (WebVersionServicePort > 0) {
                        // Add ServiceEndpoint
                        try {
                            Logger.LogVerbose("Trying to setup listening port for unsecure WebHttp access at TCP port " + WebVersionServicePort);

                            // Configire and add WebHttpBinding and Behavior endpoint for full access to everything. This is for normal unsecured HTTP (JSON) access.
                            var webhttpBinding = new WebHttpBinding(WebHttpSecurityMode.None);
                            webhttpBinding.AllowCookies = true; // For session identification (maintained in JSON access)
                            WebScriptEnablingBehavior jsonBehavior = new WebScriptEnablingBehavior();
                            jsonBehavior.DefaultOutgoingResponseFormat = WebMessageFormat.Json;
                            jsonBehavior.DefaultOutgoingRequestFormat = WebMessageFormat.Json;
                            webhttpBinding.MaxReceivedMessageSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
                            webhttpBinding.ReaderQuotas.MaxArrayLength = ConfigurationStatic.WCFMaxArrayLength;
                            webhttpBinding.ReaderQuotas.MaxDepth = ConfigurationStatic.WCFMaxArrayLength;
                            webhttpBinding.ReaderQuotas.MaxStringContentLength = ConfigurationStatic.WCFMaxArrayLength;
                            webhttpBinding.ReaderQuotas.MaxBytesPerRead = ConfigurationStatic.WCFMaxReceivedMessageSize;
                            webhttpBinding.ReaderQuotas.MaxNameTableCharCount = ConfigurationStatic.WCFMaxArrayLength;
                            var ep = m_WCFService.AddServiceEndpoint(typeof(IElnoToBase), WebEndpointFactory.CreateBinding(webhttpBinding), "http://localhost:" + WebVersionServicePort + "/elnoTo");
                            ep.Behaviors.Add(jsonBehavior);
                            ep.Behaviors.Add(new WebEndpointFactory.ErrorHandlerBehavior());

                            Logger.LogVerbose("Setup of unsecured WebHttp listening port succeeded");
                        } catch (Exception e) {
                            Logger.LogVerbose("Setup of unsecured WebHttp listening port failed with: " + e.ToString());
                            ServerState.Messages.AddMessage(new Common.Message(Common.Message.ServerErrors, "An error occured setting up the web access service. Other computers are not able to connect to this computer, because it cannot communicate on the configured port number (" + WebVersionServicePort + "). Please check if you have set up the correct settings in the settings.xml configuration file. The error message was: " + e.ToString() + ". Please configure the server manually to resolve the problem and restart the service.", Common.MessageSeverity.Error, Common.MessageType.General));
                        }

                        // Now setup binding for command endpoints.
                        try {
                            Logger.LogVerbose("Trying to setup listening port for WebService commands access at TCP port " + WebVersionServicePort);

                            // Configure and add servicecommands endpoint for full access to everything with advanced security. This is a remoting supporting endpoint (all operation supported)
                            var wsbinding = new WSHttpBinding(SecurityMode.Message);

                            wsbinding.MaxReceivedMessageSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
                            wsbinding.ReaderQuotas.MaxArrayLength = ConfigurationStatic.WCFMaxArrayLength;
                            wsbinding.ReaderQuotas.MaxDepth = ConfigurationStatic.WCFMaxArrayLength;
                            wsbinding.ReaderQuotas.MaxStringContentLength = ConfigurationStatic.WCFMaxArrayLength;
                            wsbinding.ReaderQuotas.MaxBytesPerRead = ConfigurationStatic.WCFMaxReceivedMessageSize;
                            wsbinding.ReaderQuotas.MaxNameTableCharCount = ConfigurationStatic.WCFMaxArrayLength;
                            // The command endpoint shares the JSON endpoint's port and host and
                            // differs only in its path, /elnoToHTTPS instead of /elnoTo. It uses
                            // SecurityMode.Message over a plain http address.
                            ServiceEndpoint ep = m_WCFService.AddServiceEndpoint(typeof(IElnoToCommands), wsbinding, "http://localhost:" + WebVersionServicePort + "/elnoToHTTPS");

                            Logger.LogVerbose("Setup of WebService command listening port succeeded");
                        } catch (Exception e) {
                            Logger.LogVerbose("Setup of WebService command listening port failed with: " + e.ToString());
                            ServerState.Messages.AddMessage(new Common.Message(Common.Message.LocalInternetServiceStartFailed, "An error occured setting up the local internet service for commands. Other computers are not able to connect to this computer, because it cannot communicate on the configured port number (" + WebVersionServicePort + "). Please check if you have set up the correct settings in the settings.xml configuration file. The error message was: " + e.ToString() + ". Please configure the elnoTo manually up and restart the service.", Common.MessageSeverity.Error, Common.MessageType.General));
                        }

                        // The secure port is only read inside the branch where the plain web port
                        // is valid, so HTTPS is never set up without HTTP. A null setting converts
                        // to 0. A non-numeric setting throws and ends in the outer catch, which
                        // makes StartProc return false.
                        int WebVersionServiceSecurePort = Convert.ToInt32(ServerState.Config.GetParameter(ParameterNames.WebVersionServiceSecurePort));
                        // Validate WebVersionServiceSecurePort.
                        if (WebVersionServiceSecurePort > 0) {
                            // If the secure port equals either other port (for example web 8080
                            // and secure 8080), the stored setting becomes "0" and the local value
                            // -1, so no secure endpoint is built.
                            if ((WebVersionServiceSecurePort == WebVersionServicePort) || (WebVersionServiceSecurePort == NetTcpServicePort)) {
                                Logger.LogVerbose("WebVersionServiceSecurePort value (" + WebVersionServiceSecurePort + ") is the same as NetTcpServicePort or WebVersionServicePort values. Will not use that setting, but use 0 instead.");
                                ServerState.Messages.AddMessage(new Common.Message(Common.Message.ServerErrors, "WebVersionServiceSecurePort value is the same as NetTcpServicePort or WebVersionServicePort values. Will not use that setting, but use 0 instead.", Common.MessageSeverity.Error, Common.MessageType.General));
                                ServerState.Config.SetParameter(ParameterNames.WebVersionServiceSecurePort, "0");
                                WebVersionServiceSecurePort = -1;
                            }
                        }

                        if (WebVersionServiceSecurePort > 0) {
                            try {
                                string certificateHash = ServerState.Config.GetParameter(ParameterNames.HttpsServerCertificateHash);
                                // The configured hash only decides whether this branch runs. The
                                // certificate itself comes from
                                // CertificateHelper.FindServerCertificate.
                                if (certificateHash != null && certificateHash != "") {
                                    Logger.LogVerbose("Trying to setup listening port for secure WebHttp access at TCP port " + WebVersionServiceSecurePort);

                                    // Configure and add WebHttpBinding and Behavior endpoint for full access to everything. This is for normal HTTP (JSON) access over HTTPS (SSL/TLS).
                                    var webhttpSecureBinding = new WebHttpBinding(WebHttpSecurityMode.Transport);

                                    // A server certificate is required for the secure endpoint.
                                    var certificate = elnoTo.Security.CertificateHelper.FindServerCertificate();
                                    // The thrown exception is caught below, where it is reported
                                    // against the secure port. The plain endpoints on the main
                                    // host are not affected.
                                    if (certificate == null) throw new Exception("No valid server certificate found");

                                    webhttpSecureBinding.AllowCookies = true; // For session identification (maintained in JSON access)
                                    WebScriptEnablingBehavior jsonSecureBehavior = new WebScriptEnablingBehavior();
                                    jsonSecureBehavior.DefaultOutgoingResponseFormat = WebMessageFormat.Json;
                                    jsonSecureBehavior.DefaultOutgoingRequestFormat = WebMessageFormat.Json;
                                    webhttpSecureBinding.MaxReceivedMessageSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
                                    webhttpSecureBinding.ReaderQuotas.MaxArrayLength = ConfigurationStatic.WCFMaxArrayLength;
                                    webhttpSecureBinding.ReaderQuotas.MaxDepth = ConfigurationStatic.WCFMaxArrayLength;
                                    webhttpSecureBinding.ReaderQuotas.MaxStringContentLength = ConfigurationStatic.WCFMaxArrayLength;
                                    webhttpSecureBinding.ReaderQuotas.MaxBytesPerRead = ConfigurationStatic.WCFMaxReceivedMessageSize;
                                    webhttpSecureBinding.ReaderQuotas.MaxNameTableCharCount = ConfigurationStatic.WCFMaxArrayLength;
                                    // Mono's WCF gives an endpoint whose path starts with the path of another http endpoint of the same ServiceHost
                                    // that endpoint's HttpListener, whatever the scheme and port: the secure endpoint gets a ServiceHost of its own.
                                    m_WCFSecureService = new ServiceHost(typeof(HomeServerService));
                                    m_WCFSecureService.Description.Behaviors.Add(new ScriptServiceBehavior());
                                    // Reuses the throttle object from the main host, so both hosts
                                    // share the same limits of 40.
                                    m_WCFSecureService.Description.Behaviors.Add(throttle);
                                    ServiceEndpoint ep = m_WCFSecureService.AddServiceEndpoint(typeof(IElnoToBase), WebEndpointFactory.CreateBinding(webhttpSecureBinding), "https://localhost:" + WebVersionServiceSecurePort + "/elnoTo");
                                    ep.Behaviors.Add(jsonSecureBehavior);
                                    ep.Behaviors.Add(new WebEndpointFactory.ErrorHandlerBehavior());
                                    Logger.LogVerbose("Setup of secure WebHtt listening port succeeded");
                                } else {
                                    Logger.LogVerbose("No server certificate configured - secure WebHttp access is not available");
                                }
                            } catch (Exception e) {
                                ServerState.Messages.AddMessage(new Common.Message(Common.Message.ServerErrors, "An error occured setting up the secure web access service. Other computers are not able to connect to this computer, because it cannot communicate on the configured port number (" + WebVersionServiceSecurePort + "). Please check if you have set up the correct settings in the settings.xml configuration file. The error message was: " + e.ToString() + ". Please configure the server manually to resolve the problem and restart the service.", Common.MessageSeverity.Error, Common.MessageType.General));
                                Logger.LogVerbose("Setup of secure WebHttp listening port failed with: " + e.ToString());
                            }
                        }
                    } else {
                        Logger.LogVerbose("Configuring of WebHttp listening port failed. Please configure the listening port number (current is " + WebVersionServicePort + ", and should have value greater than 0)");
                    }
                } else {
                    Logger.LogVerbose("Web service endpoints are not set up in this run mode");
                }

                // Start service.
                try {
                    // The main host opens first, then the secure host if there is one. If either
                    // fails, StopProc(false) closes or aborts both hosts and nulls them, so a
                    // later StartProc starts again from scratch.
                    m_WCFService.Open();
                    if (m_WCFSecureService != null) m_WCFSecureService.Open();
                    Logger.LogVerbose("elnoTo services started");
                } catch (Exception e) {
                    Logger.LogVerbose("Error during iHomeService open: " + e.ToString());
                    StopProc(false);
                    // Checks.StartUpOperation is reset to an empty string on each return path of
                    // StartProc, whether it succeeds or fails.
                    Checks.StartUpOperation = "";
                    return false;
                }
                // You're good!
                Checks.StartUpOperation = "";

                return true;
            } catch (Exception ex) {
                Logger.LogVerbose("Exception in StartUpThreadProc(): " + ex.ToString());
                Checks.StartUpOperation = "";
                return false;
            }
        }

        /// <summary>
        /// A null m_WCFSecureService here means StartProc never ran, or the hosts were already
        /// stopped. In that case the method only logs and returns.
        /// </summary>
        protected override void StopProc(bool WaitForStop) {
            if (m_WCFService == null) {
                Logger.LogVerbose("WCF(NetTcp service) is not running");
                return;
            }

            try {
                // If the main host's Close throws, the secure host's Close is skipped, and the
                // catch aborts both hosts instead.
                m_WCFService.Close();
                if (m_WCFSecureService != null) m_WCFSecureService.Close();
            } catch (Exception e) {
                Logger.LogVerbose("Error during iHomeService close: " + e.ToString());
                m_WCFService.Abort();
                if (m_WCFSecureService != null) m_WCFSecureService.Abort();
            }

            // Clearing both fields lets the next StartProc create new hosts and lets later
            // StopProc calls return early.
            m_WCFService = null;
            m_WCFSecureService = null;
        }
        #endregion

        /// <summary>
        /// The main host for the net.tcp, JSON HTTP and command endpoints. It is null when the
        /// agent is not started.
        /// </summary>
        private ServiceHost m_WCFService = null;
        /// <summary>
        /// A separate host for the HTTPS JSON endpoint only. It stays null unless a secure port, a
        /// certificate hash and a certificate are all present.
        /// </summary>
        private ServiceHost m_WCFSecureService = null;
        private int m_internetAccessPort = 0;
        /// <summary>
        /// Caches the random net.tcp port across restarts of the same agent instance. StopProc
        /// never resets it.
        /// </summary>
        private int m_NetTcpServicePort = 0;

    }
}
