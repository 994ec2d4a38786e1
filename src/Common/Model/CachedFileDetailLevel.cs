using System;

namespace elnoTo.Common
{
    /// <summary>How much of a CachedFile is filled in (combined with | and tested with BitCheck).</summary>
    [Flags]
    public enum CachedFileDetailLevel
    {
        Minimal = 0,
        Identification = 1,
        Basic = 2,
        BasicMetadata = Basic,
        MiniCachedFile = Identification | Basic,
        Standard = MiniCachedFile,
        Extended = 4,
        FullDesc = 8,
        ExtraData = 16,
        ArtworkThumbnail = 32,
        Artwork = 64,
        FromDatabase = 128,
        LoadCachedFile = 256,
        Full = Identification | Basic | Extended | FullDesc | ExtraData,
        MaximumDetail = Full | ArtworkThumbnail | Artwork,
        All = MaximumDetail
    }
}
