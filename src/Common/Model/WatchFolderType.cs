namespace elnoTo.Common
{
    /// <summary>A watch folder itself, or a folder below one (as the folder browser lists them).</summary>
    public enum WatchFolderType
    {
        WatchFolder = 0,
        SubFolder = 1
    }
}
