using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace elnoTo.Common.Transcoding
{
    /// <summary>
    /// One way of serving a file to a client: which transcoder, with which profile and parameters, gives which mime type.
    /// Read from the transcode map file (TranscodeManager.ConfigFilePath) by XmlSerializer and sent to clients over WCF.
    /// A map in a group may name a template in Inherit; TranscodeManager.ApplyTemplates then copies the template's settings.
    /// </summary>
    [DataContract]
    public class TranscodeMap
    {
        [XmlAttribute, DataMember] public string Id { get; set; }
        [XmlAttribute, DataMember] public string Name { get; set; }
        [XmlAttribute, DataMember] public string Inherit { get; set; }
        /// <summary>Regular expression on the file's extension (with the dot); empty matches every file.</summary>
        [XmlAttribute, DataMember] public string Extension { get; set; }
        /// <summary>Regular expression on the file's full path; empty matches every file.</summary>
        [XmlAttribute, DataMember] public string Path { get; set; }
        [XmlAttribute, DataMember] public int InternalPriority { get; set; }
        [XmlAttribute, DataMember] public int ExternalPriority { get; set; }

        /// <summary>The TranscoderName of the ElnoToTranscodePlugin that serves this map.</summary>
        [DataMember] public string Transcoder { get; set; }
        [DataMember] public string Profile { get; set; }
        [DataMember] public string Params { get; set; }
        [DataMember] public string TranscodeMimeType { get; set; }
        [DataMember] public string AdditionalRESParams { get; set; }
        [DataMember] public string DLNAContentFeatures { get; set; }
        /// <summary>The Content-Length to announce for a stream whose length is not known in advance (0: none).</summary>
        [DataMember] public long FakeContentLength { get; set; }
        /// <summary>Set when the transcoder writes into a temporary folder instead of its standard output.</summary>
        [DataMember] public Async Async { get; set; }

        /// <summary>Whether a loaded transcoder accepts this map (set by TranscodeManager when the file is loaded).</summary>
        [XmlIgnore, DataMember] public bool IsAvailable { get; set; }

        public override string ToString()
        {
            return Name + " [Id=" + Id + ", Transcoder=" + Transcoder + ", Profile=" + Profile + ", MimeType=" + TranscodeMimeType
                + ", Extension=" + Extension + ", Priority=" + InternalPriority + "/" + ExternalPriority + ", Available=" + IsAvailable + "]";
        }
    }
}
