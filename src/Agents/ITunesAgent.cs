/*
 * Keeps a connection to iTunes alive through a background agent that has no queue and polls every
 * five seconds. PerformTask makes sure iTunes is running and tries to connect once the controller
 * reports it as active. StartProc runs one such attempt while showing progress, and it reports
 * success only if iTunes is active afterwards. StopProc pauses iTunes automatic syncing unless the
 * server is stopping, and it can restart the managed service.
 */
using System;
using elnoTo.Common;

namespace elnoTo.Agents
{
    class ITunesAgent:AgentBase
    {

        #region Agent Bootstrap

            protected override void InitProc()
            {

                Name = "iTunesManager";
                Status.Data = "Waiting";

                //Set the duration that the service will wait until doing it's next check
                this.PollInterval = new TimeSpan(0, 0, 5);

                // Starts in the late startup stage, after the activation monitor agent it depends
                // on.
                this.Stage = StartupStage.Late;

                //Agents this one depends upon
                DependentAgents.Add(typeof(ActivationMonitorAgent));

                this.Categories = AgentKind.Background;

                this.Status.ProgressType = AgentStatus.ProgressTypes.Indefinate;

                // AlwaysRun is set only for in-app installs whose identity setup is complete, and
                // it is fixed at initialisation time.
                AlwaysRun = (Common.Install.Checks.Mode == Common.Install.Checks.Modes.InApp && ServerState.Config.GetBoolParameter(ParameterNames.IdentityComplete));

                QueueName = QueueType.None;
            }

            /// <summary>
            /// Determins whether we need to update iTunes 
            /// </summary>
            /// <returns></returns>
            protected override bool PerformTask()
            {
                ITunesController.EnsureITunesRunning();

                // While iTunes is not yet active, the attempt ends here and the next poll tries
                // again.
                if (ITunesController.CurrentStatus != ITunesStatus.Active)
                {
                    Logger.LogVerbose("Waiting for itunes initialization to complete");
                    return false;
                }

                //First we check to see if were hooked up to iTunes
                if (!ItunesDialogState.TryConnect(true))
                {
                    return false;
                }

                Logger.LogVerbose("iKernel connected to iTunes.");

                // Every path returns false, including a successful connection.
                return false;
            }


            protected override bool StartProc()
            {
                Status.Maximum = 1;
                Status.Data = Convert.ToString(4);

                OnStatusChanged();

                // The result of PerformTask is ignored. Start succeeds purely on whether the
                // controller reports iTunes as active afterwards.
                PerformTask();

                Status.Maximum = 0;
                Status.Data = "";

                OnStatusChanged();

                return (ITunesController.CurrentStatus == ITunesStatus.Active);
            }

            protected override void StopProc(bool WaitForStop)
            {
                Status.Maximum = 1;
                Status.Data = Convert.ToString(6);

                OnStatusChanged();

                //Stops iTunes' auto syncing
                if (!ServerState.IsStopped)
                {
                    ITunesController.HandleITunesPause(iTunesPausedReason.AutomaticSyncInProgress);

                    // The managed service restarts only when the Security parameter is true.
                    if (ServerState.Config.GetBoolParameter(ParameterNames.Security))
                    {
                        ITunesController.RestartManagedService();
                    }
                }
                else
                    Logger.LogVerbose("(iTunesManagerAgent)Not pausing because we're in atheos");

                Status.Maximum = 0;
                Status.Data = "";
                OnStatusChanged();
            }

            #endregion

        #region IAgent Members

            /// <summary>
            /// The agent is licensed only when the iTunesManager bit is set in the server's
            /// capability flags.
            /// </summary>
            public override bool IsLicensed
            {
                get { return ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.iTunesManager); }
            }

        #endregion
    }
}
