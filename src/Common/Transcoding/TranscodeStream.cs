using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using elnoTo.Common.Plugins;

namespace elnoTo.Common.Transcoding
{
    /// <summary>
    /// One running transcode: made by a transcoder (ElnoToTranscodePlugin.TranscodeStream) for a file and a map,
    /// kept by TranscodeManager with the clients reading it, stopped when its last client goes.
    /// </summary>
    public class TranscodeStream
    {
        public TranscodeStream(ElnoToTranscodePlugin transcoder, TranscodeMap map)
        {
            Guid = System.Guid.NewGuid().ToString();
            Transcoder = transcoder;
            TranscodeMap = map;
            TranscodedMimeType = (map != null ? map.TranscodeMimeType : null);
            Clients = new List<TranscodeClient>();
        }

        public string Guid { get; private set; }
        public ElnoToTranscodePlugin Transcoder { get; private set; }
        public TranscodeMap TranscodeMap { get; private set; }
        public List<TranscodeClient> Clients { get; private set; }

        /// <summary>What the clients read (the transcoder's output or the served file).</summary>
        public Stream Stream { get; set; }
        /// <summary>The transcoder's own data for this stream.</summary>
        public object Context { get; set; }
        public string TranscodedMimeType { get; set; }
        public ulong TranscodedPersistentID { get; set; }

        /// <summary>The id of the transcoding process, 0 when the transcoder runs none.</summary>
        public int TranscodePID { get; set; }
        public string TranscodeTemporaryDirectory { get; set; }
        public string TranscodeAsyncFile { get; set; }
        public string RedirectURL { get; set; }
        /// <summary>Set when the transcoding process ended with exit code 0 (TranscodeManager.MarkProcessExited).</summary>
        public bool IsComplete { get; set; }

        public bool IsTranscodingProcessRunning
        {
            get
            {
                if (TranscodePID == 0)
                    return false;

                try
                {
                    using (Process p = Process.GetProcessById(TranscodePID))
                    {
                        return !p.HasExited;
                    }
                }
                catch (Exception)
                {
                    // no process with that id any more
                    return false;
                }
            }
        }
    }
}
