using System.IO;
using System.Linq;
using elnoTo.Common;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// Tests in the "Program" collection share one ProgramFixture and xUnit runs them one after
    /// another, as they all use the same running program and data folder.
    /// </summary>
    [Collection("Program")]
    public class CommonCoreTests
    {
        private readonly ProgramFixture program;

        public CommonCoreTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void SettingsAreWrittenToSettingsXmlAndReadBack()
        {
            var settings = new SettingsStore();
            // A fresh store answers "" for an unset text parameter, "0" for this flag parameter
            // and false for an unset bool.
            Assert.Equal("", settings.GetParameter(ParameterNames.ServerName));
            Assert.Equal("0", settings.GetParameter(ParameterNames.AirPortActivationFlags));
            Assert.False(settings.GetBoolParameter(ParameterNames.NewVersionCheck));

            settings.SetParameter(ParameterNames.NetTcpServicePort, "8123");
            settings.SetParameter(ParameterNames.NewVersionCheck, "True");
            // A name outside ParameterNames is stored as well, and a value holding XML markup must
            // come back as the same text.
            settings.SetParameter("PlugInSettings_1", "<a/>");

            // No save call is made: each SetParameter must already have written settings.xml.
            Assert.True(File.Exists(Path.Combine(program.DataFolder, "settings.xml")));
            // A second store reads only what reached the file, so this checks the file round trip
            // and not an in-memory copy.
            var reread = new SettingsStore();
            Assert.Equal(8123, reread.GetIntParameter(ParameterNames.NetTcpServicePort));
            Assert.True(reread.GetBoolParameter(ParameterNames.NewVersionCheck));
            Assert.Equal("<a/>", reread.GetParameter("PlugInSettings_1"));
            Assert.Equal("8123", reread.GetParameters()[ParameterNames.NetTcpServicePort]);
        }

        [Fact]
        public void UpdateMessageReplacesTheMessageWithTheSameTitle()
        {
            var log = new MessageLog();
            log.AddMessage(new Message("Restart", "first", MessageSeverity.Information, MessageType.Agent));
            log.AddMessage(new Message("Other", "kept", MessageSeverity.Warning, MessageType.General));
            log.UpdateMessage(new Message("Restart", "second", MessageSeverity.Information, MessageType.Agent));

            // The replaced message counts as the newest: it now comes after "kept" though
            // "Restart" was added first, and a count of 1 returns only it.
            Assert.Equal(new[] { "kept", "second" }, log.GetMessages(10).Select(m => m.Text));
            Assert.Equal(new[] { "second" }, log.GetMessages(1).Select(m => m.Text));
        }

        [Fact]
        public void TheLogRollsOverWhenItPassesItsSize()
        {
            string name = "roll" + System.Guid.NewGuid().ToString("N");
            // Logger's settings are static and shared by every test, so they are kept here and put
            // back in the finally block.
            string logFile = Logger.logFilename;
            int size = Logger.iMaxLogSizeMB;
            try
            {
                Logger.logFilename = name + ".txt";
                // With a limit of 0 MB every write finds the log past its size, so each line rolls
                // the file over.
                Logger.iMaxLogSizeMB = 0;
                Logger.LogVerbose("first");
                Logger.LogVerbose("second");
                Logger.LogVerbose("third");
            }
            finally
            {
                Logger.iMaxLogSizeMB = size;
                Logger.logFilename = logFile;
            }
            // newest in name.txt, then name.1.txt, name.2.txt ... (other threads may log in between)
            string[] files = { name + ".txt", name + ".1.txt", name + ".2.txt", name + ".3.txt", name + ".4.txt", name + ".5.txt" };
            // Gives the index of the first file whose text holds the word; a lower index is newer,
            // and -1 (no file) fails the check below.
            System.Func<string, int> age = word => System.Array.FindIndex(files, f =>
                File.Exists(Path.Combine(program.DataFolder, f)) && File.ReadAllText(Path.Combine(program.DataFolder, f)).Contains(word));
            // Only the order is checked, since lines from other threads may add rollovers between
            // these three.
            Assert.True(age("third") >= 0 && age("third") < age("second") && age("second") < age("first"));
        }

        [Fact]
        public void EveryStringIdTheBuildUsesHasAText()
        {
            // Assumes the test binaries sit five folders below the folder that holds src.
            string src = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../../src"));
            string project = File.ReadAllText(Path.Combine(src, "elnoTo.csproj"));
            // Files under obj and those the project drops with Compile Remove are skipped, since
            // their ids never reach the build; only literal integer ids are found, and an id with
            // no text is one whose lookup throws KeyNotFoundException.
            var missing = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains("/obj/") && !project.Contains("Compile Remove=\"" + f.Substring(src.Length + 1) + "\""))
                .SelectMany(f => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(f), @"GetCachedString\((\d+)\)").Cast<System.Text.RegularExpressions.Match>())
                .Select(m => int.Parse(m.Groups[1].Value))
                .Distinct()
                .Where(id => { try { EmbeddedResourceLoader.GetCachedString(id); return false; } catch (System.Collections.Generic.KeyNotFoundException) { return true; } })
                .ToList();
            Assert.Empty(missing);
        }
    }
}
