using System;

namespace elnoTo
{
    /// <summary>
    /// What a disc tells about itself, for naming and tagging its conversions (DvdConversionAgent): the DVD ID
    /// the tag services look titles up by, and the title in the disc's volume information.
    /// </summary>
    internal static class VolumeHelper
    {
        public class VolumeInfo
        {
            public string Title { get; set; }
        }

        /// <summary>The DVD ID of the disc in the drive.</summary>
        public static string GetDiscLabel(string drive)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <summary>The volume information of the disc in the drive, or null.</summary>
        public static VolumeInfo OpenCueSheet(string drive)
        {
            throw new NotImplementedException("issue #8");
        }
    }
}
