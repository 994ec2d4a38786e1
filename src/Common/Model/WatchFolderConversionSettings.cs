/*
 * Holds a watch folder's conversion choices: flags, a profile name, a destination folder, a
 * minimum title duration and a quality setting with its numeric value.
 */
using System;
using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>The conversion settings of a watch folder.</summary>
    [DataContract]
    public class WatchFolderConversionSettings
    {
        public WatchFolderConversionSettings()
        {
            // Strings start as "" rather than null; the flags start at None and the duration at
            // zero.
            ProfileName = "";
            DestinationFolder = "";
        }

        [DataMember] public WatchFolderConversionFlags ConversionFlags { get; set; }
        [DataMember] public string ProfileName { get; set; }
        [DataMember] public string DestinationFolder { get; set; }
        [DataMember] public TimeSpan MinimumTitleDuration { get; set; }
        [DataMember] public QualitySettings QualitySetting { get; set; }
        [DataMember] public int QualityValue { get; set; }
    }
}
