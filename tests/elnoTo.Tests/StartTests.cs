using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using elnoTo.Agents;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    [Collection("Program")]
    public class StartTests
    {
        private readonly ProgramFixture program;

        public StartTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void TheStartCreatesTheStoresStartsTheAgentsThatMayRunAndAnswersOverWcf()
        {
            Assert.True(File.Exists(Path.Combine(program.DataFolder, "elnoTo.sdf")));
            Assert.Equal(6, SqlCeDatabase.Instances.Count);
            Assert.NotNull(ServerState.Queue);
            Assert.NotNull(ServerState.CachedFiles);
            Assert.NotNull(ServerState.WatchFolders);
            Assert.NotNull(ServerState.Sync);
            Assert.NotNull(ServerState.Subscriptions);
            Assert.NotNull(ServerState.Conversions);
            Assert.NotNull(ServerState.DeviceProfiles);

            // the licence watchdog runs; a gated agent stays off without a licence
            Assert.Equal(AgentStatus.AgentStates.Running, ServerState.AgentHost.GetAgent<ActivationMonitorAgent>().Status.State);
            Assert.Equal(AgentStatus.AgentStates.Loaded, ServerState.AgentHost.GetAgent<WebServerAgent>().Status.State);

            WCFConnector connector = program.Connect(false);
            Assert.True(connector.wcfClient.Ping(true));
            Assert.Equal(Environment.MachineName, connector.wcfClient.Status().ServerName);
            connector.Close();
        }

        [Fact]
        public void TheConsoleSwitchRunsUntilTheWcfShutdownOperationAndExitsWithZero()
        {
            string folder = Path.Combine(Path.GetTempPath(), "elnoTo.Tests." + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elnoTo.exe") + "\" -console")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["ELNOTO_DATA"] = folder;
            using (Process process = Process.Start(start))
            {
                int port = 0;
                string line;
                while (port == 0 && (line = process.StandardOutput.ReadLine()) != null)
                {
                    int at = line.IndexOf("WCF host listening on net.tcp port ");
                    if (at >= 0)
                    {
                        port = int.Parse(line.Substring(at + "WCF host listening on net.tcp port ".Length));
                    }
                }
                Assert.NotEqual(0, port);
                new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();

                var connector = new WCFConnector();
                Assert.True(connector.Connect(TimeSpan.FromSeconds(30), "net.tcp://localhost:" + port + "/elnoToSecure", false, "test"));
                connector.wcfClient.Shutdown();

                Assert.True(process.WaitForExit(60000), "the program did not stop on Shutdown");
                Assert.Equal(0, process.ExitCode);
            }
            Assert.Contains("*** SHUT DOWN ***", File.ReadAllText(Path.Combine(folder, "ConsoleLog.txt")));
        }
    }
}
