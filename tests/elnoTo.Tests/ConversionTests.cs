using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// Conversions with HandBrakeCLI. The conversion agents are licence-gated: the tests call their work
    /// past IsLicensed (PerformTask), with the converting agent marked Running as a started agent is.
    /// </summary>
    [Collection("Program")]
    public class ConversionTests : IClassFixture<TagServicesFixture>
    {
        private readonly ProgramFixture program;
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a temporary folder of its
        /// own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "elnoTo.Conversions." + Guid.NewGuid().ToString("N"));

        public ConversionTests(ProgramFixture program, TagServicesFixture services)
        {
            this.program = program;
            Directory.CreateDirectory(folder);
        }

        private static string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(start))
            {
                // Both streams are redirected, so both are read to their end before WaitForExit;
                // only standard output is returned.
                string output = p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private string MakeVideo(string name, int seconds, string size, string title = "")
        {
            string path = Path.Combine(folder, name);
            // A synthetic 25 fps H.264 test pattern of the given length and size; the title goes
            // into the file's metadata and is empty unless given.
            Run("ffmpeg", "-loglevel error -f lavfi -i testsrc=duration=" + seconds + ":size=" + size + ":rate=25 -pix_fmt yuv420p -c:v libx264 -preset ultrafast -metadata title=\"" + title + "\" \"" + path + "\"");
            return path;
        }

        /// <summary>CreateAdhocConversion over WCF, then the agents' passes: the scanned titles queued, one converted.</summary>
        private Conversion[] Queue(WCFConnector connector, string source)
        {
            var settings = new WatchFolderConversionSettings { ProfileName = "Very Fast 480p30", DestinationFolder = folder };
            connector.wcfClient.CreateAdhocConversion(source, settings);
            Conversion[] made = connector.wcfClient.GetConversions().Where(c => c.Source == source).ToArray();
            // Runs the DVD agent's passes until one reports nothing more to do; made was read
            // before, right after the WCF call created the conversions.
            while (PastLicence.PerformTask<DvdConversionAgent>())
            {
            }
            return made;
        }

        private static Thread Convert()
        {
            ConversionAgent agent = ServerState.AgentHost.GetAgent<ConversionAgent>();
            // PerformTask is called past the licence check, so the Running state a started agent
            // has is set by hand and reset to Loaded when the pass ends.
            agent.Status.State = AgentStatus.AgentStates.Running;
            // The pass runs on its own thread so the test can poll progress or cancel while
            // HandBrake works.
            var thread = new Thread(() => { PastLicence.PerformTask<ConversionAgent>(); agent.Status.State = AgentStatus.AgentStates.Loaded; });
            thread.Start();
            return thread;
        }

        private static Conversion Stored(string guid)
        {
            return ServerState.Conversions.GetConversionByGuid(guid);
        }

        [Fact]
        public void AnAdhocVideoConvertsPerTitleWithAHandBrakePresetAndReportsProgress()
        {
            WCFConnector connector = program.Connect(false);
            Assert.Contains("Very Fast 480p30", connector.wcfClient.GetConversionProfiles());
            string source = MakeVideo("clip one.mp4", 2, "128x96");

            Conversion[] made = Queue(connector, source);
            Conversion title = Assert.Single(made);
            Assert.Equal(1, title.Title);
            Assert.Equal(Conversion.Statuses.Queued, Stored(title.Guid).Status);

            string posted = Path.Combine(folder, "posted");
            Directory.CreateDirectory(posted);
            // %DESTINATION% stands for the output path; a copy appearing in posted shows the
            // command ran after the conversion.
            connector.wcfClient.SetParameter(ParameterNames.POST_CONVERSION_COMMAND, "cp %DESTINATION% \"" + posted + "\"");
            Thread thread = Convert();
            // HandBrake's percentage is stored at most every 10 s, and 100 when the output is done
            int progress = -1;
            while (thread.IsAlive)
            {
                Conversion now = Stored(title.Guid);
                if (now.Status == Conversion.Statuses.Started)
                    progress = Math.Max(progress, now.Progress);
                Thread.Sleep(20);
            }

            Conversion done = connector.wcfClient.GetConversions().Single(c => c.Guid == title.Guid);
            // Cleared so later tests in the shared program do not run the copy command.
            connector.wcfClient.SetParameter(ParameterNames.POST_CONVERSION_COMMAND, "");
            connector.Close();
            // The output keeps the source's name with an m4v extension.
            Assert.True(File.Exists(Path.Combine(posted, "clip one.m4v")));
            Assert.Equal(Conversion.Statuses.Completed, done.Status);
            Assert.InRange(progress, 0, 99);
            Assert.Equal(100, done.Progress);
            Assert.Equal(Path.Combine(folder, "clip one.m4v"), done.Destination);
            // the next start of the agent leaves the finished conversion completed
            PastLicence.StartProc<ConversionAgent>();
            // Starting the agent again must not requeue or reset a conversion that already
            // completed.
            Assert.Equal(Conversion.Statuses.Completed, Stored(title.Guid).Status);
            string duration = Run("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + done.Destination + "\"");
            // The source is 2 s long; the output must last 1.5 to 2.5 s.
            Assert.InRange(double.Parse(duration.Trim(), CultureInfo.InvariantCulture), 1.5, 2.5);
        }

        [Fact]
        public void ACompletedConversionIsAddedToITunesAndTaggedFromTheSourcesTitle()
        {
            // an iTunes of its own (another test class may have quit the one it started)
            ITunesManager.ReleaseITunesApp();
            // The library goes in this test's folder, so the tagged file is this test's own.
            iTunesLib.iTunesAppClass.LibraryFolder = Path.Combine(folder, "iTunes");
            Assert.True(ItunesDialogState.TryConnect(true));
            PastLicence.StartProc<ITunesLibraryAgent>();
            PastLicence.PerformTask<TagWriterAgent>();
            var watch = new WatchFolder(folder);
            ServerState.WatchFolders.AddWatchFolder(watch);
            WCFConnector connector = program.Connect(false);
            Conversion title = Queue(connector, MakeVideo("recording.mp4", 1, "128x96", "The Matrix")).Single();
            Convert().Join();

            // the import agent adds the converted file to iTunes and hands it on to the tagging agent
            string converted = Path.Combine(folder, "recording.m4v");
            // The converted file waits as a Ready item in the MetadataAndThumbnailing queue for
            // the import agent.
            QueueItem import = ServerState.Queue.FindItem(QueueType.MetadataAndThumbnailing, converted, QueueItem.QueueItemStatus.Ready);
            PastLicence.OnQueueItem<ITunesImportAgent>(import);
            // The import agent's hand-off lands in the StorageAgents queue, where ConversionAgent2
            // takes it.
            QueueItem tag = ServerState.Queue.GetNextItem(QueueType.StorageAgents, true);
            PastLicence.OnQueueItem<ConversionAgent2>(tag);

            ServerState.WatchFolders.RemoveWatchFolder(watch);
            ITunesManager.QuitITunes();
            ITunesManager.ReleaseITunesApp();
            CachedFile read = connector.wcfClient.GetTagsFromFile(new CachedFile { Filename = converted });
            Conversion done = Stored(title.Guid);
            connector.Close();
            Assert.Equal(Conversion.Statuses.Completed, done.Status);
            // A nonzero id shows the converted file was added to the iTunes library.
            Assert.NotEqual(0UL, done.TargetPersistentID);
            // Name and genre come from the source's title metadata, since the file name is only
            // "recording".
            Assert.Equal("The Matrix", read.Name);
            Assert.Equal("Action", read.Genre);
        }

        [Fact]
        public void AWatchFolderConversionWithDefaultSettingsKeepsThePresetsQuality()
        {
            WCFConnector connector = program.Connect(false);
            connector.wcfClient.AddWatchFolder(new WatchFolder(folder));
            string source = MakeVideo("preset.mp4", 1, "128x96");
            Queue(connector, source);
            Convert().Join();
            connector.wcfClient.DeleteWatchFolder(new WatchFolder(folder));
            connector.Close();

            // Single: exactly one logged HandBrake call may name this source.
            string arguments = Directory.GetFiles(program.DataFolder, "ConsoleLog*.txt").SelectMany(File.ReadAllLines).Single(l => l.Contains("HandBrake arguments: ") && l.Contains(source));
            // With default settings no -q or -b option is passed, so the preset's own quality
            // applies.
            Assert.DoesNotMatch(" -[qb] ", arguments);
        }

        [Fact]
        public void CancelConversionStopsTheRunningHandBrake()
        {
            WCFConnector connector = program.Connect(false);
            // a minute of video keeps HandBrake busy for about two seconds: time to cancel it midway
            string source = MakeVideo("long.mp4", 60, "320x240");
            Conversion title = Queue(connector, source).Single();

            Thread thread = Convert();
            // Waits until the conversion is Started, so the cancel meets a running HandBrake and
            // not a queued conversion.
            while (thread.IsAlive && Stored(title.Guid).Status != Conversion.Statuses.Started)
                Thread.Sleep(20);
            // Half a second more so HandBrake is encoding when the cancel arrives.
            Thread.Sleep(500);
            connector.wcfClient.CancelConversion(title.Guid);
            thread.Join();
            connector.wcfClient.ClearConversionsCompleted();
            connector.Close();

            Conversion done = Stored(title.Guid);
            // A cancelled conversion ends as Softfail, and its partial output is removed.
            Assert.Equal(Conversion.Statuses.Softfail, done.Status);
            Assert.False(File.Exists(done.Destination));
        }

        [Fact]
        public void AHandBrakeProgressLineWithoutANumberEndsTheConversionFailedAndHandBrakeWithIt()
        {
            WCFConnector connector = program.Connect(false);
            Conversion title = Queue(connector, MakeVideo("nan.mp4", 1, "128x96")).Single();
            // a HandBrake that reports "-nan %" and goes on encoding
            string bin = Path.Combine(folder, "bin"), pidFile = Path.Combine(folder, "HandBrakeCLI.pid"), path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(bin);
            // exec keeps the script's process id, so the pid file names the sleeping process that
            // must be ended.
            File.WriteAllText(Path.Combine(bin, "HandBrakeCLI"), "#!/bin/sh\necho $$ > '" + pidFile + "'\necho 'Encoding: task 1 of 1, -nan % (0.00 fps, avg 0.00 fps, ETA 00h00m00s)'\nexec sleep 60\n");
            Run("chmod", "+x \"" + Path.Combine(bin, "HandBrakeCLI") + "\"");
            // The fake HandBrakeCLI is found first on PATH; the old PATH is put back once the pass
            // ends.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            Convert().Join();
            Environment.SetEnvironmentVariable("PATH", path);
            connector.Close();

            string pid = File.ReadAllText(pidFile).Trim();
            // Gives the process up to 5 s (50 × 100 ms) for its /proc entry to go.
            for (int i = 0; i < 50 && Directory.Exists("/proc/" + pid); i++)
                Thread.Sleep(100);
            Assert.Equal(Conversion.Statuses.Softfail, Stored(title.Guid).Status);
            Assert.False(Directory.Exists("/proc/" + pid), "HandBrake still runs");
            // The stored active pid must not still name the ended HandBrake.
            Assert.NotEqual(pid, ServerState.Config.GetParameter(ParameterNames.CONVERSION_ACTIVE_PID));
        }

        [Fact]
        public void ADiscArrivingAtAWatchFolderWithAutoConvertDvdQueuesItsTitles()
        {
            string disc = Path.Combine(folder, "disc");
            Directory.CreateDirectory(Path.Combine(disc, "VIDEO_TS"));
            // -target pal-dvd writes a DVD-style VOB, so the folder looks like a disc with a
            // VIDEO_TS folder.
            Run("ffmpeg", "-loglevel error -f lavfi -i testsrc=duration=2:size=128x96:rate=25 -target pal-dvd \"" + Path.Combine(disc, "VIDEO_TS", "VTS_01_1.VOB") + "\"");
            var watch = new WatchFolder(disc);
            watch.WatchFolderConversionSettings.ConversionFlags = WatchFolderConversionFlags.AutoConvertDvd;
            watch.WatchFolderConversionSettings.DestinationFolder = folder;
            WCFConnector connector = program.Connect(false);
            ServerState.WatchFolders.AddWatchFolder(watch);

            DriveArrivalAgent agent = ServerState.AgentHost.GetAgent<DriveArrivalAgent>();
            // OnVolumeArrived is non-public; it is called by reflection with the folder and a
            // volume name in place of a real drive arriving.
            typeof(DriveArrivalAgent).GetMethod("OnVolumeArrived", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(agent, new object[] { disc, "disc" });

            // The conversion's source is the disc's VIDEO_TS folder, not the disc folder itself.
            Conversion title = Assert.Single(connector.wcfClient.GetConversions(), c => c.Source == disc + "/VIDEO_TS");
            ServerState.WatchFolders.RemoveWatchFolder(watch);
            connector.wcfClient.ClearConversion(title.Guid);
            connector.Close();
            Assert.Equal(Conversion.Sources.DVDRipper_Disk, title.SourceType);
            Assert.Equal(1, title.Title);
            // The destination folder comes from the watch folder's conversion settings.
            Assert.Equal(folder, Path.GetDirectoryName(title.Destination));
        }

        [Fact]
        public void ASourceThatIsNotVideoMakesNoConversionAndTheReasonIsLogged()
        {
            WCFConnector connector = program.Connect(false);
            string source = Path.Combine(folder, "notes.txt");
            File.WriteAllText(source, "not a video");

            // A non-video source makes no conversion at all, and an error message names the file.
            Assert.Empty(Queue(connector, source));
            connector.Close();
            Assert.Contains(ServerState.Messages.GetMessages(50), m => m.Severity == MessageSeverity.Error && m.Text.Contains(source) && m.Text.Contains("may not be a video"));
        }

        [Fact]
        public void AQueuedConversionWhoseSourceIsNoLongerVideoEndsFailedWithTheReason()
        {
            WCFConnector connector = program.Connect(false);
            string source = MakeVideo("replaced.mp4", 2, "128x96");
            Conversion title = Queue(connector, source).Single();
            // The source is overwritten after queuing, so the failure can only show when HandBrake
            // runs.
            File.WriteAllText(source, "not a video any more");

            Convert().Join();
            connector.Close();
            Assert.Equal(Conversion.Statuses.Softfail, Stored(title.Guid).Status);
            Assert.Contains(ServerState.Messages.GetMessages(50), m => m.Text.Contains(source) && m.Text.Contains("HandBrake created no output file"));
        }
    }
}
