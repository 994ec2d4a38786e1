/*
 * Keeps named string settings in memory, read from and written back to an XML file in the
 * user-specific directory. The constructor loads the file. Every read goes through a locked
 * dictionary and, when the name is missing, falls back to the DefaultValue attribute on the
 * matching ParameterNames member. Each write updates the dictionary and rewrites the whole file.
 * The typed getters parse the string form and map unparsable text to false or 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace elnoTo.Common
{
    /// <summary>
    /// The program's settings, kept in settings.xml in the data folder as &lt;setting name="..."&gt;value&lt;/setting&gt;.
    /// A setting that was never set reads as its [DefaultValue], else "" (false, 0).
    /// </summary>
    public class SettingsStore
    {
        /// <summary>
        /// Keys are plain strings, so a name in the file that ParameterNames lacks still survives a
        /// load and is written back on the next save.
        /// </summary>
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        /// <summary>
        /// Guards the dictionary, and keeps two SetParameter calls from writing the file at the
        /// same time.
        /// </summary>
        private readonly object padlock = new object();

        /// <summary>Settings that hold credentials: clients may set them only over the local named pipe.</summary>
        public readonly ParameterNames[] CredentialParameters = { ParameterNames.AccountName, ParameterNames.StreamMyiTunes_PairingKey };

        public SettingsStore()
        {
            Load();
        }

        public static string SettingsFile
        {
            get { return Path.Combine(ConfigurationStatic.UserSpecificDirectory, "settings.xml"); }
        }

        /// <summary>(Re)reads settings.xml.</summary>
        public void Load()
        {
            lock (padlock)
            {
                // Clearing first means a setting removed from the file goes back to its default
                // after a reload.
                values.Clear();
                // With no file yet, the cache stays empty and every read yields the default.
                if (File.Exists(SettingsFile))
                {
                    foreach (XElement setting in XDocument.Load(SettingsFile).Root.Elements("setting"))
                    {
                        // For duplicate names the last element wins. An element without a name
                        // attribute gives a null key, which the dictionary indexer rejects with an
                        // exception.
                        values[(string)setting.Attribute("name")] = setting.Value;
                    }
                }
            }
        }

        public string GetParameter(ParameterNames name)
        {
            return GetParameter(name.ToString());
        }

        public string GetParameter(string name)
        {
            lock (padlock)
            {
                string value;
                if (values.TryGetValue(name, out value))
                {
                    return value;
                }
            }
            // The default is looked up outside the lock because it only uses reflection. A name
            // that is not a ParameterNames member finds no field and reads as "". Example: an
            // unset HTTPServerPort_Internal reads "0", while an unset AccountName reads "".
            FieldInfo field = typeof(ParameterNames).GetField(name);
            DefaultValueAttribute defaultValue = field == null ? null : field.GetCustomAttribute<DefaultValueAttribute>();
            return defaultValue == null ? "" : (string)defaultValue.Value;
        }

        public bool GetBoolParameter(ParameterNames name)
        {
            string value = GetParameter(name);
            bool result;
            // Accepts "1" or "true" in any letter case; "0", "" and "yes" all give false.
            // iTunesAsAService, when unset, reads "False" and so gives false.
            return value == "1" || (bool.TryParse(value, out result) && result);
        }

        public int GetIntParameter(ParameterNames name)
        {
            int result;
            // Empty or non-numeric text, or a number outside the int range, gives 0.
            return int.TryParse(GetParameter(name), out result) ? result : 0;
        }

        public Dictionary<ParameterNames, string> GetParameters()
        {
            // Distinct guards ToDictionary against duplicate keys if two enum members share a
            // value. Every member appears, and unset ones show their defaults.
            return Enum.GetValues(typeof(ParameterNames)).Cast<ParameterNames>().Distinct().ToDictionary(name => name, GetParameter);
        }

        public void SetParameter(ParameterNames name, string value)
        {
            SetParameter(name.ToString(), value);
        }

        public void SetParameter(string name, string value)
        {
            lock (padlock)
            {
                // null is stored as "", so a cleared setting reads as empty, not as its
                // DefaultValue.
                values[name] = value ?? "";
                Directory.CreateDirectory(ConfigurationStatic.UserSpecificDirectory);
                // Sorting by key keeps the file's order stable across saves, whatever order the
                // settings were set in.
                new XDocument(new XElement("settings",
                    values.OrderBy(pair => pair.Key).Select(pair => new XElement("setting", new XAttribute("name", pair.Key), pair.Value))))
                    .Save(SettingsFile);
            }
        }
    }

    public enum ParameterNames
    {
        AccountName,
        AddBandToAlbumArtist,
        AimLinkFunctionHostMonitorActive,
        [DefaultValue("0")] AirPortActivationFlags,
        AutoRestartOnResume,
        CONVERSION_ACTIVE_PID,
        CertHash,
        ClearContentId,
        ComputerGUID,
        DatabaseVersion,
        DeviceID,
        DoRecovery,
        ForceMoveCopiedFilesBack,
        [DefaultValue("0")] HTTPServerPort_External,
        [DefaultValue("0")] HTTPServerPort_Internal,
        HttpsServerCertificateHash,
        IdentityComplete,
        KeepEpisodeID,
        LibraryInstantScan,
        MetadataLanguage,
        MoveCopiedFilesBack,
        MusicEncoder,
        [DefaultValue("0")] NetTcpServicePort,
        NewVersionCheck,
        OrderDeviceProfilesByPriority,
        POST_CONVERSION_COMMAND,
        PlaylistImportEnabled,
        PortNumber,
        RTSPPort,
        Region,
        Rip_DestroyOpticalDrivers,
        Rip_DestroyOpticalDrivers_ProcessName,
        Rip_UseScanTimeTitleRange,
        Security,
        ServerGUID,
        ServerName,
        StreamMyiTunes_Id,
        StreamMyiTunes_PairingKey,
        [DefaultValue("0")] StreamMyiTunes_PortOverride,
        SurrogateProcess,
        TagPatch,
        TmdbApi,
        ToggleVideoKind,
        TranscodingDebugLog,
        UPNP_Enabled,
        UPNP_GUID,
        UPnPIsEnabled,
        UsageLogging,
        WebVersionServiceEnabled,
        [DefaultValue("0")] WebVersionServicePort,
        [DefaultValue("0")] WebVersionServiceSecurePort,
        WinFormWebPort,
        [DefaultValue("False")] iTunesAsAService,
        iTunesInstallLocation,
        lc
    }
}
