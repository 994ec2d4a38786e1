using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using elnoTo.Common;
using elnoTo.Common.Transcoding;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    [Collection("Program")]
    public class DatabaseTests
    {
        private readonly ProgramFixture program;

        public DatabaseTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void AConversionTheConversionCodeInsertsIsListedAndGoneAfterClearConversion()
        {
            var conversion = new Conversion { Source = "/media/dvd", Title = 3, Destination = "/media/out.m4v", Status = Conversion.Statuses.Queued, StartTime = DateTime.Now };
            ServerState.Conversions.InsertConversion(conversion);

            WCFConnector connector = program.Connect(false);
            Conversion listed = connector.wcfClient.GetConversions().Single(c => c.Guid == conversion.Guid);
            Assert.Equal("/media/dvd", listed.Source);
            Assert.Equal(3, listed.Title);
            // the conversion agent's next job
            Assert.Equal(Conversion.Statuses.Queued, ServerState.Conversions.GetFirstConversionByStatus(Conversion.Statuses.Queued).Status);

            connector.wcfClient.ClearConversion(conversion.Guid);
            Assert.DoesNotContain(connector.wcfClient.GetConversions(), c => c.Guid == conversion.Guid);
            connector.Close();
        }

        [Fact]
        public void AConversionsTableWithoutGuidsGetsOneGuidPerConversionAndKeepsEachSource()
        {
            // the table as an older version left it: no Guid column, and title 1 of two discs
            List<Conversion> upgraded = null;
            // Runs on a thread of its own, for the reason given at OnItsOwnThread.
            OnItsOwnThread(Path.Combine(program.DataFolder, "elnoTo.sdf"), connection =>
            {
                // The real table is moved aside and put back in finally, so later tests keep their
                // conversions even if the upgrade fails.
                new SqlCeCommand("ALTER TABLE Conversions RENAME TO ConversionsKept", connection).ExecuteNonQuery();
                try
                {
                    // The columns are those of Conversions without Guid.
                    new SqlCeCommand("CREATE TABLE Conversions (Source nvarchar(1024) NOT NULL, Destination nvarchar(1024) DEFAULT '' NOT NULL, Title int DEFAULT 0 NOT NULL, Engine int DEFAULT 0 NOT NULL, StartTime datetime NULL, EndTime datetime NULL, Progress int DEFAULT 0 NOT NULL, Status int DEFAULT 0 NOT NULL, SourceType int DEFAULT 0 NOT NULL, Comment nvarchar(1024) NULL)", connection).ExecuteNonQuery();
                    // Both rows have title 1, so only Source tells them apart; each must still get
                    // a Guid of its own.
                    new SqlCeCommand("INSERT INTO Conversions (Source, Title) VALUES ('/media/first disc', 1), ('/media/second disc', 1)", connection).ExecuteNonQuery();
                    var database = new ConversionDatabase();
                    database.Connect();
                    upgraded = database.GetAllConversions();
                    database.Disconnect();
                }
                finally
                {
                    // IF EXISTS, since the upgrade may have rebuilt or replaced the table.
                    new SqlCeCommand("DROP TABLE IF EXISTS Conversions", connection).ExecuteNonQuery();
                    new SqlCeCommand("ALTER TABLE ConversionsKept RENAME TO Conversions", connection).ExecuteNonQuery();
                }
            });
            // Sorted, as the upgrade need not keep the row order.
            Assert.Equal(new[] { "/media/first disc", "/media/second disc" }, upgraded.Select(c => c.Source).OrderBy(s => s));
            Assert.Equal(2, upgraded.Select(c => c.Guid).Distinct().Count());
        }

        [Fact]
        public void SyncSubscriptionsAndTheirItemsAreKeptResetAndDeleted()
        {
            var subscription = new SyncSubscription
            {
                GUID = Guid.NewGuid().ToString(), ServerGUID = "server", Destination = "/music", Description = "all music", PlaylistPersistentID = 77,
                LastSynchronisation = new DateTime(2020, 1, 2), LastSynchronisationAttempt = new DateTime(2020, 1, 3)
            };
            WCFConnector connector = program.Connect(false);
            connector.wcfClient.AddSyncSubscription(subscription);
            ServerState.Sync.InsertItem(new SyncItem { ServerGUID = "server", SubscriptionGUID = subscription.GUID, Name = "a track", Destination = "/music/a.m4a", SourcePersistentID = 77, Enqueued = DateTime.Now, Status = SyncItemStatus.Queued });
            Assert.Equal(SyncItemStatus.Queued, connector.wcfClient.GetSyncItems().Single(i => i.SubscriptionGUID == subscription.GUID).Status);

            subscription.Description = "some music";
            subscription.LastSynchronisationAttempt = new DateTime(2021, 5, 6);
            connector.wcfClient.UpdateSyncSubscription(subscription);
            // Reloaded so the read below shows what was stored and not a copy kept in memory.
            ServerState.Subscriptions.LoadSubscriptions();
            SyncSubscription stored = connector.wcfClient.GetSyncSubscriptions().Single(s => s.GUID == subscription.GUID);
            Assert.Equal("some music", stored.Description);
            // An update keeps LastSynchronisation and takes the new LastSynchronisationAttempt.
            Assert.Equal(new DateTime(2020, 1, 2), stored.LastSynchronisation);
            Assert.Equal(new DateTime(2021, 5, 6), stored.LastSynchronisationAttempt);

            // a reset marks the subscription's items removed and forgets when it last synchronised
            connector.wcfClient.ResetSyncSubscription(subscription.GUID);
            Assert.Equal(SyncItemStatus.Removed, connector.wcfClient.GetSyncItems().Single(i => i.SubscriptionGUID == subscription.GUID).Status);
            ServerState.Subscriptions.LoadSubscriptions();
            // After a reset the last synchronisation is some value before 1800, not a real date.
            Assert.True(connector.wcfClient.GetSyncSubscriptions().Single(s => s.GUID == subscription.GUID).LastSynchronisation < new DateTime(1800, 1, 1));

            connector.wcfClient.DeleteSyncSubscription(subscription);
            ServerState.Subscriptions.LoadSubscriptions();
            Assert.DoesNotContain(connector.wcfClient.GetSyncSubscriptions(), s => s.GUID == subscription.GUID);
            connector.Close();
        }

        [Fact]
        public void DeviceProfilesAreSeededAddedUpdatedAndDeleted()
        {
            WCFConnector connector = program.Connect(false);
            int seeded = connector.wcfClient.GetDeviceProfiles().Count;
            // At least six profiles are seeded, and other tests may have added more.
            Assert.True(seeded >= 6);

            var profile = new DeviceProfile { Guid = Guid.NewGuid().ToString(), Description = "a phone", MatchUserAgent = "Phone", TranscodeGroup = "Mobile", Priority = 4, Active = true };
            connector.wcfClient.AddDeviceProfile(profile);
            Assert.Equal("Phone", connector.wcfClient.GetDeviceProfiles().Single(p => p.Guid == profile.Guid).MatchUserAgent);

            profile.Description = "a tablet";
            profile.Active = false;
            connector.wcfClient.UpdateDeviceProfile(profile);
            DeviceProfile updated = connector.wcfClient.GetDeviceProfiles().Single(p => p.Guid == profile.Guid);
            Assert.Equal("a tablet", updated.Description);
            Assert.False(updated.Active);

            connector.wcfClient.DeleteDeviceProfile(profile.Guid);
            // Deleting brings the count back to what was seeded.
            Assert.Equal(seeded, connector.wcfClient.GetDeviceProfiles().Count);
            connector.Close();
        }

        [Fact]
        public void AFileAddedToTheCacheIsListedByStatusAndGoneAfterCacheRemove()
        {
            string file = Path.Combine(program.DataFolder, "cached " + Guid.NewGuid().ToString("N") + ".m4v");
            File.WriteAllText(file, "video");
            ServerState.CachedFiles.AddFile(file);

            WCFConnector connector = program.Connect(false);
            Assert.Contains(connector.wcfClient.GetCachedFileMatchingStatus(CachedFileStatus.Pending, 100, false), f => f.Filename == file);
            // A lookup by the upper-cased path still finds the file: paths are matched without
            // regard to case.
            Assert.Equal(CachedFileStatus.Pending, ServerState.CachedFiles.GetFileByPath(file.ToUpper(), CachedFileDetailLevel.Basic).Status);

            connector.wcfClient.CacheRemove(file);
            Assert.DoesNotContain(connector.wcfClient.GetCachedFileMatchingStatus(CachedFileStatus.Pending, 100, false), f => f.Filename == file);
            connector.Close();
        }

        [Fact]
        public void AQueuedItemIsQueuedOnceAndHandedOutOnce()
        {
            string path = "/media/" + Guid.NewGuid().ToString("N") + ".m4v";
            // Cleared first, so the count below holds only this test's item.
            ServerState.Queue.ClearQueue(QueueType.Upload);
            ServerState.Queue.AddItemIfMissing(QueueType.Upload, path, true);
            // A second add of the same path must not make a second item.
            ServerState.Queue.AddItemIfMissing(QueueType.Upload, path, true);
            Assert.Equal(1, ServerState.Queue.CountItems(QueueType.Upload));

            QueueItem item = ServerState.Queue.GetNextItem(QueueType.Upload, false);
            Assert.Equal(path, item.Description);
            // An item once handed out is not handed out again.
            Assert.Null(ServerState.Queue.GetNextItem(QueueType.Upload, false));
            ServerState.Queue.UpdateStatus(item, QueueItem.QueueItemStatus.Complete);
            ServerState.Queue.ClearQueue(QueueType.Upload);
        }

        private static int RepairSwitch(string file, out string output)
        {
            // Runs the built program under mono with -repairdb on the file.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elnoTo.exe") + "\" -repairdb \"" + file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // The data folder is the file's own folder, so the repair never works in the fixture's
            // data folder.
            start.EnvironmentVariables["ELNOTO_DATA"] = Path.GetDirectoryName(file);
            using (Process process = Process.Start(start))
            {
                // a repair that does not end is ended, and fails
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                output = process.StandardOutput.ReadToEnd();
                // Waits for the exit to finish, also after a Kill, so ExitCode can be read.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Works on a database file on a thread of its own: a WCF client closed on the test thread leaves Mono's ambient
        /// transaction unusable there, and SQLite's Open asks for it.
        /// </summary>
        private static void OnItsOwnThread(string file, Action<SqlCeConnection> work)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var connection = new SqlCeConnection("Data Source=" + file))
                    {
                        connection.Open();
                        work(connection);
                    }
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            thread.Start();
            thread.Join();
            // An exception from the other thread fails the test here on the test thread.
            Assert.Null(failure);
        }

        /// <summary>A copy of the program's database under the name, in a new folder of its own.</summary>
        private string CopyOfTheDatabase(string name)
        {
            // A new folder for each copy, so copies and any files the repair writes next to them
            // never collide.
            string copy = Path.Combine(Path.GetTempPath(), "elnoTo.Tests." + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(Path.Combine(program.DataFolder, "elnoTo.sdf"), copy);
            return copy;
        }

        [Fact]
        public void TheRepairSwitchRepairsACopyOfTheDatabaseAndFailsOnAFileThatIsNotOne()
        {
            string copy = CopyOfTheDatabase("copy.sdf");

            string output;
            Assert.Equal(0, RepairSwitch(copy, out output));
            Assert.Contains("Success", output);
            // every store's table, made by the start, still reads after the repair
            string[] tables = { "Conversions", "SyncItems", "SyncSubscriptions", "CachedFiles", "Queue", "TranscodeProfile" };
            int[] rows = new int[tables.Length];
            OnItsOwnThread(copy, connection =>
            {
                for (int i = 0; i < tables.Length; i++)
                {
                    rows[i] = Convert.ToInt32(new SqlCeCommand("SELECT COUNT(*) FROM " + tables[i], connection).ExecuteScalar());
                }
            });
            // The seeded transcode profiles (six or more) survive the repair.
            Assert.True(rows[5] >= 6);

            string notADatabase = Path.Combine(Path.GetDirectoryName(copy), "notes.sdf");
            // The text is longer than SQLite's 100-byte file header, so the file is not short; it
            // must fail on its content.
            File.WriteAllText(notADatabase, "not a database, only some notes that are long enough to fill a page header.");
            // A failed repair exits with 1 and says Failure.
            Assert.Equal(1, RepairSwitch(notADatabase, out output));
            Assert.Contains("Failure", output);
        }

        [Fact]
        public void TheRepairSwitchCopiesTheRowsThatCanStillBeReadOffADamagedPage()
        {
            // a copy of the database whose Queue fills several pages; on one of them, the second half of the cell pointers
            // point 3 bytes into their cells
            string copy = CopyOfTheDatabase("damaged.sdf");
            long rows = 0, page = 0;
            OnItsOwnThread(copy, connection =>
            {
                // 300 rows with long paths spread the Queue table over several leaf pages.
                new SqlCeCommand("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 300) INSERT INTO Queue SELECT 'damaged ' || i, '/media/an artist/an album/track ' || i || '.mp3', 0, 0, 0, '2020-01-02' FROM n", connection).ExecuteNonQuery();
                rows = Convert.ToInt64(new SqlCeCommand("SELECT COUNT(*) FROM Queue", connection).ExecuteScalar());
                // OFFSET 2 picks the third leaf page of Queue; page numbers start at 1.
                page = Convert.ToInt64(new SqlCeCommand("SELECT pageno FROM dbstat WHERE name = 'Queue' AND pagetype = 'leaf' ORDER BY pageno LIMIT 1 OFFSET 2", connection).ExecuteScalar());
            });
            byte[] bytes = File.ReadAllBytes(copy);
            // In the SQLite file format, bytes 16 and 17 hold the page size, big-endian, and page
            // n starts at (n - 1) × size; a leaf page holds its cell count at bytes 3 and 4. For
            // page 5 of 4096 bytes, at = 16384.
            int at = (int)(page - 1) * (bytes[16] << 8 | bytes[17]), cells = bytes[at + 3] << 8 | bytes[at + 4];
            for (int cell = cells / 2; cell < cells; cell++)
            {
                // The two-byte cell pointers of a leaf page start at byte 8; each in the second
                // half is moved 3 bytes on, for example 0x0F00 to 0x0F03.
                int pointer = (bytes[at + 8 + 2 * cell] << 8 | bytes[at + 9 + 2 * cell]) + 3;
                bytes[at + 8 + 2 * cell] = (byte)(pointer >> 8);
                bytes[at + 9 + 2 * cell] = (byte)pointer;
            }
            File.WriteAllBytes(copy, bytes);

            string output;
            Assert.Equal(0, RepairSwitch(copy, out output));
            Assert.Contains("Success", output);
            // With 11 cells on the page, pointers 5 to 10 (6 of them) are damaged, so between rows
            // - 11 and rows - 6 rows must remain.
            long repaired = 0;
            OnItsOwnThread(copy, connection => repaired = Convert.ToInt64(new SqlCeCommand("SELECT COUNT(*) FROM Queue", connection).ExecuteScalar()));
            // every row off the damaged page, and on it at most those whose cell pointers are whole
            Assert.InRange(repaired, rows - cells, rows - (cells - cells / 2));
        }
    }
}
