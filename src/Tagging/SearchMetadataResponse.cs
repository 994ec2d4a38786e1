using System.Collections.Generic;
using System.Runtime.Serialization;

namespace elnoTo.Tagging
{
    /// <summary>What a metadata search found on all services, and what the services that failed said.</summary>
    [DataContract]
    class SearchMetadataResponse
    {
        /// <summary>
        /// Tracks and ErrorMessage are never null after construction, so callers can add to them
        /// directly.
        /// </summary>
        public SearchMetadataResponse()
        {
            Tracks = new List<TrackMetadata>();
            ErrorMessage = "";
        }

        [DataMember]
        public List<TrackMetadata> Tracks { get; set; }

        /// <summary>"" when every service answered, else "Service: message; ...".</summary>
        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
