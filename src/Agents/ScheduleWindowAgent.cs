/*
 * Restarts ITunesAgent once a day at a configured time of day. The AirPortActivationFlags setting
 * holds a DateTime in binary form, of which only the time of day is used. A value of 0 or less
 * leaves the agent inactive. Each one-minute poll checks the time window and, if ITunesAgent is
 * running, restarts and reactivates it and posts messages.
 */
using System;
using System.Threading;
using elnoTo.Common;
using elnoTo.WCF;
namespace elnoTo.Agents {
class ScheduleWindowAgent : AgentBase {
  protected override void InitProc() {
    Name = "AirPortStatus Monitor";
    Description = EmbeddedResourceLoader.GetCachedString(17162);
    DependentAgents.Add(typeof(ITunesAgent));
    Stage = StartupStage.Poll;
    PollInterval = new TimeSpan(0, 1, 0);
    Categories = AgentKind.Standard;
    Status.DisplayOrder = 5;
  }

  public override bool IsActive {
    get {
      return Convert.ToInt64(ServerState.Config.GetParameter(ParameterNames.AirPortActivationFlags)) > 0;
    }
  }

  DateTime lastActivated = DateTime.MinValue;

  protected override bool PerformTask() {
    long activationTimeLong = Convert.ToInt64(ServerState.Config.GetParameter(ParameterNames.AirPortActivationFlags));
    if (activationTimeLong > 0) {
      DateTime activationTimeDateTime = DateTime.FromBinary(activationTimeLong);
      // The window runs from the set time to five minutes after it, and a run needs the last run
      // to be more than 12 hours old. With 03:00 set, a poll at 03:02 runs, later polls before
      // 03:05 are skipped, and the next run comes the following day. lastActivated is set even
      // when the agent is not running.
      if (DateTime.Now.TimeOfDay > activationTimeDateTime.TimeOfDay && DateTime.Now.TimeOfDay < (activationTimeDateTime.TimeOfDay.Add(new TimeSpan(0, 5, 0))) && lastActivated < DateTime.Now.Add(new TimeSpan(-12, 0, 0))) {
        Logger.LogVerbose("It is now " + activationTimeDateTime.TimeOfDay.ToString() + ". Checking AirPort.");
        lastActivated = DateTime.Now;
        if (ServerState.AgentHost.GetAgent<ITunesAgent>().Status.State == AgentStatus.AgentStates.Running) {
          Logger.LogVerbose("Restarting AirPort Monitor");
            ServerState.AgentHost.RestartAgent<ITunesAgent>(true);
          ServerState.Messages.UpdateMessage(new Message("AirPort Monitor Restart", "AirPortMonitor has been restarted by the scheduler", MessageSeverity.Information, MessageType.Agent));
          Logger.LogVerbose("Restarting All Agents");
            ServerState.AgentHost.ActivateAgent<ITunesAgent>(true);
          ServerState.Messages.UpdateMessage(new Message("AirPort Monitor Restart", "Restarting All Agents", MessageSeverity.Information, MessageType.Agent));
        }
        Logger.LogVerbose("AirPort Monitor Restart Complete");
      }
    }
    return false;
  }
}

}
