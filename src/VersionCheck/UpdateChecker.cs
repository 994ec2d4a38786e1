using System;
using System.Net;
using System.Xml;
using elnoTo.Common;

namespace elnoTo.VersionCheck
{
    /// <summary>
    /// Asks the update server for the latest release of elnoTo (version, release channel, download address) and tells
    /// whether it is newer than this program. The update server's document (ConfigurationStatic.UpdateCheckURL) reads
    /// &lt;LatestVersion&gt;&lt;Version/&gt;&lt;ReleaseChannel/&gt;&lt;DownloadPath/&gt;&lt;/LatestVersion&gt;.
    /// </summary>
    class UpdateChecker
    {
        public string LatestVersion { get; private set; }

        public string LatestReleaseChannel { get; private set; }

        public string LatestDownloadPath { get; private set; }

        public void FetchLatestVersionInfo()
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, DTDs and external entities in the downloaded document are not
            // fetched.
            doc.XmlResolver = null;
            using (WebClient client = new WebClient())
            {
                // Network and XML errors reach the caller, and the properties then keep their
                // earlier values.
                doc.LoadXml(client.DownloadString(ConfigurationStatic.UpdateCheckURL));
            }
            LatestVersion = Text(doc, "/LatestVersion/Version");
            LatestReleaseChannel = Text(doc, "/LatestVersion/ReleaseChannel");
            LatestDownloadPath = Text(doc, "/LatestVersion/DownloadPath");
        }

        private static string Text(XmlDocument doc, string path)
        {
            XmlNode node = doc.SelectSingleNode(path);
            // A missing element gives "" rather than null.
            return node == null ? "" : node.InnerText.Trim();
        }

        /// <summary>True when <paramref name="version"/> is later than the running program's version.</summary>
        public bool IsVersionNewer(string version)
        {
            Version latest;
            // A version that does not parse counts as not newer.
            if (!Version.TryParse(version, out latest))
                return false;
            // Components are compared as numbers, so "1.10" is newer than "1.9". This throws if
            // ConfigurationStatic.Version does not parse.
            return latest > new Version(ConfigurationStatic.Version);
        }
    }
}
