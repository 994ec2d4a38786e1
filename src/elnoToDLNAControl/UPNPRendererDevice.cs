using System.Runtime.Serialization;

namespace elnoTo.Common.Transcoding
{
    /// <summary>A DLNA/UPnP media renderer found on the network, with the transcode group chosen for it.</summary>
    [DataContract]
    public class UPNPRendererDevice
    {
        [DataMember] public string UDN { get; set; }
        [DataMember] public string FriendlyName { get; set; }
        [DataMember] public string IP { get; set; }
        [DataMember] public string TranscodingProfileName { get; set; }
        [DataMember] public TranscodeMapGroup TranscodingMapGroup { get; set; }
    }
}
