/*
 * Defines the status snapshot the server serialises for clients, along with the enums it uses.
 * Status holds only data members, so every value comes from whoever fills it before sending.
 * ElnoToStatus gives the server's current phase, from running to starting the player to a queue or
 * playlist scan in progress. FunctionCapabilities is a [Flags] enum whose members other than None
 * are distinct powers of two. A licence therefore combines several capabilities with bitwise OR,
 * and code tests each one with a mask.
 */
using System;
using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>The server's status, sent to clients (ServerState.ServerStatus).</summary>
    [DataContract]
    public class Status
    {
        [DataMember] public ElnoToStatus elnoToStatus { get; set; }
        [DataMember] public string ServerName { get; set; }
        [DataMember] public string ServerUsername { get; set; }
        [DataMember] public string IPAddress { get; set; }
        [DataMember] public int WebPort { get; set; }
        /// <summary>
        /// A plain count; nothing here ties it to the queue or track totals below.
        /// </summary>
        [DataMember] public int CacheTotal { get; set; }
        [DataMember] public int TracksTotalAdded { get; set; }
        [DataMember] public int TracksTotalDeleted { get; set; }
        [DataMember] public int QueueProcessed { get; set; }
        [DataMember] public int QueueTotal { get; set; }
        [DataMember] public string InstallSKU { get; set; }
        [DataMember] public FunctionCapabilities LicensedFunctionCapabilities { get; set; }
        [DataMember] public bool IsTrial { get; set; }
        [DataMember] public int DaysLeftInLicensePeriod { get; set; }
        /// <summary>
        /// A DateTime member, so its Kind and time zone travel as DataContractSerializer writes
        /// them.
        /// </summary>
        [DataMember] public DateTime SupportExpiry { get; set; }
        [DataMember] public bool LicenseValidForThisUpdate { get; set; }
        [DataMember] public bool ApplicationUpgradeAvailable { get; set; }
        [DataMember] public string ApplicationUpgradeGUID { get; set; }
        [DataMember] public string ApplicationUpgradeURL { get; set; }
        [DataMember] public ITunesStatus iTunesStatus { get; set; }
        [DataMember] public string iTunesVersion { get; set; }
        [DataMember] public string LastiTunesDialog { get; set; }
        [DataMember] public iTunesPausedReason iTunesPausedReason { get; set; }
        [DataMember] public iTunesPlayerState iTunesPlayerStatus { get; set; }
        /// <summary>Position in the current track, in seconds.</summary>
        [DataMember] public int PlayerPosition { get; set; }
        [DataMember] public string iTunesNowPlaying { get; set; }
        [DataMember] public string iTunesNowPlayingArtist { get; set; }
        [DataMember] public ulong iTunesNowPlayingPersistentID { get; set; }
        /// <summary>Length of the current track, in seconds.</summary>
        [DataMember] public int CurrentTrackDuration { get; set; }
        [DataMember] public int iPodSourcesConnected { get; set; }
    }

    public enum ElnoToStatus
    {
        Running,
        StartingiTunes,
        iTunesStartFailure,
        QueueScanInProgress,
        PlaylistScanInProgress
    }

    /// <summary>What the licence lets the server do; a gated agent runs only with its bit.</summary>
    [Flags]
    public enum FunctionCapabilities
    {
        /// <summary>
        /// None is 0, so an unset LicensedFunctionCapabilities reports no capabilities. Example:
        /// WebServer | Converter is 2 + 16 = 18, and (18 &amp; Converter) != 0 tests for the
        /// converter.
        /// </summary>
        None = 0,
        WatchedLibrary = 1,
        WebServer = 2,
        Digital = 4,
        Foreground = 8,
        Converter = 16,
        DvdConversion = 32,
        PlaylistImport = 64,
        FuncHostIISAASP = 128,
        iTunesManager = 256,
        LibraryDistribution = 512,
        DVDRipper = 1024,
        Conversions = 2048
    }
}
