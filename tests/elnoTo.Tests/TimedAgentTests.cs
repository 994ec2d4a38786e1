using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.WCF;
using Microsoft.Win32;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>The timed agents: restart after resume, the second-process watcher, the foreground hand-over.</summary>
    [Collection("Program")]
    public class TimedAgentTests
    {
        private readonly ProgramFixture program;

        public TimedAgentTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void OnResumeTheITunesAgentIsRestarted()
        {
            // no power events here: the agent's handler is called with a resume, the iTunes agent (gated) taken as running
            AgentBase iTunes = ServerState.AgentHost.GetAgent<ITunesAgent>();
            ITunesStatus status = ITunesController.CurrentStatus;
            // The handler is private and static and is found by name. If it is renamed, the lookup
            // returns null and Invoke throws.
            MethodInfo handler = typeof(PowerStateAgent).GetMethod("SystemEvents_PowerModeChanged", BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                // The handler restarts agents only while this setting is "True".
                ServerState.Config.SetParameter(ParameterNames.AutoRestartOnResume, "True");
                ITunesController.CurrentStatus = ITunesStatus.Running;
                iTunes.Status.State = AgentStatus.AgentStates.Running;
                handler.Invoke(null, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Resume) });
                // stopped and started again: the start is refused by the licence, so it stays Stopped
                Assert.Equal(AgentStatus.AgentStates.Stopped, iTunes.Status.State);
                // The resume message must be among the last 10 messages.
                Assert.Contains(ServerState.Messages.GetMessages(10), m => m.Title == "AirPort Monitor Resume" && m.Text == "Restarting All Agents");
            }
            finally
            {
                // The agent and controller are shared with later tests, so their state is put back
                // here.
                iTunes.Status.State = AgentStatus.AgentStates.Loaded;
                ITunesController.CurrentStatus = status;
                ServerState.Config.SetParameter(ParameterNames.AutoRestartOnResume, "False");
            }
        }

        [Fact]
        public void ASecondElnoToProcessMakesTheWatcherStartTheStoppedITunesAgent()
        {
            // The test relies on the watcher already running in the program.
            Assert.Equal(AgentStatus.AgentStates.Running, ServerState.AgentHost.GetAgent<ProcessWatcherAgent>().Status.State);
            // a second elnoTo, which Mono runs under the name "mono"
            AgentBase iTunes = ServerState.AgentHost.GetAgent<ITunesAgent>();
            using (Process second = ProgramFixture.StartSecond(""))
            {
                try
                {
                    WCFConnector connector = program.Connect(false);
                    connector.wcfClient.AgentStop(nameof(ITunesAgent));
                    connector.Close();
                    // The log file is written by the program while it is read here, which is why
                    // ReadShared is used.
                    string log = Path.Combine(program.DataFolder, "ConsoleLog.txt"), found = "";
                    // The loop polls every 500 ms for up to 20 seconds, about 40 reads.
                    DateTime giveUp = DateTime.Now.AddSeconds(20);
                    while (!found.Contains("Agent ITunesAgent is not licensed and was not started") && DateTime.Now < giveUp)
                    {
                        Thread.Sleep(500);
                        // Only the text after the last marker carrying this second process's Id is
                        // searched, so lines from earlier runs or other processes do not count.
                        string[] parts = ReadShared(log).Split(new[] { "2nd Stream Process found " + second.Id }, StringSplitOptions.None);
                        found = parts.Length > 1 ? parts.Last() : "";
                    }
                    Assert.Contains("Starting service.", found);
                    Assert.Contains("Agent ITunesAgent is not licensed and was not started", found);
                }
                finally
                {
                    iTunes.Status.State = AgentStatus.AgentStates.Loaded;
                    // The kill is in finally so a failed assertion does not leave the second
                    // process running.
                    second.Kill();
                }
            }
        }

        [Fact]
        public void TheForegroundAgentTakesTheServicesAgentsOverAndGivesThemBack()
        {
            // this program is the instance in the user's desktop, a second one the service; no switch sets the
            // Foreground run mode the agent needs, so its start and stop are called
            int port = Utils.GetRandomUnusedPort();
            string setting = ServerState.Config.GetParameter(ParameterNames.NetTcpServicePort);
            AgentBase foreground = ServerState.AgentHost.GetAgent<ForegroundAgent>();
            // The second process is given the random port through a setting.
            using (Process service = ProgramFixture.StartSecond("<setting name=\"NetTcpServicePort\">" + port + "</setting>"))
            {
                try
                {
                    // This process is pointed at the same port, so the foreground agent finds the
                    // service there. The finally block restores the earlier value.
                    ServerState.Config.SetParameter(ParameterNames.NetTcpServicePort, port.ToString());
                    Assert.True(PastLicence.StartProc<ForegroundAgent>());
                    var client = new WCFConnector();
                    // 30 seconds gives the second process time to start listening.
                    Assert.True(client.Connect(TimeSpan.FromSeconds(30), "", false, "test"));
                    Assert.Equal(AgentStatus.AgentStates.Running, client.wcfClient.AgentStatuses().Single(a => a.AgentName == "ForegroundAggregatorAgent").State);
                    // an operation that fails in this program fails for the service's client, and the agents stay here
                    Assert.ThrowsAny<System.ServiceModel.FaultException>(() => client.wcfClient.DeleteOrphanedTracksByPlaylist(1));
                    Assert.Equal(AgentStatus.AgentStates.Running, client.wcfClient.AgentStatuses().Single(a => a.AgentName == "ForegroundAggregatorAgent").State);
                    // StopProc is private and is called by reflection with false.
                    typeof(ForegroundAgent).GetMethod("StopProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(foreground, new object[] { false });
                    Assert.Equal(AgentStatus.AgentStates.Loaded, client.wcfClient.AgentStatuses().Single(a => a.AgentName == "ForegroundAggregatorAgent").State);
                    client.Close();
                }
                finally
                {
                    ServerState.Config.SetParameter(ParameterNames.NetTcpServicePort, setting);
                    service.Kill();
                }
            }
        }

        /// <summary>
        /// FileShare.ReadWrite allows opening a file another process holds open for writing; with
        /// FileShare.Read the open would fail with an IOException.
        /// </summary>
        private static string ReadShared(string file)
        {
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }
    }
}
