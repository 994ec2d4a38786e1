using System;
using elnoTo.VersionCheck;
using elnoTo.Common;

namespace elnoTo.Agents
{
    /// <summary>
    /// Task for managing applicaiton updates and the means to obtain them
    /// </summary>
    class VersionCheckAgent : AgentBase
    {
        #region Setup stuff

        protected override void InitProc()
        {
            Name = "Check for Software Updates";
            Description = "Checks for latest elnoTo software update";
            Categories = AgentKind.Maintenance;
            PollInterval = new TimeSpan(1, 0, 0, 0);
            Stage = StartupStage.Time;
        }
        #endregion

        protected override bool PerformTask()
        {
            if (ServerState.Config.GetBoolParameter(ParameterNames.NewVersionCheck))
            {
                Logger.LogVerbose("Checking for software updates..");
                elnoTo.VersionCheck.UpdateChecker ntf = new elnoTo.VersionCheck.UpdateChecker();

                String nV = "";
                try
                {
                    ntf.FetchLatestVersionInfo();

                    nV = ntf.LatestVersion;
                    if ((nV != null) && (nV != ""))
                    {
                        Logger.LogVerbose("Latest available version: " + nV);
                        if (ntf.IsVersionNewer(nV))
                        {
                            ServerState.ServerStatus.ApplicationUpgradeAvailable = true;
                            ServerState.ServerStatus.ApplicationUpgradeGUID = ntf.LatestReleaseChannel;
                            ServerState.ServerStatus.ApplicationUpgradeURL = ntf.LatestDownloadPath;
                            Logger.LogVerbose("Upgrade available: " + nV + ", GUID: " + ntf.LatestReleaseChannel + ", URL: " + ntf.LatestDownloadPath);
                        }
                    }
                    else
                    {
                        Logger.LogVerbose("No version information was returned");
                    }
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Exception checking for software updates: " + e.ToString());
                }
                Logger.LogVerbose("Software update check complete");
            }

            return false;
        }
    }
}
