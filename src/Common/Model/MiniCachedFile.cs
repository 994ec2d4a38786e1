using System;
using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>The light record of a track or file, sent to clients in lists (the base of CachedFile). Name, Artist,
    /// Album, AlbumArtist and Programme are "" when the library leaves them out.</summary>
    [DataContract]
    [KnownType(typeof(CachedFile))]
    public class MiniCachedFile
    {
        [DataMember] public string Name { get; set; } = "";
        [DataMember] public string Filename { get; set; }
        [DataMember] public string Artist { get; set; } = "";
        [DataMember] public string Album { get; set; } = "";
        [DataMember] public string AlbumArtist { get; set; } = "";
        [DataMember] public string Genre { get; set; }
        [DataMember] public string Composer { get; set; }
        [DataMember] public string Programme { get; set; } = "";
        [DataMember] public int TrackNumber { get; set; }
        [DataMember] public uint TrackCount { get; set; }
        [DataMember] public int EpisodeNumber { get; set; }
        [DataMember] public int SeriesNumber { get; set; }
        /// <summary>Duration in seconds.</summary>
        [DataMember] public int Duration { get; set; }
        [DataMember] public int PlayCount { get; set; }
        [DataMember] public int Rating { get; set; }
        [DataMember] public ulong PersistentID { get; set; }
        [DataMember] public DateTime LastModifiedDate { get; set; }
        [DataMember] public DateTime DateAdded { get; set; }
        [DataMember] public VideoKinds VideoKind { get; set; }
        [DataMember] public GroupKind GroupSource { get; set; }
        [DataMember] public string PreferredTranscodeMap { get; set; }
        [DataMember] public long ObjectID { get; set; }
        [DataMember] public long DatabaseID { get; set; }
    }
}
