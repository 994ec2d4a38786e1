using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace elnoTo.Common.Transcoding
{
    /// <summary>
    /// A named set of transcode maps; a device profile (DeviceProfile.TranscodeGroup) chooses a group by its Id.
    /// </summary>
    [DataContract]
    public class TranscodeMapGroup
    {
        [XmlAttribute, DataMember] public string Id { get; set; }
        [XmlAttribute, DataMember] public string Name { get; set; }
        [XmlAttribute, DataMember] public string Description { get; set; }
        [DataMember] public List<TranscodeMap> TranscodeMaps { get; set; }

        public TranscodeMapGroup()
        {
            TranscodeMaps = new List<TranscodeMap>();
        }
    }
}
