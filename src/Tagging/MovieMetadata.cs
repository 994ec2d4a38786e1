using System;
using System.Runtime.Serialization;

namespace elnoTo.Tagging
{
    /// <summary>A movie, or one episode of a TV show (Show, Season, Episode set), found by a tag service.</summary>
    [DataContract]
    class MovieMetadata : TrackMetadata
    {
        /// <summary>
        /// Starting every string at "" lets ToString and the Show != "" checks run without null
        /// tests. ReleaseDate of MinValue means the date is unknown.
        /// </summary>
        public MovieMetadata()
        {
            Show = "";
            Season = "";
            Episode = "";
            EpisodeID = "";
            Cast = "";
            Producers = "";
            Directors = "";
            ScreenWriters = "";
            Studio = "";
            Genre = "";
            Rating = "";
            ShortDescription = "";
            LongDescription = "";
            CoverArtSmallURL = "";
            CoverArtLargeURL = "";
            ReleaseDate = DateTime.MinValue;
        }

        [DataMember]
        public string Show { get; set; }
        /// <summary>The season number as text ("" when unknown).</summary>
        [DataMember]
        public string Season { get; set; }
        /// <summary>The episode number as text ("" when unknown).</summary>
        [DataMember]
        public string Episode { get; set; }
        [DataMember]
        public string EpisodeID { get; set; }
        /// <summary>Actors, comma separated.</summary>
        [DataMember]
        public string Cast { get; set; }
        [DataMember]
        public string Producers { get; set; }
        [DataMember]
        public string Directors { get; set; }
        [DataMember]
        public string ScreenWriters { get; set; }
        [DataMember]
        public string Studio { get; set; }
        [DataMember]
        public string Genre { get; set; }
        /// <summary>The content rating, e.g. PG-13.</summary>
        [DataMember]
        public string Rating { get; set; }
        [DataMember]
        public string ShortDescription { get; set; }
        [DataMember]
        public string LongDescription { get; set; }
        [DataMember]
        public DateTime ReleaseDate { get; set; }
        [DataMember]
        public string CoverArtSmallURL { get; set; }
        [DataMember]
        public string CoverArtLargeURL { get; set; }

        /// <summary>The small cover art, or null when there is none.</summary>
        public byte[] FetchCoverArtSmall()
        {
            // An empty URL gives null without going to the network.
            return string.IsNullOrEmpty(CoverArtSmallURL) ? null : TagService.FetchHTTPAsBytes(CoverArtSmallURL);
        }

        /// <summary>The large cover art, or null when there is none.</summary>
        public byte[] FetchCoverArtLarge()
        {
            return string.IsNullOrEmpty(CoverArtLargeURL) ? null : TagService.FetchHTTPAsBytes(CoverArtLargeURL);
        }

        public override string ToString()
        {
            // If Show is "Lost", Season "2" and Episode "5", the result is "Lost S2E5 " followed
            // by the base text. An empty Show means this is a movie.
            return (Show != "" ? Show + " S" + Season + "E" + Episode + " " : "") + base.ToString();
        }
    }
}
