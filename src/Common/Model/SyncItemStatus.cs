namespace elnoTo.Common
{
    /// <summary>Where a sync item stands (stored as an int in SyncItems). Everything (= All) is no status: the stores read it as "any status".</summary>
    public enum SyncItemStatus
    {
        Everything = -1,
        All = Everything,
        Queued = 0,
        Pending = 1,
        Holding = 2,
        Downloading = 3,
        Transfer_Complete = 4,
        Synchronized = 5,
        Removed = 6,
        Failed = 7
    }
}
