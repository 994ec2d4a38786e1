using System;
using System.ServiceModel;
using elnoTo.Common;
using elnoTo.WCF;
using StreamMyiTunesStandIn;
using Xunit;

namespace elnoTo.Tests
{
    [Collection("Program")]
    public class StreamMyiTunesTests
    {
        private readonly ProgramFixture program;

        public StreamMyiTunesTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void TheStatusReportReachesTheServiceAndAWrongPairingKeyClearsTheId()
        {
            string url = "http://127.0.0.1:" + Utils.GetRandomUnusedPort() + "/StreamMyiTunes";
            Environment.SetEnvironmentVariable("ELNOTO_STREAMMYITUNES_URL", url);
            string guid = ServerState.Config.GetParameter(ParameterNames.ServerGUID);
            var service = new StreamMyiTunesService();
            ServiceHost host = StreamMyiTunesServer.Open(url, service);
            try
            {
                WCFConnector connector = program.Connect(false);
                service.Pair(guid, "stream-1");
                ServerState.Config.SetParameter(ParameterNames.StreamMyiTunes_Id, "stream-1");
                Assert.Equal((int)FailureCode.Success, connector.wcfClient.TriggerStreamMyiTunesUpdate(false));
                Assert.Equal(StreamMyiTunesStandIn.Status.Running, service.LastReport(guid).status);
                Assert.Equal(ConfigurationStatic.Version, service.LastReport(guid).version);

                service.Pair(guid, "stream-2");
                Assert.Equal((int)FailureCode.WrongPairingKey, connector.wcfClient.TriggerStreamMyiTunesUpdate(false));
                Assert.Equal("", ServerState.Config.GetParameter(ParameterNames.StreamMyiTunes_Id));
                connector.Close();
            }
            finally
            {
                host.Close();
                ServerState.Config.SetParameter(ParameterNames.StreamMyiTunes_Id, "");
                Environment.SetEnvironmentVariable("ELNOTO_STREAMMYITUNES_URL", null);
            }
        }
    }
}
