using System.Collections.Generic;
using System.Linq;
using elnoTo.Common.Plugins;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    [Collection("Program")]
    public class PluginTests
    {
        private readonly ProgramFixture program;

        public PluginTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void ThePluginDllInThePluginsFolderIsListedAndItsSettingsAreKept()
        {
            WCFConnector connector = program.Connect(false);
            ElnoToPlugin plugin = connector.wcfClient.GetPlugins().Single(p => p.Filename == "iTunesMod.DirectShow.dll");
            Assert.Equal("ProcessTranscodePlugin", plugin.Name);
            Assert.True(plugin.Enabled);

            // The URL with ? and & checks that such characters survive the round trip.
            Assert.True(connector.wcfClient.SetPluginSettings(plugin.Guid, new Dictionary<string, string> { { "PreviewWidth", "640" }, { "PreviewURL", "http://host/preview?width=640&fps=25" } }));
            // Emptying the loaded plugin's settings makes the read-back come from what
            // SetPluginSettings kept.
            ServerState.Plugins.LoadedPlugins.Single(p => p.Guid == plugin.Guid).Settings = new Dictionary<string, string>();
            Dictionary<string, string> settings = connector.wcfClient.GetPluginSettings(plugin.Guid);
            Assert.Equal("640", settings["PreviewWidth"]);
            Assert.Equal("http://host/preview?width=640&fps=25", settings["PreviewURL"]);
            // An unknown plugin guid gives false.
            Assert.False(connector.wcfClient.SetPluginSettings("no-such-plugin", new Dictionary<string, string>()));
            connector.Close();
        }
    }
}
