/*
 * Restarts a named agent when the machine resumes from sleep, if the AutoRestartOnResume setting
 * is on and ITunesController reports Running. The handler is hooked to
 * SystemEvents.PowerModeChanged in StartProc and unhooked in StopProc. Power modes other than
 * Resume are only logged. A flag stops a second resume event from starting another restart while
 * one is in progress.
 */
using System.Threading;
using elnoTo.Common;
using Microsoft.Win32;
using elnoTo.WCF;

namespace elnoTo.Agents {
  class PowerStateAgent : AgentBase {
    /// <summary>
    /// The flag is static because the handler is static, so every instance of the agent shares it.
    /// </summary>
    static bool restarting = false;
    protected override void InitProc() {
        Name = "Power State Monitor";
        Description = EmbeddedResourceLoader.GetCachedString(18885);
        DependentAgents.Add(typeof(ITunesAgent));
        Stage = StartupStage.NotScheduled;
        Categories = AgentKind.Standard;
    }

    protected override bool StartProc() {
        SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
        return true;
    }

    protected override void StopProc(bool WaitForStop) {
        SystemEvents.PowerModeChanged -= new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
    }

    static void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e) {
        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(18735) + e.Mode.ToString());
        switch (e.Mode) {
            case PowerModes.Resume:
                if (ServerState.Config.GetBoolParameter(ParameterNames.AutoRestartOnResume)) {
                    if (!restarting) {
                        restarting = true;
                        // The stop and the start go through a HomeServerService instance by agent
                        // name, and a message is posted after each step. When the controller is
                        // not running, the flag is only set and cleared.
                        if (ITunesController.CurrentStatus == ITunesStatus.Running) {
                            Logger.LogVerbose("Restarting AirPort Monitor");
                            HomeServerService Whs = new HomeServerService();

                            Logger.LogVerbose("Restarting AirPortMonitor");
                            Whs.AgentStop(EmbeddedResourceLoader.GetCachedString(21339));
                            ServerState.Messages.UpdateMessage(new Message("AirPort Monitor Resume", "AirPortMonitor has been restarted by a Power State Change", MessageSeverity.Information, MessageType.Agent));
                            Logger.LogVerbose("Restarting All Agents");
                            Whs.AgentStart(EmbeddedResourceLoader.GetCachedString(21339));
                            ServerState.Messages.UpdateMessage(new Message("AirPort Monitor Resume", "Restarting All Agents", MessageSeverity.Information, MessageType.Agent));
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(30514));
                        }
                        restarting = false;
                    }
                    else {
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(30578));
                    }
                }

                break;
        }
    }
  }
}
