namespace elnoTo.Common
{
    /// <summary>Where a file stands in the import/conversion pipeline (stored as an int in the cached-files table).</summary>
    public enum CachedFileStatus
    {
        Pending = 0,
        Success = 1,
        Complete = Success,
        Failure = 2,
        Failed = Failure,
        Error = 3,
        Problem = 4,
        Added = 5,
        Deleted = 6,
        NotMetadataProcessed = 7,
        InDVDRipProcess = 8,
        In = 9,
        Converted = 10
    }
}
