using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.WCF;
using UpdateServerStandIn;
using Xunit;

namespace elnoTo.Tests
{
    [Collection("Program")]
    public class VersionCheckTests
    {
        private readonly ProgramFixture program;

        public VersionCheckTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void AnOlderReleaseIsNoUpgradeAndANewerOneShowsInTheStatusWithItsAddress()
        {
            string document = Path.Combine(program.DataFolder, "LatestVersion.xml");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Version running = new Version(ConfigurationStatic.Version);
            string setting = ServerState.Config.GetParameter(ParameterNames.NewVersionCheck);
            ServerState.Config.SetParameter(ParameterNames.NewVersionCheck, "True");
            Environment.SetEnvironmentVariable("ELNOTO_UPDATE_URL", url + "LatestVersion.xml");
            MethodInfo check = typeof(VersionCheckAgent).GetMethod("PerformTask", BindingFlags.Instance | BindingFlags.NonPublic);
            using (new UpdateServer(url, document))
            {
                WCFConnector connector = program.Connect(false);
                File.WriteAllText(document, "<LatestVersion><Version>0.0.0.1</Version><ReleaseChannel>old</ReleaseChannel><DownloadPath>http://127.0.0.1/old.msi</DownloadPath></LatestVersion>");
                check.Invoke(ServerState.AgentHost.GetAgent<VersionCheckAgent>(), null);
                Assert.False(connector.wcfClient.Status().ApplicationUpgradeAvailable);

                File.WriteAllText(document, "<LatestVersion><Version>" + (running.Major + 1) + ".0.0.0</Version><ReleaseChannel>stable</ReleaseChannel><DownloadPath>http://127.0.0.1/elnoTo.msi</DownloadPath></LatestVersion>");
                check.Invoke(ServerState.AgentHost.GetAgent<VersionCheckAgent>(), null);
                Status status = connector.wcfClient.Status();
                Assert.True(status.ApplicationUpgradeAvailable);
                Assert.Equal("stable", status.ApplicationUpgradeGUID);
                Assert.Equal("http://127.0.0.1/elnoTo.msi", status.ApplicationUpgradeURL);
                connector.Close();
            }
            Environment.SetEnvironmentVariable("ELNOTO_UPDATE_URL", null);
            ServerState.Config.SetParameter(ParameterNames.NewVersionCheck, setting);
        }
    }
}
