using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.Common.Plugins;
using elnoTo.Common.Transcoding;
using elnoTo.Transcoding;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    [Collection("Program")]
    public class TranscodingTests
    {
        private readonly ProgramFixture program;

        public TranscodingTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// The transcode map file shipped beside elnoTo.exe, as the user's copy in the data folder: the test runner runs
        /// a shadow copy of elnoTo.exe, away from the files shipped with it.
        /// </summary>
        internal static void UseShippedTranscodeMap(ProgramFixture program)
        {
            string file = Path.Combine(program.DataFolder, "transcodingmap.xml");
            // The copy is made only when the file is absent, so an existing map in the data folder
            // is kept and later calls do nothing.
            if (!File.Exists(file))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "transcodingmap.xml"), file);
        }

        [Fact]
        public void ADeviceProfileAddedOverWcfIsListedAndPicksItsTranscodeGroup()
        {
            UseShippedTranscodeMap(program);
            WCFConnector connector = program.Connect(false);
            // The pattern matches "KitchenRadio/2" but not "OtherPlayer/1", which must still get
            // the seeded rule below.
            var profile = new DeviceProfile { Guid = Guid.NewGuid().ToString(), Description = "Kitchen radio", MatchUserAgent = "KitchenRadio/[0-9]", TranscodeGroup = "Limited Compatibility", Priority = 50, Active = true };
            TranscodeMapGroup group = TranscodeManager.Config.TranscodeMapGroups.Single(g => g.Id == "Limited Compatibility");
            // Its internal and external priorities differ widely, so its place depends on whether
            // the client address counts as local.
            var outside = new TranscodeMap { Id = "Limited Compatibility Outside", Transcoder = "Pass-Thru", InternalPriority = 10, ExternalPriority = 200, IsAvailable = true };
            try
            {
                connector.wcfClient.AddDeviceProfile(profile);
                Assert.Contains(connector.wcfClient.GetDeviceProfiles(), p => p.Guid == profile.Guid && p.TranscodeGroup == "Limited Compatibility");
                Assert.Contains(connector.wcfClient.GetTranscodingMapGroups(), g => g.Id == "Limited Compatibility");

                // the rules in the table's order: the seeded one that matches every client (WDTV) comes first
                Assert.Equal("Strongly Compatible Audio Original", connector.wcfClient.GetAvailableTranscodeMaps("/music/song.mp3", 0, "127.0.0.1", "KitchenRadio/2", "", 0).Single().Id);

                // With this setting, the matching profile's group wins over the table order seen
                // above.
                ServerState.Config.SetParameter(ParameterNames.OrderDeviceProfilesByPriority, "True");

                IList<TranscodeMap> maps = connector.wcfClient.GetAvailableTranscodeMaps("/music/song.mp3", 0, "127.0.0.1", "KitchenRadio/2", "", 0);
                Assert.Equal("Limited Compatibility Original", maps.Single().Id);
                Assert.Equal("Pass-Thru", maps.Single().Transcoder);
                Assert.Equal("Strongly Compatible Audio Original", connector.wcfClient.GetAvailableTranscodeMaps("/music/song.mp3", 0, "127.0.0.1", "OtherPlayer/1", "", 0).Single().Id);

                // a profile saved with an empty custom header setting matches as one without
                profile.MatchCustomHTTPHeader = "";
                connector.wcfClient.UpdateDeviceProfile(profile);
                Assert.Equal("Limited Compatibility Original", connector.wcfClient.GetAvailableTranscodeMaps("/music/song.mp3", 0, "127.0.0.1", "KitchenRadio/2", "", 0).Single().Id);

                // a client outside the local subnet gets the maps in their external priority
                group.TranscodeMaps.Add(outside);
                // First rather than Single, because the group now holds two maps.
                Assert.Equal("Limited Compatibility Original", connector.wcfClient.GetAvailableTranscodeMaps("/music/song.mp3", 0, "127.0.0.1", "KitchenRadio/2", "", 0).First().Id);
                Assert.Equal("Limited Compatibility Outside", connector.wcfClient.GetAvailableTranscodeMaps("/music/song.mp3", 0, "203.0.113.5", "KitchenRadio/2", "", 0).First().Id);
            }
            finally
            {
                // The group is the live shared configuration, so the added map is removed and the
                // setting cleared even when an assertion fails.
                group.TranscodeMaps.Remove(outside);
                ServerState.Config.SetParameter(ParameterNames.OrderDeviceProfilesByPriority, "");
                connector.wcfClient.DeleteDeviceProfile(profile.Guid);
                connector.Close();
            }
        }

        [Fact]
        public void ATrackTranscodedForTheVideoProfileIsServedAsVideo()
        {
            ulong track = WebServerTests.AddTrackToITunes(program);
            PastLicence.StartProc<ITunesLibraryAgent>();
            // Single throws unless exactly one plugin has this name.
            ElnoToTranscodePlugin transcoder = TranscodeManager.Plugins.Single(p => p.TranscoderName == "AAC-in-MP4");
            TranscodeStream transcode = transcoder.TranscodeStream(track, null, new TranscodeMap { Profile = "video/mp4" });
            transcode.Stream.Close();
            // The mime type is read after the abort, so it must stay set once a transcode is
            // aborted.
            transcoder.TranscodeAborted(transcode);
            Assert.Equal("video/mp4", transcode.TranscodedMimeType);
        }
    }
}
