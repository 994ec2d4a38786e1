namespace elnoTo.Common
{
    /// <summary>What a sync subscription mirrors: a playlist of the remote server, or a watch folder (stored as an int, SubscriptionType).</summary>
    public enum SyncSubscriptionType
    {
        Playlist = 0,
        WatchFolder = 1
    }
}
