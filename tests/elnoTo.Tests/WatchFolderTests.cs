using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.WCF;
using iTunesLib;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// Watch folders: the scan queues new media and playlists, the (licence-gated) imports bring them into the iTunes
    /// stand-in, and DeleteFile / MoveFile work on the files of the watch folders.
    /// </summary>
    [Collection("Program")]
    public class WatchFolderTests
    {
        private readonly ProgramFixture program;

        public WatchFolderTests(ProgramFixture program)
        {
            this.program = program;
            if (ITunesManager.ITunesApp == null)
            {
                iTunesAppClass.LibraryFolder = Path.Combine(program.DataFolder, "iTunes");
            }
            // Every test needs the iTunes connection, so a failure here stops the test before it
            // starts.
            Assert.True(ItunesDialogState.TryConnect(true));
        }

        /// <summary>
        /// Callbacks arrive on WCF threads while the test thread may be waiting in a call. Multiple
        /// concurrency and no synchronization context let them run then instead of waiting behind
        /// that call.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private class Events : IElnoToCallback
        {
            public readonly List<string> TrackActions = new List<string>();
            /// <summary>
            /// Callbacks may run at the same time, hence the lock. Each entry is "path|status".
            /// </summary>
            public void OnTrackAction(Common.Action action, CachedFile cachedFile, int index, CachedFileStatus status, DeleteReason reason) { lock (TrackActions) TrackActions.Add(cachedFile.Filename + "|" + status); }
            public void OnPlaylistChange(Common.Action action, ulong playlistID, ulong trackID, CachedFile cachedFile) { }
            public void OnStatusMessage(DateTime time, string message) { }
            public void OnSyncServersChange() { }
            public void OnSyncSubscriptionChange(SyncSubscription subscription) { }
            public void OnConversionChange(Common.Action action, Conversion conversion) { }
            public void OnStatusChange(Status status) { }
            public void OnAgentStatusChange(AgentStatus agentStatus) { }
        }

        private IElnoTo Connect(Events events)
        {
            // The unsecured binding must match the program's elnoToSecure endpoint. The call is
            // retried because the program may not be listening yet.
            var factory = new DuplexChannelFactory<IElnoTo>(new InstanceContext(events), new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://localhost:" + program.WcfPort + "/elnoToSecure"));
            return ProgramFixture.Retried(() =>
            {
                IElnoTo client = factory.CreateChannel();
                client.ConnectEx("test", "test", true, "test");
                return client;
            });
        }

        private static void Close(IElnoTo client)
        {
            // Abort ends the channel without the exceptions Close can throw on a faulted channel.
            client.Disconnect();
            ((IClientChannel)client).Abort();
        }

        private string NewFolder(params string[] files)
        {
            string folder = Path.Combine(program.DataFolder, "WatchFolder." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in files)
            {
                // Every file gets the same bytes, so only its name and path tell files apart.
                File.WriteAllBytes(Path.Combine(folder, file), new byte[] { 0xFF, 0xFB, 0x90, 0x64, 1, 2, 3 });
            }
            return folder;
        }

        private static void Process<T>(QueueType queue, string path) where T : AgentBase
        {
            // Only a Ready item is taken. It is marked Complete afterwards, so a later search for
            // Ready on the same path finds only a newly queued item.
            QueueItem item = ServerState.Queue.FindItem(queue, path, QueueItem.QueueItemStatus.Ready);
            Assert.NotNull(item);
            PastLicence.OnQueueItem<T>(item);
            ServerState.Queue.UpdateStatus(item, QueueItem.QueueItemStatus.Complete);
        }

        private static IITFileOrCDTrack Track(string path)
        {
            // The match is on the exact path; the result is null when the library holds no such
            // track.
            return ITunesManager.ITunesApp.LibraryPlaylist.Tracks.Cast<IITTrack>().OfType<IITFileOrCDTrack>().FirstOrDefault(t => t.Location == path);
        }

        /// <summary>A watch folder added over WCF, its two audio files imported past the licence check.</summary>
        private string ImportedFolder(IElnoTo client)
        {
            string folder = NewFolder("a.mp3", "b.mp3");
            client.AddWatchFolder(new WatchFolder(folder));
            Process<ITunesImportAgent>(QueueType.MetadataAndThumbnailing, Path.Combine(folder, "a.mp3"));
            Process<ITunesImportAgent>(QueueType.MetadataAndThumbnailing, Path.Combine(folder, "b.mp3"));
            return folder;
        }

        [Fact]
        public void TheScanQueuesMediaAndPlaylistsAndTheImportsBringThemIntoITunes()
        {
            var events = new Events();
            IElnoTo client = Connect(events);
            // c.ogg and the file whose name starts with a dot are expected not to be queued.
            string folder = NewFolder("a.mp3", "b.mp3", "c.ogg", ".d.mp3");
            // The playlist lists its files relative to the folder; they must resolve to a and b in
            // this order.
            File.WriteAllText(Path.Combine(folder, "Road.m3u"), "#EXTM3U\na.mp3\nb.mp3\n");
            string a = Path.Combine(folder, "a.mp3"), b = Path.Combine(folder, "b.mp3");

            client.AddWatchFolder(new WatchFolder(folder));
            Assert.Null(ServerState.Queue.FindItem(QueueType.MetadataAndThumbnailing, Path.Combine(folder, "c.ogg"), QueueItem.QueueItemStatus.Ready));
            Assert.Null(ServerState.Queue.FindItem(QueueType.MetadataAndThumbnailing, Path.Combine(folder, ".d.mp3"), QueueItem.QueueItemStatus.Ready));
            Process<ITunesImportAgent>(QueueType.MetadataAndThumbnailing, a);
            Process<ITunesImportAgent>(QueueType.MetadataAndThumbnailing, b);
            // Playlist import is enabled before the playlist item is handled.
            ServerState.Config.SetParameter(ParameterNames.PlaylistImportEnabled, "1");
            Process<PlaylistImportAgent>(QueueType.Playlist, Path.Combine(folder, "Road.m3u"));

            Assert.NotNull(Track(a));
            Assert.NotNull(Track(b));
            Assert.Null(Track(Path.Combine(folder, "c.ogg")));
            Assert.Equal(CachedFileStatus.Complete, ServerState.CachedFiles.GetFileByPath(a, CachedFileDetailLevel.Basic).Status);
            // The playlist itself stays Added, not Complete.
            Assert.Equal(CachedFileStatus.Added, ServerState.CachedFiles.GetFileByPath(Path.Combine(folder, "Road.m3u"), CachedFileDetailLevel.Basic).Status);
            IITPlaylist playlist = ITunesManager.ITunesApp.LibrarySource.Playlists.Cast<IITPlaylist>().Single(p => p.Name == "Road");
            Assert.Equal(new[] { a, b }, playlist.Tracks.Cast<IITFileOrCDTrack>().Select(t => t.Location).ToArray());
            // The loop waits up to 100 × 100 ms = 10 s for b's Complete event. a was handled
            // before b, so its event is then expected too.
            for (int i = 0; i < 100 && !events.TrackActions.Contains(b + "|" + CachedFileStatus.Complete); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(a + "|" + CachedFileStatus.Complete, events.TrackActions);

            // imported files are not queued again; a changed one is
            client.ForceScan(new WatchFolder(folder));
            Assert.Null(ServerState.Queue.FindItem(QueueType.MetadataAndThumbnailing, a, QueueItem.QueueItemStatus.Ready));
            // A changed file is queued again by the next scan, unlike the unchanged one above.
            File.AppendAllText(a, "more");
            client.ForceScan(new WatchFolder(folder));
            Assert.NotNull(ServerState.Queue.FindItem(QueueType.MetadataAndThumbnailing, a, QueueItem.QueueItemStatus.Ready));
            Close(client);
        }

        [Fact]
        public void ANewFileInAWatchedFolderIsQueuedWithoutAScanRequest()
        {
            Assert.Equal(AgentStatus.AgentStates.Running, ServerState.AgentHost.GetAgent<FolderWatchAgent>().Status.State);
            string folder = NewFolder();
            // The folder is added to ServerState directly, not over WCF; the rescan makes the
            // watcher watch it.
            ServerState.WatchFolders.AddWatchFolder(new WatchFolder(folder));
            ServerState.AgentHost.GetAgent<FolderWatchAgent>().RescanFolder(new WatchFolder(folder));
            string path = Path.Combine(folder, "new.m4a");
            // The file is written after the rescan, so only the watcher, not a scan, can queue it.
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            QueueItem item = null;
            // The loop waits up to 150 × 200 ms = 30 s.
            for (int i = 0; i < 150 && item == null; i++)
            {
                Thread.Sleep(200);
                item = ServerState.Queue.FindItem(QueueType.MetadataAndThumbnailing, path, QueueItem.QueueItemStatus.Ready);
            }
            Assert.NotNull(item);
        }

        [Fact]
        public void DeleteFileRemovesAFileOfAWatchFolderAndRefusesOneOutside()
        {
            IElnoTo client = Connect(new Events());
            string folder = ImportedFolder(client);
            string a = Path.Combine(folder, "a.mp3"), video = Path.Combine(folder, "c.mp4");
            // This folder is never added as a watch folder.
            string outside = Path.Combine(NewFolder("x.mp3"), "x.mp3");
            // The video is never imported, yet it is expected to be deleted because it lies in a
            // watch folder.
            File.WriteAllBytes(video, new byte[] { 1, 2, 3 });

            Assert.True(client.DeleteFile(video));
            Assert.False(File.Exists(video));
            Assert.True(client.DeleteFile(a));
            Assert.False(File.Exists(a));
            Assert.Null(ServerState.CachedFiles.GetFileByPath(a, CachedFileDetailLevel.Basic));
            Assert.Null(Track(a));
            Assert.False(client.DeleteFile(outside));
            Assert.True(File.Exists(outside));
            Close(client);
        }

        [Fact]
        public void MoveFileMovesAFileBetweenTwoWatchFoldersButNotToASkippedName()
        {
            IElnoTo client = Connect(new Events());
            string folder = ImportedFolder(client);
            string other = NewFolder();
            client.AddWatchFolder(new WatchFolder(other));
            string b = Path.Combine(folder, "b.mp3"), moved = Path.Combine(other, "b.mp3");

            // A name ending in ".part" is refused as a target.
            Assert.False(client.MoveFile(b, Path.Combine(other, "b.mp3.part")));
            Assert.True(client.MoveFile(b, moved));
            Assert.False(File.Exists(b));
            Assert.True(File.Exists(moved));
            // The iTunes track is expected to follow the file to its new path.
            Assert.NotNull(Track(moved));
            Close(client);
        }

        [Fact]
        public void ReAddingAWatchFolderClearsItsCachedFiles()
        {
            WCFConnector connector = program.Connect(false);
            IElnoTo client = connector.wcfClient;
            string folder = ImportedFolder(client);
            // The folder is removed and then added again; its cached files must not survive.
            client.DeleteWatchFolder(new WatchFolder(folder));

            client.AddWatchFolder(new WatchFolder(folder));
            Assert.Null(ServerState.CachedFiles.GetFileByPath(Path.Combine(folder, "a.mp3"), CachedFileDetailLevel.Basic));
            connector.Close();
        }

        [Fact]
        public void TheLocalSharesAreSambasAndANetworkDriveIsKeptUntilDisconnected()
        {
            string conf = Path.Combine(program.DataFolder, "smb.conf");
            File.WriteAllText(conf, "[global]\n   workgroup = HOME\n[Music]\n   comment = All the music\n   path = /srv/music\n");
            Environment.SetEnvironmentVariable("ELNOTO_SMB_CONF", conf);
            WCFConnector connector = program.Connect(false);
            IElnoTo client = connector.wcfClient;

            // Only [Music] is listed; [global] is no share.
            Share music = Assert.Single(client.GetLocalShares());
            Assert.Equal(new[] { "Music", "/srv/music", "All the music" }, new[] { music.Name, music.Path, music.Comment });
            // A null return means success; a path without the leading backslashes below returns an
            // error.
            Assert.Null(client.ConnectNetworkDrive("Z:", @"\\nas\music", "", ""));
            Assert.Contains(client.GetNetworkDrives(), d => d.LocalName == "Z:" && d.RemoteName == @"\\nas\music");
            Assert.Null(client.DisconnectNetworkDrive("Z:"));
            Assert.Empty(client.GetNetworkDrives());
            Assert.NotNull(client.ConnectNetworkDrive("Y:", "nas/music", "", ""));
            connector.Close();
        }

        [Fact]
        public void AUNCPathIsANetworkDriveAndTheDataFolderAFixedOne()
        {
            WCFConnector connector = program.Connect(false);
            Assert.Equal(DriveType.Network, connector.wcfClient.GetDriveType(@"\\nas\video\films"));
            Assert.Equal(DriveType.Fixed, connector.wcfClient.GetDriveType(program.DataFolder));
            connector.Close();
        }
    }
}
