/*
 * Holds this machine's licence activation as a LicenseRecord granted by a SOAP licence server, and
 * answers capability, day-count and error queries from it. ActivateLicense, Refresh, SetAutoRenew
 * and Deactivate each take one lock and send one request through Ask. Ask writes a granted
 * activation to activation.xml and installs the parsed record. The code sent by Refresh,
 * SetAutoRenew and Deactivate is read from the server configuration's lc parameter, and every
 * request carries the machine name and a network hardware address. Readers copy the record field
 * into a local before testing it, so a concurrent clear cannot null it between the check and the
 * use.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using elnoTo.Common;
using elnoTo.License;
using elnoTo.Weldelin.LicenseActivation;

namespace elnoTo
{
    internal class ActivationClient
    {
        private LicenseRecord license = null;
        /// <summary>
        /// Result of the last ActivateLicense, Refresh or SetAutoRenew that reached Ask; Deactivate
        /// never updates it.
        /// </summary>
        private ActivationError lastActivationError = ActivationError.Success;
        /// <summary>
        /// Serialises the four request methods, so two of them never replace the record or the file
        /// at the same time.
        /// </summary>
        private readonly object padlock = new object();

        /// <summary>The activation the licence server granted, kept in the data folder.</summary>
        public static string ActivationFile
        {
            get { return Path.Combine(ConfigurationStatic.UserSpecificDirectory, "activation.xml"); }
        }

        public LicenseRecord Backend
        {
            get { return this.license; }
        }

        /// <summary>
        /// Yields 0 when no activation is held; otherwise it yields the record's DaysRemaining.
        /// </summary>
        public int ActivationCode
        {
            get
            {
                LicenseRecord record = this.license;
                return record == null ? 0 : record.DaysRemaining;
            }
        }

        public FunctionCapabilities Capabilities
        {
            get
            {
                // only a granted activation, still active and within its period, unlocks anything
                LicenseRecord record = this.license;
                if (record == null || !record.IsActivated || !record.HasDaysRemaining)
                    return FunctionCapabilities.None;
                return (FunctionCapabilities)record.MachineId;
            }
        }

        /// <summary>
        /// Prefers the held record's own Error; with no record it falls back to the last request's
        /// result, for example ServerUnavailable after a Refresh that could not reach the server.
        /// </summary>
        public ActivationError GetActivationError()
        {
            LicenseRecord record = this.license;
            return record == null ? this.lastActivationError : record.Error;
        }

        public ActivationError LastActivationError
        {
            get { return this.lastActivationError; }
        }

        public ActivationError ActivateLicense(string code)
        {
            lock (padlock)
            {
                Logger.LogVerbose("Asking the licence server at " + ConfigurationStatic.LicenseActivationURL + " for an activation");
                this.lastActivationError = Ask(client => client.Activate(code, Utils.CurrentMachineName, GetMachineMAC()));
                return this.lastActivationError;
            }
        }

        /// <summary>
        /// The server is told only when a record is held and a code is configured. The record and
        /// the file are dropped whatever the server answers, and a failed delete is only logged.
        /// </summary>
        public void Deactivate()
        {
            lock (padlock)
            {
                string code = ServerState.Config == null ? "" : ServerState.Config.GetParameter(ParameterNames.lc);
                if (this.license != null && code != "")
                {
                    Ask(client => client.Deactivate(code, Utils.CurrentMachineName, GetMachineMAC()));
                }
                this.license = null;
                try
                {
                    if (File.Exists(ActivationFile))
                        File.Delete(ActivationFile);
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Could not remove the activation file: " + ex.Message);
                }
            }
        }

        public void Refresh()
        {
            lock (padlock)
            {
                // the kept activation file proves nothing by itself: only the licence server's grant for the kept code counts
                this.license = null;
                string code = ServerState.Config == null ? "" : ServerState.Config.GetParameter(ParameterNames.lc);
                // With no code, lastActivationError keeps its previous value.
                if (code != "")
                {
                    this.lastActivationError = Ask(client => client.Refresh(code, Utils.CurrentMachineName, GetMachineMAC()));
                }
            }
        }

        public void SetAutoRenew(bool enabled)
        {
            lock (padlock)
            {
                string code = ServerState.Config == null ? "" : ServerState.Config.GetParameter(ParameterNames.lc);
                if (code != "")
                {
                    this.lastActivationError = Ask(client => client.SetAutoRenew(code, Utils.CurrentMachineName, GetMachineMAC(), enabled));
                }
            }
        }

        private static LicenseRecord LoadLicense(string data)
        {
            return new LicenseRecord(data);
        }

        public bool IsActivated
        {
            get
            {
                LicenseRecord record = this.license;
                return record != null && record.IsActivated;
            }
        }

        /// <summary>
        /// Uses its own client rather than Ask, so the answer never touches the kept activation. A
        /// failure aborts the client and rethrows to the caller, whereas Ask turns failures into
        /// ServerUnavailable.
        /// </summary>
        public static DateTime GetServerTime()
        {
            var client = LicenseActivationClientFactory.CreateActivationClient();
            try
            {
                DateTime time = client.GetServerTime();
                client.Close();
                return time;
            }
            catch
            {
                client.Abort();
                throw;
            }
        }

        /// <summary>
        /// Sends one request to the licence server. A granted answer becomes the kept activation (file and record);
        /// a refusal or an unreachable server changes nothing.
        /// </summary>
        private ActivationError Ask(Func<LicenseActivationSoapClient, ActivationResult> request)
        {
            ActivationResult result;
            var client = LicenseActivationClientFactory.CreateActivationClient();
            try
            {
                result = request(client);
                client.Close();
            }
            catch (Exception ex)
            {
                // Abort rather than Close discards a channel whose call failed. The record and the
                // file are left exactly as they were.
                client.Abort();
                Logger.LogVerbose("The licence server could not be reached: " + ex.Message);
                return ActivationError.ServerUnavailable;
            }
            // For example, a granted answer with empty ActivationData is still treated as a
            // refusal.
            if (result == null || !result.Granted || string.IsNullOrEmpty(result.ActivationData))
            {
                Logger.LogVerbose("The licence server refused: " + (result == null ? "" : result.Message));
                return ActivationError.Refused;
            }
            LicenseRecord record;
            try
            {
                record = LoadLicense(result.ActivationData);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("The licence server's activation could not be read: " + ex.Message);
                return ActivationError.Refused;
            }
            // A record that parses but is not activated is reported with its own Error, or with
            // Refused when that Error is None, so None comes back only on success.
            if (!record.IsActivated)
            {
                return record.Error == ActivationError.None ? ActivationError.Refused : record.Error;
            }
            // The folder is created first because WriteAllText fails when it is missing. The file
            // is written before the record is installed, so an I/O exception escapes Ask with the
            // previous record still held.
            Directory.CreateDirectory(ConfigurationStatic.UserSpecificDirectory);
            File.WriteAllText(ActivationFile, result.ActivationData);
            this.license = record;
            Logger.LogVerbose("Activation granted: " + record);
            return ActivationError.None;
        }

        /// <summary>This machine's network card address (the record's ProductKey), "" when it has none.</summary>
        private static string GetMachineMAC()
        {
            // Takes the first non-loopback interface, in the order the system lists them, that has
            // a non-empty hardware address. PhysicalAddress.ToString gives its bytes as hex digits
            // with no separators.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0);
            return nic == null ? "" : nic.GetPhysicalAddress().ToString();
        }
    }
}
