namespace elnoTo.Web
{
    /// <summary>The kinds of item a client uploads custom artwork for (the form field name of the SetCustomArtwork PUT).</summary>
    internal static class AppConstants
    {
        /// <summary>
        /// WebServer.DoRequest matches these against the form field name; every kind, and any
        /// unknown name, stores the artwork the same way.
        /// </summary>
        public const string TYPE_MOVIE = "movie";
        public const string TYPE_MOVIE_SET = "movieset";
        public const string TYPE_ARTIST = "artist";
        public const string TYPE_ALBUM = "album";
        public const string TYPE_PLAYLIST = "playlist";
    }
}
