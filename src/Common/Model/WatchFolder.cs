/*
 * Describes one watched folder for serialisation: its path, root watch folder, display name, type,
 * success and failure counters, and its scan, tagging and video-kind choices, plus nested
 * conversion settings. The string constructor chains to the parameterless one, so both leave the
 * nested settings non-null.
 */
using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>A folder the server watches for new media, with its import and conversion settings.</summary>
    [DataContract]
    public class WatchFolder
    {
        public WatchFolder()
        {
            // Created here so a new instance can take conversion options without a null check.
            // DataContractSerializer runs no constructor, so after deserialization this holds only
            // what the data carried.
            WatchFolderConversionSettings = new WatchFolderConversionSettings();
        }

        public WatchFolder(string folder) : this()
        {
            Folder = folder;
        }

        [DataMember] public string Folder { get; set; }
        [DataMember] public string RootWatchFolder { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public WatchFolderType FolderType { get; set; }
        [DataMember] public int TracksSuccess { get; set; }
        [DataMember] public int TracksFailure { get; set; }
        [DataMember] public bool SuppressAutoCleanUp { get; set; }
        [DataMember] public ScanMode ScanMode { get; set; }
        [DataMember] public WatchFolderConversionSettings WatchFolderConversionSettings { get; set; }
        [DataMember] public ulong AutoAddToPlaylist { get; set; }
        [DataMember] public AutoTaggingMode AutoTaggingMode { get; set; }
        [DataMember] public bool UseFolderImage { get; set; }
        [DataMember] public string ForceGenre { get; set; }
        [DataMember] public VideoKinds VideoKind { get; set; }
    }
}
