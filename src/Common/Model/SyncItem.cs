using System;
using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>One track to pull from another elnoTo server into a local folder (library distribution), kept in SyncItems.</summary>
    [DataContract]
    public class SyncItem
    {
        [DataMember] public string ServerGUID { get; set; }
        [DataMember] public string SubscriptionGUID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Destination { get; set; }
        [DataMember] public string PreviousFilename { get; set; }
        [DataMember] public int RetryCount { get; set; }
        [DataMember] public ulong BytesDownloaded { get; set; }
        [DataMember] public ulong TotalBytes { get; set; }
        [DataMember] public ulong DestinationPersistentID { get; set; }
        [DataMember] public ulong SourcePersistentID { get; set; }
        [DataMember] public DateTime Enqueued { get; set; }
        [DataMember] public SyncItemStatus Status { get; set; }
        [DataMember] public DateTime DownloadStartTime { get; set; }
        [DataMember] public CachedFile SourceCachedFile { get; set; }

        /// <summary>The item's identity: the server it comes from and the track there.</summary>
        public string Key
        {
            get { return ServerGUID + ":" + SourcePersistentID; }
        }

        public int PercentageComplete
        {
            get { return TotalBytes == 0 ? 0 : (int)(BytesDownloaded * 100 / TotalBytes); }
        }
    }
}
