using System;
using System.IO;
using System.Reflection;

namespace elnoTo.Common
{
    /// <summary>
    /// Fixed names, limits and folders of the program. The data folder (database, settings.xml, logs) is
    /// the environment variable ELNOTO_DATA, or ~/.elnoTo when it is not set.
    /// </summary>
    internal static class ConfigurationStatic
    {
        public const string ServiceName = "elnoTo";
        public const string MessageBoxTitle = "elnoTo";

        // Main's switches, compared with args[0].ToLower()
        public const string CommandIndicator_ForceStop = "-forcestop";
        public const string CommandIndicator_Install = "-installservice";
        public const string CommandIndicator_RepairDatabase = "-repairdb";
        public const string CommandIndicator_RevertConfig = "-revertconfig";
        public const string CommandIndicator_InstallUpgrade = "-configureupgrade";
        public const string CommandIndicator_Uninstall = "-configureuninstall";

        /// <summary>
        /// int.MaxValue lifts the WCF limits on received message size and array length.
        /// </summary>
        public const int WCFMaxReceivedMessageSize = int.MaxValue;
        public const int WCFMaxArrayLength = int.MaxValue;
        public static readonly TimeSpan WCFClientConnectionTimeout = TimeSpan.FromSeconds(30);
        public const string MyVeryOwnWCFPipeName = "elnoToStatus";
        public const string elnoToForegroundToken = "elnoToForeground";
        /// <summary>
        /// This is the pause between attempts in ComRecovery.WaitForITunes.
        /// </summary>
        public const int RetrySecondsToWait = 10;

        public const string RootCA_PublicCertFilename = "elnoToRootCA.cer";
        public const string FirewallRule_Service_WebStreaming_Name = "elnoTo Web Streaming";
        public const string URL_WebStreaming = "/";
        public const string FirewallRule_Service_iTunesServiceControl_Name = "elnoTo Service Control";
        public const string URL_iTunesServiceControl = "/elnoTo/";
        public const string RatingsXMLFilename = "Ratings.xml";
        public const string MetadataIgnoreWords = "MetadataIgnoreWords.txt";

        public static readonly string OSDirectorySlash = Path.DirectorySeparatorChar.ToString();
        /// <summary>
        /// This is the assembly version at run time, as dotted numbers.
        /// </summary>
        public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static readonly string ExecutingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// This stays null until the first read or set, then holds the normalized folder.
        /// </summary>
        private static string userSpecificDirectory;

        /// <summary>The data folder, ending with a directory separator.</summary>
        public static string UserSpecificDirectory
        {
            get
            {
                // The environment variable is read only on the first access unless the setter ran
                // first; later changes to it are not seen.
                if (userSpecificDirectory == null)
                {
                    string folder = Environment.GetEnvironmentVariable("ELNOTO_DATA");
                    if (string.IsNullOrEmpty(folder))
                    {
                        folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnoTo");
                    }
                    // Trailing separators are trimmed and exactly one is added, so with '\' as
                    // separator both "D:\data\\" and "D:\data" become "D:\data\".
                    userSpecificDirectory = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                }
                return userSpecificDirectory;
            }
            // This applies the same normalization as the getter. A null value throws
            // NullReferenceException from TrimEnd.
            set { userSpecificDirectory = value.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// The licence server's activation service (SOAP over http): the environment variable ELNOTO_LICENSE_URL,
        /// else a licence server on this machine.
        /// </summary>
        public static string LicenseActivationURL
        {
            get
            {
                // Each URL property reads its variable on every access, and an empty value counts
                // as unset.
                string url = Environment.GetEnvironmentVariable("ELNOTO_LICENSE_URL");
                return string.IsNullOrEmpty(url) ? "http://127.0.0.1:8731/LicenseActivation" : url;
            }
        }

        /// <summary>
        /// The update server's latest-version document (UpdateChecker): the environment variable ELNOTO_UPDATE_URL,
        /// else an update server on this machine.
        /// </summary>
        public static string UpdateCheckURL
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("ELNOTO_UPDATE_URL");
                return string.IsNullOrEmpty(url) ? "http://127.0.0.1:8733/LatestVersion.xml" : url;
            }
        }

        /// <summary>
        /// The StreamMyiTunes web service (SOAP over http) that StreamingAgent reports the server's status to: the
        /// environment variable ELNOTO_STREAMMYITUNES_URL, else a StreamMyiTunes server on this machine.
        /// </summary>
        public static string StreamMyiTunesURL
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("ELNOTO_STREAMMYITUNES_URL");
                return string.IsNullOrEmpty(url) ? "http://127.0.0.1:8734/StreamMyiTunes" : url;
            }
        }

        /// <summary>
        /// The folder MetadataTagger downloads the tag services list (TagServices.xml) from: the environment variable
        /// ELNOTO_TAGSERVICES_URL, else a tag services server on this machine.
        /// </summary>
        public static string TagServicesURL
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("ELNOTO_TAGSERVICES_URL");
                // The URL always ends in exactly one '/', so a file name can be appended directly.
                // A value ending in "//" or in no slash both end in a single '/'.
                return (string.IsNullOrEmpty(url) ? "http://127.0.0.1:8732/KeyValue" : url).TrimEnd('/') + "/";
            }
        }

        /// <summary>
        /// The ratings tool that WCF QTCheck runs on a movie file (ShellRunner): the environment variable
        /// ELNOTO_RATINGS_TOOL, else "Movie at a Time Express.exe" beside elnoTo.exe.
        /// </summary>
        public static string RatingsToolPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("ELNOTO_RATINGS_TOOL");
                // This path is relative to the AppDomain base directory, not ExecutingDirectory.
                return string.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Movie at a Time Express.exe") : path;
            }
        }

        /// <summary>
        /// UserSpecificDirectory already ends with a separator, and Path.Combine adds none twice.
        /// </summary>
        public static string CacheFile { get { return Path.Combine(UserSpecificDirectory, "elnoTo.sdf"); } }
        public static string ConnectionString { get { return "Data Source=" + CacheFile; } }
    }
}
