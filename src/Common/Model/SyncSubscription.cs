/*
 * Holds one sync subscription's settings and running statistics as a data contract.
 * PlaylistPersistentID and WatchFolderLocation sit side by side, and SyncSubscriptionType names
 * the kind of source that is mirrored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>A remote server's playlist or watch folder mirrored into a local destination (the Subscriptions table), with its statistics.</summary>
    [DataContract]
    public class SyncSubscription
    {
        public SyncSubscription()
        {
            // CurrentDownloads starts as an empty list, so callers can add to it at once.
            // Data-contract deserialisation does not run constructors, so a received object whose
            // data leaves the list out has null here.
            CurrentDownloads = new List<SyncItem>();
        }

        [DataMember] public string GUID { get; set; }
        [DataMember] public string ServerGUID { get; set; }
        [DataMember] public SyncSubscriptionStatusCodes ErrorCode { get; set; }
        [DataMember] public DateTime LastSynchronisation { get; set; }
        [DataMember] public DateTime LastSynchronisationAttempt { get; set; }
        [DataMember] public ulong PlaylistPersistentID { get; set; }
        [DataMember] public SyncSubscriptionType SyncSubscriptionType { get; set; }
        [DataMember] public string WatchFolderLocation { get; set; }
        [DataMember] public SyncSubscriptionFlags Flags { get; set; }
        [DataMember] public string Destination { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public ulong BytesComplete { get; set; }
        [DataMember] public ulong BytesQueued { get; set; }
        [DataMember] public int FilesComplete { get; set; }
        [DataMember] public int FilesQueued { get; set; }
        [DataMember] public List<SyncItem> CurrentDownloads { get; set; }
    }
}
