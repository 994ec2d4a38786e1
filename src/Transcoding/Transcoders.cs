/*
 * Two transcode plugins that hand out a readable stream for a track. The pass-through plugin opens
 * the given file read-only and returns it unchanged. The cached plugin first asks the application
 * to convert the track for the requested profile, then streams the converted file through the
 * pass-through logic and keeps the converted track's id in the stream's Context. When the stream
 * completes or is aborted, it uses that id to remove the converted track from playlist 0.
 */
using System;
using System.Linq;
using elnoTo.Common.Plugins;
using elnoTo.Common.Transcoding;
using System.IO;
using elnoTo.WCF;
using elnoTo.Common;

namespace elnoTo.Transcoding
{
    class FileStreamTranscoder : ElnoToTranscodePlugin
    {
        public FileStreamTranscoder()
            : base()
        {
            this.TranscoderName = "Pass-Thru";
        }

        /// <summary>
        /// The persistent id is ignored; the stream is simply the file opened for reading, and any
        /// open failure propagates to the caller.
        /// </summary>
        protected override TranscodeStream OnTranscodeStream(ulong persistentID, string filename, TranscodeMap map)
        {
            TranscodeStream transcode = new TranscodeStream(this, map);
            transcode.Stream = File.OpenRead(filename);
            return transcode;
        }
    }

    /// <summary>
    /// Transcodes media by converting the track and streaming the cached converted file.
    /// </summary>
    class CachedTrackTranscoder : FileStreamTranscoder
    {
        public CachedTrackTranscoder()
            : base()
        {
            this.TranscoderName = "AAC-in-MP4";
        }

        /// <summary>
        /// Starts the transcode.
        /// </summary>
        /// <param name="persistentID">The persistent ID.</param>
        /// <param name="filename">The filename.</param>
        /// <param name="map">The map.</param>
        /// <returns></returns>
        protected override TranscodeStream OnTranscodeStream(ulong persistentID, string filename, TranscodeMap map)
        {
            string destMimeType = "";
            string transcodeProfile = "";

            // Only these two profiles are mapped; any other profile leaves both strings empty, and
            // the empty profile is still passed to ConvertTrack.
            switch (map.Profile)
            {
                case "audio/aac":
                    {
                        transcodeProfile = "m4a";
                        destMimeType = "audio/m4a";
                        break;
                    }
                case "video/mp4":
                    {
                        transcodeProfile = "mp4";
                        destMimeType = "video/mp4";
                        break;
                    }
            }

            ulong track = elnoToApplication.ConvertTrack(persistentID, transcodeProfile);

            // A zero track id means no converted track came back, so null is returned and no
            // stream is opened.
            if (track != 0)
            {
                Logger.LogVerbose("[CachedTrackTranscoder] Converted track=" + track);
                var cachedFile = elnoToApplication.GetCachedFileDetails(track, CachedFileDetailLevel.Minimal);
                string srcFilename = cachedFile.Filename;
                // The base method is reused only to open the cached file, so it receives a zero id
                // and a null map.
                var newTranscode = base.OnTranscodeStream(0, srcFilename, null);
                // Context must carry the converted track id, because AbortTranscode reads it back
                // to find what to remove.
                newTranscode.Context = track;
                newTranscode.TranscodedMimeType = destMimeType;
                return newTranscode;
            }

            return null;
        }

        /// <summary>
        /// Completion and abort share the same cleanup, so the converted track is removed either
        /// way.
        /// </summary>
        protected override void OnTranscodeCompleted(TranscodeStream transcode)
        {
            AbortTranscode(transcode);
        }

        protected override void OnTranscodeAborted(TranscodeStream transcode)
        {
            AbortTranscode(transcode);
        }

        /// <summary>
        /// Removes the converted track held in the transcode's context from the playlist.
        /// </summary>
        /// <param name="transcode"></param>
        void AbortTranscode(TranscodeStream transcode)
        {
            // Expects Context to hold the track id set when the stream was created.
            ulong itrack = Convert.ToUInt64(transcode.Context);
            Logger.LogVerbose("[AACMP4Transcoder] TranscodeAborted() for track=" + itrack);
            elnoToApplication.RemoveTrackFromPlaylist(0, itrack);
            Logger.LogVerbose("[0] AACMP4Transcoder Removed mapped track from context of main thread.");
        }
    }
}
