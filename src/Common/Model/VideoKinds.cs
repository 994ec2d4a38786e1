namespace elnoTo.Common
{
    /// <summary>The kind of a video; None, Movie, MusicVideo and TVShow have iTunes' ITVideoKind numbers (the code casts between them).</summary>
    public enum VideoKinds
    {
        None = 0,
        Movie = 1,
        MusicVideo = 2,
        Music = MusicVideo,
        SongsAndClips = MusicVideo,
        TVShow = 3,
        TV = TVShow,
        Unknown = 4,
        DVDID = 5
    }
}
