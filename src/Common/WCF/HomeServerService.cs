/*
 * Serves a per-session WCF endpoint through which clients manage plugins, watch folders,
 * conversions, agents, sync data, device profiles, and iTunes library and playback, and it pushes
 * events back over callback channels. Most library and playback calls first test
 * ServerState.AgentHost.IsRunning. If the host is running, they forward the call to the foreground
 * aggregator agent's client through one of the Exec retry helpers; if not, they act locally
 * through ITunesManager, the library agent or the cached-file store. ConnectEx records each
 * connected session in the static clients map, and Disconnect or a throwing callback removes it.
 * The static Notify methods walk that map under its lock to broadcast changes, and per-session
 * playlist interests live in a second static map guarded by the same lock.
 */
namespace elnoTo.WCF
{
    using elnoTo.Agents;
    using elnoTo.Common;
    using elnoTo.Common.Install;
    using elnoTo.Common.Plugins;
    using elnoTo.Common.Transcoding;
    using elnoTo.Common.WCF.Response;
    using elnoTo.License;
    using elnoTo.Tagging;
    using elnoTo.Transcoding;
    using iTunesLib;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.ServiceModel;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// PerSession gives each client session its own instance, so callback and clientInfo belong to
    /// one connection while the static maps are shared by every session. Multiple concurrency lets
    /// calls overlap, which is why the shared maps are only touched inside lock(clients). 0x3e800
    /// is 256000, the cap on objects in one serialized message graph.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults=true, InstanceContextMode=InstanceContextMode.PerSession, ConcurrencyMode=ConcurrencyMode.Multiple, MaxItemsInObjectGraph=0x3e800)]
    internal class HomeServerService : IElnoToBase, IElnoTo, IElnoToCommands
    {
        /// <summary>
        /// Callback channel captured in ConnectEx for this session. It stays null if the session
        /// never connected or its client type was one of the excluded ones.
        /// </summary>
        private IElnoToCallback callback = null;
        /// <summary>
        /// Identity of this session's client and its key in clients. Disconnect does nothing while
        /// this is null.
        /// </summary>
        private WCFClientInfo clientInfo = null;
        /// <summary>
        /// Every registered session with its callback channel, shared by all instances and by the
        /// static notifiers. Each read or write in this class happens inside lock(clients).
        /// </summary>
        private static Dictionary<WCFClientInfo, IElnoToCallback> clients = new Dictionary<WCFClientInfo, IElnoToCallback>();
        /// <summary>
        /// Maps a WCF session ID to the playlist IDs that session registered through
        /// RegisterPlaylistInterest. It has no lock of its own; every access is done while holding
        /// the clients lock.
        /// </summary>
        private static Dictionary<string, List<ulong>> playlistInterests = new Dictionary<string, List<ulong>>();
        /// <summary>
        /// Running count that stamps each agent status event with an increasing EventID. It is only
        /// changed inside lock(typeof(ServerState)) in NotifyAgentStatusChanged.
        /// </summary>
        private static ulong agentEventCounter = 0L;

        /// <summary>
        /// Finds the first loaded plugin whose Guid matches pluginGuid ignoring case, reloads that
        /// plugin's settings from storage, then returns its Settings dictionary. Returns null when
        /// no plugin matches. Because ToLower is called on pluginGuid, a null argument throws.
        /// </summary>
        public Dictionary<string, string> GetPluginSettings(string pluginGuid)
        {
            foreach (ElnoToPlugin plugin in ServerState.Plugins.LoadedPlugins)
            {
                if (plugin.Guid.ToLower() != pluginGuid.ToLower())
                {
                    continue;
                }
                ServerState.Plugins.LoadPluginSettings(plugin);
                return plugin.Settings;
            }
            return null;
        }

        /// <summary>
        /// Returns whatever list the plugin loader exposes; nothing is filtered or checked here.
        /// </summary>
        public List<ElnoToPlugin> GetPlugins()
        {
            return ServerState.Plugins.LoadedPlugins;
        }

        /// <summary>
        /// Delivers the message to the first plugin whose Guid matches ignoring case and returns
        /// its reply. If that plugin's OnMessage throws, the exception is logged and the loop keeps
        /// going, so another loaded plugin with the same Guid could still answer. Null comes back
        /// when none matches or every matching plugin threw.
        /// </summary>
        public object[] SendPluginMessage(string pluginGuid, ulong message, object[] parameters)
        {
            foreach (ElnoToPlugin plugin in ServerState.Plugins.LoadedPlugins)
            {
                if (plugin.Guid.ToLower() != pluginGuid.ToLower())
                {
                    continue;
                }
                try
                {
                    return plugin.OnMessage(message, parameters);
                }
                catch (Exception exception)
                {
                    Logger.LogVerbose("SendPluginMessage: plugin Guid=" + pluginGuid + " message=" + message + " threw exception: " + exception.ToString());
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the whole settings dictionary of the first matching plugin and then persists
        /// it. False is returned only when no loaded plugin has that Guid; an exception from
        /// SavePluginSettings propagates to the caller instead.
        /// </summary>
        public bool SetPluginSettings(string pluginGuid, Dictionary<string, string> settings)
        {
            foreach (ElnoToPlugin plugin in ServerState.Plugins.LoadedPlugins)
            {
                if (plugin.Guid.ToLower() != pluginGuid.ToLower())
                {
                    continue;
                }
                plugin.Settings = settings;
                ServerState.Plugins.SavePluginSettings(plugin);
                return true;
            }
            return false;
        }

        /// <summary>
        /// First of many methods with this shape. While the agent host runs, the call goes to the
        /// foreground aggregator's client through Exec, which retries; after three failures it
        /// restarts the aggregator, stops the host and yields default, here 0. Otherwise
        /// ITunesManager changes the played count locally.
        /// </summary>
        public int IncrementPlayCount(ulong persistentID)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, int>(id => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.IncrementPlayCount(id), persistentID);
            }
            return ITunesManager.IncrementPlayedCount(persistentID);
        }

        public bool DownloadPodcastEpisode(CachedFile cachedFile)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<CachedFile, bool>(file => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.DownloadPodcastEpisode(file), cachedFile);
            }
            return ITunesManager.DownloadPodcastEpisode(cachedFile);
        }

        /// <summary>
        /// start and end pass unchanged to either the forwarded call or ITunesManager.SearchFiles.
        /// SearchTracksPagedCount answers the total for the same text and search kind, so a client
        /// can compute how many pages to request.
        /// </summary>
        public List<CachedFile> SearchTracksPaged(string strSearch, iTunesSearch search, int start, int end)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<string, iTunesSearch, int, int, List<CachedFile>>((text, kind, first, last) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.SearchTracksPaged(text, kind, first, last), strSearch, search, start, end);
            }
            return ITunesManager.SearchFiles(strSearch, search, start, end);
        }

        public int SearchTracksPagedCount(string strSearch, iTunesSearch search)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<string, iTunesSearch, int>((text, kind) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.SearchTracksPagedCount(text, kind), strSearch, search);
            }
            return ITunesManager.CountSearchResults(strSearch, search);
        }

        /// <summary>
        /// Void commands use the parameterless Exec. When it runs out of retries it stops the host
        /// and returns normally, so the caller sees no failure.
        /// </summary>
        public void UpdatePodFeeds()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.UpdatePodFeeds());
            }
            else
            {
                ITunesManager.UpdatePodcastFeeds();
            }
        }

        public void UpdateiPod()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.UpdateiPod());
            }
            else
            {
                ITunesManager.UpdateIPods();
            }
        }

        public void EjectiPod()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.EjectiPod());
            }
            else
            {
                ITunesManager.EjectIPods();
            }
        }

        /// <summary>
        /// Without the host, the refresh goes to ITunesLibraryAgent.RequestRefresh. That is the
        /// only local branch in this group that talks to the library agent instead of
        /// ITunesManager.
        /// </summary>
        public void ForceRefreshPlaylists()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.ForceRefreshPlaylists());
            }
            else
            {
                ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().RequestRefresh();
            }
        }

        /// <summary>
        /// Locally, the path must belong to a configured watch folder and exist on disk, otherwise
        /// a log line is written and false is returned. The track is removed from iTunes when the
        /// cached-file index knows the path, then the file is deleted and dropped from the index.
        /// Any exception there is logged and returns false, which can leave the iTunes track
        /// removed while the file still exists.
        /// </summary>
        public bool DeleteFile(string fileName)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<string, bool>(name => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.DeleteFile(name), fileName);
            }
            WatchFolder folder = ServerState.WatchFolders.GetWatchFolder(fileName);
            if (folder == null)
            {
                Logger.LogVerbose("File does not belong to a watchfolder: " + fileName);
                return false;
            }
            if (!File.Exists(fileName))
            {
                Logger.LogVerbose("File does not exist: " + fileName);
                return false;
            }
            if (!ServerState.AgentHost.GetAgent<FolderWatchAgent>().MatchesSkipList(new FileInfo(fileName)) && !ServerState.AgentHost.GetAgent<FolderWatchAgent>().IsOutsideAcceptList(new FileInfo(fileName)) && !ServerState.AgentHost.GetAgent<FolderWatchAgent>().IsNotConvertible(new FileInfo(fileName)))
            {
                Logger.LogVerbose("File is not in use, deleting: " + fileName);
            }
            try
            {
                // A null result means the path is not in the index, so no iTunes track is touched
                // and only the disk file and index entry are handled.
                CachedFile cachedFile = ServerState.CachedFiles.GetFileByPath(fileName, CachedFileDetailLevel.Basic);
                if (cachedFile != null)
                {
                    Logger.LogVerbose("File is imported into iTunes, removing: " + fileName + "...");
                    ITunesManager.DeleteTrack(cachedFile);
                }
                // The index entry is removed only after File.Delete returns. If the delete throws,
                // the index still lists the file, matching what is on disk.
                File.Delete(fileName);
                ServerState.CachedFiles.RemoveFromIndex(fileName);
                Logger.LogVerbose("File deleted successfully: " + fileName);
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("elnoTo unable to delete remote file: " + fileName + ", exception: " + exception.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// A failure in the message store is logged and turned into a null result rather than a
        /// fault.
        /// </summary>
        public List<Message> GetMessages(int messages)
        {
            try
            {
                return ServerState.Messages.GetMessages(messages);
            }
            catch (Exception exception)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(96197) + exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// Locally, each check logs and returns false before anything moves. The source and
        /// destination must each resolve to a watch folder, the source must exist, and neither path
        /// may match the folder watcher's skip list. The move itself is done by
        /// ITunesManager.MoveCachedFile, and any exception from it is logged and becomes false.
        /// </summary>
        public bool MoveFile(string fileName, string newName)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<string, string, bool>((source, destination) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.MoveFile(source, destination), fileName, newName);
            }
            WatchFolder folder = ServerState.WatchFolders.GetWatchFolder(fileName);
            // Both watch-folder lookups run before either null check, so the destination is
            // resolved even when the source then turns out not to qualify.
            WatchFolder destinationFolder = ServerState.WatchFolders.GetWatchFolder(newName);
            if (folder == null)
            {
                Logger.LogVerbose("MoveFile: File does not belong to a watchfolder: " + fileName);
                return false;
            }
            if (destinationFolder == null)
            {
                Logger.LogVerbose("MoveFile: Destination folder is not a watchfolder: " + fileName + " to " + newName);
                return false;
            }
            if (!File.Exists(fileName))
            {
                Logger.LogVerbose("MoveFile: File does not exist: " + fileName);
                return false;
            }
            if (ServerState.AgentHost.GetAgent<FolderWatchAgent>().MatchesSkipList(new FileInfo(fileName)))
            {
                Logger.LogVerbose("MoveFile: No permission to move file: " + fileName);
                return false;
            }
            // The skip-list test is applied to the new name as well, so a file cannot be moved
            // onto a path the watcher is told to skip.
            if (ServerState.AgentHost.GetAgent<FolderWatchAgent>().MatchesSkipList(new FileInfo(newName)))
            {
                Logger.LogVerbose("MoveFile: No permission to write to new name: " + newName);
                return false;
            }
            try
            {
                ITunesManager.MoveCachedFile(fileName, newName);
                Logger.LogVerbose("MoveFile: File moved successfully: " + fileName + " to " + newName);
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("MoveFile: elnoTo unable to move remote file: " + fileName + " to " + newName + ", exception: " + exception.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forwarded or local, cachedFile, the artwork flag and the optional bytes reach the tag
        /// writer unchanged, and its TaggingError is the result.
        /// </summary>
        public TaggingError UpdateiTunesTrack(CachedFile cachedFile, bool updateArtwork, byte[] optionalArtwork)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<CachedFile, bool, byte[], TaggingError>((file, artworkFlag, artwork) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.UpdateiTunesTrack(file, artworkFlag, artwork), cachedFile, updateArtwork, optionalArtwork);
            }
            return ITunesManager.WriteTrackTags(cachedFile, updateArtwork, optionalArtwork);
        }

        public Dictionary<ParameterNames, string> GetParameters()
        {
            return ServerState.Config.GetParameters();
        }

        public string GetParameter(ParameterNames name)
        {
            return ServerState.Config.GetParameter(name);
        }

        /// <summary>
        /// On any transport other than a named pipe, a parameter listed in CredentialParameters is
        /// not stored: the loop logs a warning and returns before Config.SetParameter. Named-pipe
        /// channels store every parameter. After a value is stored, a running host's foreground
        /// side gets ForceRefreshParameters so it picks the value up too.
        /// </summary>
        public void SetParameter(ParameterNames name, string value)
        {
            // net.pipe is WCF's machine-local transport, so this comparison separates local
            // callers from network ones, which is the only point where credential writes are let
            // through.
            if (!OperationContext.Current.Channel.LocalAddress.Uri.Scheme.Equals(Uri.UriSchemeNetPipe))
            {
                foreach (ParameterNames credential in ServerState.Config.CredentialParameters)
                {
                    if (credential != name)
                    {
                        continue;
                    }
                    Logger.LogVerbose("Updating credentials for " + name + "! It is strongly recommended you use HTTPS for all connections so that they are not transmitted over the network in clear text!");
                    return;
                }
            }
            ServerState.Config.SetParameter(name, value);
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.ForceRefreshParameters());
            }
        }

        /// <summary>
        /// The code is validated for the fixed user name "User" first, and an invalid one returns
        /// InvalidKey with no state changed. Only when activation reports None is the code saved
        /// under ParameterNames.lc and the activation monitor refreshed. Any other ActivationError
        /// is returned unchanged with nothing saved. If the library agent is then Idle, all agents
        /// are rerun in the background under the new license state.
        /// </summary>
        public ActivationError SetLicenseKey(string licenseCode)
        {
            bool valid = new LicenseChecker().ValidateLicense("User", licenseCode);
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(98094) + valid);
            if (!valid)
            {
                return ActivationError.InvalidKey;
            }
            ActivationError error = ServerState.LicenseState.ActivateLicense(licenseCode);
            if (error == ActivationError.None)
            {
                ServerState.Config.SetParameter(ParameterNames.lc, licenseCode);
                Logger.LogVerbose("License code activated, forcing library rescan.");
                ServerState.AgentHost.GetAgent<ActivationMonitorAgent>().RefreshActivation();
                if (ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().Status.State == AgentStatus.AgentStates.Idle)
                {
                    Logger.LogVerbose("Licence code upgrade caused privileged agent to be upgraded, rescanning library");
                    ServerState.AgentHost.RunAgentsInBackground(true);
                }
            }
            return error;
        }

        public FunctionCapabilities GetLicenseFunctionCapabilities()
        {
            return ServerState.LicenseState.Capabilities;
        }

        /// <summary>
        /// Registers the calling session for callbacks unless clientType equals either of two
        /// excluded types loaded from embedded resources. Excluded clients still get the version
        /// string but are never added to clients, never receive events, and keep a null clientInfo.
        /// OperationContext.Current exists only while an operation runs, so the callback channel
        /// has to be captured here. Doing the check and the Add under lock(clients) keeps
        /// concurrent connects from corrupting the shared dictionary.
        /// </summary>
        public string ConnectEx(string strUser, string strClient, bool receivesEvents, string clientType)
        {
            lock (clients)
            {
                if (clientType != EmbeddedResourceLoader.GetCachedString(84907) && clientType != EmbeddedResourceLoader.GetCachedString(84955))
                {
                    this.callback = OperationContext.Current.GetCallbackChannel<IElnoToCallback>();
                    this.clientInfo = new WCFClientInfo(strUser, strClient, OperationContext.Current.SessionId, receivesEvents, clientType);
                    Logger.LogVerbose("Client connected: " + this.clientInfo.ToString());
                    clients.Add(this.clientInfo, this.callback);
                }
            }
            return Common.ConfigurationStatic.Version;
        }

        /// <summary>
        /// Same as ConnectEx with receivesEvents set to true and a client type read from embedded
        /// resources.
        /// </summary>
        public string Connect(string strUser, string strClient)
        {
            return this.ConnectEx(strUser, strClient, true, EmbeddedResourceLoader.GetCachedString(84970));
        }

        /// <summary>
        /// Removes this session's client entry and its playlist interests under the shared lock.
        /// clientInfo itself is not cleared, so a second call only repeats removals of keys that
        /// are already gone, which Dictionary.Remove treats as a no-op.
        /// </summary>
        public void Disconnect()
        {
            if (this.clientInfo != null)
            {
                lock (clients)
                {
                    clients.Remove(this.clientInfo);
                    playlistInterests.Remove(this.clientInfo.SessionID);
                }
                Logger.LogVerbose("Client disconnected: " + this.clientInfo.ToString());
            }
        }

        /// <summary>
        /// Convenience form that reports DeleteReason.None.
        /// </summary>
        public static void NotifyTrackAction(Common.Action action, CachedFile cachedFile, int index, CachedFileStatus status)
        {
            NotifyTrackActionWithReason(action, cachedFile, index, status, DeleteReason.None);
        }

        /// <summary>
        /// Broadcasts a track change to every registered client whose ReceivesEvents is set.
        /// Clients whose callback throws are collected in failed and removed after the loop,
        /// because removing from clients while enumerating its Keys would break the enumerator.
        /// Their playlist interests are dropped as well. The whole broadcast holds the clients
        /// lock, so a slow callback also delays other notifiers, ConnectEx and Disconnect.
        /// </summary>
        public static void NotifyTrackActionWithReason(Common.Action action, CachedFile cachedFile, int index, CachedFileStatus status, DeleteReason reason)
        {
            List<WCFClientInfo> failed = new List<WCFClientInfo>();
            lock (clients)
            {
                foreach (WCFClientInfo info in clients.Keys)
                {
                    if (!info.ReceivesEvents)
                    {
                        continue;
                    }
                    try
                    {
                        IElnoToCallback clientCallback = clients[info];
                        if (clientCallback != null)
                        {
                            clientCallback.OnTrackAction(action, cachedFile, index, status, reason);
                        }
                    }
                    catch (Exception)
                    {
                        failed.Add(info);
                    }
                }
                // Removal happens after the loop and still inside the lock, so no new session can
                // be added between finding a dead channel and dropping it.
                foreach (WCFClientInfo info in failed)
                {
                    clients.Remove(info);
                    playlistInterests.Remove(info.SessionID);
                }
            }
        }

        /// <summary>
        /// A playlistID of 0 goes to every client that receives events. For any other ID,
        /// recipients are chosen by session: each session that has an entry in playlistInterests
        /// and a matching connected client is called, and the IDs stored in its list are not
        /// compared here. A throwing callback is only logged and the client stays registered; no
        /// notifier in this class removes clients on this path.
        /// </summary>
        public static void NotifyPlaylistChanged(Common.Action action, ulong playlistID, ulong trackID, CachedFile cachedFile)
        {
            lock (clients)
            {
                if (playlistID == 0L)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(84830));
                    foreach (WCFClientInfo info in clients.Keys)
                    {
                        if (!info.ReceivesEvents)
                        {
                            continue;
                        }
                        try
                        {
                            IElnoToCallback clientCallback = clients[info];
                            if (clientCallback != null)
                            {
                                clientCallback.OnPlaylistChange(action, playlistID, trackID, cachedFile);
                            }
                        }
                        catch (Exception)
                        {
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(84736) + info.SessionID);
                        }
                    }
                }
                else
                {
                    // Each interested session ID is matched against clients by SessionID. For
                    // example, with interests for S1 and S2 and connected clients S1 and S3, only
                    // S1 gets a callback: S2 has no client and S3 has no interest.
                    foreach (string sessionId in playlistInterests.Keys)
                    {
                        foreach (WCFClientInfo info in clients.Keys)
                        {
                            if ((info.SessionID != sessionId) || !info.ReceivesEvents)
                            {
                                continue;
                            }
                            try
                            {
                                IElnoToCallback clientCallback = clients[info];
                                if (clientCallback != null)
                                {
                                    clientCallback.OnPlaylistChange(action, playlistID, trackID, cachedFile);
                                }
                            }
                            catch (Exception)
                            {
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(84736) + sessionId);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends a text message to every event-receiving client. DateTime.Now is read at each
        /// callback, so clients later in the loop can get a slightly later time. Failing clients
        /// are dropped from clients only; their playlistInterests entry stays until Disconnect or
        /// UnRegisterPlaylistInterests removes it.
        /// </summary>
        public static void NotifyStatusMessage(string message)
        {
            List<WCFClientInfo> failed = new List<WCFClientInfo>();
            lock (clients)
            {
                foreach (WCFClientInfo info in clients.Keys)
                {
                    if (!info.ReceivesEvents)
                    {
                        continue;
                    }
                    try
                    {
                        IElnoToCallback clientCallback = clients[info];
                        if (clientCallback != null)
                        {
                            clientCallback.OnStatusMessage(DateTime.Now, message);
                        }
                    }
                    catch (Exception)
                    {
                        failed.Add(info);
                    }
                }
                foreach (WCFClientInfo info in failed)
                {
                    clients.Remove(info);
                }
            }
        }

        /// <summary>
        /// Same broadcast-and-prune pattern as NotifyStatusMessage, carrying no data: clients are
        /// only told that the sync server list changed and must fetch it themselves, for instance
        /// with GetServers.
        /// </summary>
        public static void NotifySyncServersChanged()
        {
            List<WCFClientInfo> failed = new List<WCFClientInfo>();
            lock (clients)
            {
                foreach (WCFClientInfo info in clients.Keys)
                {
                    if (!info.ReceivesEvents)
                    {
                        continue;
                    }
                    try
                    {
                        IElnoToCallback clientCallback = clients[info];
                        if (clientCallback != null)
                        {
                            clientCallback.OnSyncServersChange();
                        }
                    }
                    catch (Exception)
                    {
                        failed.Add(info);
                    }
                }
                foreach (WCFClientInfo info in failed)
                {
                    clients.Remove(info);
                }
            }
        }

        /// <summary>
        /// Same pattern, passing the changed subscription object. Failing clients are removed from
        /// clients but not from playlistInterests.
        /// </summary>
        public static void NotifySyncSubscriptionChanged(SyncSubscription subscription)
        {
            List<WCFClientInfo> failed = new List<WCFClientInfo>();
            lock (clients)
            {
                foreach (WCFClientInfo info in clients.Keys)
                {
                    if (!info.ReceivesEvents)
                    {
                        continue;
                    }
                    try
                    {
                        IElnoToCallback clientCallback = clients[info];
                        if (clientCallback != null)
                        {
                            clientCallback.OnSyncSubscriptionChange(subscription);
                        }
                    }
                    catch (Exception)
                    {
                        failed.Add(info);
                    }
                }
                foreach (WCFClientInfo info in failed)
                {
                    clients.Remove(info);
                }
            }
        }

        /// <summary>
        /// Same pattern for conversion changes. Like NotifyTrackActionWithReason, it removes a
        /// failing client's playlist interests as well as its client entry.
        /// </summary>
        public static void NotifyConversionChanged(Common.Action action, Conversion conversion)
        {
            List<WCFClientInfo> failed = new List<WCFClientInfo>();
            lock (clients)
            {
                foreach (WCFClientInfo info in clients.Keys)
                {
                    if (!info.ReceivesEvents)
                    {
                        continue;
                    }
                    try
                    {
                        IElnoToCallback clientCallback = clients[info];
                        if (clientCallback != null)
                        {
                            clientCallback.OnConversionChange(action, conversion);
                        }
                    }
                    catch (Exception)
                    {
                        failed.Add(info);
                    }
                }
                foreach (WCFClientInfo info in failed)
                {
                    clients.Remove(info);
                    playlistInterests.Remove(info.SessionID);
                }
            }
        }

        /// <summary>
        /// Returns every cached file with the given status from the store. A null result means the
        /// store threw; the exception is only logged.
        /// </summary>
        public List<CachedFile> GetCachedFileMatchingStatus(CachedFileStatus status, int max, bool fShowClearedConversions)
        {
            try
            {
                return ServerState.CachedFiles.GetAllByStatus(status);
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("GetCachedFileWithBestMatchingCover exception: " + exception.ToString());
                return null;
            }
        }

        public List<Conversion> GetConversions()
        {
            return ServerState.Conversions.GetAllConversions();
        }

        /// <summary>
        /// Deletes a conversion record only when it exists and its status is none of Incomplete,
        /// AddedToItunesMediaComplete or Complete. For those three statuses, or an unknown guid,
        /// the call returns quietly. The log line is written before the null check, so it appears
        /// even when nothing is cleared.
        /// </summary>
        public void ClearConversion(string guid)
        {
            Conversion conversion = ServerState.Conversions.GetConversionByGuid(guid);
            Logger.LogVerbose("ClearConversion:: cleared conversion: " + guid);
            if (conversion == null)
            {
                return;
            }
            if (((conversion.Status == Conversion.Statuses.Incomplete) || (conversion.Status == Conversion.Statuses.AddedToItunesMediaComplete)) || (conversion.Status == Conversion.Statuses.Complete))
            {
                return;
            }
            ServerState.Conversions.DeleteConversion(guid);
        }

        /// <summary>
        /// Only an Incomplete conversion is acted on, by sending ConversionAgent a cancel request
        /// with its guid. This method itself neither changes nor deletes the record; any other
        /// status is just logged.
        /// </summary>
        public void CancelConversion(string guid)
        {
            Conversion conversion = ServerState.Conversions.GetConversionByGuid(guid);
            Logger.LogVerbose("CancelConversion:: cancelling conversion: " + guid);
            if (conversion == null)
            {
                return;
            }
            if (conversion.Status == Conversion.Statuses.Incomplete)
            {
                Logger.LogVerbose("CancelConversion:: sending cancel message to conversionAgent: ");
                ServerState.AgentHost.GetAgent<ConversionAgent>().RequestCancel(conversion.Guid);
            }
            else
            {
                Logger.LogVerbose("CancelConversion:: conversion not incomplete, ignoring..");
            }
        }

        /// <summary>
        /// Deletes, one guid at a time, each conversion the store returns for Statuses.Completed;
        /// the 0 beside the status is passed to the store as is.
        /// </summary>
        public void ClearConversionsCompleted()
        {
            foreach (Conversion conversion in ServerState.Conversions.GetConversionsByStatus(Conversion.Statuses.Completed, 0))
            {
                ServerState.Conversions.DeleteConversion(conversion.Guid);
            }
        }

        public List<string> GetConversionProfiles()
        {
            return ServerState.AgentHost.GetAgent<ConversionAgent>().ListPresets();
        }

        public bool IsHandbrakeInstalled()
        {
            return ServerState.AgentHost.GetAgent<ConversionAgent>().IsHandbrakeInstalled;
        }

        /// <summary>
        /// Receives the port of a foreground WCF endpoint. Only when AgentHost.Start reports
        /// success is the aggregator given that port and started. From then on, methods that test
        /// IsRunning forward their work through this aggregator.
        /// </summary>
        public void ForegroundTakeoverAgents(int wcfPort)
        {
            if (ServerState.AgentHost.Start())
            {
                ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundPort = wcfPort;
                ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Start();
            }
        }

        /// <summary>
        /// Counterpart of ForegroundTakeoverAgents: the aggregator gets Restart(true) and then the
        /// host is stopped. Each Exec helper ends with these same two calls when its retries run
        /// out, and AgentStart uses this method when a privileged agent is requested.
        /// </summary>
        public void ForegroundGivebackAgents()
        {
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
        }

        /// <summary>
        /// Writes the new state into the shared server status and broadcasts the whole status
        /// object straight away.
        /// </summary>
        public static void SetServerStatus(ElnoToStatus status)
        {
            ServerState.ServerStatus.elnoToStatus = status;
            NotifyCurrentStatus();
        }

        public List<string> GetConverters()
        {
            return ITunesManager.Messages;
        }

        public static void NotifyCurrentStatus()
        {
            NotifyStatusChanged(ServerState.ServerStatus);
        }

        /// <summary>
        /// ServerState.UpdateStatus runs inside the clients lock before the broadcast.
        /// NotifyCurrentStatus passes ServerState.ServerStatus itself, so in that case clients
        /// receive the freshly updated object. Clients whose callback throws are logged and removed
        /// from clients.
        /// </summary>
        public static void NotifyStatusChanged(Status status)
        {
            List<WCFClientInfo> failed = new List<WCFClientInfo>();
            lock (clients)
            {
                ServerState.UpdateStatus();
                foreach (WCFClientInfo info in clients.Keys)
                {
                    if (!info.ReceivesEvents)
                    {
                        continue;
                    }
                    try
                    {
                        IElnoToCallback clientCallback = clients[info];
                        if (clientCallback != null)
                        {
                            clientCallback.OnStatusChange(status);
                        }
                    }
                    catch (Exception)
                    {
                        Logger.LogVerbose("An exception occurred talking to callback service, user " + info.SessionID + " has been disconnected!");
                        failed.Add(info);
                    }
                }
                foreach (WCFClientInfo info in failed)
                {
                    clients.Remove(info);
                }
            }
        }

        /// <summary>
        /// Each event is numbered before it is broadcast. The counter increments under
        /// lock(typeof(ServerState)), so concurrent callers get distinct, increasing IDs; after
        /// process start the first three events carry 1, 2 and 3. The ID is written into the
        /// caller's AgentStatus object. Logging happens outside both locks, and clients whose
        /// callback throws are removed.
        /// </summary>
        public static void NotifyAgentStatusChanged(AgentStatus agentStatus)
        {
            lock (typeof(ServerState))
            {
                agentEventCounter = agentEventCounter + 1;
                agentStatus.EventID = agentEventCounter;
            }
            Logger.LogVerbose("Agent " + agentStatus.AgentName + " State Changed: " + agentStatus.State.ToString() + ", Progress: " + agentStatus.Progress + " EventID: " + agentStatus.EventID);
            List<WCFClientInfo> failed = new List<WCFClientInfo>();
            lock (clients)
            {
                foreach (WCFClientInfo info in clients.Keys)
                {
                    if (info.ReceivesEvents)
                    {
                        try
                        {
                            IElnoToCallback clientCallback = clients[info];
                            if (clientCallback != null)
                            {
                                clientCallback.OnAgentStatusChange(agentStatus);
                            }
                        }
                        catch (Exception)
                        {
                            Logger.LogVerbose("An exception occurred talking to callback service, user " + info.SessionID + " has been disconnected!");
                            failed.Add(info);
                        }
                    }
                }
                foreach (WCFClientInfo info in failed)
                {
                    clients.Remove(info);
                }
            }
        }

        /// <summary>
        /// Builds one status list for agents on both sides. When the host runs, the foreground side
        /// is asked once for its statuses. For each local agent in the Packed category but not the
        /// Minimal one, the remote entries whose AgentName equals its ClassName are used; every
        /// other agent contributes its local Status. Example: local Packed agent A, local agent B
        /// and remote entries A and X give remote A plus local B, and X is left out because no
        /// local agent matches it.
        /// </summary>
        public List<AgentStatus> AgentStatuses()
        {
            List<AgentStatus> statuses = new List<AgentStatus>();
            List<AgentStatus> remoteStatuses = null;
            if (ServerState.AgentHost.IsRunning)
            {
                remoteStatuses = Exec<List<AgentStatus>>(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.AgentStatuses());
            }
            foreach (AgentBase agent in ServerState.AgentHost.Agents.Values)
            {
                if (ServerState.AgentHost.IsRunning && agent.Categories.BitCheck(AgentBase.AgentKind.Packed) && !agent.Categories.BitCheck(AgentBase.AgentKind.Minimal))
                {
                    // If the forwarded call returned null, for example after Exec gave up, the
                    // packed agents are simply absent from the result rather than shown with local
                    // statuses.
                    if (remoteStatuses != null)
                    {
                        foreach (AgentStatus remoteStatus in remoteStatuses)
                        {
                            if (remoteStatus.AgentName == agent.ClassName)
                            {
                                statuses.Add(remoteStatus);
                            }
                        }
                    }
                }
                else
                {
                    statuses.Add(agent.Status);
                }
            }
            return statuses;
        }

        /// <summary>
        /// A null folder yields an empty list rather than null. Pages come from the cached-file
        /// store at Basic detail. The virtual-folder log line is written whenever the server is not
        /// initialized or the store returned null, and the list, possibly null, is returned as is.
        /// </summary>
        public IList<CachedFile> GetCachedFiles(WatchFolder watchFolder, int page, int pageCount)
        {
            if (watchFolder == null)
            {
                return new List<CachedFile>();
            }
            if (ServerState.IsInitialized)
            {
                Logger.LogVerbose(string.Concat(new object[] { "WatchFolder: ", watchFolder.Folder, EmbeddedResourceLoader.GetCachedString(98204), page, EmbeddedResourceLoader.GetCachedString(98197), pageCount, EmbeddedResourceLoader.GetCachedString(5933) }));
            }
            IList<CachedFile> list = ServerState.CachedFiles.GetFolderFiles(watchFolder, CachedFileDetailLevel.Basic, page, pageCount);
            if (ServerState.IsInitialized && (list != null))
            {
                Logger.LogVerbose(string.Concat(new object[] { "WatchFolder: ", watchFolder.Folder, " returning ", list.Count, " items" }));
            }
            else
            {
                Logger.LogVerbose("WatchFolder: " + watchFolder.Folder + " is a virtual folder, no items returned");
            }
            return list;
        }

        /// <summary>
        /// A non-empty filename selects transcode maps by file; a null or empty one falls back to
        /// the persistentID. Both paths pass the client's IP, user agent, headers and count
        /// unchanged.
        /// </summary>
        public IList<TranscodeMap> GetAvailableTranscodeMaps(string filename, ulong persistentID, string sourceIP, string userAgent, string headers, int count)
        {
            if ((filename != null) && (filename != ""))
            {
                return TranscodeManager.SelectTranscodeMaps(filename, sourceIP, userAgent, headers, count);
            }
            return TranscodeManager.ResolveTranscodeMaps(persistentID, sourceIP, userAgent, headers, count);
        }

        /// <summary>
        /// Locally, a stored thumbnail is returned only when thumbnail is true and the cached
        /// record has one. Full-size requests, unknown IDs and records without a thumbnail all fall
        /// back to asking iTunes, but only while its status is Running; otherwise the result is
        /// null.
        /// </summary>
        public byte[] GetCachedFileArtwork(ulong persistentID, bool thumbnail)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, bool, byte[]>((id, thumb) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetCachedFileArtwork(id, thumb), persistentID, thumbnail);
            }
            CachedFile file = ServerState.CachedFiles.GetFileByPersistentId(persistentID, CachedFileDetailLevel.Artwork);
            if (((file != null) && thumbnail) && (file.ArtworkThumbnail != null))
            {
                return file.ArtworkThumbnail;
            }
            if (ServerState.ServerStatus.iTunesStatus == ITunesStatus.Running)
            {
                return ITunesManager.GetTrackArtwork(persistentID, thumbnail);
            }
            return null;
        }

        public bool SetCachedFileArtwork(ulong persistentID, byte[] image)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, byte[], bool>((id, data) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.SetCachedFileArtwork(id, data), persistentID, image);
            }
            return ITunesManager.SetTrackArtwork(persistentID, image);
        }

        /// <summary>
        /// Locally, the image is downloaded in this process and then applied with the same call
        /// SetCachedFileArtwork uses. A download that yields null returns false without touching
        /// the track.
        /// </summary>
        public bool SetCachedFileArtworkByURL(ulong persistentID, string url)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, string, bool>((id, address) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.SetCachedFileArtworkByURL(id, address), persistentID, url);
            }
            byte[] image = ImageUtils.DownloadWebImage(url);
            if (image != null)
            {
                return ITunesManager.SetTrackArtwork(persistentID, image);
            }
            return false;
        }

        public bool PlayFile(ulong trackPID, ulong playlist)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, ulong, bool>((track, list) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.PlayFile(track, list), trackPID, playlist);
            }
            return ITunesManager.PlayTrack(trackPID, playlist);
        }

        public bool PlayPlaylist(ulong playlistPersistentID)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, bool>(id => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.PlayPlaylist(id), playlistPersistentID);
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().PlayPlaylist(playlistPersistentID);
        }

        /// <summary>
        /// The local branch calls ITunesManager.TogglePlayPause rather than a separate play call.
        /// CreateTemporaryPlaylist calls this after Pause to resume from the chosen track.
        /// </summary>
        public void Play()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.Play());
            }
            else
            {
                ITunesManager.TogglePlayPause();
            }
        }

        public void FastForward()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.FastForward());
            }
            else
            {
                ITunesManager.FastForward();
            }
        }

        public void Rewind()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.Rewind());
            }
            else
            {
                ITunesManager.Rewind();
            }
        }

        public void NextTrack()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.NextTrack());
            }
            else
            {
                ITunesManager.NextTrack();
            }
        }

        /// <summary>
        /// duration is handed on unchanged as the argument to SetPlayerPosition, or to the
        /// foreground Seek when the host runs.
        /// </summary>
        public void Seek(int duration)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec<int>(position => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.Seek(position), duration);
            }
            else
            {
                ITunesManager.SetPlayerPosition(duration);
            }
        }

        public void PreviousTrack()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.PreviousTrack());
            }
            else
            {
                ITunesManager.PreviousTrack();
            }
        }

        public Dictionary<string, UPNPRendererDevice> GetUPNPRendererDevices()
        {
            return ServerState.AgentHost.GetAgent<DlnaRendererAgent>().KnownRenderers;
        }

        /// <summary>
        /// Like GetCachedFileDetails but with the playlist ID as an extra argument, which is passed
        /// to BuildCachedFile locally.
        /// </summary>
        public CachedFile GetCachedFileDetailsByPlaylist(ulong playlistID, ulong persistentID, CachedFileDetailLevel detail)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, ulong, CachedFileDetailLevel, CachedFile>((list, id, level) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetCachedFileDetailsByPlaylist(list, id, level), playlistID, persistentID, detail);
            }
            return ITunesManager.BuildCachedFile(playlistID, persistentID, detail);
        }

        public CachedFile GetCachedFileDetails(ulong persistentID, CachedFileDetailLevel detail)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, CachedFileDetailLevel, CachedFile>((id, level) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetCachedFileDetails(id, level), persistentID, detail);
            }
            return ITunesManager.GetCachedFile(persistentID, detail);
        }

        public ulong ConvertTrack(ulong persistentID, string encoder)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, string, ulong>((id, encoderName) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.ConvertTrack(id, encoderName), persistentID, encoder);
            }
            return ITunesManager.ConvertTrack(persistentID, encoder);
        }

        public void Stop()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.Stop());
            }
            else
            {
                ITunesManager.StopPlayback();
            }
        }

        public void Pause()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.Pause());
            }
            else
            {
                ITunesManager.Pause();
            }
        }

        /// <summary>
        /// Only calls ItunesDialogState.TryConnect with false; nothing is returned to the client.
        /// </summary>
        public void Debug()
        {
            ItunesDialogState.TryConnect(false);
        }

        /// <summary>
        /// The metadata searches run in this process even while the host runs. Each passes null as
        /// the tagger's first argument and a fixed 100 as its last.
        /// </summary>
        public SearchMetadataResponse SearchMovieMetadata(string movieName, string language)
        {
            return ServerState.Tagger.SearchMovie(null, language, movieName, 100);
        }

        public SearchMetadataResponse SearchTVMetadata(string showName, string episodeID, int episodeNumber, int seasonNumber, string language, int seriesId)
        {
            return ServerState.Tagger.SearchTV(null, language, showName, episodeID, episodeNumber, seasonNumber, seriesId, 100);
        }

        public SearchMetadataResponse SearchTVSeries(string showName, string language)
        {
            return ServerState.Tagger.SearchTVSeries(showName, language, 100);
        }

        /// <summary>
        /// Returns whatever ShellRunner.RunCommand gives for filename. If it throws, the
        /// exception's message is returned in its place as the same string type, so callers cannot
        /// tell output from an error by the type alone.
        /// </summary>
        public string QTCheck(string filename)
        {
            try
            {
                return ServerState.ShellRunner.RunCommand(filename);
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        /// <summary>
        /// Forwarded when the host runs; otherwise the file name goes to
        /// ITunesManager.PrepareMp4Tagger, whose bool is the result.
        /// </summary>
        public bool OptimiseMP4(string filename)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<string, bool>(name => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.OptimiseMP4(name), filename);
            }
            return ITunesManager.PrepareMp4Tagger(filename);
        }

        /// <summary>
        /// Reloads configuration from storage. SetParameter calls the foreground client's method of
        /// this name after storing a value.
        /// </summary>
        public void ForceRefreshParameters()
        {
            ServerState.Config.Load();
        }

        /// <summary>
        /// Reads optional provider details from Provider.xml in the service install folder. IsSet
        /// becomes true as soon as the file exists, before parsing, so a file that fails to parse
        /// still gives IsSet true with whatever fields were filled before the error. Each of the
        /// four ProviderInfo nodes must be present, or SelectSingleNode returns null and InnerText
        /// throws into the catch. Provider.jpg is read only after the XML has loaded.
        /// </summary>
        public SystemBuilderInfo GetSystemBuilderInfo()
        {
            SystemBuilderInfo info = new SystemBuilderInfo {
                IsSet = false
            };
            try
            {
                FileInfo providerFile = new FileInfo(Path.Combine(Checks.elnoToServiceInstallFolder.FullName, "Provider.xml"));
                if (providerFile.Exists)
                {
                    info.IsSet = true;
                    XmlDocument document = new XmlDocument();
                    Logger.LogVerbose("Loading and Parsing " + providerFile.FullName + " for System OEM Data.....");
                    using (StreamReader reader = new StreamReader(providerFile.FullName))
                    {
                        // With XmlResolver null, external references in the file are not fetched.
                        // ProhibitDtd false lets a DOCTYPE be parsed instead of rejected.
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.ValidationType = ValidationType.None;
                        settings.ProhibitDtd = false;
                        settings.XmlResolver = null;
                        using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                        {
                            document.Load(xmlReader);
                            info.Provider = document.SelectSingleNode("ProviderInfo/Provider").InnerText;
                            info.Email = document.SelectSingleNode("ProviderInfo/Email").InnerText;
                            info.Phone = document.SelectSingleNode("ProviderInfo/Phone").InnerText;
                            info.Web = document.SelectSingleNode("ProviderInfo/Web").InnerText;
                            // LogoURL is always empty; the logo, when present, travels as raw
                            // bytes in Logo instead.
                            info.LogoURL = "";
                        }
                    }
                    FileInfo logoFile = new FileInfo(Path.Combine(Checks.elnoToServiceInstallFolder.FullName, "Provider.jpg"));
                    if (logoFile.Exists)
                    {
                        info.Logo = File.ReadAllBytes(logoFile.FullName);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("Error trying to parse Provider.xml: Exception: " + exception.ToString());
            }
            return info;
        }

        public List<NetworkShareUtils.NetResource> GetNetworkDrives()
        {
            return NetworkShareUtils.GetNetworkDrives();
        }

        /// <summary>
        /// Passes true as the final argument to NetworkShareUtils.ConnectNetworkDrive and returns
        /// its string result unchanged.
        /// </summary>
        public string ConnectNetworkDrive(string driveLetter, string UNCPath, string username, string password)
        {
            return NetworkShareUtils.ConnectNetworkDrive(driveLetter, UNCPath, username, password, true);
        }

        public string DisconnectNetworkDrive(string resourceName)
        {
            return NetworkShareUtils.DisconnectNetworkDrive(resourceName);
        }

        public DriveInfoPassive[] GetDrives()
        {
            return DriveInfoPassive.GetDrives();
        }

        public Shares GetLocalShares()
        {
            return new ShareEnumerator().GetLocalShares();
        }

        /// <summary>
        /// Errors such as access denied or a missing folder give an empty array instead of a fault;
        /// the exception is only logged.
        /// </summary>
        public DirectoryInfo[] GetDirectories(DirectoryInfo folder)
        {
            try
            {
                return folder.GetDirectories();
            }
            catch (Exception exception)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(98044) + exception.ToString());
                return new DirectoryInfo[0];
            }
        }

        /// <summary>
        /// UNC paths report Network without querying any drive. Otherwise DriveInfo is built from
        /// the path's drive letter, and any exception, for example from a malformed path, gives
        /// Unknown.
        /// </summary>
        public DriveType GetDriveType(string folder)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(folder);
                if (directory.IsUNC())
                {
                    return DriveType.Network;
                }
                return new DriveInfo(directory.DriveLetter()).DriveType;
            }
            catch (Exception)
            {
                return DriveType.Unknown;
            }
        }

        /// <summary>
        /// Removable and optical drive roots count as existing even when Directory.Exists would
        /// return false for them. The input is upper-cased and trimmed, then compared with each
        /// drive root both as given and with a trailing backslash. For example, "d:" becomes "D:",
        /// and the root "D:\" matches "D:" plus a backslash. Other paths rely on Directory.Exists
        /// with the original string, and any exception returns false.
        /// </summary>
        public bool DirectoryExists(string folder)
        {
            try
            {
                bool isRemovableRoot = false;
                string normalized = folder.ToUpper().Trim();
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    string root = drive.RootDirectory.FullName.ToUpper();
                    if ((root == normalized) || (root == normalized + @"\"))
                    {
                        if ((drive.DriveType == DriveType.CDRom) || (drive.DriveType == DriveType.Removable))
                        {
                            isRemovableRoot = true;
                        }
                    }
                }
                bool exists = isRemovableRoot || Directory.Exists(folder);
                Logger.LogVerbose(string.Concat(new object[] { EmbeddedResourceLoader.GetCachedString(97816), folder, EmbeddedResourceLoader.GetCachedString(97847), exists }));
                return exists;
            }
            catch (Exception exception)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(97826) + folder + EmbeddedResourceLoader.GetCachedString(97869) + exception.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns null when no library agent is registered, instead of failing on the call.
        /// </summary>
        public List<Playlist> GetPlaylists(int sourceID)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<int, List<Playlist>>(source => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetPlaylists(source), sourceID);
            }
            if (ServerState.AgentHost.GetAgent<ITunesLibraryAgent>() == null)
            {
                return null;
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetPlaylists(sourceID);
        }

        public List<CachedFile> GetTracksInPlaylist(ulong playlistID)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, List<CachedFile>>(id => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetTracksInPlaylist(id), playlistID);
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetFiles(playlistID, -1, -1);
        }

        /// <summary>
        /// All the paged playlist overloads funnel into GetTracksInPlaylistPagedDeltaWithFilterEx.
        /// They supply DateTime.MinValue when no change date is given, an empty filter when none is
        /// given, and null IP and user agent unless the Ex forms pass them.
        /// </summary>
        public List<CachedFile> GetTracksInPlaylistPagedDelta(ulong playlistID, int start, int end, DateTime onlyChangesSince)
        {
            return this.GetTracksInPlaylistPagedDeltaWithFilter(playlistID, start, end, onlyChangesSince, "");
        }

        public List<CachedFile> GetTracksInPlaylistPagedDeltaWithFilter(ulong playlistID, int start, int end, DateTime onlyChangesSince, string filter)
        {
            return this.GetTracksInPlaylistPagedDeltaWithFilterEx(playlistID, start, end, onlyChangesSince, filter, null, null);
        }

        public List<CachedFile> GetTracksInPlaylistPagedWithFilter(ulong playlistID, int start, int end, string filter)
        {
            return this.GetTracksInPlaylistPagedDeltaWithFilter(playlistID, start, end, DateTime.MinValue, filter);
        }

        public List<CachedFile> GetTracksInPlaylistPaged(ulong playlistID, int start, int end)
        {
            return this.GetTracksInPlaylistPagedDeltaWithFilterEx(playlistID, start, end, DateTime.MinValue, "", null, null);
        }

        public List<CachedFile> GetTracksInPlaylistPagedEx(ulong playlistID, int start, int end, string sourceIP, string userAgent)
        {
            return this.GetTracksInPlaylistPagedDeltaWithFilterEx(playlistID, start, end, DateTime.MinValue, "", sourceIP, userAgent);
        }

        /// <summary>
        /// Forwarded or local, every argument reaches GetFilesFiltered unchanged. With the
        /// UsageLogging parameter on, the local result is also serialized into the log, which grows
        /// with the page size.
        /// </summary>
        public List<CachedFile> GetTracksInPlaylistPagedDeltaWithFilterEx(ulong playlistID, int start, int end, DateTime onlyChangesSince, string filter, string sourceIP, string userAgent)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, int, int, DateTime, string, string, string, List<CachedFile>>((id, first, last, since, text, ip, agent) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetTracksInPlaylistPagedDeltaWithFilterEx(id, first, last, since, text, ip, agent), playlistID, start, end, onlyChangesSince, filter, sourceIP, userAgent);
            }
            List<CachedFile> list = ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetFilesFiltered(playlistID, start, end, onlyChangesSince, filter, sourceIP, userAgent);
            if (ServerState.Config.GetBoolParameter(ParameterNames.UsageLogging))
            {
                Logger.LogVerbose("GetTracksInPlaylistPagedDelta:: results for playlist " + playlistID + " start:" + start + " end:" + end);
                Logger.LogVerbose("GetTracksInPlaylistPagedDelta:: results: " + Utils.TestSerialise<List<CachedFile>>(list));
            }
            return list;
        }

        /// <summary>
        /// The grouped variants differ only in which library-agent overload they reach. The string
        /// arrays in the Results forms and the filter are passed through without inspection.
        /// </summary>
        public PlaylistGroupedReply GetTracksInPlaylistGrouped(ulong playlistID, GroupKind group, int start, int end)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, GroupKind, int, int, PlaylistGroupedReply>((id, kind, first, last) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetTracksInPlaylistGrouped(id, kind, first, last), playlistID, group, start, end);
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetGroupedTracks(playlistID, group, start, end);
        }

        public PlaylistGroupedReply GetTracksInPlaylistGroupedWithFilter(ulong playlistID, GroupKind group, int start, int end, string filter)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, GroupKind, int, int, string, PlaylistGroupedReply>((id, kind, first, last, text) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetTracksInPlaylistGroupedWithFilter(id, kind, first, last, text), playlistID, group, start, end, filter);
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetGroupedTracks(playlistID, group, start, end, filter);
        }

        public PlaylistGroupedReply GetTracksInPlaylistGroupedResults(ulong playlistID, GroupKind group, string[] parameters, int start, int end)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, GroupKind, string[], int, int, PlaylistGroupedReply>((id, kind, values, first, last) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetTracksInPlaylistGroupedResults(id, kind, values, first, last), playlistID, group, parameters, start, end);
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetGroupedTracksByValues(playlistID, group, parameters, start, end);
        }

        public PlaylistGroupedReply GetTracksInPlaylistGroupedResultsEx(ulong playlistID, GroupKind group, string[] parameters, int start, int end, string sourceIP, string userAgent)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, GroupKind, string[], int, int, string, string, PlaylistGroupedReply>((id, kind, values, first, last, ip, agent) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetTracksInPlaylistGroupedResultsEx(id, kind, values, first, last, ip, agent), playlistID, group, parameters, start, end, sourceIP, userAgent);
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetGroupedTracksByValues(playlistID, group, parameters, start, end, sourceIP, userAgent);
        }

        /// <summary>
        /// Any exception, including one from looking up the web server agent or its host, is logged
        /// and swallowed, so this call never faults for the client.
        /// </summary>
        public void RegisterUserAgentForIPAddress(string ipAddress, string userAgent)
        {
            try
            {
                Logger.LogVerbose("elnoTo.WCF.RegisterUserAgentForIPAddress:: registering ipAddr: " + ipAddress + " with UserAgent: " + userAgent);
                ServerState.AgentHost.GetAgent<WebServerAgent>().WebServerHost.RegisterUserAgentForIPAddress(ipAddress, userAgent);
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("RegisterUserAgentForIPAddress exception" + exception.ToString());
            }
        }

        public List<string> GetLastKnownUserAgents()
        {
            return ServerState.AgentHost.GetAgent<WebServerAgent>().WebServerHost.RememberedKnownUserAgents;
        }

        /// <summary>
        /// The folder is registered first. Its path is then given a trailing directory separator,
        /// turning "C:\Music" into "C:\Music\", before the matching cache entries are removed, and
        /// failures in that cleanup are only logged. A rescan starts unless the folder's ScanMode
        /// is Metadata.
        /// </summary>
        public void AddWatchFolder(WatchFolder watchFolder)
        {
            ServerState.WatchFolders.AddWatchFolder(watchFolder);
            try
            {
                string folder = watchFolder.Folder;
                if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    folder = folder + Path.DirectorySeparatorChar;
                }
                this.CacheRemoveBeginningWith(folder);
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("Could not clean cache folders with new watchfolder: " + exception.ToString());
            }
            if (watchFolder.ScanMode != ScanMode.Metadata)
            {
                ServerState.AgentHost.GetAgent<FolderWatchAgent>().RescanFolder(watchFolder);
            }
        }

        public void DeleteWatchFolder(WatchFolder watchFolder)
        {
            ServerState.WatchFolders.RemoveWatchFolder(watchFolder);
        }

        /// <summary>
        /// Replacement is remove-then-add keyed by the old folder name. Unlike AddWatchFolder, no
        /// cache cleanup or rescan happens here.
        /// </summary>
        public void UpdateWatchFolder(string oldFolderName, WatchFolder watchFolder)
        {
            ServerState.WatchFolders.RemoveWatchFolder(new WatchFolder(oldFolderName));
            ServerState.WatchFolders.AddWatchFolder(watchFolder);
        }

        /// <summary>
        /// A null parent returns the top-level watch folders copied into a new list; otherwise the
        /// cached-file store supplies the subfolders. Any exception gives null.
        /// </summary>
        public IList<WatchFolder> GetVirtualWatchFolders(WatchFolder ParentWatchFolder)
        {
            try
            {
                if (ParentWatchFolder == null)
                {
                    IList<WatchFolder> list = new List<WatchFolder>();
                    foreach (WatchFolder current in ServerState.WatchFolders.WatchFolders)
                    {
                        list.Add(current);
                    }
                    return list;
                }
                return ServerState.CachedFiles.GetSubFolders(ParentWatchFolder);
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("GetVirtualWatchFolders exception" + exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// -1 is returned when no library agent is registered. Otherwise the count comes from
        /// CountFilesSince with the given date.
        /// </summary>
        public int GetTracksInPlaylistCountDelta(ulong playlistID, DateTime onlyChangesSince)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, DateTime, int>((id, since) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetTracksInPlaylistCountDelta(id, since), playlistID, onlyChangesSince);
            }
            if (ServerState.AgentHost.GetAgent<ITunesLibraryAgent>() == null)
            {
                return -1;
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().CountFilesSince(playlistID, onlyChangesSince);
        }

        /// <summary>
        /// Same -1 convention as the delta count when no library agent is registered.
        /// </summary>
        public int GetTracksInPlaylistCount(ulong playlistID)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, int>(id => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetTracksInPlaylistCount(id), playlistID);
            }
            if (ServerState.AgentHost.GetAgent<ITunesLibraryAgent>() == null)
            {
                return -1;
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().CountFiles(playlistID);
        }

        /// <summary>
        /// The interest is also recorded in this process when the call is forwarded, so
        /// NotifyPlaylistChanged here can pick the session. Duplicates are not checked, so
        /// registering the same playlist twice adds it twice. The session ID comes from
        /// OperationContext, so this must run as a service operation on a sessionful channel.
        /// </summary>
        public void RegisterPlaylistInterest(ulong playlistID)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec<ulong>(id => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.RegisterPlaylistInterest(id), playlistID);
            }
            string sessionId = OperationContext.Current.SessionId;
            lock (clients)
            {
                List<ulong> list;
                if (playlistInterests.ContainsKey(sessionId))
                {
                    list = playlistInterests[sessionId];
                }
                else
                {
                    list = new List<ulong>();
                    playlistInterests.Add(sessionId, list);
                }
                list.Add(playlistID);
            }
        }

        /// <summary>
        /// Drops all of the session's interests at once; no single playlist can be removed. A
        /// session without interests returns with nothing changed.
        /// </summary>
        public void UnRegisterPlaylistInterests()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.UnRegisterPlaylistInterests());
            }
            string sessionId = OperationContext.Current.SessionId;
            lock (clients)
            {
                if (!playlistInterests.ContainsKey(sessionId))
                {
                    return;
                }
                playlistInterests.Remove(sessionId);
            }
        }

        public int CreatePlaylist(string strName)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<string, int>(name => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.CreatePlaylist(name), strName);
            }
            return ITunesManager.CreatePlaylist(strName);
        }

        /// <summary>
        /// Locally, playback stops, a playlist is built from trackids, its Shuffle flag is set and
        /// it is played. When trackToPlay is non-zero, playback is paused and NextTrack is called
        /// once for each ID before trackToPlay in the array, then Play resumes. For trackids [11,
        /// 22, 33] and trackToPlay 33, NextTrack runs twice; if trackToPlay is absent, it runs once
        /// per ID. These steps go through this class's own methods, each of which tests IsRunning
        /// again.
        /// </summary>
        public ulong CreateTemporaryPlaylist(ulong[] trackids, ulong trackToPlay, bool shuffle)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong[], ulong, bool, ulong>((ids, track, shuffled) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.CreateTemporaryPlaylist(ids, track, shuffled), trackids, trackToPlay, shuffle);
            }
            ITunesManager.StopPlayback();
            IITPlaylist playlist = ITunesManager.CreatePlaylistWithTracks(trackids);
            ulong playlistID = ITunesManager.GetPersistentIdFromObject<IITPlaylist>(playlist);
            playlist.Shuffle = shuffle;
            this.PlayPlaylist(playlistID);
            if (trackToPlay != 0L)
            {
                this.Pause();
                foreach (ulong trackID in trackids)
                {
                    if (trackID == trackToPlay)
                    {
                        break;
                    }
                    this.NextTrack();
                }
                this.Play();
            }
            return playlistID;
        }

        public bool AddTrackToPlaylist(int playlistID, ulong persistentID)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<int, ulong, bool>((list, id) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.AddTrackToPlaylist(list, id), playlistID, persistentID);
            }
            return ITunesManager.AddTrackToPlaylist(playlistID, persistentID);
        }

        /// <summary>
        /// The agent's FailureCode is converted to a number for the wire. -1 is returned only when
        /// an exception occurred, for example if the streaming agent lookup fails.
        /// </summary>
        public int TriggerStreamMyiTunesUpdate(bool connectionTest)
        {
            try
            {
                StreamingAgent agent = ServerState.AgentHost.GetAgent<StreamingAgent>();
                elnoTo.StreamMyiTunes.FailureCode code = agent.ReportStatus(elnoTo.StreamMyiTunes.Status.Running, connectionTest);
                return Convert.ToInt16(code);
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("TriggerStreamMyiTunesUpdate exception: " + exception.ToString());
            }
            return -1;
        }

        public bool AddURLToPlaylist(ulong playlistID, string URL)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, string, bool>((list, address) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.AddURLToPlaylist(list, address), playlistID, URL);
            }
            return ITunesManager.AddUrlToPlaylist(playlistID, URL);
        }

        public bool SubscribeToPodcast(string URL)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<string, bool>(address => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.SubscribeToPodcast(address), URL);
            }
            return ITunesManager.SubscribeToPodcast(URL);
        }

        public bool RemoveTrackFromPlaylist(ulong playlistID, ulong cachedFilePersistentID)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, ulong, bool>((list, id) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.RemoveTrackFromPlaylist(list, id), playlistID, cachedFilePersistentID);
            }
            return ITunesManager.RemoveTrackFromPlaylist(playlistID, cachedFilePersistentID);
        }

        /// <summary>
        /// Locally, the count returned is whatever RemoveMissingTracks reports for that one
        /// playlist.
        /// </summary>
        public int DeleteOrphanedTracksByPlaylist(ulong playlistID)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, int>(id => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.DeleteOrphanedTracksByPlaylist(id), playlistID);
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().RemoveMissingTracks(playlistID);
        }

        public int DeleteOrphanedTracks()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<int>(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.DeleteOrphanedTracks());
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().CountTracks();
        }

        /// <summary>
        /// Tagging runs in this process even while the host runs; the tagger is never reached
        /// through Exec. cf is tagged with the chosen service, series ID and language.
        /// </summary>
        public CachedFile AutoTagTV(CachedFile cf, string service, int seriesId, string language)
        {
            return ServerState.Tagger.TagFile(cf, service, seriesId, language);
        }

        public CachedFile AutoTagMovie(CachedFile cf, string service, string language)
        {
            return ServerState.Tagger.TagFileFromFileName(cf, service, language);
        }

        public void ResetTaggingServices()
        {
            ServerState.Tagger.ClearFaults();
        }

        public List<TagService> GetTaggingServices()
        {
            return ServerState.Tagger.TagServices;
        }

        public List<Language> GetTaggingLanguages()
        {
            return ServerState.Tagger.Languages;
        }

        public void SetVideoKind(ulong persistentID, VideoKinds videoKind)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec<ulong, VideoKinds>((id, kind) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.SetVideoKind(id, kind), persistentID, videoKind);
            }
            else
            {
                ITunesManager.SetVideoKind(persistentID, videoKind);
            }
        }

        public void SetTrackRating(ulong persistentID, int rating)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Exec<ulong, int>((id, value) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.SetTrackRating(id, value), persistentID, rating);
            }
            else
            {
                ITunesManager.SetTrackRating(persistentID, rating);
            }
        }

        /// <summary>
        /// Locally, the result starts as TaggingError.Nerror and keeps that value if TagMp4File
        /// throws. The exception is logged, and the completion line is written in both cases.
        /// </summary>
        public TaggingError UpdateVideoTrack(CachedFile cachedFile, bool UpdateImage, byte[] image, bool updateiTunMOVI)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<CachedFile, bool, byte[], bool, TaggingError>((file, imageFlag, data, moviFlag) => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.UpdateVideoTrack(file, imageFlag, data, moviFlag), cachedFile, UpdateImage, image, updateiTunMOVI);
            }
            TaggingError error = TaggingError.Nerror;
            Logger.LogVerbose("elnoTo.WCF.UpdateVideoTrack:: local tagging started...");
            try
            {
                error = ITunesManager.TagMp4File(cachedFile, UpdateImage, image, updateiTunMOVI);
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("elnoTo.WCF.UpdateVideoTrack:: local tagging exception:" + exception.ToString());
            }
            Logger.LogVerbose("elnoTo.WCF.UpdateVideoTrack:: local tagging complete");
            return error;
        }

        /// <summary>
        /// Always runs in this process, with a fresh MP4Tagger created for each call.
        /// </summary>
        public FileInfoMP4 GetFileInfoMP4(CachedFile cachedFile)
        {
            elnoTo.MP4.MP4Tagger tagger = new elnoTo.MP4.MP4Tagger();
            return tagger.GetMP4Resolution(cachedFile);
        }

        public Dictionary<string, List<Rating>> GetContentRatings()
        {
            return ServerState.RatingStore.Ratings;
        }

        /// <summary>
        /// Returns flag unchanged after a log line, so a caller can confirm a full round trip.
        /// </summary>
        public bool Ping(bool flag)
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(95249));
            return flag;
        }

        /// <summary>
        /// Forwarded when the host runs; otherwise ITunesManager.FetchFileTags returns the
        /// CachedFile it builds for the given one.
        /// </summary>
        public CachedFile GetTagsFromFile(CachedFile cachedFile)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<CachedFile, CachedFile>(file => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.GetTagsFromFile(file), cachedFile);
            }
            return ITunesManager.FetchFileTags(cachedFile);
        }

        /// <summary>
        /// The subscription, sync item and server calls go straight to ServerState stores with no
        /// forwarding to the foreground side.
        /// </summary>
        public List<SyncSubscription> GetSyncSubscriptions()
        {
            return ServerState.Subscriptions.GetAllSubscriptions();
        }

        public void AddSyncSubscription(SyncSubscription syncSubscription)
        {
            ServerState.Subscriptions.InsertSubscription(syncSubscription);
        }

        public void DeleteSyncSubscription(SyncSubscription syncSubscription)
        {
            ServerState.Subscriptions.DeleteSubscription(syncSubscription);
        }

        public void UpdateSyncSubscription(SyncSubscription syncSubscription)
        {
            ServerState.Subscriptions.UpdateSubscription(syncSubscription);
        }

        public void ResetSyncSubscription(string guid)
        {
            ServerState.Subscriptions.ResetSubscription(guid);
        }

        public List<SyncItem> GetSyncItems()
        {
            return ServerState.Sync.GetItemsByStatus(SyncItemStatus.All);
        }

        public List<Server> GetServers()
        {
            return ServerState.Servers;
        }

        public void SyncSubscriptions()
        {
            ServerState.AgentHost.GetAgent<SyncAgent>().RunNow();
        }

        /// <summary>
        /// Queues rather than downloads. An unknown serverGuid is logged and ignored. Otherwise a
        /// SyncItem is inserted with Queued status, no source file or subscription, zero byte
        /// counts and zero destination ID, for the sync machinery to process later.
        /// </summary>
        public void DownloadRemoteTrack(string serverGuid, ulong trackPersistentID, string name, string destinationFilename)
        {
            Logger.LogVerbose(string.Concat(new object[] { EmbeddedResourceLoader.GetCachedString(97338), serverGuid, EmbeddedResourceLoader.GetCachedString(97364), trackPersistentID, " to ", destinationFilename }));
            Server server = ServerState.Servers.FindServerByGuid(serverGuid);
            if (server == null)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(97400));
                return;
            }
            SyncItem item = new SyncItem {
                SourceCachedFile = null,
                SubscriptionGUID = "",
                ServerGUID = serverGuid,
                Destination = destinationFilename,
                BytesDownloaded = 0L,
                TotalBytes = 0L,
                DestinationPersistentID = 0L,
                Enqueued = DateTime.Now,
                Name = name,
                SourcePersistentID = trackPersistentID,
                Status = SyncItemStatus.Queued
            };
            ServerState.Sync.InsertItem(item);
        }

        public List<DeviceProfile> GetDeviceProfiles()
        {
            return ServerState.DeviceProfiles.LoadProfiles();
        }

        public void AddDeviceProfile(DeviceProfile profile)
        {
            ServerState.DeviceProfiles.InsertProfile(profile);
        }

        public void UpdateDeviceProfile(DeviceProfile profile)
        {
            ServerState.DeviceProfiles.UpdateProfile(profile, false);
        }

        public void DeleteDeviceProfile(string guid)
        {
            ServerState.DeviceProfiles.DeleteProfile(guid);
        }

        public List<TranscodeMapGroup> GetTranscodingMapGroups()
        {
            return TranscodeManager.Config.TranscodeMapGroups;
        }

        /// <summary>
        /// Hands the entire list to ReplaceAllProfiles in one call, unlike the add, update and
        /// delete calls above, which each change one profile.
        /// </summary>
        public void SetDeviceProfiles(List<DeviceProfile> profiles)
        {
            ServerState.DeviceProfiles.ReplaceAllProfiles(profiles);
        }

        public bool UpdatePlaylist(Playlist playlist)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<Playlist, bool>(list => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.UpdatePlaylist(list), playlist);
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().UpdatePlaylist(playlist);
        }

        public bool RemovePlaylist(ulong playlistID)
        {
            if (ServerState.AgentHost.IsRunning)
            {
                return Exec<ulong, bool>(id => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.RemovePlaylist(id), playlistID);
            }
            return ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().DeletePlaylist(playlistID);
        }

        /// <summary>
        /// With a list of names, each agent that FindAgent resolves has its state remembered and
        /// receives Restart(true), in the given order. The list is then walked backwards, and only
        /// agents that were Running or Limited beforehand are started. For example, [a, b, c] is
        /// handled a, b, c and then started c, b, a. A final pass starts any agent whose state
        /// moved from Running to Idle during the operation. A null list disables all agents and
        /// reruns them in the background with false.
        /// </summary>
        public void AgentRestart(string[] agentNames)
        {
            Logger.LogVerbose("Restarting agents...");
            if (agentNames != null)
            {
                Dictionary<string, AgentStatus.AgentStates> previousStates = new Dictionary<string, AgentStatus.AgentStates>();
                // Snapshot of every registered agent's state taken before any change; only the
                // final Running-to-Idle pass uses it.
                Dictionary<AgentBase, AgentStatus.AgentStates> allPreviousStates = new Dictionary<AgentBase, AgentStatus.AgentStates>();
                foreach (AgentBase agent in ServerState.AgentHost.Agents.Values)
                {
                    allPreviousStates.Add(agent, agent.Status.State);
                }
                foreach (string agentName in agentNames)
                {
                    Logger.LogVerbose("Changing state for " + agentName + "...");
                    AgentBase agent = ServerState.AgentHost.FindAgent(agentName);
                    if (agent != null)
                    {
                        previousStates.Add(agentName, agent.Status.State);
                        Logger.LogVerbose("Agent: " + agent.Status);
                        agent.Restart(true);
                        Logger.LogVerbose("Agent stopped: " + agentName);
                    }
                }
                // Reverse order, so the agents named last are started first.
                for (int i = agentNames.Length - 1; i >= 0; i--)
                {
                    string agentName = agentNames[i];
                    Logger.LogVerbose("Restarting " + agentName + "...");
                    AgentBase agent = ServerState.AgentHost.FindAgent(agentName);
                    if ((agent != null) && previousStates.ContainsKey(agentName))
                    {
                        AgentStatus.AgentStates previousState = previousStates[agentName];
                        if ((previousState == AgentStatus.AgentStates.Running) || (previousState == AgentStatus.AgentStates.Limited))
                        {
                            agent.Start();
                            Logger.LogVerbose("Agent restarted: " + agentName);
                        }
                        else
                        {
                            Logger.LogVerbose("***Agent " + agentName + " is no longer Running and was not started: " + previousState.ToString());
                        }
                    }
                }
                // Exceptions in this last pass are logged, so the restarts already done above
                // still stand.
                try
                {
                    foreach (AgentBase agent in ServerState.AgentHost.Agents.Values)
                    {
                        if (allPreviousStates.ContainsKey(agent) && ((agent.Status.State == AgentStatus.AgentStates.Idle) && (allPreviousStates[agent] == AgentStatus.AgentStates.Running)))
                        {
                            Logger.LogVerbose("Restarting " + agent.ClassName + EmbeddedResourceLoader.GetCachedString(95070));
                            agent.Start();
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.LogVerbose("Exception trying to find a idle agent that should be running (during restart):" + exception.ToString());
                }
            }
            else
            {
                ServerState.AgentHost.DisableAllAgents();
                ServerState.AgentHost.RunAgentsInBackground(false);
            }
            Logger.LogVerbose("Restart agents complete!");
        }

        /// <summary>
        /// Without a running host, the named agent is activated in this process with true. With the
        /// host running, only a privileged agent causes action: the host is marked stopped, the
        /// foreground side is told to shut down, and ForegroundGivebackAgents runs. A
        /// non-privileged agent with the host running gets only the log line.
        /// </summary>
        public void AgentStart(string agentName)
        {
            Logger.LogVerbose("Starting agent " + agentName);
            AgentBase agent = ServerState.AgentHost.FindAgent(agentName);
            if (!ServerState.AgentHost.IsRunning)
            {
                ServerState.AgentHost.ActivateAgentInstance(agent, true);
            }
            else if (agent.IsPrivileged)
            {
                Logger.LogVerbose("Privileged Agent");
                ServerState.AgentHost.MarkStopped();
                Exec(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.Shutdown());
                this.ForegroundGivebackAgents();
            }
        }

        /// <summary>
        /// Runs AgentStart on a new thread and returns at once, so the caller gets no result or
        /// error. The request object carries this instance and the name to that thread.
        /// </summary>
        public void AgentStartAsync(string agentName)
        {
            AgentStartRequest request = new AgentStartRequest();
            request.agentName = agentName;
            request.owner = this;
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(94770) + request.agentName);
            Thread thread = new Thread(new ThreadStart(request.Run));
            thread.Start();
        }

        /// <summary>
        /// Same as AgentStartAsync but for AgentStop.
        /// </summary>
        public void AgentStopAsync(string agentName)
        {
            AgentStopRequest request = new AgentStopRequest();
            request.agentName = agentName;
            request.owner = this;
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(94802) + request.agentName);
            Thread thread = new Thread(new ThreadStart(request.Run));
            thread.Start();
        }

        /// <summary>
        /// While the host runs, a privileged agent is stopped on the foreground side; otherwise the
        /// host stops it locally with true. In foreground run mode, stopping the agent named "web"
        /// then calls ServerState.Shutdown(true).
        /// </summary>
        public void AgentStop(string agentName)
        {
            Logger.LogVerbose("Stopping agent " + agentName);
            AgentBase agent = ServerState.AgentHost.FindAgent(agentName);
            if (ServerState.AgentHost.IsRunning && agent.IsPrivileged)
            {
                Logger.LogVerbose("Passing on message to aggregator");
                Exec<string>(name => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.AgentStop(name), agentName);
                return;
            }
            ServerState.AgentHost.StopAgent(agent, true);
            if ((ServerState.RunMode == elnoToRunMode.Foreground) && (agentName == "web"))
            {
                Logger.LogVerbose("Web agent is shutting down, shutting down elnoTo completely...");
                ServerState.Shutdown(true);
            }
            Logger.LogVerbose("Agent stopped!");
        }

        /// <summary>
        /// Same routing as AgentStop: a privileged agent's queue is reset on the foreground side
        /// while the host runs, otherwise locally.
        /// </summary>
        public void AgentClearReadyQueue(string agentName)
        {
            Logger.LogVerbose("Clearing ready queue for " + agentName);
            AgentBase agent = ServerState.AgentHost.FindAgent(agentName);
            if (ServerState.AgentHost.IsRunning && agent.IsPrivileged)
            {
                Logger.LogVerbose("Passing on message to aggregator");
                Exec<string>(name => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.AgentClearReadyQueue(name), agentName);
                return;
            }
            ServerState.AgentHost.ResetAgentQueue(agent);
            Logger.LogVerbose("Agent ready queue cleared!");
        }

        /// <summary>
        /// A failure to clear the cache is logged and not reported to the caller.
        /// </summary>
        public void CacheClear()
        {
            try
            {
                ServerState.CachedFiles.ClearCache();
            }
            catch (Exception)
            {
                Logger.LogVerbose("HostCache clear failed");
            }
        }

        public void CacheRemove(string strFile)
        {
            ServerState.CachedFiles.RemoveFromIndex(strFile);
        }

        public void CacheRemoveBeginningWith(string strFolder)
        {
            ServerState.CachedFiles.RemoveFolderCache(strFolder);
        }

        /// <summary>
        /// Any status other than "" from LoadXmlDocument is returned to the caller, and nothing is
        /// queued. Otherwise a RestoreiTunesLibrary item is queued with the path and force flag
        /// joined by a comma, for example "C:\lib.xml,True", and "" is returned.
        /// </summary>
        public string ImportiTunesXMLLibrary(string strXMLFile, bool fForceUpdate)
        {
            string importStatus = ServerState.LibraryImporter.LoadXmlDocument(strXMLFile);
            if (importStatus != "")
            {
                return importStatus;
            }
            ServerState.Queue.AddItemIfMissing(QueueType.RestoreiTunesLibrary, strXMLFile + "," + fForceUpdate.ToString(), true);
            return "";
        }

        public void ForceScan(WatchFolder wf)
        {
            ServerState.AgentHost.GetAgent<FolderWatchAgent>().RescanFolder(wf);
        }

        /// <summary>
        /// While the host runs, the foreground side's status is preferred. The local ServerStatus
        /// is used when the forwarded call yields null, which includes Exec giving up after its
        /// retries. Locally, the status is refreshed before it is returned.
        /// </summary>
        public Status Status()
        {
            if (ServerState.AgentHost.IsRunning)
            {
                Status status = Exec<Status>(() => ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().ForegroundClient.Status());
                return ((status == null) ? ServerState.ServerStatus : status);
            }
            ServerState.UpdateStatus();
            return ServerState.ServerStatus;
        }

        /// <summary>
        /// settings must not be null, because its DestinationFolder is read for the log line before
        /// the source path is queued on the DVD conversion agent.
        /// </summary>
        public void CreateAdhocConversion(string source, WatchFolderConversionSettings settings)
        {
            Logger.LogVerbose("elnoTo.WCF.CreateAdhocConversion ENTER (source:" + source + ",destination:" + settings.DestinationFolder + ")[");
            ServerState.AgentHost.GetAgent<DvdConversionAgent>().QueuePathWithSettings(source, settings);
        }

        /// <summary>
        /// Hands shutdown to ServerState.Exit after a log line.
        /// </summary>
        public void Shutdown()
        {
            Logger.LogVerbose("Shutting down...");
            ServerState.Exit();
        }

        /// <summary>
        /// Runs a call to the foreground side up to three times. A FaultException, which WCF raises
        /// when the remote service itself returned a fault, is rethrown at once with no retry.
        /// Timeout, protocol and null-reference failures are logged, followed by a 3000 ms pause
        /// and a reconnect of the aggregator; any other exception is retried at once with no log.
        /// After the third failure the aggregator is restarted and the host stopped, and the method
        /// returns normally.
        /// </summary>
        private void Exec(System.Action operation)
        {
            // Example: two timeouts and then success give two log lines, two 3000 ms waits, two
            // reconnects and a normal return. Three timeouts end in Restart and Stop instead.
            int checkCount = 3;
            while (checkCount > 0)
            {
                checkCount--;
                try
                {
                    operation();
                    return;
                }
                catch (Exception exception)
                {
                    if (exception is FaultException)
                    {
                        throw;
                    }
                    if ((exception is TimeoutException) || (exception is ProtocolException) || (exception is NullReferenceException))
                    {
                        Logger.LogVerbose("elnoTo.WCF: " + operation.Method.Name + " failed! Exception=" + exception.ToString());
                        Thread.Sleep(3000);
                        ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Reconnect();
                    }
                }
            }
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
        }

        /// <summary>
        /// Same retry rules as the parameterless Exec, passing param unchanged on every attempt.
        /// </summary>
        private void Exec<T0>(Action<T0> operation, T0 param)
        {
            int checkCount = 3;
            while (checkCount > 0)
            {
                checkCount--;
                try
                {
                    operation(param);
                    return;
                }
                catch (Exception exception)
                {
                    if (exception is FaultException)
                    {
                        throw;
                    }
                    if ((exception is TimeoutException) || (exception is ProtocolException) || (exception is NullReferenceException))
                    {
                        Logger.LogVerbose("elnoTo.WCF: " + operation.Method.Name + " failed! Exception=" + exception.ToString());
                        Thread.Sleep(3000);
                        ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Reconnect();
                    }
                }
            }
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
        }

        /// <summary>
        /// Two-argument form with the same retry rules, used for SetVideoKind and SetTrackRating.
        /// </summary>
        private void Exec<T0, T1>(Action<T0, T1> operation, T0 param1, T1 param2)
        {
            int checkCount = 3;
            while (checkCount > 0)
            {
                checkCount--;
                try
                {
                    operation(param1, param2);
                    return;
                }
                catch (Exception exception)
                {
                    if (exception is FaultException)
                    {
                        throw;
                    }
                    if ((exception is TimeoutException) || (exception is ProtocolException) || (exception is NullReferenceException))
                    {
                        Logger.LogVerbose("elnoTo.WCF: " + operation.Method.Name + " failed! Exception=" + exception.ToString());
                        Thread.Sleep(3000);
                        ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Reconnect();
                    }
                }
            }
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
        }

        /// <summary>
        /// Value-returning form. After giving up it returns default(T0), which is null for
        /// reference results and 0 or false for value results, so callers such as Status and
        /// AgentStatuses see a missing answer.
        /// </summary>
        private T0 Exec<T0>(Func<T0> operation)
        {
            int checkCount = 3;
            while (checkCount > 0)
            {
                checkCount--;
                try
                {
                    return operation();
                }
                catch (Exception exception)
                {
                    if (exception is FaultException)
                    {
                        throw;
                    }
                    if ((exception is TimeoutException) || (exception is ProtocolException) || (exception is NullReferenceException))
                    {
                        Logger.LogVerbose("elnoTo.WCF: " + operation.Method.Name + " failed! Exception=" + exception.ToString());
                        Thread.Sleep(3000);
                        ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Reconnect();
                    }
                }
            }
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
            return default(T0);
        }

        /// <summary>
        /// One-argument value-returning form. When retries run out, callers such as
        /// IncrementPlayCount or DeleteFile receive 0, false or null.
        /// </summary>
        private T1 Exec<T0, T1>(Func<T0, T1> operation, T0 param)
        {
            int checkCount = 3;
            while (checkCount > 0)
            {
                checkCount--;
                try
                {
                    return operation(param);
                }
                catch (Exception exception)
                {
                    if (exception is FaultException)
                    {
                        throw;
                    }
                    if ((exception is TimeoutException) || (exception is ProtocolException) || (exception is NullReferenceException))
                    {
                        Logger.LogVerbose("elnoTo.WCF: " + operation.Method.Name + " failed! Exception=" + exception.ToString());
                        Thread.Sleep(3000);
                        ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Reconnect();
                    }
                }
            }
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
            return default(T1);
        }

        /// <summary>
        /// Two-argument value-returning form with the same retry rules and default result after
        /// three failures.
        /// </summary>
        private T2 Exec<T0, T1, T2>(Func<T0, T1, T2> operation, T0 param1, T1 param2)
        {
            int checkCount = 3;
            while (checkCount > 0)
            {
                checkCount--;
                try
                {
                    return operation(param1, param2);
                }
                catch (Exception exception)
                {
                    if (exception is FaultException)
                    {
                        throw;
                    }
                    if ((exception is TimeoutException) || (exception is ProtocolException) || (exception is NullReferenceException))
                    {
                        Logger.LogVerbose("elnoTo.WCF: " + operation.Method.Name + " failed! Exception=" + exception.ToString());
                        Thread.Sleep(3000);
                        ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Reconnect();
                    }
                }
            }
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
            return default(T2);
        }

        /// <summary>
        /// Three-argument form, used for example by UpdateiTunesTrack,
        /// GetCachedFileDetailsByPlaylist and CreateTemporaryPlaylist.
        /// </summary>
        private T3 Exec<T0, T1, T2, T3>(Func<T0, T1, T2, T3> operation, T0 param1, T1 param2, T2 param3)
        {
            int checkCount = 3;
            while (checkCount > 0)
            {
                checkCount--;
                try
                {
                    return operation(param1, param2, param3);
                }
                catch (Exception exception)
                {
                    if (exception is FaultException)
                    {
                        throw;
                    }
                    if ((exception is TimeoutException) || (exception is ProtocolException) || (exception is NullReferenceException))
                    {
                        Logger.LogVerbose("elnoTo.WCF: " + operation.Method.Name + " failed! Exception=" + exception.ToString());
                        Thread.Sleep(3000);
                        ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Reconnect();
                    }
                }
            }
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
            return default(T3);
        }

        /// <summary>
        /// Four-argument form, used for example by SearchTracksPaged, UpdateVideoTrack and
        /// GetTracksInPlaylistGrouped.
        /// </summary>
        private T4 Exec<T0, T1, T2, T3, T4>(Func<T0, T1, T2, T3, T4> operation, T0 param1, T1 param2, T2 param3, T3 param4)
        {
            int checkCount = 3;
            while (checkCount > 0)
            {
                checkCount--;
                try
                {
                    return operation(param1, param2, param3, param4);
                }
                catch (Exception exception)
                {
                    if (exception is FaultException)
                    {
                        throw;
                    }
                    if ((exception is TimeoutException) || (exception is ProtocolException) || (exception is NullReferenceException))
                    {
                        Logger.LogVerbose("elnoTo.WCF: " + operation.Method.Name + " failed! Exception=" + exception.ToString());
                        Thread.Sleep(3000);
                        ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Reconnect();
                    }
                }
            }
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
            return default(T4);
        }

        /// <summary>
        /// Five-argument form, used by GetTracksInPlaylistGroupedWithFilter and
        /// GetTracksInPlaylistGroupedResults.
        /// </summary>
        private T5 Exec<T0, T1, T2, T3, T4, T5>(Func<T0, T1, T2, T3, T4, T5> operation, T0 param1, T1 param2, T2 param3, T3 param4, T4 param5)
        {
            int checkCount = 3;
            while (checkCount > 0)
            {
                checkCount--;
                try
                {
                    return operation(param1, param2, param3, param4, param5);
                }
                catch (Exception exception)
                {
                    if (exception is FaultException)
                    {
                        throw;
                    }
                    if ((exception is TimeoutException) || (exception is ProtocolException) || (exception is NullReferenceException))
                    {
                        Logger.LogVerbose("elnoTo.WCF: " + operation.Method.Name + " failed! Exception=" + exception.ToString());
                        Thread.Sleep(3000);
                        ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Reconnect();
                    }
                }
            }
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
            return default(T5);
        }

        /// <summary>
        /// Seven-argument form, used by GetTracksInPlaylistPagedDeltaWithFilterEx and
        /// GetTracksInPlaylistGroupedResultsEx.
        /// </summary>
        private T7 Exec<T0, T1, T2, T3, T4, T5, T6, T7>(Func<T0, T1, T2, T3, T4, T5, T6, T7> operation, T0 param1, T1 param2, T2 param3, T3 param4, T4 param5, T5 param6, T6 param7)
        {
            int checkCount = 3;
            while (checkCount > 0)
            {
                checkCount--;
                try
                {
                    return operation(param1, param2, param3, param4, param5, param6, param7);
                }
                catch (Exception exception)
                {
                    if (exception is FaultException)
                    {
                        throw;
                    }
                    if ((exception is TimeoutException) || (exception is ProtocolException) || (exception is NullReferenceException))
                    {
                        Logger.LogVerbose("elnoTo.WCF: " + operation.Method.Name + " failed! Exception=" + exception.ToString());
                        Thread.Sleep(3000);
                        ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Reconnect();
                    }
                }
            }
            ServerState.AgentHost.GetAgent<Agents.ForegroundAggregatorAgent>().Restart(true);
            ServerState.AgentHost.Stop();
            return default(T7);
        }

        /// <summary>
        /// True when any registered session connected with the foreground token as its user name.
        /// It is checked under the clients lock, and sessions excluded in ConnectEx never count.
        /// </summary>
        public bool HasForegroundClient
        {
            get
            {
                lock (clients)
                {
                    foreach (WCFClientInfo info in clients.Keys)
                    {
                        if (info.Username == Common.ConfigurationStatic.elnoToForegroundToken)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Carries this instance and an agent name to the worker thread started by AgentStartAsync;
        /// Run calls AgentStart on that instance.
        /// </summary>
        private sealed class AgentStartRequest
        {
            public HomeServerService owner;
            public string agentName;

            public void Run()
            {
                owner.AgentStart(agentName);
            }
        }

        /// <summary>
        /// Counterpart for AgentStopAsync; Run calls AgentStop on the owning instance.
        /// </summary>
        private sealed class AgentStopRequest
        {
            public HomeServerService owner;
            public string agentName;

            public void Run()
            {
                owner.AgentStop(agentName);
            }
        }
    }
}
