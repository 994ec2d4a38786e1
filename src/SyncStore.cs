using System;
using System.Data.SqlServerCe;
using System.Collections.Generic;
using System.Text;
using elnoTo.Common;
using System.Data;

namespace elnoTo
{
    /// <summary>
    /// Keeps the sync queue in the SyncItems table. Queries log their failures and return what they
    /// have, and writes log theirs and return, so a database error never reaches the caller.
    /// </summary>
    internal class SyncStore : SqlCeDatabase
    {
        /// <summary>
        /// Expects a row positioned by Read on a SyncItems result set. A NULL in any of these
        /// columns makes the typed getter throw.
        /// </summary>
        private SyncItem PopulateSyncItem(SqlCeResultSet results)
        {
            SyncItem item = new SyncItem();

            item.ServerGUID = results.GetString(results.GetOrdinal("ServerGUID"));
            item.SubscriptionGUID = results.GetString(results.GetOrdinal("SubscriptionGUID"));
            item.RetryCount = results.GetInt32(results.GetOrdinal("RetryCount"));
            item.Name = results.GetString(results.GetOrdinal("Name"));

            // The database holds these as signed 64-bit values. In the default unchecked context
            // the cast restores the stored bits, so 18446744073709551615 saved as -1 reads back
            // unchanged.
            item.BytesDownloaded = (ulong)results.GetInt64(results.GetOrdinal("BytesDownloaded"));
            item.TotalBytes = (ulong)results.GetInt64(results.GetOrdinal("TotalBytes"));
            item.DestinationPersistentID = (ulong)results.GetInt64(results.GetOrdinal("DestinationPersistentID"));
            item.SourcePersistentID = (ulong)results.GetInt64(results.GetOrdinal("SourcePersistentID"));

            item.Enqueued = results.GetDateTime(results.GetOrdinal("Enqueued"));
            item.Status = (SyncItemStatus)results.GetInt32(results.GetOrdinal("Status"));
            item.Destination = results.GetString(results.GetOrdinal("Destination"));

            return item;
        }

        override public void UpgradeSchema()
        {
            // The SubscriptionGUID column marks the current layout. Without it the create script
            // resource is run.
            bool up = ExistsByColumn("SyncItems", "SubscriptionGUID");
            if (!up)
            {
                Logger.LogVerbose("Upgrading Database to make SyncItems table compatible with this version.");
                ExecuteScript(Properties.Resources.SyncItemsCreate);
            }
        }

        /// <summary>
        /// A function that will compare the supplied list against our download list.
        /// Any matches (already downloaded) are returned with their previous file name set.
        /// </summary>
        public List<SyncItem> MergeSubscriptionItems(SyncSubscription s, List<SyncItem> items)
        {
            List<SyncItem> retList = new List<SyncItem>();
            // Only completed transfers of this subscription can supply a previous file name.
            // Matching is by SourcePersistentID.
            List<SyncItem> completedSyncItemsForDevice = GetItemsByStatusAndSubscription(SyncItemStatus.Transfer_Complete, s.GUID);
            Dictionary<ulong, SyncItem> CompletedDevicePIDList = new Dictionary<ulong, SyncItem>();

            foreach (SyncItem ss in completedSyncItemsForDevice)
            {
                // Dictionary.Add throws on a repeated key, so SourcePersistentID must be unique
                // among the subscription's completed rows.
                CompletedDevicePIDList.Add(ss.SourcePersistentID, ss);
            }

            foreach (SyncItem si in items)
            {
                if (CompletedDevicePIDList.ContainsKey(si.SourcePersistentID))
                {
                    // This changes the caller's item in place. Items without a match are left out
                    // of the result rather than returned unchanged.
                    si.PreviousFilename = CompletedDevicePIDList[si.SourcePersistentID].Destination;
                    retList.Add(si);
                }
            }
            return retList;
        }

        /// <summary>
        /// The items of the subscription in the database whose track is no longer in the supplied list; downloaded
        /// items stay, for the moved-file check (MergeSubscriptionItems).
        /// </summary>
        public List<SyncItem> GetRemovingSyncs(SyncSubscription s, List<SyncItem> items)
        {
            List<SyncItem> retList = new List<SyncItem>();
            HashSet<ulong> wantedPIDList = new HashSet<ulong>();

            foreach (SyncItem si in items)
            {
                wantedPIDList.Add(si.SourcePersistentID);
            }
            foreach (SyncItem ss in GetItemsByStatusAndSubscription(SyncItemStatus.Everything, s.GUID))
            {
                // Rows already marked Removed are not offered again. Completed rows are kept so
                // MergeSubscriptionItems can still find their file.
                if (ss.Status != SyncItemStatus.Removed && ss.Status != SyncItemStatus.Transfer_Complete && !wantedPIDList.Contains(ss.SourcePersistentID))
                    retList.Add(ss);
            }
            return retList;
        }

        /// <summary>
        /// A function that will compare the supplied list against all items in the database.
        /// Any matches will be removed and the list will be returned.
        /// </summary>
        public List<SyncItem> FilterOutExistingItems(List<SyncItem> items)
        {
            List<SyncItem> retList = new List<SyncItem>();
            // The comparison is by Key against every row of every subscription, Removed rows
            // included.
            List<SyncItem> allItems = GetItemsByStatus(SyncItemStatus.Everything);
            List<string> existingKeys = new List<string>();

            foreach (SyncItem ss in allItems)
            {
                existingKeys.Add(ss.Key);
            }
            foreach (SyncItem s in items)
            {
                if (!existingKeys.Contains(s.Key))
                    retList.Add(s);
            }
            return retList;
        }

        /// <summary>
        /// Gets all items in the database matching supplied enqueued status.
        /// </summary>
        public List<SyncItem> GetItemsByStatus(SyncItemStatus status)
        {
            // An empty subscription string turns the subscription filter off.
            return GetItemsByStatusAndSubscription(status, "");
        }

        public SyncItem GetFirstItemByStatus(SyncItemStatus status)
        {
            return GetFirstItemByStatusAndNames(status, null);
        }

        public SyncItem GetFirstItemByStatusAndNames(SyncItemStatus status, string[] serverGuids)
        {
            // A limit of 1 becomes TOP 1. With no ORDER BY, which matching row comes back is up to
            // the database. The result is null when nothing matches or the query fails.
            List<SyncItem> items = QueryItems(status, "", serverGuids, 1);

            foreach (SyncItem s in items)
            {
                if (items.Count > 0)
                {
                    return items[0];
                }
            }
            return null;
        }

        public List<SyncItem> GetItemsByStatusAndSubscription(SyncItemStatus status, string subscription)
        {
            return QueryItems(status, subscription, null, 0);
        }

        public List<SyncItem> QueryItems(SyncItemStatus status, string subscription, string[] serverGuids, int limit)
        {
            List<SyncItem> items = new List<SyncItem>();

            try
            {
                string strQuery = "SELECT * FROM SyncItems";
                // "WHERE 1=1" lets every later clause start with AND whether or not a status
                // filter was added.
                strQuery += (status != SyncItemStatus.Everything) ? " WHERE Status = @STATUS" : " WHERE 1=1";

                if (subscription != "")
                {
                    strQuery += " AND SubscriptionGUID = @subscription";
                }

                // Both null and an empty array leave the server filter off. Each GUID gets its own
                // parameter, @NAME0, @NAME1 and so on, and these are ORed together.
                if (serverGuids != null)
                {
                    string Filter = "";
                    int index = 0;
                    foreach (string t in serverGuids)
                    {
                        Filter += (Filter != "" ? " OR " : "") + " ServerGUID = @NAME" + index + " ";
                        index++;
                    }

                    if (Filter != "") strQuery += " AND (" + Filter + ") ";
                }

                // Replace acts on every "SELECT" in the text. It works here because the query has
                // only the one. A limit of 0 means no limit.
                if (limit != 0)
                {
                    strQuery = strQuery.Replace("SELECT", "SELECT TOP " + limit + " ");
                }

                using (SqlCeCommand cmd = new SqlCeCommand(strQuery, Connection))
                {
                    if (status != SyncItemStatus.Everything) cmd.Parameters.Add("@STATUS", status);
                    if (subscription != "") cmd.Parameters.Add("@subscription", subscription);
                    if (serverGuids != null)
                    {
                        // A null entry is bound as "", so it only matches rows whose ServerGUID is
                        // empty.
                        for (int i = 0; i < serverGuids.Length; i++) cmd.Parameters.Add("@NAME" + i, serverGuids[i] ?? "");
                    }
                    using (SqlCeResultSet results = cmd.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (results.HasRows)
                        {
                            while (results.Read())
                            {
                                items.Add(PopulateSyncItem(results));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the rows read so far are returned, so an empty list can mean either
                // an error or no rows.
                Logger.LogVerbose("Exeption thrown when querying database : " + e.ToString());
            }
            return items;
        }
        
        /// <summary>
        /// Inserts a sync item into the database.
        /// </summary>
        public void InsertItem(SyncItem s)
        {
            // A failure while building the log line must not stop the insert.
            try
            {
                Logger.LogVerbose(string.Concat("Inserting Item", " ", s.Name, " into database: Status: ", s.Status));
            }
            catch (Exception)
            {
                // Don't care.
            }

            try
            {
                using (SqlCeCommand cmd = new SqlCeCommand(Properties.Resources.InsertItem, Connection))
                {
                    cmd.Parameters.Add("@SG", s.ServerGUID);
                    cmd.Parameters.Add("@SUB", s.SubscriptionGUID);
                    cmd.Parameters.Add("@RETRIES", s.RetryCount);
                    cmd.Parameters.Add("@SNAME", s.Name);

                    cmd.Parameters.Add("@SDB", (Int64)s.BytesDownloaded);
                    cmd.Parameters.Add("@STB", (Int64)s.TotalBytes);
                    cmd.Parameters.Add("@SDP", (Int64)s.DestinationPersistentID);
                    cmd.Parameters.Add("@SSP", (Int64)s.SourcePersistentID);

                    cmd.Parameters.Add("@SENQ", s.Enqueued);
                    cmd.Parameters.Add("@SST", Convert.ToInt32(s.Status));
                    cmd.Parameters.Add("@SDEST", s.Destination);

                    cmd.ExecuteNonQuery();
                    Logger.LogVerbose("Not present in database, inserting.");
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Insert failed." + e.ToString());
            }
        }

        public void UpdateItem(SyncItem s)
        {
            try
            {
                Logger.LogVerbose(string.Concat("Updating Item", " ", s.Name, " into database: Status: ", s.Status));
            }
            catch (Exception)
            {
                // Don't care.
            }
            try
            {
                using (SqlCeCommand cmd = new SqlCeCommand(Properties.Resources.UpdateItem, Connection))
                {

                    //Only Parameters that can be updated are here
                    cmd.Parameters.Add("@SG", s.ServerGUID);
                    cmd.Parameters.Add("@SNAME", s.Name);
                    cmd.Parameters.Add("@RETRIES", s.RetryCount);

                    cmd.Parameters.Add("@SDB", (Int64)s.BytesDownloaded);
                    cmd.Parameters.Add("@STB", (Int64)s.TotalBytes);
                    cmd.Parameters.Add("@SDP", (Int64)s.DestinationPersistentID);
                    cmd.Parameters.Add("@SSP", (Int64)s.SourcePersistentID);

                    cmd.Parameters.Add("@SENQ", s.Enqueued);
                    cmd.Parameters.Add("@SST", Convert.ToInt32(s.Status));
                    cmd.Parameters.Add("@SDEST", s.Destination);
                    cmd.ExecuteNonQuery();
                    Logger.LogVerbose("Present in database, updating.");
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Update failed." + e.ToString());
            }
        }

        /// <summary>
        /// Rows are marked Removed, not deleted. DeleteItem is the call that deletes rows.
        /// </summary>
        public void RemoveItemsByStatus(SyncItemStatus status)
        {
            RemoveItems(status, "");
        }

        public void RemoveItems(SyncItemStatus status, string sub)
        {
            Logger.LogVerbose(Properties.Resources.UpdateStatuses);
            try
            {
                // With Everything and an empty subscription, every row in the table is marked
                // Removed.
                using (SqlCeCommand cmd = new SqlCeCommand("UPDATE SyncItems SET Status = @S" +
                    ((status != SyncItemStatus.Everything) ? " WHERE Status = @STATUS" : " WHERE 1=1") + ((sub != "") ? " AND SubscriptionGUID = @SUB" : ""), Connection))
                {
                    cmd.Parameters.Add("@S", SyncItemStatus.Removed);
                    if (status != SyncItemStatus.Everything) cmd.Parameters.Add("@STATUS", status);
                    if (sub != "") cmd.Parameters.Add("@SUB", sub);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Delete failed." + e.ToString());
            }
            Logger.LogVerbose("Completed Query");
        }

        /// <summary>
        /// Deletes the rows that the script resource matches by server GUID and source persistent
        /// ID.
        /// </summary>
        public void DeleteItem(SyncItem transfer)
        {
            Logger.LogVerbose(string.Concat("Deleting Item PersistentID ", transfer.SourcePersistentID, " from database."));
            try
            {
                using (SqlCeCommand cmd = new SqlCeCommand(Properties.Resources.DeleteTransfers, Connection))
                {
                    cmd.Parameters.Add("@SG", transfer.ServerGUID);
                    cmd.Parameters.Add("@SSP", (Int64)transfer.SourcePersistentID);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Delete failed." + e.ToString());
            }
            Logger.LogVerbose("Deleted");
            return;
        }
    }
}
