/*
 * Declares the request-reply service contract that clients, scripts and other servers call to
 * change the server. Every operation except Shutdown waits for the server's reply, so an exception
 * thrown on the server comes back to the caller as a fault, which the hosts' ScriptServiceBehavior
 * also writes to the log. Arguments and results cross the wire serialized: the server acts on its
 * own copy of each object, and the caller gets a new object back. Arrays and large objects count
 * against the binding's MaxArrayLength and MaxReceivedMessageSize quotas, which WCFConnector sets
 * from ConfigurationStatic.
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

    /// <summary>
    /// Every operation that needs no callback: IElnoToBase and the commands that change the server, its library and
    /// its files (agents, licence, plugins, watch folders and the file index, the local file system, tags and artwork,
    /// playlists, podcasts and iPods, conversions, device profiles, sync). The wsHttp endpoint
    /// (http://host:WebVersionServicePort/elnoToHTTPS) exposes these; IElnoTo extends it.
    /// </summary>
    [ServiceContract]
    internal interface IElnoToCommands : IElnoToBase
    {
        #region Server and agents

        /// <summary>
        /// One-way: the call returns as soon as the message is sent, so the caller learns neither
        /// whether the server stopped nor of any exception it threw.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Shutdown();

        [OperationContract]
        void ForceRefreshParameters();

        [OperationContract]
        ActivationError SetLicenseKey(string licenseCode);

        [OperationContract]
        void AgentStart(string agentName);

        [OperationContract]
        void AgentStop(string agentName);

        /// <summary>
        /// Despite the name, this is a request-reply operation like AgentStart, so the client still
        /// blocks until the server's reply arrives; what keeps running after that reply is up to
        /// the server.
        /// </summary>
        [OperationContract]
        void AgentStartAsync(string agentName);

        [OperationContract]
        void AgentStopAsync(string agentName);

        [OperationContract]
        void AgentRestart(string[] agentNames);

        [OperationContract]
        void AgentClearReadyQueue(string agentName);

        [OperationContract]
        void Debug();

        [OperationContract]
        int TriggerStreamMyiTunesUpdate(bool connectionTest);

        #endregion

        #region Plugins

        [OperationContract]
        List<ElnoToPlugin> GetPlugins();

        [OperationContract]
        Dictionary<string, string> GetPluginSettings(string pluginGuid);

        /// <summary>
        /// Settings are exchanged as string pairs under the plugin's guid string, so every value
        /// travels as text; the outcome comes back as a bool.
        /// </summary>
        [OperationContract]
        bool SetPluginSettings(string pluginGuid, Dictionary<string, string> settings);

        /// <summary>
        /// The object arrays go through the contract's data contract serializer, so each element
        /// must be a type it knows, such as a primitive or a declared known type, or the call fails
        /// while serializing.
        /// </summary>
        [OperationContract]
        object[] SendPluginMessage(string pluginGuid, ulong message, object[] parameters);

        #endregion

        #region Watch folders, file index and library import

        [OperationContract]
        void AddWatchFolder(WatchFolder watchFolder);

        [OperationContract]
        void DeleteWatchFolder(WatchFolder watchFolder);

        [OperationContract]
        void UpdateWatchFolder(string oldFolderName, WatchFolder watchFolder);

        [OperationContract]
        IList<WatchFolder> GetVirtualWatchFolders(WatchFolder ParentWatchFolder);

        [OperationContract]
        IList<CachedFile> GetCachedFiles(WatchFolder watchFolder, int page, int pageCount);

        [OperationContract]
        List<CachedFile> GetCachedFileMatchingStatus(CachedFileStatus status, int max, bool fShowClearedConversions);

        [OperationContract]
        void ForceScan(WatchFolder wf);

        [OperationContract]
        void CacheClear();

        [OperationContract]
        void CacheRemove(string strFile);

        [OperationContract]
        void CacheRemoveBeginningWith(string strFolder);

        [OperationContract]
        string ImportiTunesXMLLibrary(string strXMLFile, bool fForceUpdate);

        [OperationContract]
        bool DeleteFile(string fileName);

        [OperationContract]
        bool MoveFile(string fileName, string newName);

        #endregion

        #region Local file system and network drives

        [OperationContract]
        List<NetworkShareUtils.NetResource> GetNetworkDrives();

        [OperationContract]
        string ConnectNetworkDrive(string driveLetter, string UNCPath, string username, string password);

        [OperationContract]
        string DisconnectNetworkDrive(string resourceName);

        [OperationContract]
        DriveInfoPassive[] GetDrives();

        [OperationContract]
        Shares GetLocalShares();

        /// <summary>
        /// DirectoryInfo is serialized both ways, so the caller receives new DirectoryInfo objects
        /// built from paths on the server's machine, not on the caller's.
        /// </summary>
        [OperationContract]
        DirectoryInfo[] GetDirectories(DirectoryInfo folder);

        [OperationContract]
        DriveType GetDriveType(string folder);

        [OperationContract]
        bool DirectoryExists(string folder);

        #endregion

        #region Tags, artwork and metadata

        /// <summary>
        /// The artwork bytes travel inside the request message, so their length is bounded by the
        /// binding's MaxArrayLength and MaxReceivedMessageSize quotas; the outcome comes back as a
        /// TaggingError value.
        /// </summary>
        [OperationContract]
        TaggingError UpdateiTunesTrack(CachedFile cachedFile, bool updateArtwork, byte[] optionalArtwork);

        [OperationContract]
        TaggingError UpdateVideoTrack(CachedFile cachedFile, bool UpdateImage, byte[] image, bool updateiTunMOVI);

        /// <summary>
        /// The server works on a deserialized copy of cachedFile, so the tags read from the file
        /// reach the caller only through the returned CachedFile, never through the argument it
        /// passed.
        /// </summary>
        [OperationContract]
        CachedFile GetTagsFromFile(CachedFile cachedFile);

        [OperationContract]
        FileInfoMP4 GetFileInfoMP4(CachedFile cachedFile);

        [OperationContract]
        bool OptimiseMP4(string filename);

        [OperationContract]
        void SetVideoKind(ulong persistentID, VideoKinds videoKind);

        /// <summary>
        /// The image bytes are sent in the request and are subject to the same array quotas; the
        /// ByURL variant below sends only a string.
        /// </summary>
        [OperationContract]
        bool SetCachedFileArtwork(ulong persistentID, byte[] image);

        [OperationContract]
        bool SetCachedFileArtworkByURL(ulong persistentID, string url);

        [OperationContract]
        SearchMetadataResponse SearchMovieMetadata(string movieName, string language);

        [OperationContract]
        SearchMetadataResponse SearchTVMetadata(string showName, string episodeID, int episodeNumber, int seasonNumber, string language, int seriesId);

        [OperationContract]
        SearchMetadataResponse SearchTVSeries(string showName, string language);

        /// <summary>
        /// As with GetTagsFromFile, the tagged result is a new CachedFile in the reply; the cf
        /// object the caller holds is left as it was.
        /// </summary>
        [OperationContract]
        CachedFile AutoTagTV(CachedFile cf, string service, int seriesId, string language);

        [OperationContract]
        CachedFile AutoTagMovie(CachedFile cf, string service, string language);

        [OperationContract]
        void ResetTaggingServices();

        [OperationContract]
        List<TagService> GetTaggingServices();

        [OperationContract]
        List<Language> GetTaggingLanguages();

        [OperationContract]
        string QTCheck(string filename);

        #endregion

        #region Playlists, podcasts and iPods

        [OperationContract]
        int CreatePlaylist(string strName);

        /// <summary>
        /// The whole Playlist is sent and the server keeps its own copy, so any later change made
        /// on the client needs another call.
        /// </summary>
        [OperationContract]
        bool UpdatePlaylist(Playlist playlist);

        [OperationContract]
        bool RemovePlaylist(ulong playlistID);

        /// <summary>
        /// Takes the playlist id as an int, which matches what CreatePlaylist returns, while the
        /// other playlist operations take ulong ids.
        /// </summary>
        [OperationContract]
        bool AddTrackToPlaylist(int playlistID, ulong persistentID);

        [OperationContract]
        bool AddURLToPlaylist(ulong playlistID, string URL);

        [OperationContract]
        bool RemoveTrackFromPlaylist(ulong playlistID, ulong cachedFilePersistentID);

        [OperationContract]
        int DeleteOrphanedTracksByPlaylist(ulong playlistID);

        [OperationContract]
        int DeleteOrphanedTracks();

        [OperationContract]
        void ForceRefreshPlaylists();

        [OperationContract]
        bool SubscribeToPodcast(string URL);

        [OperationContract]
        void UpdatePodFeeds();

        [OperationContract]
        bool DownloadPodcastEpisode(CachedFile cachedFile);

        [OperationContract]
        void UpdateiPod();

        [OperationContract]
        void EjectiPod();

        #endregion

        #region Conversions

        [OperationContract]
        List<Conversion> GetConversions();

        [OperationContract]
        void ClearConversion(string guid);

        [OperationContract]
        void CancelConversion(string guid);

        [OperationContract]
        void ClearConversionsCompleted();

        [OperationContract]
        List<string> GetConversionProfiles();

        [OperationContract]
        bool IsHandbrakeInstalled();

        [OperationContract]
        void CreateAdhocConversion(string source, WatchFolderConversionSettings settings);

        [OperationContract]
        List<string> GetConverters();

        [OperationContract]
        ulong ConvertTrack(ulong persistentID, string encoder);

        #endregion

        #region Device profiles, transcoding and renderers

        [OperationContract]
        List<DeviceProfile> GetDeviceProfiles();

        [OperationContract]
        void AddDeviceProfile(DeviceProfile profile);

        [OperationContract]
        void UpdateDeviceProfile(DeviceProfile profile);

        [OperationContract]
        void DeleteDeviceProfile(string guid);

        [OperationContract]
        void SetDeviceProfiles(List<DeviceProfile> profiles);

        [OperationContract]
        List<TranscodeMapGroup> GetTranscodingMapGroups();

        /// <summary>
        /// The dictionary and its UPNPRendererDevice values are serialized into the reply, so the
        /// caller holds a snapshot that later changes on the server do not update.
        /// </summary>
        [OperationContract]
        Dictionary<string, UPNPRendererDevice> GetUPNPRendererDevices();

        #endregion

        #region Sync and library sharing

        [OperationContract]
        List<SyncSubscription> GetSyncSubscriptions();

        [OperationContract]
        void AddSyncSubscription(SyncSubscription syncSubscription);

        [OperationContract]
        void UpdateSyncSubscription(SyncSubscription syncSubscription);

        [OperationContract]
        void DeleteSyncSubscription(SyncSubscription syncSubscription);

        [OperationContract]
        void ResetSyncSubscription(string guid);

        [OperationContract]
        List<SyncItem> GetSyncItems();

        [OperationContract]
        List<Server> GetServers();

        [OperationContract]
        void SyncSubscriptions();

        [OperationContract]
        void DownloadRemoteTrack(string serverGuid, ulong trackPersistentID, string name, string destinationFilename);

        #endregion
    }
}
