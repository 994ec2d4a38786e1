/*
 * Carries one playlist's identity, kind, track count and options as a data contract. Every member
 * is a plain settable property with no default, so Name is null until it is set.
 */
using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>An iTunes playlist as the library agent keeps it and sends it to clients.</summary>
    [DataContract]
    public class Playlist
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public int PlaylistId { get; set; }
        [DataMember] public ulong PersistentID { get; set; }
        [DataMember] public int Count { get; set; }
        [DataMember] public PlaylistKind Kind { get; set; }
        [DataMember] public PlaylistSpecialKind SpecialKind { get; set; }
        [DataMember] public bool Shared { get; set; }
        [DataMember] public bool Smart { get; set; }
        [DataMember] public bool Shuffle { get; set; }
        [DataMember] public int ParentId { get; set; }
    }
}
