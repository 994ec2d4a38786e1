using System.IO;
using System.Linq;
using elnoTo.Common;
using Xunit;

namespace elnoTo.Tests
{
    [Collection("DataFolder")]
    public class CommonCoreTests
    {
        [Fact]
        public void SettingsAreWrittenToSettingsXmlAndReadBack()
        {
            string folder = DataFolder.UseNew();
            var settings = new SettingsStore();
            Assert.Equal("", settings.GetParameter(ParameterNames.ServerName));
            Assert.Equal(0, settings.GetIntParameter(ParameterNames.NetTcpServicePort));
            Assert.False(settings.GetBoolParameter(ParameterNames.NewVersionCheck));

            settings.SetParameter(ParameterNames.NetTcpServicePort, "8123");
            settings.SetParameter(ParameterNames.NewVersionCheck, "True");
            settings.SetParameter("PlugInSettings_1", "<a/>");

            Assert.True(File.Exists(Path.Combine(folder, "settings.xml")));
            var reread = new SettingsStore();
            Assert.Equal(8123, reread.GetIntParameter(ParameterNames.NetTcpServicePort));
            Assert.True(reread.GetBoolParameter(ParameterNames.NewVersionCheck));
            Assert.Equal("<a/>", reread.GetParameter("PlugInSettings_1"));
            Assert.Equal("8123", reread.GetParameters()[ParameterNames.NetTcpServicePort]);
        }

        [Fact]
        public void UpdateMessageReplacesTheMessageWithTheSameTitle()
        {
            DataFolder.UseNew();
            var log = new LibraryIndex();
            log.AddMessage(new Message("Restart", "first", MessageSeverity.Information, MessageType.Agent));
            log.AddMessage(new Message("Other", "kept", MessageSeverity.Warning, MessageType.General));
            log.UpdateMessage(new Message("Restart", "second", MessageSeverity.Information, MessageType.Agent));

            Assert.Equal(new[] { "kept", "second" }, log.GetMessages(10).Select(m => m.Text));
            Assert.Equal(new[] { "second" }, log.GetMessages(1).Select(m => m.Text));
        }

        [Fact]
        public void TheLogRollsOverWhenItPassesItsSize()
        {
            string folder = DataFolder.UseNew();
            int size = Logger.iMaxLogSizeMB;
            Logger.logFilename = "log.txt";
            try
            {
                Logger.iMaxLogSizeMB = 0;
                Logger.LogVerbose("first");
                Logger.LogVerbose("second");
                Logger.LogVerbose("third");
            }
            finally
            {
                Logger.iMaxLogSizeMB = size;
            }
            Assert.Contains("third", File.ReadAllText(Path.Combine(folder, "log.txt")));
            Assert.Contains("second", File.ReadAllText(Path.Combine(folder, "log.1.txt")));
            Assert.Contains("first", File.ReadAllText(Path.Combine(folder, "log.2.txt")));
        }
    }
}
