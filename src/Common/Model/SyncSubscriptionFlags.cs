using System;

namespace elnoTo.Common
{
    /// <summary>Options of a sync subscription (stored as an int, Flags).</summary>
    [Flags]
    public enum SyncSubscriptionFlags
    {
        None = 0,
        AutoFileName = 1,
        PreserveSourceFilename = 2,
        Paused = 4
    }
}
