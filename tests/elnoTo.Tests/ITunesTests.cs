using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.Common.WCF.Response;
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
        /// <summary>
        /// A fresh folder for each run: the "N" format gives 32 hex digits without hyphens.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "elnoTo.iTunes." + Guid.NewGuid().ToString("N"));
        private bool started;

        public void Start(ProgramFixture program)
        {
            // xUnit constructs the test class for every test, and each construction calls Start.
            // This guard makes the setup run once for the fixture.
            if (started)
            {
                return;
            }
            started = true;
            // The library folder is set before iTunes is started, so the library is made there.
            iTunesAppClass.LibraryFolder = Path.Combine(Folder, "iTunes");
            Directory.CreateDirectory(iTunesAppClass.LibraryFolder);
            string iTunes = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/iTunesLib/bin/Debug/net48/iTunes"));
            ServerState.Config.SetParameter(ParameterNames.iTunesInstallLocation, iTunes);

            // ITunesAgent's work (every 5 s): start iTunes and connect
            for (int i = 0; i < 10 && ITunesManager.ITunesApp == null; i++)
            {
                // Up to 10 tries. The loop ends as soon as one connects.
                PastLicence.PerformTask<ITunesAgent>();
            }
            Assert.NotNull(ITunesManager.ITunesApp);

            // the library agent's start: its cache from the library XML, and the watcher that rescans it
            PastLicence.StartProc<ITunesLibraryAgent>();

            // The tests rely on these tracks: two titles containing "Blue", two tracks by Ann, and
            // all three on the album "Colours".
            foreach (string[] track in new[] { new[] { "Blue Morning", "Ann" }, new[] { "Blue Evening", "Bob" }, new[] { "Red Noon", "Ann" } })
            {
                ITunesManager.ITunesApp.LibraryPlaylist.AddFile(MakeAudio(track[0], track[1], "Colours"));
            }
            WCFConnector connector = program.Connect(false);
            connector.wcfClient.ForceRefreshPlaylists();
            connector.Close();
            // The wait ends after about 10 s whatever the count.
            for (int i = 0; i < 100 && (ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().LibraryFiles?.Count ?? 0) < 3; i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>A real audio file, made with ffmpeg.</summary>
        public string MakeAudio(string title, string artist, string album)
        {
            string file = Path.Combine(Folder, title + ".mp3");
            // Makes a 60 s, 440 Hz tone. Only the title and the file name are quoted, so the
            // artist and album must be single words. -nostdin keeps ffmpeg off the test's input,
            // and -y overwrites an existing file.
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -f lavfi -i sine=frequency=440:duration=60 -metadata title=\"" + title + "\" -metadata artist=" + artist + " -metadata album=" + album + " -y \"" + file + "\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();
            Assert.Equal(0, ffmpeg.ExitCode);
            return file;
        }

        public void Dispose()
        {
            // Only an iTunes this fixture started is closed.
            if (started)
            {
                ITunesManager.QuitITunes();
                ITunesController.CloseITunes();
            }
        }
    }

    /// <summary>
    /// The "Program" collection runs these tests one at a time with the other tests that share the
    /// program.
    /// </summary>
    [Collection("Program")]
    public class ITunesTests : IClassFixture<ITunesFixture>
    {
        private readonly ProgramFixture program;
        private readonly ITunesFixture itunes;

        public ITunesTests(ProgramFixture program, ITunesFixture itunes)
        {
            this.program = program;
            this.itunes = itunes;
            itunes.Start(program);
        }

        /// <summary>
        /// Polls about every 100 ms, at most 100 times. It returns the last value even if done
        /// never held.
        /// </summary>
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
            // Sorted, because the search's own order is not asserted.
            Assert.Equal(new[] { "Blue Evening", "Blue Morning" }, found.Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(2, connector.wcfClient.SearchTracksPagedCount("blue", iTunesSearch.All));
            Assert.Empty(connector.wcfClient.SearchTracksPaged("nothing like this", iTunesSearch.All, 0, 10));

            connector.wcfClient.SetTrackRating(found[0].PersistentID, 80);
            Assert.Equal(80, connector.wcfClient.GetCachedFileDetails(found[0].PersistentID, CachedFileDetailLevel.Standard).Rating);
            // Expects 1, because no other test raises the play count of these tracks.
            Assert.Equal(1, connector.wcfClient.IncrementPlayCount(found[0].PersistentID));
            byte[] png = new System.Drawing.Bitmap(4, 4).ToBinary();
            Assert.True(connector.wcfClient.SetCachedFileArtwork(found[0].PersistentID, png));
            Assert.Equal(png, connector.wcfClient.GetCachedFileArtwork(found[0].PersistentID, false));

            // tags refused for a read-only file: the folder watcher still sees the file's later changes
            string folder = Directory.CreateDirectory(Path.Combine(itunes.Folder, "Read only")).FullName;
            string file = Path.Combine(folder, "Grey Dawn.mp3");
            // The file gets a folder of its own, so the scan below covers only it.
            File.Move(itunes.MakeAudio("Grey Dawn", "Dee", "Other"), file);
            ITunesManager.ITunesApp.LibraryPlaylist.AddFile(file);
            // Single requires exactly one match for "grey".
            CachedFile grey = connector.wcfClient.GetCachedFileDetails(connector.wcfClient.SearchTracksPaged("grey", iTunesSearch.All, 0, 10).Single().PersistentID, CachedFileDetailLevel.Standard);
            new FileInfo(file).IsReadOnly = true;
            Assert.Equal(TaggingError.NoEqualAccess, connector.wcfClient.UpdateiTunesTrack(grey, false, null));
            // Write access is given back before the scan, so the file can be read again.
            new FileInfo(file).IsReadOnly = false;
            connector.wcfClient.ForceScan(new WatchFolder(folder));
            Assert.NotNull(ServerState.Queue.FindItem(QueueType.MetadataAndThumbnailing, file, QueueItem.QueueItemStatus.Ready));
            connector.Close();
        }

        [Fact]
        public void APlaylistIsCreatedFilledAndPaged()
        {
            WCFConnector connector = program.Connect(false);
            int id = connector.wcfClient.CreatePlaylist("Three");
            // -1 means the playlist was not created.
            Assert.NotEqual(-1, id);
            // The album "Colours" matches all three fixture tracks.
            foreach (CachedFile track in connector.wcfClient.SearchTracksPaged("colours", iTunesSearch.Albums, 0, 10))
            {
                Assert.True(connector.wcfClient.AddTrackToPlaylist(id, track.PersistentID));
            }
            Playlist playlist = connector.wcfClient.GetPlaylists(0).Single(p => p.Name == "Three");
            Assert.Equal(3, connector.wcfClient.GetTracksInPlaylistCount(playlist.PersistentID));
            List<CachedFile> first = connector.wcfClient.GetTracksInPlaylistPaged(playlist.PersistentID, 0, 2);
            // With three tracks, a page from index 2 holds one track, whether the second number is
            // an end or a count.
            List<CachedFile> second = connector.wcfClient.GetTracksInPlaylistPaged(playlist.PersistentID, 2, 4);
            Assert.Equal(2, first.Count);
            Assert.Single(second);
            // The two pages do not overlap and together cover all three tracks.
            Assert.Equal(3, first.Concat(second).Select(f => f.PersistentID).Distinct().Count());

            // the grouped views come from the index the library scan builds
            connector.wcfClient.ForceRefreshPlaylists();
            // The grouped index is built after the refresh, so the test waits until it answers
            // with tracks.
            PlaylistGroupedReply byArtist = WaitFor(() => connector.wcfClient.GetTracksInPlaylistGroupedResults(playlist.PersistentID, GroupKind.Artist, new[] { "Ann" }, 0, 10), r => r?.Tracks != null);
            Assert.Equal(new[] { "Blue Morning", "Red Noon" }, byArtist.Tracks.Select(t => t.Name).OrderBy(n => n));
            // a rescan that cannot read the library XML keeps the playlists
            string xml = File.ReadAllText(ITunesManager.LibraryXmlPath);
            // The XML is put back right after the rescan, so later tests see the real library.
            File.WriteAllText(ITunesManager.LibraryXmlPath, "<plist>");
            PastLicence.StartProc<ITunesLibraryAgent>();
            File.WriteAllText(ITunesManager.LibraryXmlPath, xml);
            Assert.Contains(connector.wcfClient.GetPlaylists(0), p => p.Name == "Three");
            // a track's tags written: the playlist keeps its own object ids and play order
            Func<IEnumerable<string>> order = () => connector.wcfClient.GetTracksInPlaylistPaged(playlist.PersistentID, 0, 3).Select(f => f.PersistentID + ":" + f.ObjectID + ":" + f.PlayOrderIndex).OrderBy(o => o);
            List<string> before = order().ToList();
            // The track's own tags are written back unchanged.
            Assert.Equal(TaggingError.Success, connector.wcfClient.UpdateiTunesTrack(connector.wcfClient.GetCachedFileDetails(first[0].PersistentID, CachedFileDetailLevel.Standard), false, null));
            Assert.Equal(before, order());

            Assert.True(connector.wcfClient.RemoveTrackFromPlaylist(playlist.PersistentID, first[0].PersistentID));
            // The count drops some time after the removal, so the test waits for it.
            Assert.Equal(2, WaitFor(() => connector.wcfClient.GetTracksInPlaylistCount(playlist.PersistentID), n => n == 2));
            Assert.True(connector.wcfClient.RemovePlaylist(playlist.PersistentID));
            Assert.DoesNotContain(connector.wcfClient.GetPlaylists(0), p => p.Name == "Three");
            // Removing the playlist leaves its tracks in the library.
            Assert.Equal(3, connector.wcfClient.SearchTracksPagedCount("colours", iTunesSearch.Albums));
            connector.Close();
        }

        [Fact]
        public void TheGroupIndexMovesATrackWhoseArtistChangedAndKeepsToTheCountBounds()
        {
            var index = new DAO.CachedFileIndex();
            foreach (CachedFile file in new[] { new CachedFile { PersistentID = 1, Artist = "Ann" }, new CachedFile { PersistentID = 2, Artist = "Ann" }, new CachedFile { PersistentID = 3, Artist = "Bob" } })
            {
                // The same first argument, 9, is used for every call in this test.
                index.AddFileToIndexes(9, file);
            }
            // Track 2 moves from Ann to Bob and lands after Bob's earlier track 3.
            index.ReplaceFileInIndexes(9, new CachedFile { PersistentID = 2, Artist = "Bob" });
            Assert.Equal(new ulong[] { 1 }, index.GetFiles(9, GroupKind.Artist, "Ann", "", "").Select(f => f.PersistentID));
            Assert.Equal(new ulong[] { 3, 2 }, index.GetFiles(9, GroupKind.Artist, "Bob", "", "").Select(f => f.PersistentID));
            // Ann now has one file and Bob two. The bounds (2, 0) list only Bob, and (0, 1) list
            // only Ann.
            Assert.Equal(new[] { "Bob" }, index.GetIndexes(9, GroupKind.Artist, 2, 0).Select(i => i.Key1));
            Assert.Equal(new[] { "Ann" }, index.GetIndexes(9, GroupKind.Artist, 0, 1).Select(i => i.Key1));
        }

        [Fact]
        public void AFilteredTrackListFindsTracksThatHaveNoAlbumArtistOrShow()
        {
            // the tracks have no album artist and no show: the library XML leaves those keys out
            WCFConnector connector = program.Connect(false);
            // The filter "ann" matches Ann's two tracks, although they lack the album artist and
            // show keys.
            Assert.Equal(new[] { "Blue Morning", "Red Noon" }, connector.wcfClient.GetTracksInPlaylistPagedWithFilter(0, 0, 10, "ann").Select(t => t.Name).OrderBy(n => n));
            connector.Close();
        }

        [Fact]
        public void ITunesOwnPlaylistsHoldTheTracksByKindAndAVideoMovesWithItsKind()
        {
            // a video imported into iTunes and the program's store by the import agent, past its licence check
            string film = Path.Combine(itunes.Folder, "Green Film.m4v");
            // Makes a 2 s, 160x120 test picture.
            Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -f lavfi -i testsrc=duration=2:size=160x120 -y \"" + film + "\"") { UseShellExecute = false }).WaitForExit();
            ServerState.Queue.AddItemIfMissing(QueueType.MetadataAndThumbnailing, film, true);
            // The queued item is handed straight to the import agent.
            PastLicence.OnQueueItem<ITunesImportAgent>(ServerState.Queue.FindItem(QueueType.MetadataAndThumbnailing, film, QueueItem.QueueItemStatus.Ready));

            WCFConnector connector = program.Connect(false);
            // The playlist is looked up by name on every call, so each call sees the current
            // contents.
            Func<string, IEnumerable<string>> tracksOf = name => connector.wcfClient.GetTracksInPlaylist(connector.wcfClient.GetPlaylists(0).Single(p => p.Name == name).PersistentID).Select(t => t.Name);
            Assert.Contains("Red Noon", tracksOf("Music"));
            Assert.Equal(new[] { "Green Film" }, tracksOf("Movies"));
            ulong id = connector.wcfClient.SearchTracksPaged("green film", iTunesSearch.All, 0, 10).Single().PersistentID;
            connector.wcfClient.SetVideoKind(id, VideoKinds.TVShow);
            Assert.Equal(new[] { "Green Film" }, tracksOf("TV Shows"));
            connector.wcfClient.SetVideoKind(id, VideoKinds.Movie);
            Assert.Equal(new[] { "Green Film" }, tracksOf("Movies"));
            Assert.Empty(tracksOf("TV Shows"));
            connector.Close();
        }

        [Fact]
        public void ThePlaylistThatStandsFirstIsUpdatedAndRemoved()
        {
            WCFConnector connector = program.Connect(false);
            connector.wcfClient.CreatePlaylist("First");
            // an updated playlist goes to the end of the list: the new one comes before iTunes's own
            foreach (Playlist before in connector.wcfClient.GetPlaylists(0).TakeWhile(p => p.Name != "First").ToList())
            {
                // Each playlist ahead of "First" is updated, which moves it behind, until "First"
                // heads the list.
                Assert.True(connector.wcfClient.UpdatePlaylist(before));
            }
            Playlist first = connector.wcfClient.GetPlaylists(0).First();
            Assert.Equal("First", first.Name);
            Assert.True(connector.wcfClient.RemovePlaylist(first.PersistentID));
            Assert.DoesNotContain(connector.wcfClient.GetPlaylists(0), p => p.Name == "First");
            connector.Close();
        }

        [Fact]
        public void TheContentRatingsAreListed()
        {
            WCFConnector connector = program.Connect(false);
            List<Rating> ratings = connector.wcfClient.GetContentRatings()["USA"];
            Assert.Contains(ratings, r => r.Type == VideoKinds.Movie && r.Standard == "mpaa" && r.ContentRating == "PG-13" && r.Score == 300);
            Assert.Contains(ratings, r => r.Type == VideoKinds.TVShow && r.Standard == "us-tv" && r.ContentRating == "TV-MA");
            connector.Close();
        }

        [Fact]
        public void ATrackIsPlayedAndThePlayerStateReadBack()
        {
            WCFConnector connector = program.Connect(false);
            CachedFile track = connector.wcfClient.SearchTracksPaged("red", iTunesSearch.SongNames, 0, 10).Single();
            Assert.True(connector.wcfClient.PlayFile(track.PersistentID, 0));
            // The player state follows PlayFile after a delay.
            Status status = WaitFor(() => connector.wcfClient.Status(), s => s.iTunesPlayerStatus == iTunesPlayerState.Playing);
            Assert.Equal(iTunesPlayerState.Playing, status.iTunesPlayerStatus);
            Assert.Equal("Red Noon", status.iTunesNowPlaying);
            connector.wcfClient.Stop();
            Assert.Equal(iTunesPlayerState.Stopped, WaitFor(() => connector.wcfClient.Status(), s => s.iTunesPlayerStatus == iTunesPlayerState.Stopped).iTunesPlayerStatus);
            connector.Close();
        }

        [Fact]
        public void APodcastIsSubscribedUpdatedAndAnEpisodeDownloaded()
        {
            // the podcast's web server, on this machine: a feed of one episode, then of two
            string site = "http://127.0.0.1:" + Utils.GetRandomUnusedPort() + "/";
            int episodes = 1;
            var server = new HttpListener();
            server.Prefixes.Add(site);
            server.Start();
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context = server.GetContext();
                    // The number of episodes is read on every request, so the change below shows
                    // in the next fetch. Every enclosure URL is served the bytes of Red Noon.mp3.
                    string items = string.Concat(Enumerable.Range(1, episodes).Select(n => "<item><title>Episode " + n + "</title><enclosure url=\"" + site + "episode" + n + ".mp3\" type=\"audio/mpeg\"/></item>"));
                    byte[] body = context.Request.Url.AbsolutePath == "/feed.xml"
                        ? Encoding.UTF8.GetBytes("<rss version=\"2.0\"><channel><title>The Show</title>" + items + "</channel></rss>")
                        : File.ReadAllBytes(Path.Combine(itunes.Folder, "Red Noon.mp3"));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();

            WCFConnector connector = program.Connect(false);
            Assert.True(connector.wcfClient.SubscribeToPodcast(site + "feed.xml"));
            // The subscription saw one episode. The update must find the second.
            episodes = 2;
            connector.wcfClient.UpdatePodFeeds();
            connector.wcfClient.ForceRefreshPlaylists();
            // Waits until the Podcasts playlist holds both episodes.
            Playlist podcasts = WaitFor(() => connector.wcfClient.GetPlaylists(0).SingleOrDefault(p => p.SpecialKind == PlaylistSpecialKind.Podcasts && p.Count == 2), p => p != null);
            CachedFile episode = connector.wcfClient.GetTracksInPlaylist(podcasts.PersistentID).Single(f => f.Name == "Episode 2");
            Assert.True(connector.wcfClient.DownloadPodcastEpisode(episode));
            string file = connector.wcfClient.GetCachedFileDetails(episode.PersistentID, CachedFileDetailLevel.Standard).Filename;
            // Compared by length, because every episode is served as Red Noon.mp3.
            Assert.Equal(new FileInfo(Path.Combine(itunes.Folder, "Red Noon.mp3")).Length, new FileInfo(file).Length);
            connector.Close();
            server.Stop();
        }
        [Fact]
        public void AnITunesLibraryXmlIsImportedAndItsRatingsRestored()
        {
            WCFConnector connector = program.Connect(false);
            CachedFile track = connector.wcfClient.SearchTracksPaged("noon", iTunesSearch.SongNames, 0, 10).Single();
            connector.wcfClient.SetTrackRating(track.PersistentID, 60);
            Assert.True(connector.wcfClient.AddTrackToPlaylist(connector.wcfClient.CreatePlaylist("Kept"), track.PersistentID));
            string saved = Path.Combine(itunes.Folder, "saved, Kept.xml");
            // The copy is taken while the rating is 60 and "Kept" exists. Both are then changed,
            // so the import must restore them.
            File.Copy(ITunesManager.LibraryXmlPath, saved, true);
            connector.wcfClient.SetTrackRating(track.PersistentID, 20);
            Func<Playlist> kept = () => connector.wcfClient.GetPlaylists(0).SingleOrDefault(p => p.Name == "Kept");
            Assert.True(connector.wcfClient.RemovePlaylist(kept().PersistentID));

            File.WriteAllText(Path.Combine(itunes.Folder, "broken.xml"), "<plist>");
            // An unreadable file returns an error text, and a good one returns "".
            Assert.NotEqual("", connector.wcfClient.ImportiTunesXMLLibrary(Path.Combine(itunes.Folder, "broken.xml"), true));
            Assert.Equal("", connector.wcfClient.ImportiTunesXMLLibrary(saved, true));
            // the restore queue's agent, past its start (it waits for the licence-gated ITunesAgent)
            QueueItem item = ServerState.Queue.GetNextItem(QueueType.RestoreiTunesLibrary, true);
            PastLicence.OnQueueItem<MediaLibraryAgent>(item);
            Assert.Equal(60, connector.wcfClient.GetCachedFileDetails(track.PersistentID, CachedFileDetailLevel.Standard).Rating);
            Assert.Equal(new[] { "Red Noon" }, connector.wcfClient.GetTracksInPlaylist(kept().PersistentID).Select(t => t.Name));
            connector.Close();
        }
        [Fact]
        public void ATrackIsConvertedAndDeletedWithItsFile()
        {
            string file = itunes.MakeAudio("Gone Soon", "Cy", "Other");
            ITunesManager.ITunesApp.LibraryPlaylist.AddFile(file);
            WCFConnector connector = program.Connect(false);
            CachedFile track = connector.wcfClient.SearchTracksPaged("gone", iTunesSearch.All, 0, 10).Single();
            // The converted copy gets an id of its own. The original stays until it is deleted
            // below.
            ulong converted = connector.wcfClient.ConvertTrack(track.PersistentID, "");
            Assert.EndsWith(".m4a", connector.wcfClient.GetCachedFileDetails(converted, CachedFileDetailLevel.Standard).Filename);

            // the queue agent's work (it waits for the licence-gated ITunesAgent): "persistent id,delete the file"
            ServerState.Queue.AddItemIfMissing(QueueType.Service, track.PersistentID + ",True", true);
            QueueItem item = ServerState.Queue.GetNextItem(QueueType.Service, true);
            PastLicence.OnQueueItem<ITunesQueueAgent>(item);
            // After the delete, only the converted copy matches "gone", and the original file is
            // gone from disk.
            Assert.Equal(converted, connector.wcfClient.SearchTracksPaged("gone", iTunesSearch.All, 0, 10).Single().PersistentID);
            Assert.False(File.Exists(file));
            connector.Close();
        }
    }
}
