using System;
using elnoTo.Common;

namespace elnoTo.VersionCheck
{
    /// <summary>
    /// Asks the update server for the latest release of elnoTo (version, release channel, download address) and tells
    /// whether it is newer than this program. Fetching from the update server comes with issue #14.
    /// </summary>
    class UpdateChecker
    {
        public string LatestVersion { get; private set; }

        public string LatestReleaseChannel { get; private set; }

        public string LatestDownloadPath { get; private set; }

        public void FetchLatestVersionInfo()
        {
            throw new NotImplementedException("issue #14");
        }

        /// <summary>True when <paramref name="version"/> is later than the running program's version.</summary>
        public bool IsVersionNewer(string version)
        {
            Version latest;
            if (!Version.TryParse(version, out latest))
                return false;
            return latest > new Version(ConfigurationStatic.Version);
        }
    }
}
