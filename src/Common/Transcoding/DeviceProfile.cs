using System;
using System.Runtime.Serialization;

namespace elnoTo.Common.Transcoding
{
    /// <summary>
    /// A transcoding rule (table TranscodeProfile, DeviceProfileStore): a client that matches every Match* expression
    /// that is set is served from the transcode map group named by TranscodeGroup; the active rule with the highest
    /// Priority wins (TranscodeManager.SelectTranscodeMaps).
    /// </summary>
    [DataContract]
    public class DeviceProfile
    {
        [DataMember] public string Guid { get; set; }
        [DataMember] public string Description { get; set; }
        /// <summary>Regular expression on a known DLNA renderer's friendly name.</summary>
        [DataMember] public string MatchDLNALabel { get; set; }
        /// <summary>A known DLNA renderer's UDN.</summary>
        [DataMember] public string MatchDLNAUDN { get; set; }
        /// <summary>"Key: regex|Key2: regex" on the request's headers.</summary>
        [DataMember] public string MatchCustomHTTPHeader { get; set; }
        /// <summary>Regular expression on the client's IP address.</summary>
        [DataMember] public string MatchIP { get; set; }
        /// <summary>Regular expression on the client's User-Agent.</summary>
        [DataMember] public string MatchUserAgent { get; set; }
        [DataMember] public int Priority { get; set; }
        /// <summary>The Id of the TranscodeMapGroup this rule selects.</summary>
        [DataMember] public string TranscodeGroup { get; set; }
        /// <summary>A built-in rule (SeedDefaultProfiles).</summary>
        [DataMember] public bool Internal { get; set; }
        [DataMember] public bool Active { get; set; }
    }
}
