using System;
using System.Runtime.Serialization;

namespace elnoTo.Common.Transcoding
{
    /// <summary>
    /// The asynchronous part of a TranscodeMap: the transcoder writes into the stream's temporary folder, and the
    /// stream is served once the ready trigger file exists (and has waited the time, reached the size, holds the key).
    /// </summary>
    [DataContract]
    public class Async
    {
        /// <summary>Where the client is sent instead of the stream; %TEMPDIR% stands for the stream's Guid.</summary>
        [DataMember] public string RedirectURL { get; set; }
        /// <summary>The file, in the stream's temporary folder, that is served.</summary>
        [DataMember] public string ReadyTriggerFile { get; set; }
        /// <summary>Text the ready trigger file must contain before it is served.</summary>
        [DataMember] public string ReadyTriggerKey { get; set; }
        [DataMember] public long ReadyTriggerSizeMB { get; set; }
        [DataMember] public int ReadyTriggerTimeSeconds { get; set; }
    }
}
