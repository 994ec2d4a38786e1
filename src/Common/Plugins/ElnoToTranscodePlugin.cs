using System;
using System.Runtime.Serialization;
using elnoTo.Common.Transcoding;

namespace elnoTo.Common.Plugins
{
    /// <summary>
    /// A plugin that serves transcode maps (TranscodeMap.Transcoder == TranscoderName): TranscodeManager finds the
    /// transcoders of the program by reflection, asks them to validate the maps of the transcode map file and has
    /// them start, transform and stop streams. Subclasses override the On* members.
    /// </summary>
    [DataContract(Name = "ElnoToPlugin", Namespace = "http://schemas.datacontract.org/2004/07/elnoTo.Common.Plugins")]
    public class ElnoToTranscodePlugin : ElnoToPlugin
    {
        public ElnoToTranscodePlugin()
            : base()
        {
        }

        /// <summary>The name transcode maps give in their Transcoder element.</summary>
        [DataMember]
        public string TranscoderName { get; set; }

        public bool ValidateMap(TranscodeMap map)
        {
            return OnValidateMap(map);
        }

        public TranscodeStream TranscodeStream(ulong persistentID, string filename, TranscodeMap map)
        {
            Logger.LogVerbose("[" + TranscoderName + "] TranscodeStream(" + persistentID + ", " + filename + ", " + (map == null ? "no map" : map.ToString()) + ")");
            return OnTranscodeStream(persistentID, filename, map);
        }

        public void TranscodeAborted(TranscodeStream transcode)
        {
            OnTranscodeAborted(transcode);
        }

        public void TranscodeCompleted(TranscodeStream transcode)
        {
            OnTranscodeCompleted(transcode);
        }

        public void TransformByteStream(string ipAddress, string userAgent, TranscodeStream transcode, ulong position, byte[] bytes)
        {
            OnTransformByteStream(ipAddress, userAgent, transcode, position, bytes);
        }

        protected virtual bool OnValidateMap(TranscodeMap map)
        {
            return true;
        }

        protected virtual TranscodeStream OnTranscodeStream(ulong persistentID, string filename, TranscodeMap map)
        {
            return null;
        }

        protected virtual void OnTranscodeAborted(TranscodeStream transcode)
        {
        }

        protected virtual void OnTranscodeCompleted(TranscodeStream transcode)
        {
        }

        protected virtual void OnTransformByteStream(string ipAddress, string userAgent, TranscodeStream transcode, ulong position, byte[] bytes)
        {
        }
    }
}
