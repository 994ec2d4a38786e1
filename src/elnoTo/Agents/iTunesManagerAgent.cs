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
                StatusText = "Waiting";

                //Set the duration that the service will wait until doing it's next check
                this.Timeout = new TimeSpan(0, 0, 5);

                this.Stage = StartupStage.Late;

                //Agents this one depends upon
                Dependencies.Add(typeof(ActivationMonitorAgent));

                this.Kind = AgentKind.Background;

                this.Status.ProgressType = AgentStatus.ProgressTypes.Indefinate;

                StartImmediately = (Install.Checks.Mode == Install.Checks.Modes.InApp && ServerState.Config.GetBoolParameter(ParameterNames.IdentityComplete));

                useQueue = false;
            }

            /// <summary>
            /// Determins whether we need to update iTunes 
            /// </summary>
            /// <returns></returns>
            protected override bool PerformTask()
            {
                ITunesController.EnsureITunesRunning();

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

                return false;
            }


            protected override bool StartProc()
            {
                Status.Maximum = 1;
                Status.Data = Convert.ToString(4);

                SpinoffTask();

                PerformTask();

                Status.Maximum = 0;
                Status.Data = "";

                SpinoffTask();

                return (ITunesController.CurrentStatus == ITunesStatus.Active);
            }

            protected override void StopProc(bool WaitForStop)
            {
                Status.Maximum = 1;
                Status.Data = Convert.ToString(6);

                SpinoffTask();

                //Stops iTunes' auto syncing
                if (!ServerState.IsStopped)
                {
                    ITunesController.HandleITunesPause(iTunesPausedReason.AutomaticSyncInProgress);

                    if (ServerState.Config.GetBoolParameter(ParameterNames.Security))
                    {
                        ITunesController.RestartManagedService();
                    }
                }
                else
                    Logger.LogVerbose("(iTunesManagerAgent)Not pausing because we're in atheos");

                Status.Maximum = 0;
                Status.Data = "";
                SpinoffTask();
            }

            #endregion

        #region IAgent Members

            public override bool IsLicensed
            {
                get { return ServerState.LicenseState.LicenceCapabilities.BitCheck(FunctionCapabilities.iTunesManager); }
            }

        #endregion
    }
}
