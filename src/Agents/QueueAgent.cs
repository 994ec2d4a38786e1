/*
 * Defines an agent in the extended startup stage that is licensed by the WatchedLibrary
 * capability, depends on ITunesAgent, and reads items from the sequential queue by splitting each
 * item's Description on '|'.
 */
namespace elnoTo.Agents {
    using System;
    using elnoTo.Common;

    internal class QueueAgent : AgentBase {

        #region Initialization

        protected override void InitProc() {
            Name = "Library Watcher";
            Description = "Do Test One";
            Stage = StartupStage.Extended;
            QueueName = QueueType.Sequential;
            DependentAgents.Add(typeof(ITunesAgent));
            Categories = AgentKind.LibraryWatcher;
        }

        public override bool IsLicensed {
            get {
                return ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.WatchedLibrary);
            }
        }
        #endregion

        protected override void OnQueueItem(QueueItem q) {
            String indata = q.Description;
            string[] parameters = indata.Split('|');

            String ipaddr = parameters[0];
            bool isTypeProc = Convert.ToBoolean(parameters[1]);
        }
    }
}
