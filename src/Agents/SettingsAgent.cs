using System;
using System.IO;
using System.Xml.Linq;
using elnoTo.Common;

namespace elnoTo.Agents
{
    /// <summary>
    /// Keeps the running program's settings in step with settings.xml: when the file is changed outside the program
    /// (the settings file is the place the user is told to edit), it is read again (as WCF ForceRefreshParameters
    /// does) and the running agents are told (EventType.SettingsChanged).
    /// </summary>
    class SettingsAgent : AgentBase
    {
        DateTime lastWrite = DateTime.MinValue;

        #region AgentBase implementation

        protected override void InitProc()
        {
            Name = "Settings";
            Description = "Reads settings.xml again when it is changed";
            Stage = StartupStage.Poll;
            PollInterval = new TimeSpan(0, 0, 10);
            Categories = AgentKind.Standard;
        }

        protected override bool StartProc()
        {
            lastWrite = LastWriteTime();
            return true;
        }

        protected override bool PerformTask()
        {
            DateTime written = LastWriteTime();
            if (written == lastWrite)
                return false;

            try
            {
                // A file caught while it is being written is read on the next pass
                XDocument.Load(SettingsStore.SettingsFile);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("settings.xml could not be read yet: " + ex.Message);
                return false;
            }

            lastWrite = written;
            Logger.LogVerbose("settings.xml has changed, reading it again");
            ServerState.Config.Load();
            ServerState.AgentHost.RaiseAgentEvent(EventType.SettingsChanged, SettingsStore.SettingsFile);
            return false;
        }

        #endregion

        DateTime LastWriteTime()
        {
            return File.Exists(SettingsStore.SettingsFile) ? File.GetLastWriteTimeUtc(SettingsStore.SettingsFile) : DateTime.MinValue;
        }
    }
}
