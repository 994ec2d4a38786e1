namespace elnoTo.Common
{
    /// <summary>How the tracks of a playlist are grouped for browsing (CachedFileIndex walks Album..TvSeries).</summary>
    public enum GroupKind
    {
        None = 0,
        Album = 1,
        Artist = 2,
        Genre = 3,
        Composer = 4,
        TvSeries = 5,
        TVShow = TvSeries
    }
}
