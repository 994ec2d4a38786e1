using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.WCF;
using LicenseServerStandIn;
using Xunit;

namespace elnoTo.Tests
{
    [Collection("Program")]
    public class LicenceTests
    {
        private const string KeyOfTheRightForm = "ABCD-EFGH-JKLM-NPQR-STUV";

        private readonly ProgramFixture program;

        public LicenceTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>Runs the operation with the licence-server setting pointing at the address.</summary>
        private static T WithLicenceServer<T>(string url, Func<T> operation)
        {
            // The earlier value is put back, not null, so a setting from outside the test
            // survives.
            string before = Environment.GetEnvironmentVariable("ELNOTO_LICENSE_URL");
            Environment.SetEnvironmentVariable("ELNOTO_LICENSE_URL", url);
            try
            {
                return operation();
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELNOTO_LICENSE_URL", before);
            }
        }

        [Fact]
        public void AKeyOfTheWrongFormIsInvalidWithoutAskingTheLicenceServer()
        {
            var server = new RefusingLicenseService();
            // Each test gets its own random port, so an unclosed host from another test cannot
            // answer.
            string url = "http://127.0.0.1:" + Utils.GetRandomUnusedPort() + "/LicenseActivation";
            ServiceHost host = LicenseServer.Open(url, server);
            try
            {
                WCFConnector connector = program.Connect(false);
                // Both a malformed key and an empty one are rejected.
                Assert.Equal(ActivationError.InvalidKey, WithLicenceServer(url, () => connector.wcfClient.SetLicenseKey("not a key")));
                Assert.Equal(ActivationError.InvalidKey, WithLicenceServer(url, () => connector.wcfClient.SetLicenseKey("")));
                connector.Close();
                // No request reached the server, so both were turned away before any call.
                Assert.Equal(0, server.Requests);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void AKeyOfTheRightFormIsRefusedByTheLicenceServerAndNothingIsSavedOrUnlocked()
        {
            var server = new RefusingLicenseService();
            string url = "http://127.0.0.1:" + Utils.GetRandomUnusedPort() + "/LicenseActivation";
            ServiceHost host = LicenseServer.Open(url, server);
            try
            {
                WCFConnector connector = program.Connect(false);
                Assert.Equal(ActivationError.Refused, WithLicenceServer(url, () => connector.wcfClient.SetLicenseKey(KeyOfTheRightForm)));
                // The key went to the server exactly once.
                Assert.Equal(1, server.Requests);

                // After a refusal no licence code is stored, no activation file exists, and no
                // backend is set.
                Assert.Equal("", ServerState.Config.GetParameter(ParameterNames.lc));
                Assert.False(File.Exists(Path.Combine(program.DataFolder, "activation.xml")));
                Assert.Null(ServerState.LicenseState.Backend);
                Assert.Equal(FunctionCapabilities.None, connector.wcfClient.GetLicenseFunctionCapabilities());
                Status status = connector.wcfClient.Status();
                Assert.Equal(FunctionCapabilities.None, status.LicensedFunctionCapabilities);
                Assert.False(status.IsTrial);
                Assert.Equal(0, status.DaysLeftInLicensePeriod);
                connector.Close();
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void WithTheLicenceServerUnreachableSetLicenseKeyFailsAndTheServerKeepsRunning()
        {
            // No host is opened on this port, so nothing listens there.
            string url = "http://127.0.0.1:" + Utils.GetRandomUnusedPort() + "/LicenseActivation";
            WCFConnector connector = program.Connect(false);
            Assert.Equal(ActivationError.ServerUnavailable, WithLicenceServer(url, () => connector.wcfClient.SetLicenseKey(KeyOfTheRightForm)));
            // The failed activation must not take the WCF service down.
            Assert.True(connector.wcfClient.Ping(true));
            Assert.Equal(FunctionCapabilities.None, connector.wcfClient.GetLicenseFunctionCapabilities());
            connector.Close();
            Assert.Equal("", ServerState.Config.GetParameter(ParameterNames.lc));
        }

        [Fact]
        public void AHandWrittenActivationFileUnlocksNothingWhetherTheLicenceServerRefusesOrIsUnreachable()
        {
            string file = Path.Combine(program.DataFolder, "activation.xml");
            // All dates in the file are written as DateTime.ToBinary values. AchievementCode is
            // ulong.MaxValue, with every bit set.
            string now = DateTime.Now.ToBinary().ToString();
            File.WriteAllText(file, "<License><UserName>Me</UserName><ActivationDate>" + now + "</ActivationDate><ValidUntil>" +
                new DateTime(2099, 1, 1).ToBinary() + "</ValidUntil><CreatedAt>" + now + "</CreatedAt><AchievementCode>" +
                ulong.MaxValue + "</AchievementCode><MachineName>me</MachineName><MachineMAC></MachineMAC><Active>True</Active></License>");
            var server = new RefusingLicenseService();
            string url = "http://127.0.0.1:" + Utils.GetRandomUnusedPort() + "/LicenseActivation";
            ServiceHost host = LicenseServer.Open(url, server);
            try
            {
                // the start's refresh: without a licence code the server is not asked, with one it refuses
                foreach (string code in new[] { "", KeyOfTheRightForm })
                {
                    // The empty code must make no request and the key exactly one, so one request
                    // in all.
                    ServerState.Config.SetParameter(ParameterNames.lc, code);
                    WithLicenceServer(url, () => { ServerState.LicenseState.Refresh(); return 0; });
                    Assert.Equal(FunctionCapabilities.None, ServerState.LicenseState.Capabilities);
                }
                Assert.Equal(1, server.Requests);
                // With the host closed, this refresh covers the unreachable case.
                host.Close();
                WithLicenceServer(url, () => { ServerState.LicenseState.Refresh(); return 0; });
                ServerState.AgentHost.CheckLicenses();

                WCFConnector connector = program.Connect(false);
                Assert.Equal(FunctionCapabilities.None, connector.wcfClient.GetLicenseFunctionCapabilities());
                Status status = connector.wcfClient.Status();
                Assert.False(status.IsTrial);
                Assert.Equal(0, status.DaysLeftInLicensePeriod);
                // The gated agent stays Loaded, not Running.
                Assert.Equal(AgentStatus.AgentStates.Loaded, connector.wcfClient.AgentStatuses().Single(s => s.AgentName == nameof(ITunesAgent)).State);
                connector.Close();
            }
            finally
            {
                // Abort is used because the try block may already have closed the host. The code
                // and the file are reset so later tests in the collection start unlicensed.
                host.Abort();
                ServerState.Config.SetParameter(ParameterNames.lc, "");
                File.Delete(file);
            }
        }

        [Fact]
        public void WithoutALicenceTheGatedAgentsStayNotStartedWhileTheRestRun()
        {
            Type[] gated =
            {
                typeof(QueueAgent), typeof(WebServerAgent), typeof(ITunesAgent), typeof(ProcessMonitorAgent),
                typeof(ConversionAgent2), typeof(PlaylistImportAgent), typeof(DriveArrivalAgent), typeof(SyncAgent),
                typeof(DvdConversionAgent), typeof(ConversionAgent), typeof(DlnaRendererAgent), typeof(SyncDownloadAgent)
            };
            // the licence watchdog's check changes nothing without an activation
            ServerState.AgentHost.CheckLicenses();

            WCFConnector connector = program.Connect(false);
            var states = connector.wcfClient.AgentStatuses().ToDictionary(s => s.AgentName, s => s.State);
            connector.Close();
            foreach (Type agent in gated)
            {
                Assert.False(ServerState.AgentHost.Agents[agent].IsLicensed, agent.Name);
                Assert.Equal(AgentStatus.AgentStates.Loaded, states[agent.Name]);
            }
            // The count match means the twelve listed agents are the only unlicensed ones.
            Assert.Equal(gated.Length, ServerState.AgentHost.Agents.Values.Count(a => !a.IsLicensed));
            Assert.Equal(AgentStatus.AgentStates.Running, states[nameof(ActivationMonitorAgent)]);
            Assert.Equal(AgentStatus.AgentStates.Running, states[nameof(WcfHostAgent)]);
        }
    }
}
