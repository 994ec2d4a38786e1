/*
 * Defines six AgentBase subclasses, each configured in InitProc and driven by the agent host
 * through StartProc, PerformTask, StopProc or OnQueueItem overrides. The first hosts the WCF
 * HomeServerService on a local named-pipe endpoint. The second reports status through a
 * StreamMyiTunes client on a poll and at shutdown. The third watches for elnoTo processes in the
 * same session and activates ITunesAgent. The fourth refreshes the tagger daily, and the fifth
 * registers the server as a UPnP/DLNA device and caches renderers matched to transcoding groups.
 * The sixth deletes library tracks named by Service queue items, and all share state only through
 * ServerState and ConfigurationStatic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using elnoTo.Common;
using elnoTo.Common.Install;
using elnoTo.Common.Transcoding;

namespace elnoTo.Agents
{
    /// <summary>
    /// Keeps one WCF ServiceHost open while the agent runs: StartProc builds and opens it, and
    /// StopProc closes it and drops the reference.
    /// </summary>
    internal class WcfHostAgent2 : AgentBase
    {
        /// <summary>
        /// Null before start, after a failed Open and after StopProc; StopProc tests it before
        /// closing.
        /// </summary>
        System.ServiceModel.ServiceHost host = null;
        protected override void InitProc()
        {
            Name = "";
            Description = "WCF Service Agent";
            Categories = AgentBase.AgentKind.Core;
            Priority = AgentBase.AgentPriority.Normal;
            base.Status.DisplayOrder = 3;
        }

        protected override bool StartProc()
        {
            Logger.LogVerbose("Starting WCF host..");

            try
            {
                string Address = "DoinkCats";
                // No base addresses are given, so the endpoint added below must carry an absolute
                // address.
                host = new System.ServiceModel.ServiceHost(typeof(elnoTo.WCF.HomeServerService), new Uri[0]);
                host.Description.Behaviors.Add(new elnoTo.Web.ScriptServiceBehavior());

                // Caps concurrent calls, instances and sessions at 40 each; further requests wait
                // until a slot frees.
                ServiceThrottlingBehavior ServiceThrottle = new ServiceThrottlingBehavior();
                ServiceThrottle.MaxConcurrentCalls = 40;
                ServiceThrottle.MaxConcurrentInstances = 40;
                ServiceThrottle.MaxConcurrentSessions = 40;
                host.Description.Behaviors.Add(ServiceThrottle);
                
                Logger.LogVerbose("Starting WCF host at net.pipe://localhost/" + Address + "");
                // Uses NetNamedPipeSecurityMode.None, so the binding applies no transport
                // protection; message size and reader quotas are taken from ConfigurationStatic.
                var Binding = new System.ServiceModel.NetNamedPipeBinding(System.ServiceModel.NetNamedPipeSecurityMode.None);
                Binding.MaxReceivedMessageSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
                Binding.ReaderQuotas.MaxArrayLength = ConfigurationStatic.WCFMaxArrayLength;
                Binding.ReaderQuotas.MaxDepth = ConfigurationStatic.WCFMaxArrayLength;
                Binding.ReaderQuotas.MaxStringContentLength = ConfigurationStatic.WCFMaxArrayLength;
                Binding.ReaderQuotas.MaxBytesPerRead = ConfigurationStatic.WCFMaxReceivedMessageSize;
                Binding.ReaderQuotas.MaxNameTableCharCount = ConfigurationStatic.WCFMaxArrayLength;

                System.ServiceModel.Description.ServiceEndpoint endpoint = host.AddServiceEndpoint(
                    typeof(elnoTo.WCF.IElnoTo),
                    Binding, "net.pipe://localhost/"+Address);

                Logger.LogVerbose("WCF Binding settings..");            
                // Open has its own try so that a failure here can abort the built host and null
                // the field, leaving StopProc nothing to close.
                try
                {
                    host.Open();
                    Logger.LogVerbose("WCF Host started..");
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("WCF Startup failed: " + ex.ToString());
                    // Abort is used instead of Close because a host whose Open threw may be
                    // faulted, and Close can throw on a faulted host.
                    host.Abort();
                    host = null;
                    Checks.StartUpOperation = "";
                    return false;
                }
                
                // StartUpOperation is reset on every exit of StartProc, success and both failure
                // paths alike.
                Checks.StartUpOperation = "";

                return true;
            }
            catch (Exception ex)
            {
                // Reached when building the host, behaviors, binding or endpoint throws before
                // Open; the field is not nulled here, so a host constructed before the failure
                // remains for StopProc to Close.
                Logger.LogVerbose("Error: " + ex.ToString());
                Checks.StartUpOperation = "";
                return false;
            }
        }

        /// <summary>
        /// Close errors are logged and swallowed, and the field is nulled either way, so a second
        /// stop does nothing.
        /// </summary>
        protected override void StopProc(bool WaitForStop)
        {
            if (host != null)
            {
                Logger.LogVerbose("WCF Host closing..");
                try
                {
                    host.Close();
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Error HTTP Close: " + ex.ToString());
                }
                host = null;
            }
        }
    }

    /// <summary>
    /// Sends this server's state to the StreamMyiTunes client: Running on each poll and
    /// ShuttingDown when the agent stops.
    /// </summary>
    internal class StreamingAgent : AgentBase
    {
        protected override void InitProc()
        {
            Name = "";
            Description = "StreamMyiTunes Main Agent";
            Categories = AgentBase.AgentKind.Background;
            // Polls every 20 minutes.
            PollInterval = new TimeSpan(0,20,0);        
            Priority = AgentBase.AgentPriority.Normal;
        }

        /// <summary>
        /// Sends ShuttingDown without IgnoreOverride; ReportStatus catches its own exceptions, so
        /// this catch only sees anything thrown outside that call.
        /// </summary>
        protected override void StopProc(bool WaitForStop)
        {
            try
            {
                ReportStatus(StreamMyiTunes.Status.ShuttingDown, false);
                
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Error: " + ex.ToString());
            }

        }

        /// <summary>
        /// Returns false on every path; the loop body always returns during its first pass, so it
        /// never repeats.
        /// </summary>
        protected override bool PerformTask()
        {
            // Skips reporting when the StreamMyiTunes id is null or empty; !(x != "") is the same
            // test as x == "".
            if (ServerState.Config.GetParameter(ParameterNames.StreamMyiTunes_Id) == null || !(ServerState.Config.GetParameter(ParameterNames.StreamMyiTunes_Id) != ""))
                return false;

            while (true)
            {
                #region do something
                Logger.LogVerbose("StreamMyiTunesAgent sending status");

                // Convert.ToInt32 turns a null parameter into 0, so an unset internal port fails
                // the check below and nothing is reported.
                int port = Convert.ToInt32(ServerState.Config.GetParameter(ParameterNames.HTTPServerPort_Internal));
                if (port < 1)
                {
                    Logger.LogVerbose("Streammyitunes port not set.");
                    return false;
                }

                try
                {
                    ReportStatus(StreamMyiTunes.Status.Running, false);

                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Error: " + ex.ToString());

                }
                Logger.LogVerbose("StreamMyiTunesAgent finished");


                return false;
                #endregion
            }
        }

        /// <summary>
        /// Reads ports, ids, key and names from config and sends them in one client call, returning
        /// the client's FailureCode, Success when no stream id is set, or Unknown when anything
        /// throws.
        /// </summary>
        public StreamMyiTunes.FailureCode ReportStatus(StreamMyiTunes.Status status, bool IgnoreOverride)
        {
            try
            {
                int InternalPort = Convert.ToInt32(ServerState.Config.GetParameter(ParameterNames.HTTPServerPort_Internal));
                int ExternalPort = Convert.ToInt32(ServerState.Config.GetParameter(ParameterNames.HTTPServerPort_External));
                var Client = new elnoTo.StreamMyiTunes.StreamMyiTunesClient();
                string ServerGUID = ServerState.Config.GetParameter(ParameterNames.ServerGUID);
                string StreamId = ServerState.Config.GetParameter(ParameterNames.StreamMyiTunes_Id);

                // With no stream id there is nothing to report, and Success is returned so callers
                // do not treat this as a failure.
                if (StreamId == null || !(StreamId != ""))
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(6198));
                    return StreamMyiTunes.FailureCode.Success;
                }

                string PairingKey = ServerState.Config.GetParameter(ParameterNames.StreamMyiTunes_PairingKey);
                string AccountName = ServerState.Config.GetParameter(ParameterNames.AccountName);
                string ServerName = ServerState.ServerStatus.ServerName;
                // A nonzero port override is sent as-is; otherwise the external port is used when
                // above 0, else the internal one. Example: override 0, external 8080, internal 80
                // gives 8080; with external 0 it gives 80.
                int Port = Convert.ToInt32(ServerState.Config.GetParameter(ParameterNames.StreamMyiTunes_PortOverride));
                bool HasExternalPort = ExternalPort > 0;
                if (Port == 0)
                    Port = HasExternalPort ? ExternalPort : InternalPort;

                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(6488) + status.ToString());
                // HasExternalPort also chooses which of two cached strings goes with the ports;
                // the internal port is always sent separately.
                StreamMyiTunes.FailureCode Result = Client.ReportStatus(ServerGUID, Utils.CurrentMachineName, StreamId, AccountName, status, PairingKey, Port, ServerName, InternalPort,
                    HasExternalPort ? EmbeddedResourceLoader.GetCachedString(6497) : EmbeddedResourceLoader.GetCachedString(6510),
                    ConfigurationStatic.Version, IgnoreOverride);

                // A rejected pairing key or GUID clears the stored stream id, so later PerformTask
                // and ReportStatus calls return early until an id is configured again.
                if (Result == StreamMyiTunes.FailureCode.WrongPairingKey || Result == StreamMyiTunes.FailureCode.WrongGUID)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(6299));
                    ServerState.Config.SetParameter(ParameterNames.StreamMyiTunes_Id, "");
                }

                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(6381) + Result.ToString());
                return Result;
            }

            catch (Exception ex)
            {
                // Any exception, including a non-numeric port parameter failing Convert.ToInt32,
                // is logged and mapped to Unknown.
                Logger.LogVerbose("Error: " + ex.ToString());
                return StreamMyiTunes.FailureCode.Unknown;
            }

        }
    }

    /// <summary>
    /// Every 5 seconds scans processes named elnoTo in the current session and activates
    /// ITunesAgent when it is stopped or disabled, unless an iTunes restart is flagged.
    /// </summary>
    internal class ProcessWatcherAgent : AgentBase
    {
        protected override void InitProc()
        {
            Name = "";
            Description = "StreamMyiTunes Detection Agent";
            Categories = AgentBase.AgentKind.Background;
            PollInterval = new TimeSpan(0, 0, 5);
            Priority = AgentBase.AgentPriority.Normal;

            // The agent can run only when the install Checks mode is Application.
            CanRunType = elnoTo.Common.Install.Checks.Mode == Checks.Modes.Application;
        }

        /// <summary>
        /// Id of a process seen while IsRestartingITunes was set; it starts at 0, and meeting that
        /// id again ends the scan at once without activating anything.
        /// </summary>
        long processID = 0;

        protected override bool PerformTask()
        {
            if (!ServerState.IsShuttingDown)
            {

                var p = ServiceController.GetProcessesByName("elnoTo");
                foreach (Process process in p)
                {
                    // Only processes in the same session as this process are considered; others
                    // are skipped.
                    if (process.SessionId == Process.GetCurrentProcess().SessionId)
                    {
                        if (process.Id == processID)
                            return false;

                        if (ServerState.AgentHost.GetAgent<ITunesAgent>().Status.State == AgentStatus.AgentStates.Stopped || ServerState.AgentHost.GetAgent<ITunesAgent>().Status.State == AgentStatus.AgentStates.Disabled)
                        {
                            // During a restart the process id is remembered and the poll ends, so
                            // that same process does not trigger activation on later polls.
                            if (ServerState.IsRestartingITunes)
                            {
                                Logger.LogVerbose("StopStream Process found, I won't start.");
                                processID = process.Id;
                                return false;
                            }

                            Logger.LogVerbose("2nd Stream Process found "+  process.Id + ", I will stop, you are my last hope: " + processID); 
                            
                            Logger.LogVerbose("Starting service."); 
                            // The loop keeps going after activation, so each later matching
                            // process in the same scan repeats the state check.
                            ServerState.AgentHost.ActivateAgent<ITunesAgent>(true);
                        }
                    }
                }
                // Every path returns false, whether or not a process was found or an agent
                // activated.
                return false;
            }
            return false;
            
        }
    }

    /// <summary>
    /// Once a day calls ServerState.Tagger.RefreshServices between two log lines, with no progress
    /// reported.
    /// </summary>
    internal class TagWriterAgent : AgentBase
    {
        protected override void InitProc()
        {
            Name = "";
            Description = "StreamMyiTunes Installation Agent";
            Categories = AgentBase.AgentKind.Background;
            // TimeSpan(1, 0, 0, 0) is one day.
            PollInterval = new TimeSpan(1, 0, 0, 0);
            Priority = AgentBase.AgentPriority.Low;

            Status.ProgressType = AgentStatus.ProgressTypes.None;
        }

        protected override bool PerformTask()
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(1482));
            ServerState.Tagger.RefreshServices();
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(1343));
            return false;
        }
    }

    internal class DlnaRendererAgent : AgentBase
    {
        /// <summary>
        /// Licensed only when the license capabilities include the Digital bit.
        /// </summary>
        public override bool IsLicensed
        {
            get
            {
                return ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.Digital);
            }
        }

        /// <summary>
        /// Created only in StartProc when IsActive is true; StopProc and UnregisterRenderers use it
        /// inside try blocks that log whatever it throws.
        /// </summary>
        elnoToDLNAControl.DeviceHost DeviceHost;
        /// <summary>
        /// Cached result of KnownRenderers; the device added and removed handlers set it to null so
        /// the next read rebuilds it.
        /// </summary>
        Dictionary<string, UPNPRendererDevice> knownRenderers = null;

        protected override void InitProc()
        {

            Name = "";
            Description = "UPNP MediaRenderer Agent";
            Categories = AgentBase.AgentKind.Core;
            DependentAgents.Add(typeof(ActivationMonitorAgent));
            DependentAgents.Add(typeof(WebServerAgent));
            Priority = AgentBase.AgentPriority.Normal;
            Status.DisplayOrder = 2;
        }


        public override bool IsActive
        {
            // Reads the UPNP_Enabled flag from config on every access, so StartProc sees the
            // current setting.
            get { return ServerState.Config.GetBoolParameter(ParameterNames.UPNP_Enabled); }

        }

        /// <summary>
        /// Returns the cached renderers or builds them from DeviceHost.KnownDevices, giving each
        /// device the transcoding group of its best-matching device profile, then stores the
        /// dictionary KnownDevices returned.
        /// </summary>
        public Dictionary<string, UPNPRendererDevice> KnownRenderers
        {
            get
            {
                if (knownRenderers != null)
                    return knownRenderers;

                try
                {
                    // Returns a new empty dictionary without caching it, so a read after StartProc
                    // still builds the real one.
                    if (DeviceHost == null)
                        return new Dictionary<string, UPNPRendererDevice>();

                    var Devices = DeviceHost.KnownDevices;

                    foreach (UPNPRendererDevice Device in Devices.Values)
                    {
                        // Tracks the highest profile priority applied to this device; it starts at
                        // 0, so profiles with negative priority never apply.
                        int BestPriority = 0;
                        foreach (DeviceProfile Profile in ServerState.DeviceProfiles.LoadProfiles())
                        {
                            // The profile label is lowercased and trimmed, but the UDN is compared
                            // as-is, so a UDN with upper-case letters never matches.
                            if (Profile.MatchDLNALabel != null && Profile.MatchDLNALabel.ToLower().Trim() == Device.UDN)
                            {
                                foreach (TranscodeMapGroup Group in elnoTo.Transcoding.TranscodeManager.Config.TranscodeMapGroups)
                                {
                                    // Group and profile ids are compared after ToLower. Because
                                    // the test is >=, a later profile of equal priority replaces
                                    // an earlier one: priorities 2 then 5 give the group of 5, and
                                    // 5 then 2 keep it.
                                    if (Group.Id != null && Profile.TranscodeGroup != null && Group.Id.ToLower() == Profile.TranscodeGroup.ToLower() && Profile.Priority >= BestPriority)
                                    {
                                        BestPriority = Profile.Priority;
                                        Device.TranscodingProfileName = Group.Name;
                                        Device.TranscodingMapGroup = Group;
                                    }
                                }
                            }
                        }
                    }

                    knownRenderers = Devices;
                    return Devices;
                }
                catch (Exception ex)
                {
                    // On error an empty dictionary is returned and nothing is cached, so the next
                    // read tries again.
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(1190) + ex.ToString());
                    return new Dictionary<string, UPNPRendererDevice>();
                }
            }
        }

        /// <summary>
        /// When UPnP is enabled, checks two Windows services and posts toast messages, then creates
        /// the DeviceHost, registers and starts listening; returns true also when UPnP is disabled.
        /// </summary>
        protected override bool StartProc()
        {
            try
            {
                if (IsActive)
                {
                    #region WMP
                    Logger.LogVerbose("Checking WMP Services statuses..");
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(1032));

                    elnoTo.Common.Install.ServiceController.StartupState WMPSharingServiceStatus = Common.Install.ServiceController.GetStartupState("WMPNetworkSvc");
                    Logger.LogVerbose("WMPSharingServiceStatus: " + WMPSharingServiceStatus.ToString());

                    // Disabled posts a warning, Auto posts nothing, and every other startup state
                    // falls to the default branch and posts the not-installed information toast.
                    switch (WMPSharingServiceStatus)
                    {
                        case Common.Install.ServiceController.StartupState.Disabled:
                            ServerState.Messages.AddMessage(new elnoTo.Common.Message("WMP Network Sharing Service is disabled", "You can share media with external clients via PowerDVD once you enable this service.", MessageSeverity.Warning, MessageType.Toast));
                            break;

                        case Common.Install.ServiceController.StartupState.Auto:
                            break;
                        default:
                            ServerState.Messages.AddMessage(new elnoTo.Common.Message("WMP Network Sharing Service not installed", "The WMP Network Sharing Service service, part of Windows Media Player, is not installed, perhaps due to OS or OS versoin.", MessageSeverity.Information, MessageType.Toast));
                            break;
                    }

                    Logger.LogVerbose("Checking Wireless Service status..");
                    elnoTo.Common.Install.ServiceController.StartupState WZCSVCServiceStatus = Common.Install.ServiceController.GetStartupState("WZCSVC");
                    Logger.LogVerbose("WZCSVC: " + WZCSVCServiceStatus.ToString());

                    switch (WZCSVCServiceStatus)
                    {
                        case Common.Install.ServiceController.StartupState.Disabled:
                            ServerState.Messages.AddMessage(new elnoTo.Common.Message("WZCSVC Wireless Service is disabled", "For remoting (media center extender) MCL requires the Wireless Service to handle certain client connections.", MessageSeverity.Warning, MessageType.Toast));
                            break;
                        case Common.Install.ServiceController.StartupState.Auto:
                            break;
                        default:
                            ServerState.Messages.AddMessage(new elnoTo.Common.Message("WZCSVC Wireless Service is not installed", "On Windows XP systems this service is required to handle certain connections for remoting.", MessageSeverity.Information, MessageType.Toast));
                            break;
                    }

                    // Checks the running state separately from the startup type, so a service set
                    // to Auto but stopped still produces a warning.
                    if (Common.Install.ServiceController.GetServiceStatus("WMPNetworkSvc") != System.ServiceProcess.ServiceControllerStatus.Running)
                        ServerState.Messages.AddMessage(new elnoTo.Common.Message("WMP Sharing Service not started", "The WMP Sharing Service is not yet started", MessageSeverity.Warning, MessageType.Toast));

                    if (Common.Install.ServiceController.GetServiceStatus("WZCSVC") != System.ServiceProcess.ServiceControllerStatus.Running)
                        ServerState.Messages.AddMessage(new elnoTo.Common.Message("WZCvc Service not started", "The WZCvc Service is not yet started", MessageSeverity.Warning, MessageType.Toast));
                    #endregion

                    #region DLNA
                    // Handlers are attached before listening starts, so any device added or
                    // removed after that clears the renderer cache.
                    DeviceHost = new elnoToDLNAControl.DeviceHost();
                    DeviceHost.OnDeviceAdded += new elnoToDLNAControl.DeviceHost.OnDeviceAddedDelegate(DeviceHost_OnDeviceAdded);
                    DeviceHost.OnDeviceRemoved += new elnoToDLNAControl.DeviceHost.OnDeviceRemovedDelegate(DeviceHost_OnDeviceRemoved);
                    // The previous GUID is passed to Register and the GUID it returns is saved, so
                    // the next start registers with that value again.
                    var LastGUID = ServerState.Config.GetParameter(ParameterNames.UPNP_GUID);
                    string GUID = DeviceHost.Register(LastGUID, ServerState.Config.GetIntParameter(ParameterNames.HTTPServerPort_Internal), ConfigurationStatic.Version, ServerState.Config.GetParameter(ParameterNames.ServerGUID));
                    ServerState.Config.SetParameter(ParameterNames.UPNP_GUID, GUID);
                    Logger.LogVerbose("MainApp.RegisterServer GUID: " + GUID);
                    Logger.LogVerbose("Telling all pre-existing DLNA Renderers about us.");
                    DeviceHost.StartListeningForDLNARenderers();
                    Logger.LogVerbose("Finished telling DLNA Renderers about us.");
                    #endregion
                }
                else
                {
                    Logger.LogVerbose("UPNP Disabled - Not starting UPNP Service.");
                }
                return true;


            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Error: " + ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// A device leaving drops the renderer cache; the next KnownRenderers read rebuilds it.
        /// </summary>
        void DeviceHost_OnDeviceRemoved(string UDN)
        {
            knownRenderers = null;
        }

        /// <summary>
        /// A new device drops the renderer cache so its transcoding group is matched on the next
        /// read.
        /// </summary>
        void DeviceHost_OnDeviceAdded(UPNPRendererDevice device)
        {
            knownRenderers = null;
        }

        /// <summary>
        /// Unregisters with argument 1 and clears the saved GUID, then stops listening; each half
        /// has its own try, so a failed unregister still lets listening stop.
        /// </summary>
        public void UnregisterRenderers()
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(3226));

            try
            {
                var LastGUID = ServerState.Config.GetParameter(ParameterNames.UPNP_GUID);

                if (LastGUID != "")
                {
                    DeviceHost.Unregister(LastGUID, 1);
                    // With the GUID cleared, the next StartProc passes an empty value as LastGUID
                    // to Register.
                    ServerState.Config.SetParameter(ParameterNames.UPNP_GUID, "");
                }
                else
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(3274));

                Logger.LogVerbose("Unregistered Server.");
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(3131) + ex.ToString());
            }
            try
            {
                Logger.LogVerbose("Disposing UPNP Renderer Communicator..");
                DeviceHost.StopListeningForDLNARenderers();
                Logger.LogVerbose("Disposed UPNP Renderer Communicator.");
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Error disposing UPNP renderer requests: " + ex.ToString());
            }
        }

        /// <summary>
        /// Unregisters with argument 0 but keeps the saved GUID, so the next StartProc passes the
        /// same GUID to Register.
        /// </summary>
        protected override void StopProc(bool WaitForStop)
        {
            Logger.LogVerbose("Unregistering UPNP DLNA Server..");

            // Remove last GUID if exist
            try
            {
                var LastGUID = ServerState.Config.GetParameter(ParameterNames.UPNP_GUID);

                if (LastGUID != "")
                {
                    DeviceHost.Unregister(LastGUID, 0);
                }
                else
                    Logger.LogVerbose("No UPNP GUID to remove.");

                Logger.LogVerbose("Unregistered Server.");
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Error: " + ex.ToString());
            }
            try
            {
                Logger.LogVerbose("Disposing UPNP Renderer Communicator..");
                DeviceHost.StopListeningForDLNARenderers();
                Logger.LogVerbose("Disposed UPNP Renderer Communicator.");
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Error disposing UPNP renderer requests: " + ex.ToString());
            }
        }

    }

    /// <summary>
    /// Takes items from the Service queue, each naming one library track to delete and whether its
    /// file goes too.
    /// </summary>
    internal class ITunesQueueAgent : AgentBase
    {

        protected override void InitProc()
        {
            Name = "";
            Description = "Core Agent";
            DependentAgents.Add(typeof(ActivationMonitorAgent));
            DependentAgents.Add(typeof(ITunesAgent));
            Categories = AgentBase.AgentKind.Library;
            Priority = AgentBase.AgentPriority.Low;
            QueueName = QueueType.Service;

            Status.ProgressType = AgentStatus.ProgressTypes.ItemCount;
        }

        /// <summary>
        /// Description must be "id,flag": "4213,true" gives SharedID 4213 and DeleteFiles true;
        /// extra fields are ignored, and parse errors are not caught here, so the status update
        /// below is then not reached.
        /// </summary>
        protected override void OnQueueItem(QueueItem Q)
        {
            string DataString = Q.Description;

            string[] Items = DataString.Split(new char[] { ',' });

            ulong SharedID = Convert.ToUInt64(Items[0]);

            bool DeleteFiles = Convert.ToBoolean(Items[1]);

            DeleteItemById(SharedID, DeleteFiles);

            // Marked Complete whatever the delete did, since DeleteItemById logs and swallows its
            // errors and returns early on a missing app or track.
            ServerState.Queue.UpdateStatus(Q, QueueItem.QueueItemStatus.Complete);

        }

        /// <summary>
        /// Finds the track by id, optionally deletes its file from disk, then removes the track
        /// from the library; every failure is logged and none is thrown.
        /// </summary>
        void DeleteItemById(ulong MediaItemId, bool DeleteFiles)
        {
            // With no app the item is skipped, and OnQueueItem still marks it Complete.
            iTunesLib.iTunesApp iTunes = ITunesManager.ITunesApp;

            if (iTunes == null)
            {
                Logger.LogVerbose("Trying to delete item in playlist for stream.");
                return;
            }

            try
            {
                Logger.LogVerbose("SongDelete DatabaseId: " + MediaItemId + EmbeddedResourceLoader.GetCachedString(2622));

                iTunesLib.IITTrack Track = ITunesManager.FindLibraryTrack(MediaItemId);

                if (Track == null)
                {
                    Logger.LogVerbose("SongDelete: Cant find Song.");
                    return; 
                }

                // Only IITFileOrCDTrack tracks carry a file Location; other kinds skip file
                // deletion but are still removed from the library.
                if (DeleteFiles)
                {
                    if(Track is iTunesLib.IITFileOrCDTrack)
                    {
                        iTunesLib.IITFileOrCDTrack FileTrack = (iTunesLib.IITFileOrCDTrack)Track;
                        // The path is read from the track before Track.Delete below, since it
                        // comes from that track object.
                        string path = FileTrack.Location;
                        Logger.LogVerbose("SongDelete: Found - Deleting File: " + path + EmbeddedResourceLoader.GetCachedString(2622));

                        // An empty path or a missing file is only logged; the library entry is
                        // removed regardless.
                        if (path != "" && File.Exists(path))
                        {
                            try
                            {
                                // A failed file delete is caught here so the library entry is
                                // still removed afterwards.
                                File.Delete(path);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogVerbose("SongDelete: Error deleting file: " + ex.ToString());
                            }
                        }
                        else
                        {
                            Logger.LogVerbose("SongDelete: Not found - Not deleting file.");
                        }
                    }
                }
                Logger.LogVerbose("SongDelete: Deleting Track from library. (SongID: " + MediaItemId + EmbeddedResourceLoader.GetCachedString(2622));
                // Removes the track from the library; an exception here goes to the outer catch
                // and is logged.
                Track.Delete();

                Logger.LogVerbose("SongDelete: Done.");
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Error: " + ex.ToString());
            }
        }
    }
}
