using System.Collections.Generic;
using System.Runtime.Serialization;

namespace elnoTo.Common.WCF.Response
{
    /// <summary>
    /// One page of a playlist grouped by album, artist, genre, composer or TV show (GetTracksInPlaylistGrouped*): each
    /// group is a MiniCachedFile with its key fields and TrackCount.
    /// </summary>
    [DataContract]
    public class PlaylistGroupedReply
    {
        /// <summary>The number of groups in all, before paging.</summary>
        [DataMember]
        public int TotalResults { get; set; }

        [DataMember]
        public List<MiniCachedFile> Tracks { get; set; }
    }
}
