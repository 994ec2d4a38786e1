namespace elnoTo.Common
{
    /// <summary>The kind of a playlist; Unknown..RadioTuner have iTunes' ITPlaylistKind numbers (a user playlist is Standard), Smart is a smart playlist read from the library XML.</summary>
    public enum PlaylistKind
    {
        Unknown = 0,
        Library = 1,
        Standard = 2,
        CD = 3,
        Device = 4,
        RadioTuner = 5,
        Smart = 6
    }
}
