/*
 * Holds the process-wide server state in static fields and drives startup and shutdown.
 * RegisterService builds everything in a fixed order: logging, settings and licence, the
 * database-backed stores, the ratings table, plugins, agents, then the named-pipe WCF host and
 * mDNS publishing. It sets IsInitialized only if all of that completes. The store fields stay null
 * until that run, so code that reads them earlier has to check, as Shutdown and UpdateStatus do
 * for AgentHost. Shutdown disables and disposes the agents and stops the plugins, and UpdateStatus
 * copies current licence, iTunes and cache figures into ServerStatus.
 */
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.Common.Install;
using elnoTo.Tagging;
using System;
using System.ServiceModel;
using System.Diagnostics;
using elnoTo.Properties;
using System.ServiceProcess;

namespace elnoTo {
    class ServerState {
        public static bool IsInitialized = false;
        public static bool IsShuttingDown = false;
        public static bool IsRestartingITunes = false;
        public static bool IsResolutionChanged = false;
        static elnoToRunMode runMode = elnoToRunMode.Normal;
        public static Status ServerStatus = new Status();
        static bool internalFlag = false;
        public static bool IsLoggingEnabled = true;
        public static bool IsUpdating = false;
        /// <summary>
        /// These stay null until RegisterService assigns them, so any reader that can run before
        /// startup finishes must check for null.
        /// </summary>
        public static AgentManager AgentHost = null;
        public static QueueStore Queue = null;
        public static CachedFileStore CachedFiles = null;
        public static WatchFolderRepository WatchFolders = null;
        public static MessageLog Messages = null;
        public static SyncStore Sync = null;
        public static SubscriptionStore Subscriptions = null;
        public static ServerList Servers = null;
        /// <summary>
        /// Unlike the stores above, these objects exist as soon as the class is first used, before
        /// RegisterService runs.
        /// </summary>
        public static PluginLoader Plugins = new PluginLoader();
        public static ConversionDatabase Conversions = null;
        public static DeviceProfileStore DeviceProfiles = null;
        public static MetadataTagger Tagger = new MetadataTagger();
        public static SettingsStore Config = new SettingsStore();
        public static ActivationClient LicenseState = new ActivationClient();
        public static LibraryImporter LibraryImporter = new LibraryImporter();
        public static ShellRunner ShellRunner = new ShellRunner();
        public static RatingStore RatingStore = new RatingStore();
        public static String DebugCacheDirectory = Strings.DebugCacheDirectory;
        static bool isDebugMode = false;
        static bool isInstalling = false;
        static bool isUpgrading = false;
        static bool isLicenseChecked = false;
        static bool isWcfReady = false;
        static ServiceRunMode serviceRunMode = ServiceRunMode.Normal;
        /// <summary>
        /// Set only by Shutdown and exposed read-only through IsStopped.
        /// </summary>
        static bool isStopped = false;
        /// <summary>
        /// Once assigned, StartWcfHost returns early, so the host is created at most once. This
        /// holds even when Open failed after the assignment.
        /// </summary>
        static System.ServiceModel.ServiceHost wcfHost = null;
        static DateTime lastTimestamp = DateTime.MinValue;
        static elnoTo.mDNS.MdnsService mdnsService = null;

        public static elnoToRunMode RunMode { 
            get { return ServerState.runMode; }
            set { ServerState.runMode = value; }
        }

        public static bool IsDebugMode {
            get { return ServerState.isDebugMode; }
            set { ServerState.isDebugMode = value; }
        }
        public static bool IsInstalling { 
            get { return ServerState.isInstalling; }
            set { ServerState.isInstalling = value; }                
        }
        public static bool IsUpgrading { 
            get { return ServerState.isUpgrading; }
            set { ServerState.isUpgrading = value; }
        }
        public static bool IsLicenseChecked {
            get { return ServerState.isLicenseChecked; }
            set { ServerState.isLicenseChecked = value; }
        }
        public static bool IsWcfReady { 
            get { return ServerState.isWcfReady; }
            set { ServerState.isWcfReady = value; }                
        }
        public static ServiceRunMode ServiceRunMode {            
            get { return ServerState.serviceRunMode; }
            set { ServerState.serviceRunMode = value; }
        }
        /// <summary>
        /// Passes true, so Shutdown returns instead of calling Environment.Exit and the process
        /// keeps running.
        /// </summary>
        public static void Exit()
        {
            ServerState.Shutdown(true);
        }
        public static bool IsStopped {
            get { return ServerState.isStopped; }
        }

        /// <summary>
        /// isStopped is set at the start, but IsShuttingDown is set only after the teardown. Code
        /// polling IsShuttingDown, such as the WCF wait loop in RegisterService, therefore sees it
        /// only once agents and plugins are already stopped.
        /// </summary>
        public static void Shutdown(bool skipProcessExit)
        {
            Logger.LogVerbose("Agent is shutting down");
            ServerState.isStopped = true;
            // AgentHost can still be null when shutdown comes before RegisterService created it,
            // for example a Ctrl-C during startup.
            if (ServerState.AgentHost != null) ServerState.AgentHost.DisableAllAgents();
            Logger.LogVerbose("Agents disabled");
            Logger.LogVerbose("Closing client agent...");
            if (ServerState.AgentHost != null) ServerState.AgentHost.Dispose();
            Logger.LogVerbose("client agent closed");
            Logger.LogVerbose("Shut down device discovery..");
            ServerState.Plugins.Stop();
            Logger.LogVerbose("Device discovery shut down");
            Logger.LogVerbose("Forcing garbage collection...");
            GC.Collect();
            GC.Collect();
            GC.Collect();
            ServerState.IsShuttingDown = true;
            Logger.LogVerbose("Forced garbage collection done");
            Logger.LogVerbose("*** SHUT DOWN ***");
            // With skipProcessExit false the process ends with exit code 0.
            if (skipProcessExit) { return; }
            Environment.Exit(0);
        }

        /// <summary>
        /// Runs only in the Normal run mode and only while no host has been created yet.
        /// </summary>
        private static void StartWcfHost() {
            if (ServerState.RunMode != elnoToRunMode.Normal || ServerState.wcfHost != null)
                return;
            Logger.LogVerbose("WCF was already set up so we can't re-initiliase it");
            try
            {
                String pipeName = ConfigurationStatic.MyVeryOwnWCFPipeName;
                ServerState.wcfHost = new System.ServiceModel.ServiceHost(typeof(elnoTo.WCF.StatusService));
                Logger.LogVerbose("Starting WCF Host on namedpipe://" + pipeName + "/"); 
                // The binding uses no security. MaxDepth, MaxStringContentLength and
                // MaxNameTableCharCount reuse the array-length limit, and MaxBytesPerRead reuses
                // the message-size limit.
                NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                binding.MaxReceivedMessageSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
                binding.ReaderQuotas.MaxArrayLength = ConfigurationStatic.WCFMaxArrayLength;
                binding.ReaderQuotas.MaxDepth = ConfigurationStatic.WCFMaxArrayLength;
                binding.ReaderQuotas.MaxStringContentLength = ConfigurationStatic.WCFMaxArrayLength;
                binding.ReaderQuotas.MaxBytesPerRead = ConfigurationStatic.WCFMaxReceivedMessageSize;
                binding.ReaderQuotas.MaxNameTableCharCount = ConfigurationStatic.WCFMaxArrayLength;                     
                ServerState.wcfHost.AddServiceEndpoint(typeof(elnoTo.WCF.IElnoToStatus), binding, "net.pipe://localhost/" + pipeName);
                Logger.LogVerbose("Opening the WCF channels...");
                ServerState.wcfHost.Open();
                Logger.LogVerbose("WCF Host started");
            }
            catch (AddressAlreadyInUseException addressException)
            {
                Logger.LogVerbose("Exception while setting up the WCF host (probably two instances of the server running) - " + addressException);
                // Only the interactive application shows the message and exits with code 1. In
                // other modes the failure is only logged and startup continues without a host.
                if (Checks.Mode == Checks.Modes.Application)
                {
                    System.Windows.Forms.MessageBox.Show(Strings.WCFAlreadyInUse, ConfigurationStatic.MessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    Environment.Exit(1);
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Exception while setting up the WCF host - " + ex);
                return;
            }
        }
        /// <summary>
        /// Runs the whole startup in order, because later steps use what earlier ones set up: the
        /// stores need settings and the database, and the WCF wait needs the agents. Any exception
        /// is logged as event 1000 with type Error, sets IsShuttingDown and stops the service. When
        /// service is null, as a console caller may pass, the service is not stopped.
        /// </summary>
        public static void RegisterService(ServiceBase service, ServiceRunMode mode) {
            try
            {
                ServerState.ServiceRunMode = mode;
                Logger.LogVerbose("Starting elnoTo " + ConfigurationStatic.Version + " (" + ServerState.RunMode + ", " + mode + "), data folder " + ConfigurationStatic.UserSpecificDirectory);
                if (mode == ServiceRunMode.Console)
                {
                    // Setting e.Cancel keeps Ctrl-C from killing the process. Shutdown(true) then
                    // tears down without calling Environment.Exit.
                    Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
                    {
                        e.Cancel = true;
                        Logger.LogVerbose("Ctrl-C received");
                        ServerState.Shutdown(true);
                    };
                }
                else
                {
                    // The event-log logger is set up only outside console mode.
                    Logger.InitialiseEventLogger();
                }
                LogProcessMemory();

                // Settings and licence state
                ServerState.Config.Load();
                // A server GUID is generated only when none is stored yet, so later starts keep
                // the first one.
                if (ServerState.Config.GetParameter(ParameterNames.ServerGUID) == "")
                    ServerState.Config.SetParameter(ParameterNames.ServerGUID, Guid.NewGuid().ToString());
                ServerState.LicenseState.Refresh();
                ServerState.IsLicenseChecked = true;
                Logger.LogVerbose("Licensed capabilities: " + ServerState.LicenseState.Capabilities);

                // The database and the stores
                ServerState.Messages = new MessageLog();
                // CreateDatabase runs before any store is constructed, and ConnectAll only after
                // all of them have been constructed.
                SqlCeDatabase.CreateDatabase();
                ServerState.Queue = new QueueStore();
                ServerState.CachedFiles = new CachedFileStore();
                ServerState.WatchFolders = new WatchFolderRepository();
                ServerState.Sync = new SyncStore();
                ServerState.Subscriptions = new SubscriptionStore();
                ServerState.Servers = new ServerList();
                ServerState.Conversions = new ConversionDatabase();
                ServerState.DeviceProfiles = new DeviceProfileStore();
                SqlCeDatabase.ConnectAll();
                Logger.LogVerbose("Stores created: " + SqlCeDatabase.Instances.Count + " databases in " + ConfigurationStatic.CacheFile);

                // The content ratings table beside the program
                ServerState.RatingStore.LoadRatings();

                // Plugins
                ServerState.Plugins.LoadPlugins();
                ServerState.Plugins.Start();

                // Agents
                ServerState.AgentHost = new AgentManager();
                ServerState.AgentHost.InitializeAgents();
                ServerState.AgentHost.RunAgentsInBackground(false);

                // The WCF host
                WcfHostAgent wcfAgent = ServerState.AgentHost.GetAgent<WcfHostAgent>();
                // Waits at most 60 seconds, polling every 100 ms, while the WCF agent is still
                // Loaded or Started. It stops early if it reaches another state or shutdown
                // begins. An agent that reaches Running after 2.3 s ends the wait at the next
                // poll.
                if (wcfAgent.IsRequired)
                {
                    DateTime waitUntil = DateTime.Now.AddSeconds(60);
                    while (DateTime.Now < waitUntil && !ServerState.IsShuttingDown && (wcfAgent.Status.State == AgentStatus.AgentStates.Loaded || wcfAgent.Status.State == AgentStatus.AgentStates.Started))
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
                // Called whether or not the wait above ended with the agent running.
                ServerState.StartWcfHost();
                // Readiness is taken from the agent's state, not from whether StartWcfHost opened
                // its named-pipe host.
                ServerState.IsWcfReady = (wcfAgent.Status.State == AgentStatus.AgentStates.Running);
                Logger.LogVerbose(ServerState.IsWcfReady ? "WCF host listening on net.tcp port " + wcfAgent.ListenPort : "WCF host is not running: " + wcfAgent.Status);

                // Publish this server on the network once the WCF port is known
                if (ServerState.IsWcfReady)
                {
                    // Publishing is attempted only when the WCF agent reported Running.
                    mdnsService = new elnoTo.mDNS.MdnsService();
                    if (mdnsService.StartPublishing())
                        Logger.LogVerbose("mDNS publishing did not start");
                }

                // Reached only if no step above threw.
                ServerState.IsInitialized = true;
                Logger.LogVerbose("elnoTo started");
            }
            catch (Exception ex)
            {
                Logger.Log(1000, "elnoTo could not start: " + ex, EventLogEntryType.Error);
                ServerState.IsShuttingDown = true;
                if (service != null)
                    service.Stop();
            }
        }
        
        /// <summary>
        /// Converts byte counts to MB by integer division by 1024 twice, so 1,610,612,736 bytes
        /// logs as 1536 and anything under 1,048,576 bytes logs as 0. Any failure is logged and
        /// swallowed.
        /// </summary>
        public static void LogProcessMemory()
        {
            try
            {
                Process process = Process.GetCurrentProcess();
                process.Refresh();
                object[] parts = { "WorkingTask bytes allocated: ", process.VirtualMemorySize64 / 1024 / 1024, " MB WorkingTask ramfootprint: ", process.WorkingSet64 / 1024 / 1024, " MB WorkingTask peak ramfootprint: ", process.PeakWorkingSet64 / 1024 / 1024, " MB" };                        
                Logger.LogVerbose(String.Concat(parts));
                process.Dispose();
            }
            catch (Exception)
            {
                Logger.LogVerbose("Failed to update process stats");
            }
        }
        /// <summary>
        /// Fills ServerStatus field by field. An exception is logged and stops the update, leaving
        /// the fields set before it in place. Before RegisterService has created CachedFiles the
        /// first line throws, so nothing is updated.
        /// </summary>
        public static void UpdateStatus() {
            try {
                ServerStatus.CacheTotal = CachedFiles.FileCount;
                ServerStatus.iTunesVersion = ITunesController.ITunesVersion;
                ServerStatus.LastiTunesDialog = ItunesDialogState.LastDialogText;
                ServerStatus.iTunesStatus = ITunesController.CurrentStatus;
                ServerStatus.InstallSKU = Checks.InstallSKU;
                ServerStatus.LicensedFunctionCapabilities = LicenseState.Capabilities;
                ServerStatus.IsTrial = LicenseState.IsActivated;
                ServerStatus.DaysLeftInLicensePeriod = LicenseState.ActivationCode;
                // Without a backend, SupportExpiry and LicenseValidForThisUpdate keep whatever
                // values they held before.
                if (LicenseState.Backend != null) {
                    ServerStatus.SupportExpiry = LicenseState.Backend.EndDate;
                    ServerStatus.LicenseValidForThisUpdate = LicenseState.Backend.IsCurrent;
                }
                ServerStatus.ServerUsername = Utils.CurrentUser;
                ServerStatus.ServerName = Utils.CurrentMachineName;
                if (ServerState.AgentHost != null) {
                    AgentBase agent = ServerState.AgentHost.GetAgent<ITunesAgent>();
                    // The player status is refreshed only when the iTunes agent exists, is
                    // Running, and iTunes is reported as installed.
                    if (agent != null && agent.Status.State == AgentStatus.AgentStates.Running && ITunesController.CurrentStatus == ITunesStatus.Installed) {
                        ITunesManager.UpdatePlayerStatus();
                    }
                }
            } catch (Exception ex) {
                Logger.LogVerbose("Exception when updating status object " + ex.ToString());
            }
        }
    }
}
