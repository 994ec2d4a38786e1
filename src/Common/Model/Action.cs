namespace elnoTo.Common
{
    /// <summary>What happened to a track, playlist or conversion, sent to clients and plugins with the change.</summary>
    public enum Action
    {
        Add = 0,
        ADD = Add,
        Update = 1,
        UPDATE = Update,
        Changed = Update,
        Remove = 2,
        REMOVE = Remove,
        Deleted = Remove,
        Clear = 3,
        CLEAR = Clear,
        Imported = 4,
        AddTrack = 5,
        RemoveTrack = 6,
        UpdateTrack = 7,
        NotifyLibraryChanges = 8
    }
}
