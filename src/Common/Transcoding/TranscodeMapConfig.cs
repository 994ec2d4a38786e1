using System;
using System.Collections.Generic;

namespace elnoTo.Common.Transcoding
{
    /// <summary>
    /// The transcode map file (TranscodeManager.LoadConfig/SaveConfig, XmlSerializer): the templates group maps
    /// inherit from, and the groups of maps.
    /// </summary>
    public class TranscodeMapConfig
    {
        public List<TranscodeMap> Templates { get; set; }
        public List<TranscodeMapGroup> TranscodeMapGroups { get; set; }

        public TranscodeMapConfig()
        {
            Templates = new List<TranscodeMap>();
            TranscodeMapGroups = new List<TranscodeMapGroup>();
        }
    }
}
