using System;
using System.IO;
using System.Threading;
using elnoTo.Agents;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    [Collection("DataFolder")]
    public class StartTests
    {
        [Fact]
        public void TheConsoleSwitchStartsTheStoresAndAgentsAnswersOverWcfAndStopsOnShutdown()
        {
            string folder = DataFolder.UseNew();
            int exitCode = -1;
            var main = new Thread(() => exitCode = ElnoToService.Main(new[] { "-console" })) { IsBackground = true };
            main.Start();
            DateTime giveUp = DateTime.Now.AddSeconds(90);
            while (!(ServerState.IsWcfReady && ServerState.AgentHost != null) && !ServerState.IsShuttingDown && DateTime.Now < giveUp)
            {
                Thread.Sleep(200);
            }
            Assert.True(ServerState.IsWcfReady, "the WCF host did not come up");

            // the stores, in the data folder's database
            Assert.True(File.Exists(Path.Combine(folder, "elnoTo.sdf")));
            Assert.Equal(6, SqlCeDatabase.Instances.Count);
            Assert.NotNull(ServerState.Scanner);
            Assert.NotNull(ServerState.Metadata);
            Assert.NotNull(ServerState.Playback);
            Assert.NotNull(ServerState.Sync);
            Assert.NotNull(ServerState.Backup);
            Assert.NotNull(ServerState.Authentication);
            Assert.NotNull(ServerState.Users);

            // the agents: the licence watchdog runs, a gated agent stays off without a licence
            Assert.Equal(AgentStatus.AgentStates.Running, ServerState.AgentHost.GetAgent<ActivationMonitorAgent>().Status.State);
            Assert.Equal(AgentStatus.AgentStates.Loaded, ServerState.AgentHost.GetAgent<WebServerAgent>().Status.State);

            // the WCF host answers on its net.tcp port
            var connector = new WCFConnector();
            int port = ServerState.AgentHost.GetAgent<WcfHostAgent>().ListenPort;
            Assert.True(connector.Connect(TimeSpan.FromSeconds(30), "net.tcp://localhost:" + port + "/elnoToSecure", false, "test"));
            Assert.True(connector.wcfClient.Ping(true));
            Assert.Equal(Environment.MachineName, connector.wcfClient.Status().ServerName);

            connector.wcfClient.Shutdown();
            Assert.True(main.Join(TimeSpan.FromSeconds(60)), "Main did not return after Shutdown");
            Assert.Equal(0, exitCode);
        }
    }
}
