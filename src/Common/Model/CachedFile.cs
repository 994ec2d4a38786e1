/*
 * Holds the full record of a track or file on top of MiniCachedFile's light fields, as a data
 * contract. The FileInfo constructor fills the name, status, size and UTC dates from disk, and
 * callers set the other fields, with DetailLevel telling which groups are filled. DuplicateKey and
 * FileType are computed from the current fields each time they are read. Clone gives a shallow
 * copy.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>
    /// The full record of a track or file: what the watch-folder scanner found (CachedFileStore), what iTunes holds
    /// (the library agent), and the tags the tagger adds. DetailLevel says how much of it is filled in.
    /// </summary>
    [DataContract]
    public class CachedFile : MiniCachedFile, ICloneable
    {
        public CachedFile()
        {
        }

        /// <summary>A file found on disk, with its size and dates.</summary>
        public CachedFile(FileInfo file, CachedFileStatus status)
        {
            Filename = file.FullName;
            // Name is the file name without its extension, so "Song.mp3" gives "Song".
            Name = Path.GetFileNameWithoutExtension(file.Name);
            Status = status;
            // For a file that does not exist, size and dates stay at 0 and DateTime.MinValue,
            // while Filename and Name are still set.
            if (file.Exists)
            {
                LastByteSize = file.Length;
                LastWrittenDate = file.LastWriteTimeUtc;
                CreatedDate = file.CreationTimeUtc;
            }
        }

        [DataMember] public CachedFileStatus Status { get; set; }
        [DataMember] public CachedFileDetailLevel DetailLevel { get; set; }
        [DataMember] public long LastByteSize { get; set; }
        [DataMember] public DateTime LastWrittenDate { get; set; }
        [DataMember] public DateTime CreatedDate { get; set; }
        [DataMember] public DateTime EnqueueTime { get; set; }
        [DataMember] public TrackKind Kind { get; set; }
        [DataMember] public byte[] ArtworkThumbnail { get; set; }
        [DataMember] public byte[] Artwork { get; set; }
        [DataMember] public bool HasArtwork { get; set; }
        [DataMember] public ulong PlaylistPersistentID { get; set; }
        [DataMember] public int PlaylistID { get; set; }
        [DataMember] public int PlayOrderIndex { get; set; }
        [DataMember] public int DiscNumber { get; set; }
        [DataMember] public string EpisodeID { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string LongDescription { get; set; }
        [DataMember] public string Cast { get; set; }
        [DataMember] public string Producers { get; set; }
        [DataMember] public string Directors { get; set; }
        [DataMember] public string CoDirectors { get; set; }
        [DataMember] public string ScreenWriters { get; set; }
        [DataMember] public string Studio { get; set; }
        [DataMember] public string Comment { get; set; }
        [DataMember] public string TaggedBy { get; set; }
        [DataMember] public string ContentRating { get; set; }
        [DataMember] public int Year { get; set; }
        [DataMember] public DateTime ReleaseDate { get; set; }
        [DataMember] public bool HD { get; set; }
        [DataMember] public bool SetHD { get; set; }
        [DataMember] public TaggingError TagError { get; set; }

        /// <summary>Identifies the same content on two servers (the sync compares remote and local tracks by it).</summary>
        public string DuplicateKey
        {
            // The fields are joined with "|" and lower-cased, so differences in letter case do not
            // count. Name "Intro", Artist "AB", Album "", TrackNumber 1 and Duration 95 give
            // "intro|ab||1|95". A null Artist or Album adds nothing between its bars.
            get { return (Name + "|" + Artist + "|" + Album + "|" + TrackNumber + "|" + Duration).ToLowerInvariant(); }
        }

        /// <summary>What the file holds, from its extension.</summary>
        public FileType FileType
        {
            get
            {
                // A null Filename, or a name with no extension, gives "" and so Unknown. Any
                // extension not listed, ".txt" among them, counts as Audio. "clip.MKV" is
                // lower-cased to ".mkv" and gives Video.
                switch ((Path.GetExtension(Filename ?? "") ?? "").ToLowerInvariant())
                {
                    case ".jpg": case ".jpeg": case ".png": case ".gif": case ".bmp": case ".tif": case ".tiff":
                        return FileType.Picture;
                    case ".mp4": case ".m4v": case ".mov": case ".avi": case ".mkv": case ".mpg": case ".mpeg": case ".wmv": case ".ts": case ".vob":
                        return FileType.Video;
                    case "":
                        return FileType.Unknown;
                    default:
                        return FileType.Audio;
                }
            }
        }

        public object Clone()
        {
            // MemberwiseClone copies references, so the clone shares the Artwork and
            // ArtworkThumbnail arrays with the original, and changing an array's bytes changes
            // both.
            return MemberwiseClone();
        }
    }
}
