using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace elnoTo.Common.Install
{
    /// <summary>
    /// What the installer leaves for the program: how it runs (Mode), its folders and the programs it uses.
    /// The programs are looked up on the PATH.
    /// </summary>
    internal static class Checks
    {
        public enum Modes
        {
            Application,
            InApp,
            Install,
            Testing,
            Upgrade
        }

        /// <summary>
        /// Mutable statics. These defaults hold until something assigns them.
        /// </summary>
        public static Modes Mode = Modes.Application;
        public static string StartUpOperation = "";
        public static string StreamMyiTunesFQDN = "";
        public static string InstallSKU = "";

        /// <summary>The web port (the setting WebVersionServicePort).</summary>
        public static int WebPort
        {
            // Read from and written to the configuration on every access; nothing is cached here.
            // The port is stored as text.
            get { return ServerState.Config.GetIntParameter(ParameterNames.WebVersionServicePort); }
            set { ServerState.Config.SetParameter(ParameterNames.WebVersionServicePort, value.ToString()); }
        }

        /// <summary>The secure web port (the setting WebVersionServiceSecurePort).</summary>
        public static int HTTPSPort
        {
            get { return ServerState.Config.GetIntParameter(ParameterNames.WebVersionServiceSecurePort); }
            set { ServerState.Config.SetParameter(ParameterNames.WebVersionServiceSecurePort, value.ToString()); }
        }
        public static int iTunesStartUpAttempts = 3;
        public static string PreRunProcess = "";
        public static string TranscodingTemporaryFolder = "";
        public static string iTunesInstallLocation = "";
        public static string AnyDVDInstallLocation = "";

        public static string elnoToServiceInstallLocation
        {
            // The path of the assembly file holding this code.
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>Sets up the trial record when the program is installed (false) or removed (true).</summary>
        public static void InitialiseTrial(bool uninstall)
        {
            // only the date the trial began is kept: an upgrade keeps it, removing the program clears it
            string trialFile = Path.Combine(ConfigurationStatic.UserSpecificDirectory, "trial");
            // Removing the program deletes the record and stops. Installing writes one only when
            // none exists, so an upgrade keeps the first date.
            if (uninstall)
            {
                if (File.Exists(trialFile))
                {
                    File.Delete(trialFile);
                }
                Logger.LogVerbose("Trial record cleared");
                return;
            }
            if (!File.Exists(trialFile))
            {
                // CreateDirectory does nothing when the folder exists. WriteAllText would fail
                // without the folder.
                Directory.CreateDirectory(ConfigurationStatic.UserSpecificDirectory);
                // ToBinary keeps the Kind with the ticks, so DateTime.FromBinary gives the same
                // local time back.
                File.WriteAllText(trialFile, DateTime.Now.ToBinary().ToString());
                Logger.LogVerbose("Trial record started " + DateTime.Now);
            }
        }

        public static DirectoryInfo elnoToServiceInstallFolder
        {
            get { return new FileInfo(elnoToServiceInstallLocation).Directory; }
        }

        /// <summary>The full path of HandBrakeCLI, or "" when it is not installed.</summary>
        public static string HandbrakeInstallLocation
        {
            get { return FindOnPath("HandBrakeCLI"); }
        }

        private static string FindOnPath(string program)
        {
            // An unset PATH finds nothing and gives "". Empty entries (from "::" or a trailing
            // separator) are skipped. Folders are tried in PATH order, the bare name before
            // name.exe, and the first existing file wins.
            return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Where(folder => folder != "")
                .SelectMany(folder => new[] { Path.Combine(folder, program), Path.Combine(folder, program + ".exe") })
                .FirstOrDefault(File.Exists) ?? "";
        }
    }
}
