namespace elnoTo.Common
{
    /// <summary>What sort of media a file holds.</summary>
    public enum FileType
    {
        Unknown = 0,
        Audio = 1,
        Video = 2,
        Picture = 3
    }
}
