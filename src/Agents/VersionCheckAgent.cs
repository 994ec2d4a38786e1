/*
 * Checks once a day whether a newer application release is available, but only while the
 * NewVersionCheck parameter is enabled. When the fetched version is newer, it records the release
 * channel and download path in the shared server status. Errors are only logged.
 */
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
            // TimeSpan(1, 0, 0, 0) means one day.
            PollInterval = new TimeSpan(1, 0, 0, 0);
            Stage = StartupStage.Time;
        }
        #endregion

        protected override bool PerformTask()
        {
            if (ServerState.Config.GetBoolParameter(ParameterNames.NewVersionCheck))
            {
                Logger.LogVerbose("Checking for software updates..");
                UpdateChecker checker = new UpdateChecker();

                String latestVersion = "";
                try
                {
                    // An exception from fetching or comparing versions skips the status update and
                    // is logged by the catch below.
                    checker.FetchLatestVersionInfo();

                    latestVersion = checker.LatestVersion;
                    // A null or empty version means there is no usable answer, and the status is
                    // left as it was.
                    if ((latestVersion != null) && (latestVersion != ""))
                    {
                        Logger.LogVerbose("Latest available version: " + latestVersion);
                        if (checker.IsVersionNewer(latestVersion))
                        {
                            // The flag and the two details are only ever set here, never cleared,
                            // so once an upgrade has been found it stays flagged.
                            ServerState.ServerStatus.ApplicationUpgradeAvailable = true;
                            ServerState.ServerStatus.ApplicationUpgradeGUID = checker.LatestReleaseChannel;
                            ServerState.ServerStatus.ApplicationUpgradeURL = checker.LatestDownloadPath;
                            Logger.LogVerbose("Upgrade available: " + latestVersion + ", GUID: " + checker.LatestReleaseChannel + ", URL: " + checker.LatestDownloadPath);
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

            // Returns false on every run, whether or not an update was found.
            return false;
        }
    }
}
