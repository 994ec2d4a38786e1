/*
 * Declares the sessionless WCF contract shared by all clients. It covers connecting and pinging;
 * server status, messages, agent states, settings and licence capabilities; library browsing with
 * paging, filters, change dates and grouping; track details and artwork; transcode map selection
 * for streaming; and playback control. It holds only operation signatures, so all behaviour
 * belongs to the implementing service. WCF requires operation names to be unique within a
 * contract, which is why each variant of a call has its own name rather than a C# overload.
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
    /// The operations every client may call, web clients included: the JSON endpoint (http://host:WebVersionServicePort/elnoTo)
    /// exposes exactly these. It has no callbacks and no session (a web client connects with ConnectEx and its own client
    /// type, and gets no events); browsing the library, playing, the server's status, messages and settings.
    /// IElnoToCommands and IElnoTo extend it.
    /// </summary>
    [ServiceContract]
    internal interface IElnoToBase
    {
        #region Client session

        /// <summary>
        /// Unlike Connect on the sessionful contract, this one takes whether the caller wants
        /// events and a client type, since this contract has no callback to register.
        /// </summary>
        [OperationContract]
        string ConnectEx(string strUser, string strClient, bool receivesEvents, string clientType);

        [OperationContract]
        bool Ping(bool flag);

        #endregion

        #region Server status, messages and settings

        [OperationContract]
        Status Status();

        [OperationContract]
        List<Message> GetMessages(int messages);

        [OperationContract]
        List<AgentStatus> AgentStatuses();

        /// <summary>
        /// Same shape as SettingsStore.GetParameters: one entry per ParameterNames member.
        /// </summary>
        [OperationContract]
        Dictionary<ParameterNames, string> GetParameters();

        [OperationContract]
        string GetParameter(ParameterNames name);

        /// <summary>
        /// The name is typed as ParameterNames, so a caller can only name settings the enum
        /// declares.
        /// </summary>
        [OperationContract]
        void SetParameter(ParameterNames name, string value);

        [OperationContract]
        FunctionCapabilities GetLicenseFunctionCapabilities();

        [OperationContract]
        SystemBuilderInfo GetSystemBuilderInfo();

        #endregion

        #region Library: playlists, tracks, artwork

        [OperationContract]
        List<Playlist> GetPlaylists(int sourceID);

        [OperationContract]
        List<CachedFile> GetTracksInPlaylist(ulong playlistID);

        /// <summary>
        /// The paged variants take a start and an end position instead of returning the whole
        /// playlist at once.
        /// </summary>
        [OperationContract]
        List<CachedFile> GetTracksInPlaylistPaged(ulong playlistID, int start, int end);

        /// <summary>
        /// The Ex variants add the client's IP and user agent, the same pair that DeviceProfile's
        /// MatchIP and MatchUserAgent expressions test.
        /// </summary>
        [OperationContract]
        List<CachedFile> GetTracksInPlaylistPagedEx(ulong playlistID, int start, int end, string sourceIP, string userAgent);

        /// <summary>
        /// The filter variants add a filter string to the paged call; the filter's syntax is left
        /// to the implementation.
        /// </summary>
        [OperationContract]
        List<CachedFile> GetTracksInPlaylistPagedWithFilter(ulong playlistID, int start, int end, string filter);

        /// <summary>
        /// The delta variants add onlyChangesSince, a DateTime passed alongside the page bounds.
        /// </summary>
        [OperationContract]
        List<CachedFile> GetTracksInPlaylistPagedDelta(ulong playlistID, int start, int end, DateTime onlyChangesSince);

        [OperationContract]
        List<CachedFile> GetTracksInPlaylistPagedDeltaWithFilter(ulong playlistID, int start, int end, DateTime onlyChangesSince, string filter);

        [OperationContract]
        List<CachedFile> GetTracksInPlaylistPagedDeltaWithFilterEx(ulong playlistID, int start, int end, DateTime onlyChangesSince, string filter, string sourceIP, string userAgent);

        /// <summary>
        /// The grouped variants take a GroupKind and return a PlaylistGroupedReply instead of a
        /// flat list of tracks.
        /// </summary>
        [OperationContract]
        PlaylistGroupedReply GetTracksInPlaylistGrouped(ulong playlistID, GroupKind group, int start, int end);

        [OperationContract]
        PlaylistGroupedReply GetTracksInPlaylistGroupedWithFilter(ulong playlistID, GroupKind group, int start, int end, string filter);

        /// <summary>
        /// The Results variants pass a string array of parameters with the GroupKind, in addition
        /// to the page bounds.
        /// </summary>
        [OperationContract]
        PlaylistGroupedReply GetTracksInPlaylistGroupedResults(ulong playlistID, GroupKind group, string[] parameters, int start, int end);

        [OperationContract]
        PlaylistGroupedReply GetTracksInPlaylistGroupedResultsEx(ulong playlistID, GroupKind group, string[] parameters, int start, int end, string sourceIP, string userAgent);

        /// <summary>
        /// The counts pair with the paged calls, so a client can learn the size before choosing its
        /// page bounds.
        /// </summary>
        [OperationContract]
        int GetTracksInPlaylistCount(ulong playlistID);

        [OperationContract]
        int GetTracksInPlaylistCountDelta(ulong playlistID, DateTime onlyChangesSince);

        [OperationContract]
        List<CachedFile> SearchTracksPaged(string strSearch, iTunesSearch search, int start, int end);

        [OperationContract]
        int SearchTracksPagedCount(string strSearch, iTunesSearch search);

        /// <summary>
        /// CachedFileDetailLevel lets the caller choose how much of the track to fill in.
        /// </summary>
        [OperationContract]
        CachedFile GetCachedFileDetails(ulong persistentID, CachedFileDetailLevel detail);

        [OperationContract]
        CachedFile GetCachedFileDetailsByPlaylist(ulong playlistID, ulong persistentID, CachedFileDetailLevel detail);

        /// <summary>
        /// Returns raw image bytes; thumbnail chooses between the small and full forms.
        /// </summary>
        [OperationContract]
        byte[] GetCachedFileArtwork(ulong persistentID, bool thumbnail);

        [OperationContract]
        Dictionary<string, List<Rating>> GetContentRatings();

        #endregion

        #region Streaming to devices

        /// <summary>
        /// The arguments mirror what the transcoding rules match on. The IP, user agent and headers
        /// are the inputs DeviceProfile's Match* expressions test, with headers in its "Key:
        /// regex|Key2: regex" form. The filename is what TranscodeMap's Extension and Path
        /// expressions test.
        /// </summary>
        [OperationContract]
        IList<TranscodeMap> GetAvailableTranscodeMaps(string filename, ulong persistentID, string sourceIP, string userAgent, string headers, int count);

        [OperationContract]
        void RegisterUserAgentForIPAddress(string ipAddress, string userAgent);

        [OperationContract]
        List<string> GetLastKnownUserAgents();

        #endregion

        #region Playback

        [OperationContract]
        bool PlayFile(ulong trackPID, ulong playlist);

        [OperationContract]
        bool PlayPlaylist(ulong playlistPersistentID);

        /// <summary>
        /// Takes the track ids, the one to start with and a shuffle flag, and returns a ulong.
        /// </summary>
        [OperationContract]
        ulong CreateTemporaryPlaylist(ulong[] trackids, ulong trackToPlay, bool shuffle);

        [OperationContract]
        void Play();

        [OperationContract]
        void Pause();

        [OperationContract]
        void Stop();

        [OperationContract]
        void FastForward();

        [OperationContract]
        void Rewind();

        [OperationContract]
        void NextTrack();

        [OperationContract]
        void PreviousTrack();

        /// <summary>
        /// The parameter is an int named duration; its unit is not fixed by this contract.
        /// </summary>
        [OperationContract]
        void Seek(int duration);

        [OperationContract]
        int IncrementPlayCount(ulong persistentID);

        /// <summary>
        /// Takes a persistent id and an int rating; no range is enforced here.
        /// </summary>
        [OperationContract]
        void SetTrackRating(ulong persistentID, int rating);

        #endregion
    }
}
