namespace elnoTo.Common
{
    /// <summary>How a watch folder is scanned: in full, or its metadata only (no rescan when it is added).</summary>
    public enum ScanMode
    {
        Full = 0,
        Metadata = 1
    }
}
