namespace elnoTo.Common
{
    /// <summary>Whether files imported from a watch folder are tagged online.</summary>
    public enum AutoTaggingMode
    {
        None = 0,
        AutoDetectImdb = 1,
        AutoDetectImdbIfEmpty = 2
    }
}
