using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// Library sync (issue #11), behind the licence check: the gated agents' PerformTask is called directly.
    /// </summary>
    [Collection("Program")]
    public class SyncTests
    {
        private readonly ProgramFixture program;

        public SyncTests(ProgramFixture program)
        {
            this.program = program;
        }

        private static bool PerformTask(AgentBase agent)
        {
            return (bool)agent.GetType().GetMethod("PerformTask", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(agent, null);
        }

        [Fact]
        public void SubscriptionToAnAbsentServerReportsServerUnavailable()
        {
            var connector = program.Connect(false);
            try
            {
                string guid = Guid.NewGuid().ToString();
                connector.wcfClient.AddSyncSubscription(new SyncSubscription { GUID = guid, ServerGUID = Guid.NewGuid().ToString(), Destination = program.DataFolder, Description = "absent" });
                PerformTask(ServerState.AgentHost.GetAgent<SyncAgent>());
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
            ServerState.Notifications.Add(server);
            var connector = program.Connect(false);
            try
            {
                string guid = Guid.NewGuid().ToString();
                connector.wcfClient.AddSyncSubscription(new SyncSubscription { GUID = guid, ServerGUID = server.GUID, PlaylistPersistentID = 77, Destination = program.DataFolder, Description = "self" });
                PerformTask(ServerState.AgentHost.GetAgent<SyncAgent>());
                SyncSubscription sub = connector.wcfClient.GetSyncSubscriptions().Single(s => s.GUID == guid);
                Assert.Equal(SyncSubscriptionStatusCodes.SharingDisabled, sub.ErrorCode);
                connector.wcfClient.DeleteSyncSubscription(sub);
            }
            finally
            {
                connector.Close();
                ServerState.Notifications.Remove(server);
            }
        }

        [Fact]
        public void ItemOfAPausedSubscriptionIsRemovedNotDownloaded()
        {
            var server = new Server { GUID = Guid.NewGuid().ToString(), ServiceName = "paused", IP = "127.0.0.1", WebPort = 9 };
            ServerState.Notifications.Add(server);
            var connector = program.Connect(false);
            try
            {
                var sub = new SyncSubscription { GUID = Guid.NewGuid().ToString(), ServerGUID = server.GUID, Destination = program.DataFolder, Description = "paused" };
                connector.wcfClient.AddSyncSubscription(sub);
                sub.Flags = SyncSubscriptionFlags.Paused;
                connector.wcfClient.UpdateSyncSubscription(sub);
                string destination = Path.Combine(program.DataFolder, "Paused", "track.mp3");
                ServerState.Sync.InsertItem(new SyncItem { ServerGUID = server.GUID, SubscriptionGUID = sub.GUID, SourcePersistentID = 7, Name = "track", Destination = destination, Enqueued = DateTime.Now, Status = SyncItemStatus.Queued });

                PerformTask(ServerState.AgentHost.GetAgent<SyncDownloadAgent>());
                SyncItem item = connector.wcfClient.GetSyncItems().Single(i => i.ServerGUID == server.GUID);
                Assert.Equal(SyncItemStatus.Removed, item.Status);
                Assert.False(File.Exists(destination));
                ServerState.Sync.DeleteItem(item);
                connector.wcfClient.DeleteSyncSubscription(sub);
            }
            finally
            {
                connector.Close();
                ServerState.Notifications.Remove(server);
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
            ServerState.Notifications.Add(server);
            var connector = program.Connect(false);
            try
            {
                Assert.Contains(connector.wcfClient.GetServers(), s => s.GUID == server.GUID);
                string destination = Path.Combine(program.DataFolder, "Synced", "track.mp3");
                connector.wcfClient.DownloadRemoteTrack(server.GUID, 4242, "track", destination);
                SyncDownloadAgent agent = ServerState.AgentHost.GetAgent<SyncDownloadAgent>();

                PerformTask(agent);
                SyncItem item = ServerState.Sync.GetItemsByStatus(SyncItemStatus.All).Single(i => i.ServerGUID == server.GUID);
                Assert.Equal(SyncItemStatus.Holding, item.Status);

                PerformTask(agent);
                item = ServerState.Sync.GetItemsByStatus(SyncItemStatus.All).Single(i => i.ServerGUID == server.GUID);
                Assert.Equal(SyncItemStatus.Transfer_Complete, item.Status);
                Assert.True(Convert.ToInt64(resumedFrom) > 0);
                Assert.Equal(content, File.ReadAllBytes(destination));
                ServerState.Sync.DeleteItem(item);
            }
            finally
            {
                connector.Close();
                ServerState.Notifications.Remove(server);
                peer.Close();
            }
        }
    }
}
