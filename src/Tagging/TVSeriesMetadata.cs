using System.Runtime.Serialization;

namespace elnoTo.Tagging
{
    /// <summary>A TV series found by a tag service (Title is the series' name).</summary>
    [DataContract]
    class TVSeriesMetadata : TrackMetadata
    {
        /// <summary>
        /// Overview and ArtworkURL start as "" so that readers need no null check. Title and Source
        /// are set to "" by the base constructor.
        /// </summary>
        public TVSeriesMetadata()
        {
            Overview = "";
            ArtworkURL = "";
        }

        /// <summary>The series' id at the service that found it.</summary>
        [DataMember]
        public int SeriesID { get; set; }
        [DataMember]
        public string Overview { get; set; }
        /// <summary>The series' artwork (poster or banner), "" when none.</summary>
        [DataMember]
        public string ArtworkURL { get; set; }
    }
}
