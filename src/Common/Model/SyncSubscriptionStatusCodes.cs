namespace elnoTo.Common
{
    /// <summary>The state of a sync subscription's last run (stored as an int, ErrorCode).</summary>
    public enum SyncSubscriptionStatusCodes
    {
        AllSyncsSucceeded = 0,
        Synchronising = 1,
        SharingDisabled = 2,
        ServerUnavailable = 3
    }
}
