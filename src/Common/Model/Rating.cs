using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>A content rating (MPAA, TV, ...) of the ratings table (Ratings.xml), as RatingStore keeps it.</summary>
    [DataContract]
    public class Rating
    {
        /// <summary>Movie or TVShow (Unknown otherwise).</summary>
        [DataMember] public VideoKinds Type { get; set; }
        /// <summary>The rating standard.</summary>
        [DataMember] public string Standard { get; set; }
        [DataMember] public int Score { get; set; }
        /// <summary>The rating itself.</summary>
        [DataMember] public string ContentRating { get; set; }
    }
}
