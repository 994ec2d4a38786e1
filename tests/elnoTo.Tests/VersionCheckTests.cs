using System;
using System.IO;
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
            string url = "http://127.0.0.1:" + Utils.GetRandomUnusedPort() + "/";
            Version running = new Version(ConfigurationStatic.Version);
            string setting = ServerState.Config.GetParameter(ParameterNames.NewVersionCheck);
            ServerState.Config.SetParameter(ParameterNames.NewVersionCheck, "True");
            // The agent reads the address from this variable, so it is set before the first check.
            Environment.SetEnvironmentVariable("ELNOTO_UPDATE_URL", url + "LatestVersion.xml");
            using (new UpdateServer(url, document))
            {
                WCFConnector connector = program.Connect(false);
                File.WriteAllText(document, "<LatestVersion><Version>0.0.0.1</Version><ReleaseChannel>old</ReleaseChannel><DownloadPath>http://127.0.0.1/old.msi</DownloadPath></LatestVersion>");
                PastLicence.PerformTask<VersionCheckAgent>();
                Assert.False(connector.wcfClient.Status().ApplicationUpgradeAvailable);

                File.WriteAllText(document, "<LatestVersion><Version>" + (running.Major + 1) + ".0.0.0</Version><ReleaseChannel>stable</ReleaseChannel><DownloadPath>http://127.0.0.1/elnoTo.msi</DownloadPath></LatestVersion>");
                PastLicence.PerformTask<VersionCheckAgent>();
                Status status = connector.wcfClient.Status();
                Assert.True(status.ApplicationUpgradeAvailable);
                // The ReleaseChannel text is reported in ApplicationUpgradeGUID.
                Assert.Equal("stable", status.ApplicationUpgradeGUID);
                Assert.Equal("http://127.0.0.1/elnoTo.msi", status.ApplicationUpgradeURL);
                connector.Close();
            }
            Environment.SetEnvironmentVariable("ELNOTO_UPDATE_URL", null);
            ServerState.Config.SetParameter(ParameterNames.NewVersionCheck, setting);
        }
    }
}
