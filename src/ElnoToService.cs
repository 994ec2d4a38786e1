using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System;
using System.ServiceModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using elnoTo.Common;
using elnoTo.Common.Install;

namespace elnoTo.StreamMyiTunes
{

    // CODEGEN: Generating message contract since the operation UnPair is neither RPC nor document wrapped.
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class UnPairResponseMessage {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="UnPairResponse", Namespace="http://tempuri.org/", Order=0)]
        public UnPairResponseBody ResponseBody;
        
        public UnPairResponseMessage() {
        }
        
        public UnPairResponseMessage(UnPairResponseBody ResponseBody) {
            this.ResponseBody = ResponseBody;
        }
    }

    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class UnPairRequestBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string guid;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string pairingKey;
        
        public UnPairRequestBody() {
        }
        
        public UnPairRequestBody(string guid, string pairingKey) {
            this.guid = guid;
            this.pairingKey = pairingKey;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class UnPairResponseBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public PairingFailureCode UnPairResult;
        
        public UnPairResponseBody() {
        }
        
        public UnPairResponseBody(PairingFailureCode UnPairResult) {
            this.UnPairResult = UnPairResult;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class StreamMyiTunesClient : ClientBase<elnoToInterfaceSoap>, elnoToInterfaceSoap {
        
        public StreamMyiTunesClient() : 
                base(new System.ServiceModel.BasicHttpBinding(), new System.ServiceModel.EndpointAddress(ConfigurationStatic.StreamMyiTunesURL)) {
        }
        
        public StreamMyiTunesClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public StreamMyiTunesClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public StreamMyiTunesClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public StreamMyiTunesClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RefreshTokenResponse elnoToInterfaceSoap.RefreshToken(RefreshTokenRequest request) {
            return base.Channel.RefreshToken(request);
        }
        
        public string RefreshTokenValue(string guid, string token) {
            RefreshTokenRequest inValue = new RefreshTokenRequest();
            inValue.Body = new RefreshTokenRequestBody();
            inValue.Body.guid = guid;
            inValue.Body.token = token;
            RefreshTokenResponse retVal = ((elnoToInterfaceSoap)(this)).RefreshToken(inValue);
            return retVal.Body.RefreshTokenResult;
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ValidateTokenResponse elnoToInterfaceSoap.ValidateToken(ValidateTokenRequest request) {
            return base.Channel.ValidateToken(request);
        }
        
        public Permission ValidateUserToken(string guid, string token) {
            ValidateTokenRequest inValue = new ValidateTokenRequest();
            inValue.Body = new ValidateTokenRequestBody();
            inValue.Body.guid = guid;
            inValue.Body.token = token;
            ValidateTokenResponse retVal = ((elnoToInterfaceSoap)(this)).ValidateToken(inValue);
            return retVal.Body.ValidateTokenResult;
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateStatusResponse elnoToInterfaceSoap.UpdateStatus(UpdateStatusRequest request) {
            return base.Channel.UpdateStatus(request);
        }
        
        public FailureCode ReportStatus(string guid, string name, string pairingKey, string serial, Status status, string publicIP, int publicPort, string privateIP, int privatePort, string protocol, string version, bool connectionTest) {
            UpdateStatusRequest inValue = new UpdateStatusRequest();
            inValue.Body = new UpdateStatusRequestBody();
            inValue.Body.guid = guid;
            inValue.Body.name = name;
            inValue.Body.pairingKey = pairingKey;
            inValue.Body.serial = serial;
            inValue.Body.status = status;
            inValue.Body.publicIP = publicIP;
            inValue.Body.publicPort = publicPort;
            inValue.Body.privateIP = privateIP;
            inValue.Body.privatePort = privatePort;
            inValue.Body.protocol = protocol;
            inValue.Body.version = version;
            inValue.Body.connectionTest = connectionTest;
            UpdateStatusResponse retVal = ((elnoToInterfaceSoap)(this)).UpdateStatus(inValue);
            return retVal.Body.UpdateStatusResult;
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        SetCertificateResponse elnoToInterfaceSoap.SetCertificate(SetCertificateMessage request) {
            return base.Channel.SetCertificate(request);
        }
        
        public FailureCode UploadCertificate(string guid, string pairingKey, string certificate) {
            SetCertificateMessage inValue = new SetCertificateMessage();
            inValue.Body = new SetCertificateRequestBody();
            inValue.Body.guid = guid;
            inValue.Body.pairingKey = pairingKey;
            inValue.Body.certificate = certificate;
            SetCertificateResponse retVal = ((elnoToInterfaceSoap)(this)).SetCertificate(inValue);
            return retVal.Body.SetCertificateResult;
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PairResponseMessage elnoToInterfaceSoap.Pair(PairMessage request) {
            return base.Channel.Pair(request);
        }
        
        public PairingResponse PairDevice(string guid, string requestedDomainName, string username, string password) {
            PairMessage inValue = new PairMessage();
            inValue.Body = new PairRequestBody();
            inValue.Body.guid = guid;
            inValue.Body.requestedDomainName = requestedDomainName;
            inValue.Body.username = username;
            inValue.Body.password = password;
            PairResponseMessage retVal = ((elnoToInterfaceSoap)(this)).Pair(inValue);
            return retVal.Body.PairResult;
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UnPairResponseMessage elnoToInterfaceSoap.UnPair(UnPairMessage request) {
            return base.Channel.UnPair(request);
        }
        
        public PairingFailureCode UnpairDevice(string guid, string pairingKey) {
            UnPairMessage inValue = new UnPairMessage();
            inValue.Body = new UnPairRequestBody();
            inValue.Body.guid = guid;
            inValue.Body.pairingKey = pairingKey;
            UnPairResponseMessage retVal = ((elnoToInterfaceSoap)(this)).UnPair(inValue);
            return retVal.ResponseBody.UnPairResult;
        }
    }
}
    
namespace elnoTo

{
    /// <summary>
    /// Service
    /// </summary>
    internal class ElnoToService: System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        System.Threading.Thread st = null;

        public ElnoToService()
        {
            InitializeComponent();
        }

        private static void PrepareLogger()
        {
            Logger.sSource = Common.ConfigurationStatic.ServiceName;
            Logger.sLog = "Application";
            Logger.iMaxLogSizeMB = 4;
            Logger.iLogFilesToKeep = 5;
            Logger.fDoNotRoll = false;

            if (ServerState.RunMode != Common.elnoToRunMode.Console)
            {
                Logger.logFilename = "log.txt";
            }
            else
            {
                // Invoked from the command line
                Logger.logFilename = "ConsoleLog.txt";
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed otherwise false.</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        public static int Main(string[] args)
        {
            PrepareLogger();
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(80579));
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(80625) + Utils.IsAdmin);

            if (args.Length == 0)
            {
                #region Normal Invocation
                System.ServiceProcess.ServiceBase[] ServicesToRun;
                ServicesToRun = new System.ServiceProcess.ServiceBase[] { new ElnoToService() };
                Run(ServicesToRun);
                return (int)Common.ExitCode.OK;
                #endregion
            }

            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(80410) + args[0]);
            for (int i = 0; i < args.Length; i++)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(80385) + i + EmbeddedResourceLoader.GetCachedString(80390) + args[i]);
            }

            #region Uninstall Service
            if (args[0].ToLower().StartsWith(EmbeddedResourceLoader.GetCachedString(80441)))
            {
                Utils.CheckAdminResult cac = Utils.CheckAdmin(args[0]);
                if (!cac.AlreadyAdmin)
                {
                    return cac.RanAsAdminExitCode;
                }
                elnoTo.Common.Install.ServiceController.Uninstall(true);
                return (int)Common.ExitCode.OK;
            }
            #endregion

            #region Force Stop
            if (args[0].ToLower().StartsWith(Common.ConfigurationStatic.CommandIndicator_ForceStop))
            {
                Logger.LogVerbose("Received " + Common.ConfigurationStatic.CommandIndicator_ForceStop);
                // Halt all elnoTo instances.

                System.Diagnostics.Process[] p = elnoTo.Common.Install.ServiceController.GetProcessesByName("elnoTo");

                foreach (System.Diagnostics.Process proc in p)
                {
                    if (proc.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
                    {
                        if (!elnoTo.Common.Install.ServiceController.IsService(proc))
                        {
                            try
                            {
                                proc.Kill();
                            }
                            catch (Exception ex)
                            {
                                Logger.LogVerbose("Exception trying to kill PID " + proc.Id + ". Exception:" + ex.ToString());
                            }
                        }
                    }
                }
                return (int)Common.ExitCode.OK;
            }
            #endregion

            #region Install
            if (args[0].ToLower().StartsWith(Common.ConfigurationStatic.CommandIndicator_Install))
            {
                Utils.CheckAdminResult cac = Utils.CheckAdmin(args[0], true);
                if (!cac.AlreadyAdmin)
                {
                    return cac.RanAsAdminExitCode;
                }

                Logger.InitialiseEventLogger();

                try
                {
                    elnoTo.Common.Install.Checks.Mode = elnoTo.Common.Install.Checks.Modes.Install;
                    Logger.LogVerbose("Mode.InstallConfigure");
                    elnoTo.Common.Install.ServiceController.Install(false);
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(7642));
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(80288));
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(7642));
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Exception:" + ex.ToString());
                    if (ex.InnerException != null && ex.InnerException.InnerException != null && ex.InnerException.InnerException is Common.NoCredentialsSuppliedException)
                    {
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(80187) + ex.ToString());
                        return 2;
                    }
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(80216) + ex.ToString());
                    return 3;
                }
                return (int)Common.ExitCode.OK;
            }
            #endregion

            #region Repair Database
            if (args[0].ToLower() == Common.ConfigurationStatic.CommandIndicator_RepairDatabase)
            {
                Console.WriteLine("Mapping FQDN to MAC Address");
                Console.WriteLine("---------------------------");
                if (args.Length < 2)
                {
                    Console.WriteLine("Usage: " + Common.ConfigurationStatic.CommandIndicator_RepairDatabase + " <database file>");
                    return 1;
                }
                Console.WriteLine("Hostname:"+args[1]+"'");
                try
                {
                    SqlCeDatabase.RepairDatabase(args[1]);
                    Console.WriteLine("Success");
                    return (int)Common.ExitCode.OK;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failure:" + ex.ToString());
                    return 1;
                }
            }
            #endregion


            #region Check Permissions, Upgrade, Revert & Uninstall
            if (args[0].ToLower().StartsWith(Common.ConfigurationStatic.CommandIndicator_RevertConfig) ||
                args[0].ToLower().StartsWith(Common.ConfigurationStatic.CommandIndicator_InstallUpgrade) ||
                args[0].ToLower().StartsWith(Common.ConfigurationStatic.CommandIndicator_Uninstall))
            {
                if (args[0].ToLower().StartsWith(Common.ConfigurationStatic.CommandIndicator_InstallUpgrade) ||
                    args[0].ToLower().StartsWith(Common.ConfigurationStatic.CommandIndicator_Uninstall))
                {
                    Logger.InitialiseEventLogger();
                    // Is this a full install, or just an upgrade?
                    if (args[0].ToLower().StartsWith(Common.ConfigurationStatic.CommandIndicator_InstallUpgrade))
                    {
                        elnoTo.Common.Install.Checks.InitialiseTrial(false);
                    }
                    else
                    {
                        elnoTo.Common.Install.Checks.InitialiseTrial(true);
                    }
                }

                Utils.CheckAdminResult cac = Utils.CheckAdmin(args, true);
                Logger.LogVerbose("cac==" + cac.ToString());
                if (!cac.AlreadyAdmin)
                {
                    return cac.RanAsAdminExitCode;
                }

                if (args[0].ToLower().StartsWith(EmbeddedResourceLoader.GetCachedString(80071)))
                {
                    elnoTo.Common.Install.Checks.Mode = Common.Install.Checks.Modes.Upgrade;
                }

                if (args[0].ToLower().StartsWith(EmbeddedResourceLoader.GetCachedString(80123)))
                {
                    elnoTo.Common.Install.Checks.Mode = Common.Install.Checks.Modes.Install;
                }

                if (Utils.IsAdmin)
                {
                    if (elnoTo.Common.Install.DCOMPermissionManager.Available())
                    {
                        Logger.LogVerbose("Setting DCOM Permissions");
                        bool bOK = elnoTo.Common.Install.DCOMPermissionManager.SetITunesPermissions();
                        if (bOK) Logger.LogVerbose("OK");
                        else Logger.LogVerbose("Failed");
                    }
                    else
                    {
                        Logger.LogVerbose("DCOM Permission Manager not available due to missing .NET component.");
                    }

                    #region URL Permission Reservations

                    try
                    {


                        int iPortHTTP = Checks.WebPort;
                        int iPortHTTPS = Checks.HTTPSPort;
                        int iNewPortHTTP = iPortHTTP;
                        int iNewPortHTTPS = iPortHTTPS;
                        string sHostname = "";

                        #region Read settings

                        if (args.Length >= 3)
                        {
                            if (System.Convert.ToInt32(args[1]) != 0) iNewPortHTTP = System.Convert.ToInt32(args[1]);
                            if (System.Convert.ToInt32(args[2]) != 0) iNewPortHTTPS = System.Convert.ToInt32(args[2]);
                            Logger.LogVerbose("Received custom install command. Web=" + iNewPortHTTP + ", HTTPS=" + iNewPortHTTPS);
                        }
                        else
                        {
                            Logger.LogVerbose("Configuration params not present");
                        }

                        #endregion



                        if (args.Length == 4)
                        {
                            sHostname = args[3];
                            Checks.StreamMyiTunesFQDN = sHostname;
                        }

                        #region Manage Certs

                        Logger.LogVerbose("Manage Certs");
                        string sCertHostname = Checks.StreamMyiTunesFQDN;

                        if (sCertHostname != "")
                        {
                            Logger.LogVerbose("Adding zero-touch certificate for:" + sCertHostname);

                            // Zero-touch configuration
                            Security.CertificateHelper.EnsureServerCertificate(sCertHostname);

                            // Write RootCA public key to the install folder:

                            Logger.LogVerbose("Writing RootCA for external distribution");
                            try
                            {
                                byte[] RootCACertPublicKeyBytes = Security.CertificateHelper.ExportRootCertificate();
                                string sRootCACerItHomeServerInstallPath = elnoTo.Common.Install.Checks.elnoToServiceInstallFolder.FullName;
                                sRootCACerItHomeServerInstallPath = System.IO.Path.Combine(sRootCACerItHomeServerInstallPath, Common.ConfigurationStatic.RootCA_PublicCertFilename);

                                using (StreamWriter fs = new StreamWriter(sRootCACerItHomeServerInstallPath))
                                {
                                    fs.BaseStream.Write(RootCACertPublicKeyBytes, 0, RootCACertPublicKeyBytes.Length);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogVerbose("Exception while trying to write RootCA public key to HomeMedia folder. Exception:" + ex.ToString());
                                return 5;
                            }
                        }
                        else
                        {
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(75277));
                        }

                        string sHTTPSCertThumb = Security.CertificateHelper.GetServerCertificateHash();

                        #endregion

                        #region Set elnoTo Config
                        if (iNewPortHTTP != -1)
                        {
                            Common.Install.URLReservationManager.UpdateFirewallRules(iPortHTTP, iNewPortHTTP, ConfigurationStatic.FirewallRule_Service_WebStreaming_Name);
                            Common.Install.URLReservationManager.DoReservation(iPortHTTP, iNewPortHTTP, ConfigurationStatic.URL_WebStreaming);
                            Checks.WebPort = iNewPortHTTP;
                        }
                        if (iNewPortHTTPS != -1)
                        {
                            Common.Install.URLReservationManager.UpdateFirewallRules(iPortHTTPS, iNewPortHTTPS, ConfigurationStatic.FirewallRule_Service_iTunesServiceControl_Name);
                            Common.Install.URLReservationManager.DoReservation(iPortHTTPS, iNewPortHTTPS, ConfigurationStatic.URL_iTunesServiceControl, sHTTPSCertThumb);
                            Checks.HTTPSPort = iNewPortHTTPS;
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose("Excpetion while performing port changes:" + ex.ToString());
                    }
                    #endregion

                    if (args[0].ToLower().StartsWith(Common.ConfigurationStatic.CommandIndicator_RevertConfig))
                    {
                        if (Common.Install.Checks.Mode == Common.Install.Checks.Modes.Install)
                        {
                            if (Common.Install.ServiceController.ServiceStatus != System.ServiceProcess.ServiceControllerStatus.Running)
                            {
                                Logger.LogVerbose("About to start service, status:");
                                try
                                {
                                    Common.Install.ServiceController.StartService();
                                    Logger.LogVerbose("Exited start service normally");
                                }
                                catch (Exception ex)
                                {
                                    System.Windows.Forms.MessageBox.Show("An exception occured while trying to start StreamMyiTunes Control Panel service. The installation has been rolled back. Error:" + ex.Message, ConfigurationStatic.MessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                                    Logger.LogVerbose("Exception while trying to start service:" + ex.ToString());
                                    Logger.LogVerbose("Uninstalling service due to error during initial startup");
                                    elnoTo.Common.Install.ServiceController.Uninstall();
                                    return 4;
                                }
                            }
                            else Logger.LogVerbose("Install, but service is running");
                        }
                    }
                    return (int)Common.ExitCode.OK;
                }
                else
                {
                    Logger.LogVerbose("Attempting to update settings, but not running as admin so not updating settings");
                    return 1;
                }
            }
            #endregion

            #region Console Invocation
            if (args[0].ToLower().StartsWith(EmbeddedResourceLoader.GetCachedString(74814)))
            {
                if (args[0].ToLower() == EmbeddedResourceLoader.GetCachedString(74814))
                {
                    ServerState.RunMode = Common.elnoToRunMode.Console;
                }
                PrepareLogger();
                ServerState.IsInitialized = true;
                ServerState.RegisterService(null, ServiceRunMode.Console);

                // Wait for the running thread to finish.
                while (!ServerState.IsShuttingDown)
                {
                    Thread.Sleep(500);
                }

                return (int)Common.ExitCode.OK;
            }
            #endregion

            MessageBox.Show("Invalid command line argument", "Command Line Argument Issue", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = Common.ConfigurationStatic.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                int iTimerTimeout = 60000;
                this.RequestAdditionalTime(iTimerTimeout);
            }
            catch (Exception)
            {
                // It'll error when running from the command prompt
            }

            if (st != null)
            {
                if ((st.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped)) != 0)
                {
                    // State is either not started or stopped
                    st = new Thread(new ThreadStart(DoThreadProcess));
                    st.Start();
                }
            }
            else
            {
                st = new Thread(new ThreadStart(DoThreadProcess));
                st.Start();
            }

            if (ServerState.IsShuttingDown)
            {
                throw new Exception("An initialisation error has occurred during service startup.");
            }
        }

        void DoThreadProcess()
        {
            ServerState.RunMode = Common.elnoToRunMode.Service;
            ServerState.RegisterService(this, ServiceRunMode.Normal);
        }

        protected override void OnStop()
        {
            try
            {
                // 60 seconds for shutdown should be enough.
                int iTimerTimeout = 60000;
                this.RequestAdditionalTime(iTimerTimeout);
            }
            catch (Exception)
            {
                // It'll error when running from the command prompt
            }

            ServerState.Shutdown(false);
        }
    }
}
