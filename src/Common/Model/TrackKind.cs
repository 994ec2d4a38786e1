namespace elnoTo.Common
{
    /// <summary>The kind of an iTunes track (iTunes' ITTrackKind numbers; stored as an int in the cached-files table).</summary>
    public enum TrackKind
    {
        Unknown = 0,
        File = 1,
        CD = 2,
        URL = 3,
        Device = 4,
        SharedLibrary = 5
    }
}
