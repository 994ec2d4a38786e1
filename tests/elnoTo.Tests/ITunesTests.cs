using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.WCF;
using iTunesLib;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// The stand-in iTunes, started once for these tests: its library in a folder of the tests' own, the program
    /// named by iTunesInstallLocation, three real audio files made with ffmpeg. The iTunes agents are licence-gated:
    /// their work is called past IsLicensed.
    /// </summary>
    public class ITunesFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "elnoTo.iTunes." + Guid.NewGuid().ToString("N"));
        private bool started;

        public void Start(ProgramFixture program)
        {
            if (started)
            {
                return;
            }
            started = true;
            iTunesAppClass.LibraryFolder = Path.Combine(Folder, "iTunes");
            Directory.CreateDirectory(iTunesAppClass.LibraryFolder);
            string iTunes = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/iTunesLib/bin/Debug/net48/iTunes"));
            ServerState.Config.SetParameter(ParameterNames.iTunesInstallLocation, iTunes);

            // ITunesAgent's work (every 5 s): start iTunes and connect
            MethodInfo performTask = typeof(ITunesAgent).GetMethod("PerformTask", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < 10 && ITunesManager.ITunesApp == null; i++)
            {
                performTask.Invoke(ServerState.AgentHost.GetAgent<ITunesAgent>(), null);
            }
            Assert.NotNull(ITunesManager.ITunesApp);

            // the library agent's start: its cache from the library XML, and the watcher that rescans it
            typeof(ITunesLibraryAgent).GetMethod("StartProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ServerState.AgentHost.GetAgent<ITunesLibraryAgent>(), null);

            foreach (string[] track in new[] { new[] { "Blue Morning", "Ann" }, new[] { "Blue Evening", "Bob" }, new[] { "Red Noon", "Ann" } })
            {
                string file = Path.Combine(Folder, track[0] + ".mp3");
                var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -f lavfi -i sine=frequency=440:duration=60 -metadata title=\"" + track[0] + "\" -metadata artist=" + track[1] + " -y \"" + file + "\"") { UseShellExecute = false });
                ffmpeg.WaitForExit();
                Assert.Equal(0, ffmpeg.ExitCode);
                ITunesManager.ITunesApp.LibraryPlaylist.AddFile(file);
            }
            WCFConnector connector = program.Connect(false);
            connector.wcfClient.ForceRefreshPlaylists();
            connector.Close();
            for (int i = 0; i < 100 && (ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().LibraryFiles?.Count ?? 0) < 3; i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (started)
            {
                ITunesManager.QuitITunes();
                ITunesController.CloseITunes();
            }
        }
    }

    [Collection("Program")]
    public class ITunesTests : IClassFixture<ITunesFixture>
    {
        private readonly ProgramFixture program;

        public ITunesTests(ProgramFixture program, ITunesFixture itunes)
        {
            this.program = program;
            itunes.Start(program);
        }

        private static T WaitFor<T>(Func<T> get, Func<T, bool> done)
        {
            T value = get();
            for (int i = 0; i < 100 && !done(value); i++)
            {
                Thread.Sleep(100);
                value = get();
            }
            return value;
        }

        [Fact]
        public void TracksAreFoundByASearchWordAndRated()
        {
            WCFConnector connector = program.Connect(false);
            List<CachedFile> found = connector.wcfClient.SearchTracksPaged("blue", iTunesSearch.All, 0, 10);
            Assert.Equal(new[] { "Blue Evening", "Blue Morning" }, found.Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(2, connector.wcfClient.SearchTracksPagedCount("blue", iTunesSearch.All));
            Assert.Empty(connector.wcfClient.SearchTracksPaged("nothing like this", iTunesSearch.All, 0, 10));

            connector.wcfClient.SetTrackRating(found[0].PersistentID, 80);
            Assert.Equal(80, connector.wcfClient.GetCachedFileDetails(found[0].PersistentID, CachedFileDetailLevel.Standard).Rating);
            connector.Close();
        }

        [Fact]
        public void APlaylistIsCreatedFilledAndPaged()
        {
            WCFConnector connector = program.Connect(false);
            int id = connector.wcfClient.CreatePlaylist("Three");
            Assert.NotEqual(-1, id);
            foreach (CachedFile track in connector.wcfClient.SearchTracksPaged("", iTunesSearch.All, 0, 10))
            {
                Assert.True(connector.wcfClient.AddTrackToPlaylist(id, track.PersistentID));
            }
            Playlist playlist = connector.wcfClient.GetPlaylists(0).Single(p => p.Name == "Three");
            Assert.Equal(3, connector.wcfClient.GetTracksInPlaylistCount(playlist.PersistentID));
            List<CachedFile> first = connector.wcfClient.GetTracksInPlaylistPaged(playlist.PersistentID, 0, 2);
            List<CachedFile> second = connector.wcfClient.GetTracksInPlaylistPaged(playlist.PersistentID, 2, 4);
            Assert.Equal(2, first.Count);
            Assert.Single(second);
            Assert.Equal(3, first.Concat(second).Select(f => f.PersistentID).Distinct().Count());
            connector.Close();
        }

        [Fact]
        public void ATrackIsPlayedAndThePlayerStateReadBack()
        {
            WCFConnector connector = program.Connect(false);
            CachedFile track = connector.wcfClient.SearchTracksPaged("red", iTunesSearch.SongNames, 0, 10).Single();
            Assert.True(connector.wcfClient.PlayFile(track.PersistentID, 0));
            Status status = WaitFor(() => connector.wcfClient.Status(), s => s.iTunesPlayerStatus == iTunesPlayerState.Playing);
            Assert.Equal(iTunesPlayerState.Playing, status.iTunesPlayerStatus);
            Assert.Equal("Red Noon", status.iTunesNowPlaying);
            connector.wcfClient.Stop();
            Assert.Equal(iTunesPlayerState.Stopped, WaitFor(() => connector.wcfClient.Status(), s => s.iTunesPlayerStatus == iTunesPlayerState.Stopped).iTunesPlayerStatus);
            connector.Close();
        }
    }
}
