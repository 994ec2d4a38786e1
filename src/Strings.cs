using System.IO;
using elnoTo.Common;

namespace elnoTo
{
    /// <summary>Texts and names of the server (ServerState).</summary>
    internal static class Strings
    {
        /// <summary>
        /// Shown when a second copy starts and finds the WCF channel already in use.
        /// </summary>
        public static readonly string WCFAlreadyInUse = "Another elnoTo is already running on this computer (its WCF channel is in use). Close it and start elnoTo again.";

        /// <summary>The folder for debugging copies of cached data, in the data folder.</summary>
        public static readonly string DebugCacheDirectory = Path.Combine(ConfigurationStatic.UserSpecificDirectory, "DebugCache");
    }
}
