using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// Library sync, behind the licence check: the gated agents' PerformTask is called directly.
    /// </summary>
    [Collection("Program")]
    public class SyncTests
    {
        private readonly ProgramFixture program;

        public SyncTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// The peer server of the two-server sync, in a process of its own (the program's state is static), started
        /// in a folder of mp3 files with its own ELNOTO_DATA and ITUNES_FOLDER by
        /// csharp -r:elnoTo.exe -r:elnoTo.Tests.dll -e 'elnoTo.Tests.SyncTests.Peer();'
        /// It starts the program in the normal run mode, its JSON endpoint on the WebVersionServicePort of its
        /// settings, and, past the licence check, its iTunes library (the folder's files), the library agent and the
        /// web server on the same port; it prints its net.tcp and web ports.
        /// </summary>
        public static void Peer()
        {
            new Thread(() => ElnoToService.Main(new[] { "-console-normal" })) { IsBackground = true }.Start();
            while (!ServerState.IsWcfReady)
            {
                Thread.Sleep(200);
            }
            ItunesDialogState.TryConnect(true);
            foreach (string file in Directory.GetFiles(Environment.CurrentDirectory, "*.mp3"))
            {
                ITunesManager.ITunesApp.LibraryPlaylist.AddFile(file);
            }
            PastLicence.StartProc<ITunesLibraryAgent>();
            PastLicence.StartProc<WebServerAgent>();
            Console.WriteLine("PEER " + ServerState.AgentHost.GetAgent<WcfHostAgent>().ListenPort + " " + ServerState.ServerStatus.WebPort);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts the peer A in a folder of mp3s of the given titles (album "Peer") and adds it to the servers that
        /// this program B knows; B gets an iTunes library of its own, its library agent started past the licence check.
        /// With a secure port, A's ports and certificates are set up by -configureupgrade, with "localhost" as its name.
        /// </summary>
        private static Process StartPeer(Server server, int securePort, params string[] titles)
        {
            var music = new ITunesFixture();
            Directory.CreateDirectory(music.Folder);
            foreach (string title in titles)
            {
                music.MakeAudio(title, "Pa", "Peer");
            }
            var start = new ProcessStartInfo("csharp", "-r:\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elnoTo.exe") + "\" -r:\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elnoTo.Tests.dll") + "\" -e \"elnoTo.Tests.SyncTests.Peer();\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = music.Folder
            };
            start.EnvironmentVariables["ELNOTO_DATA"] = Path.Combine(music.Folder, "data");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(music.Folder, "config");
            Directory.CreateDirectory(Path.Combine(music.Folder, "data"));
            if (securePort > 0)
                Assert.Equal(0, InstallTests.Run(start.EnvironmentVariables["ELNOTO_DATA"], start.EnvironmentVariables["XDG_CONFIG_HOME"], "-configureupgrade " + Utils.GetRandomUnusedPort() + " " + securePort + " localhost"));
            else
                File.WriteAllText(Path.Combine(music.Folder, "data", "settings.xml"), "<settings><setting name=\"WebVersionServicePort\">" + Utils.GetRandomUnusedPort() + "</setting></settings>");
            start.EnvironmentVariables["ITUNES_FOLDER"] = Path.Combine(music.Folder, "iTunes");
            Process peer = Process.Start(start);
            string[] ports = null;
            for (string line; ports == null && (line = peer.StandardOutput.ReadLine()) != null; )
            {
                if (line.StartsWith("PEER "))
                    ports = line.Split(' ');
            }
            new Thread(() => peer.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            server.IP = "127.0.0.1";
            server.Port = int.Parse(ports[1]);
            server.WebPort = int.Parse(ports[2]);
            ServerState.Servers.Add(server);

            // the library another test left open is quit first
            iTunesLib.iTunesAppClass.LibraryFolder = Path.Combine(music.Folder, "iTunes.B");
            ItunesDialogState.TryConnect(true);
            ITunesManager.QuitITunes();
            ITunesManager.ReleaseITunesApp();
            Assert.True(ItunesDialogState.TryConnect(true));
            PastLicence.StartProc<ITunesLibraryAgent>();
            return peer;
        }

        private static void StopPeer(Process peer, Server server)
        {
            peer.Kill();
            ServerState.Servers.Remove(server);
            ITunesManager.QuitITunes();
            ITunesManager.ReleaseITunesApp();
        }

        /// <summary>
        /// A subscription of B to a new playlist of A that holds the tracks of A of the given titles.
        /// </summary>
        private static SyncSubscription Subscribe(WCFConnector a, WCFConnector b, Server server, string destination, params string[] titles)
        {
            int id = a.wcfClient.CreatePlaylist("Shared");
            foreach (CachedFile track in a.wcfClient.SearchTracksPaged("peer", iTunesSearch.Albums, 0, 10).Where(t => titles.Contains(t.Name)))
            {
                Assert.True(a.wcfClient.AddTrackToPlaylist(id, track.PersistentID));
            }
            var sub = new SyncSubscription { GUID = Guid.NewGuid().ToString(), ServerGUID = server.GUID, PlaylistPersistentID = a.wcfClient.GetPlaylists(0).Single(p => p.Name == "Shared").PersistentID, Destination = destination, Description = "A" };
            b.wcfClient.AddSyncSubscription(sub);
            return sub;
        }

        /// <summary>
        /// A sync run of B: its sync agent, its download agent until nothing is left, the library import of the
        /// downloaded files, the library agent's rescan. Returns the files in the subscription's folder.
        /// </summary>
        private static string[] Sync(WCFConnector b, SyncSubscription sub)
        {
            PastLicence.PerformTask<SyncAgent>();
            while (PastLicence.PerformTask<SyncDownloadAgent>())
            {
            }
            foreach (SyncItem item in b.wcfClient.GetSyncItems().Where(i => i.SubscriptionGUID == sub.GUID))
            {
                QueueItem import = ServerState.Queue.FindItem(QueueType.MetadataAndThumbnailing, item.Destination, QueueItem.QueueItemStatus.Ready);
                if (import != null)
                    PastLicence.OnQueueItem<ITunesImportAgent>(import);
            }
            PastLicence.StartProc<ITunesLibraryAgent>();
            Assert.Equal(SyncSubscriptionStatusCodes.AllSyncsSucceeded, b.wcfClient.GetSyncSubscriptions().Single(s => s.GUID == sub.GUID).ErrorCode);
            return Directory.GetFiles(sub.Destination).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void APlaylistOfAPeerIsSyncedWithItsFilesAndATrackAddedLaterArrivesAfterRunNow()
        {
            var server = new Server { GUID = Guid.NewGuid().ToString(), ServiceName = "A" };
            int secure = Utils.GetRandomUnusedPort();
            Process peer = StartPeer(server, secure, "One", "Two", "Three");
            var a = new WCFConnector();
            var b = program.Connect(false);
            try
            {
                Assert.True(a.Connect(TimeSpan.FromSeconds(30), server.WCFAddress, false, "test"));
                SyncSubscription sub = Subscribe(a, b, server, Path.Combine(program.DataFolder, "FromA"), "One", "Two");
                Assert.Equal(new[] { "One.mp3", "Two.mp3" }, Sync(b, sub));
                Assert.Equal(File.ReadAllBytes(Path.Combine(peer.StartInfo.WorkingDirectory, "One.mp3")), File.ReadAllBytes(Path.Combine(sub.Destination, "One.mp3")));
                Assert.Equal(new[] { "One", "Two" }, ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().LibraryFiles.Values.Select(f => f.Name).OrderBy(n => n));
                Assert.Equal("{\"d\":true}", ControlServiceTests.Post(server.WebPort, "Ping", "{\"flag\":true}"));

                // over HTTPS the web server hands out the same file, and the secure JSON endpoint on the same port still answers
                string pem = InstallTests.RootCAPem(peer.StartInfo.WorkingDirectory), copy = Path.Combine(peer.StartInfo.WorkingDirectory, "One.https");
                ulong one = a.wcfClient.SearchTracksPaged("one", iTunesSearch.SongNames, 0, 10).Single().PersistentID;
                Assert.Equal("", InstallTests.Curl("--cacert \"" + pem + "\" -o \"" + copy + "\" https://localhost:" + secure + "/elnoTo_1_0/FilesByPersistentID/" + one));
                Assert.Equal(File.ReadAllBytes(Path.Combine(peer.StartInfo.WorkingDirectory, "One.mp3")), File.ReadAllBytes(copy));
                Assert.Equal("{\"d\":true}", InstallTests.Curl("--cacert \"" + pem + "\" -H \"Content-Type: application/json\" -d \"{\\\"flag\\\":true}\" https://localhost:" + secure + "/elnoTo/Ping"));

                // a track added to A's playlist arrives after "run now", in the subscription's folder also when the source's file name is kept
                sub.Flags = SyncSubscriptionFlags.PreserveSourceFilename;
                b.wcfClient.UpdateSyncSubscription(sub);
                Assert.True(a.wcfClient.AddTrackToPlaylist(a.wcfClient.GetPlaylists(0).Single(p => p.Name == "Shared").PlaylistId, a.wcfClient.SearchTracksPaged("three", iTunesSearch.SongNames, 0, 10).Single().PersistentID));
                Assert.Equal(new[] { "One.mp3", "Three.mp3", "Two.mp3" }, Sync(b, sub));
                b.wcfClient.DeleteSyncSubscription(sub);
            }
            finally
            {
                a.Close();
                b.Close();
                StopPeer(peer, server);
            }
        }

        [Fact]
        public void ASyncedTrackRetaggedOnThePeerIsRetaggedInPlaceAtTheNextRun()
        {
            var server = new Server { GUID = Guid.NewGuid().ToString(), ServiceName = "A" };
            Process peer = StartPeer(server, 0, "Four");
            var a = new WCFConnector();
            var b = program.Connect(false);
            try
            {
                Assert.True(a.Connect(TimeSpan.FromSeconds(30), server.WCFAddress, false, "test"));
                SyncSubscription sub = Subscribe(a, b, server, Path.Combine(program.DataFolder, "Retagged"), "Four");
                Assert.Equal(new[] { "Four.mp3" }, Sync(b, sub));
                Sync(b, sub);  // the next hourly run: nothing new

                CachedFile track = a.wcfClient.SearchTracksPaged("four", iTunesSearch.SongNames, 0, 10).Single();
                track = a.wcfClient.GetCachedFileDetails(track.PersistentID, CachedFileDetailLevel.ExtraData);
                track.Name = "Four Again";
                Assert.Equal(TaggingError.Success, a.wcfClient.UpdateiTunesTrack(track, false, null));
                PastLicence.PerformTask<SyncAgent>();
                Assert.Equal("Four Again", ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().LibraryFiles.Values.Single().Name);
                Assert.DoesNotContain(b.wcfClient.GetSyncItems(), i => i.SubscriptionGUID == sub.GUID && i.Status == SyncItemStatus.Queued);
                b.wcfClient.DeleteSyncSubscription(sub);
            }
            finally
            {
                a.Close();
                b.Close();
                StopPeer(peer, server);
            }
        }

        [Fact]
        public void AnAutoNamedMovieMovesToTheFolderOfItsNewAlbumWhenTheAlbumChangesOnThePeer()
        {
            var server = new Server { GUID = Guid.NewGuid().ToString(), ServiceName = "A" };
            Process peer = StartPeer(server, 0, "Five");
            var a = new WCFConnector();
            var b = program.Connect(false);
            var watch = new WatchFolder(Path.Combine(program.DataFolder, "Auto"));
            ServerState.WatchFolders.AddWatchFolder(watch);
            try
            {
                Assert.True(a.Connect(TimeSpan.FromSeconds(30), server.WCFAddress, false, "test"));
                SyncSubscription sub = Subscribe(a, b, server, watch.Folder, "Five");
                CachedFile track = a.wcfClient.SearchTracksPaged("five", iTunesSearch.SongNames, 0, 10).Single();
                track = a.wcfClient.GetCachedFileDetails(track.PersistentID, CachedFileDetailLevel.Full);
                track.VideoKind = VideoKinds.Movie;
                track.AlbumArtist = "Pa";
                Assert.Equal(TaggingError.Success, a.wcfClient.UpdateiTunesTrack(track, false, null));
                sub.Flags = SyncSubscriptionFlags.AutoFileName;
                b.wcfClient.UpdateSyncSubscription(sub);
                Sync(b, sub);
                Assert.True(File.Exists(Path.Combine(watch.Folder, "Pa", "Peer", "Five.mp3")));

                track.Album = "Moved";
                Assert.Equal(TaggingError.Success, a.wcfClient.UpdateiTunesTrack(track, false, null));
                PastLicence.PerformTask<SyncAgent>();
                Assert.True(File.Exists(Path.Combine(watch.Folder, "Pa", "Moved", "Five.mp3")));
                b.wcfClient.DeleteSyncSubscription(sub);
            }
            finally
            {
                ServerState.WatchFolders.RemoveWatchFolder(watch);
                a.Close();
                b.Close();
                StopPeer(peer, server);
            }
        }

        [Fact]
        public void SubscriptionToAnAbsentServerReportsServerUnavailable()
        {
            var connector = program.Connect(false);
            try
            {
                string guid = Guid.NewGuid().ToString();
                connector.wcfClient.AddSyncSubscription(new SyncSubscription { GUID = guid, ServerGUID = Guid.NewGuid().ToString(), Destination = program.DataFolder, Description = "absent" });
                PastLicence.PerformTask<SyncAgent>();
                SyncSubscription sub = connector.wcfClient.GetSyncSubscriptions().Single(s => s.GUID == guid);
                Assert.Equal(SyncSubscriptionStatusCodes.ServerUnavailable, sub.ErrorCode);
                connector.wcfClient.DeleteSyncSubscription(sub);
            }
            finally
            {
                connector.Close();
            }
        }

        [Fact]
        public void SubscriptionToAServerThatSharesNoSuchPlaylistReportsSharingDisabled()
        {
            // the peer is this program, reached through its net.tcp address; without a library it lists no playlist
            var server = new Server { GUID = Guid.NewGuid().ToString(), ServiceName = "self", IP = "127.0.0.1", Port = program.WcfPort };
            ServerState.Servers.Add(server);
            var connector = program.Connect(false);
            try
            {
                string guid = Guid.NewGuid().ToString();
                connector.wcfClient.AddSyncSubscription(new SyncSubscription { GUID = guid, ServerGUID = server.GUID, PlaylistPersistentID = 77, Destination = program.DataFolder, Description = "self" });
                PastLicence.PerformTask<SyncAgent>();
                SyncSubscription sub = connector.wcfClient.GetSyncSubscriptions().Single(s => s.GUID == guid);
                Assert.Equal(SyncSubscriptionStatusCodes.SharingDisabled, sub.ErrorCode);
                connector.wcfClient.DeleteSyncSubscription(sub);
            }
            finally
            {
                connector.Close();
                ServerState.Servers.Remove(server);
            }
        }

        [Fact]
        public void ItemOfAPausedSubscriptionIsRemovedNotDownloaded()
        {
            var server = new Server { GUID = Guid.NewGuid().ToString(), ServiceName = "paused", IP = "127.0.0.1", WebPort = 9 };
            ServerState.Servers.Add(server);
            var connector = program.Connect(false);
            try
            {
                var sub = new SyncSubscription { GUID = Guid.NewGuid().ToString(), ServerGUID = server.GUID, Destination = program.DataFolder, Description = "paused" };
                connector.wcfClient.AddSyncSubscription(sub);
                sub.Flags = SyncSubscriptionFlags.Paused;
                connector.wcfClient.UpdateSyncSubscription(sub);
                string destination = Path.Combine(program.DataFolder, "Paused", "track.mp3");
                ServerState.Sync.InsertItem(new SyncItem { ServerGUID = server.GUID, SubscriptionGUID = sub.GUID, SourcePersistentID = 7, Name = "track", Destination = destination, Enqueued = DateTime.Now, Status = SyncItemStatus.Queued });

                PastLicence.PerformTask<SyncDownloadAgent>();
                SyncItem item = connector.wcfClient.GetSyncItems().Single(i => i.ServerGUID == server.GUID);
                Assert.Equal(SyncItemStatus.Removed, item.Status);
                Assert.False(File.Exists(destination));
                ServerState.Sync.DeleteItem(item);
                connector.wcfClient.DeleteSyncSubscription(sub);
            }
            finally
            {
                connector.Close();
                ServerState.Servers.Remove(server);
            }
        }

        [Fact]
        public void CutDownloadResumesFromWhereItStopped()
        {
            byte[] content = new byte[200000];
            new Random(11).NextBytes(content);
            int port = Utils.GetRandomUnusedPort();
            var peer = new HttpListener();
            peer.Prefixes.Add("http://127.0.0.1:" + port + "/");
            peer.Start();
            string resumedFrom = null;
            var serving = new Thread(() =>
            {
                // the first answer is cut off half way, the second sends the rest from the asked byte
                for (int n = 0; n < 2; n++)
                {
                    HttpListenerContext c = peer.GetContext();
                    int start = 0;
                    if (n == 1)
                        start = Convert.ToInt32(resumedFrom = c.Request.Headers["iHS_USC"]);
                    c.Response.ContentLength64 = content.Length - start;
                    c.Response.OutputStream.Write(content, start, n == 0 ? content.Length / 2 : content.Length - start);
                    if (n == 0)
                        c.Response.Abort();
                    else
                        c.Response.Close();
                }
            }) { IsBackground = true };
            serving.Start();

            var server = new Server { GUID = Guid.NewGuid().ToString(), ServiceName = "peer", IP = "127.0.0.1", WebPort = port };
            ServerState.Servers.Add(server);
            var connector = program.Connect(false);
            try
            {
                Assert.Contains(connector.wcfClient.GetServers(), s => s.GUID == server.GUID);
                string destination = Path.Combine(program.DataFolder, "Synced", "track.mp3");
                connector.wcfClient.DownloadRemoteTrack(server.GUID, 4242, "track", destination);

                PastLicence.PerformTask<SyncDownloadAgent>();
                SyncItem item = ServerState.Sync.GetItemsByStatus(SyncItemStatus.All).Single(i => i.ServerGUID == server.GUID);
                Assert.Equal(SyncItemStatus.Holding, item.Status);

                PastLicence.PerformTask<SyncDownloadAgent>();
                item = ServerState.Sync.GetItemsByStatus(SyncItemStatus.All).Single(i => i.ServerGUID == server.GUID);
                Assert.Equal(SyncItemStatus.Transfer_Complete, item.Status);
                Assert.True(Convert.ToInt64(resumedFrom) > 0);
                Assert.Equal(content, File.ReadAllBytes(destination));
                ServerState.Sync.DeleteItem(item);
            }
            finally
            {
                connector.Close();
                ServerState.Servers.Remove(server);
                peer.Close();
            }
        }
    }
}
