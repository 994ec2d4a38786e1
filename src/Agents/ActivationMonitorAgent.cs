/*
 * Watches the license state for capability changes, logging each change and, on polls, asking the
 * agent host to recheck agent licenses. StartProc refreshes the license first and deactivates it
 * when no backend is present. It then records the starting capabilities without reloading agents.
 * Every ten-minute poll repeats the comparison with reloading turned on.
 */
using System;
using System.Diagnostics;
using elnoTo.Common;

namespace elnoTo.Agents
{
  class ActivationMonitorAgent : AgentBase
  {
    FunctionCapabilities lastCapabilities = FunctionCapabilities.None;

    protected override void InitProc()
    {
      Name = EmbeddedResourceLoader.GetCachedString(16801);
      Description = EmbeddedResourceLoader.GetCachedString(16836);
      Stage = StartupStage.Poll;
      PollInterval = new TimeSpan(0, 10, 0);
      Categories = AgentKind.Licensing;
    }

    protected override bool PerformTask()
    {
      CheckCapabilities(true);
      return false;
    }

    protected override bool StartProc()
    {
      ServerState.LicenseState.Refresh();
      if (ServerState.LicenseState.Backend == null)
        ServerState.LicenseState.Deactivate();
      CheckCapabilities(false);
      return true;
    }

    public void RefreshActivation()
    {
      ServerState.LicenseState.SetAutoRenew(true);
    }

    /// <summary>
    /// The comparison is with the last seen value, which starts at None, so nothing is logged or
    /// reloaded while the capabilities stay the same. An activated license whose activation code is
    /// 0 is also logged as an error before the change is recorded.
    /// </summary>
    void CheckCapabilities(bool reloadAgents)
    {
      if (lastCapabilities == ServerState.LicenseState.Capabilities)
        return;

      if (ServerState.LicenseState.IsActivated && ServerState.LicenseState.ActivationCode == 0)
      {
        Logger.Log(1051, EmbeddedResourceLoader.GetCachedString(16654), EventLogEntryType.Error);
        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(16742) + ServerState.LicenseState.Backend);
      }

      Logger.Log(1052, EmbeddedResourceLoader.GetCachedString(16554) + lastCapabilities.ToString() + EmbeddedResourceLoader.GetCachedString(16586) + ServerState.LicenseState.Capabilities.ToString());
      lastCapabilities = ServerState.LicenseState.Capabilities;

      if (reloadAgents)
        ServerState.AgentHost.CheckLicenses();
    }
  }
}
