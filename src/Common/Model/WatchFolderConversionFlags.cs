using System;

namespace elnoTo.Common
{
    /// <summary>What the conversion agents do with the files of a watch folder.</summary>
    [Flags]
    public enum WatchFolderConversionFlags
    {
        None = 0,
        SkipUnconvertible = 1,
        AutoConvertDvd = 2,
        OnlyRipBestTitle = 4,
        Decomb = 8,
        CompressedVideoDelete = 16,
        BreadthFirstSearch = 32
    }
}
