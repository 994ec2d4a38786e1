namespace elnoTo.Common
{
    /// <summary>iTunes' special playlists (the numbers of ITUserPlaylistSpecialKind, which the library agent casts).</summary>
    public enum PlaylistSpecialKind
    {
        NA = 0,
        Purchases = 1,
        PartyShuffle = 2,
        Podcasts = 3,
        Folder = 4,
        Videos = 5,
        Music = 6,
        Movies = 7,
        TVShows = 8,
        Audiobooks = 9
    }
}
