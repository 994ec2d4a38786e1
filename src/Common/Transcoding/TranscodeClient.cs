using System;

namespace elnoTo.Common.Transcoding
{
    /// <summary>
    /// A client reading a TranscodeStream, known by its IP address; LastSeen is refreshed on each request and
    /// TranscodeManager.RemoveStaleClients releases a client not seen for five minutes.
    /// </summary>
    public class TranscodeClient
    {
        public string IP { get; set; }
        public DateTime LastSeen { get; set; }

        public override string ToString()
        {
            return IP + " (last seen " + LastSeen + ")";
        }
    }
}
