using System;
using System.Diagnostics;
using System.IO;
using elnoTo.Common;
using elnoTo.Common.WCF.Response;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>The remaining WCF operations over net.tcp: the system builder's details, the ratings tool, Debug, GetConverters.</summary>
    [Collection("Program")]
    public class ServiceOperationsTests
    {
        private readonly ProgramFixture program;

        public ServiceOperationsTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void TheSystemBuilderIsReadFromProviderXmlAndJpgInTheInstallFolder()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            WCFConnector connector = program.Connect(false);
            try
            {
                Assert.False(connector.wcfClient.GetSystemBuilderInfo().IsSet);
                File.WriteAllText(Path.Combine(folder, "Provider.xml"), "<ProviderInfo><Provider>Builder Ltd</Provider><Email>help@builder.example</Email><Phone>555 0100</Phone><Web>http://builder.example</Web></ProviderInfo>");
                File.WriteAllBytes(Path.Combine(folder, "Provider.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
                SystemBuilderInfo info = connector.wcfClient.GetSystemBuilderInfo();
                Assert.True(info.IsSet);
                Assert.Equal("Builder Ltd|help@builder.example|555 0100|http://builder.example", info.Provider + "|" + info.Email + "|" + info.Phone + "|" + info.Web);
                Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, info.Logo);
            }
            finally
            {
                File.Delete(Path.Combine(folder, "Provider.xml"));
                File.Delete(Path.Combine(folder, "Provider.jpg"));
                connector.Close();
            }
        }

        [Fact]
        public void QTCheckRunsTheRatingsToolOnTheFileAndDebugAndGetConvertersAnswer()
        {
            string movie = Path.Combine(program.DataFolder, "a movie.mov");
            Process.Start("ffmpeg", "-y -loglevel error -f lavfi -i color=size=32x32:duration=0.2 -c:v mpeg4 \"" + movie + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("ELNOTO_RATINGS_TOOL", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/MovieAtATimeExpress/bin/Debug/net48/MovieAtATimeExpress.exe")));
            WCFConnector connector = program.Connect(false);
            try
            {
                Assert.Matches("^ftyp \\d+\n(.*\n)*moov \\d+\n", connector.wcfClient.QTCheck(movie));
                Assert.StartsWith("Error: ", connector.wcfClient.QTCheck(Path.Combine(program.DataFolder, "settings.xml")));
                // nothing fills the list GetConverters returns; Debug only asks whether iTunes is bound
                Assert.Empty(connector.wcfClient.GetConverters());
                connector.wcfClient.Debug();
                Assert.True(connector.wcfClient.Ping(true));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELNOTO_RATINGS_TOOL", null);
                connector.Close();
            }
        }
    }
}
