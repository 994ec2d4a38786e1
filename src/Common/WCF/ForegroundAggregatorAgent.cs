using System;
using elnoTo.Common;
using elnoTo.WCF;

namespace elnoTo.Agents
{
    /// <summary>
    /// The service's side of the foreground hand-over. When a foreground instance takes the privileged agents over
    /// (HomeServerService.ForegroundTakeoverAgents with the port of its own WCF host), this agent connects to that
    /// instance, and while the agents are handed over (AgentManager.IsRunning) the service passes its clients' calls
    /// on to it (ForegroundClient) and relays the instance's events to its own clients. On giveback it disconnects.
    /// </summary>
    internal class ForegroundAggregatorAgent : AgentBase
    {
        private WCFConnector connector = null;

        /// <summary>The net.tcp port of the foreground instance's WCF host; 0 when no instance took the agents over.</summary>
        public int ForegroundPort { get; set; }

        /// <summary>The foreground instance's service; null when not connected.</summary>
        public IElnoTo ForegroundClient
        {
            get
            {
                WCFConnector current = connector;
                return current == null ? null : current.wcfClient;
            }
        }

        public override bool IsActive
        {
            get { return ForegroundPort > 0; }
        }

        protected override void InitProc()
        {
            Name = "Foreground Aggregator";
            Description = "Passes the calls for the agents a foreground instance has taken over on to that instance";
            Stage = StartupStage.NotScheduled;
        }

        protected override bool StartProc()
        {
            return Reconnect();
        }

        protected override void StopProc(bool WaitForStop)
        {
            Disconnect();
            ForegroundPort = 0;
        }

        /// <summary>(Re)connects to the foreground instance; false when it cannot be reached.</summary>
        public bool Reconnect()
        {
            Disconnect();
            string address = "net.tcp://localhost:" + ForegroundPort + "/elnoToSecure";
            Logger.LogVerbose("Connecting to the foreground instance at " + address);
            WCFConnector client = new WCFConnector();
            if (!client.Connect(ConfigurationStatic.WCFClientConnectionTimeout, address, Utils.CurrentUser, Utils.CurrentMachineName, true, false, "aggregator"))
            {
                Logger.LogVerbose("The foreground instance at " + address + " cannot be reached");
                return false;
            }
            connector = client;
            return true;
        }

        private void Disconnect()
        {
            WCFConnector current = connector;
            connector = null;
            if (current != null)
                current.Close();
        }
    }
}
