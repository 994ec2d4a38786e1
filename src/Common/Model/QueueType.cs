namespace elnoTo.Common
{
    /// <summary>Which work queue a QueueItem belongs to (stored as an int in the queue table).</summary>
    public enum QueueType
    {
        None = 0,
        Sequential = 1,
        MetadataAndThumbnailing = 2,
        Playlist = 3,
        StorageAgents = 4,
        Conversion = MetadataAndThumbnailing,
        Upload = StorageAgents,
        FromiPod = 7,
        Service = 8,
        RestoreiTunesLibrary = 9
    }
}
