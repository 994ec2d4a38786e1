/*
 * Keeps an in-memory cache of sync subscriptions, keyed by GUID, in step with a subscriptions
 * table in a SQL Server Compact database. Connect opens the database and fills the cache from the
 * table. Insert, update and delete write to the table first and then change the cache. When a
 * database call fails, the error is logged and the cache is changed anyway. Per-subscription file
 * and byte counts are not stored in the table; they are worked out from the item lists held by
 * ServerState.Sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlServerCe;
using elnoTo.Common;


namespace elnoTo
{
    internal class SubscriptionStore : SqlCeDatabase
    {
        // Open the database, then read the subscriptions into memory
        public override void Connect()
        {
            // The base connection must be open first, because LoadSubscriptions runs its query on
            // Connection.
            base.Connect();
            LoadSubscriptions();
        }

        public override void UpgradeSchema()
        {
            // Create the subscriptions table when it is not there yet
            bool tableExists = TableExists(EmbeddedResourceLoader.GetCachedString(54995));
            // An existing table is left as it is, so calling this again on an up-to-date database
            // changes nothing.
            if (tableExists) return;
            Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(54977));
            ExecuteScript(Properties.Resources.SyncSubscriptionsCreate);
        }
        // Create a Subscription object from a ResultSet Current Row
        private SyncSubscription getRow(SqlCeResultSet r)
        {
            // Each column is looked up by name, so the column order in the query does not matter.
            // The integer columns are cast straight to their enum types, and the stored Int64
            // playlist ID is cast back to ulong. In an unchecked context that cast returns the
            // same value that InsertSubscription stored as Int64.
            SyncSubscription row = new SyncSubscription();

            row.GUID = r.GetString(r.GetOrdinal("GUID"));
            row.ServerGUID = r.GetString(r.GetOrdinal("ServerGUID"));
            row.ErrorCode = (SyncSubscriptionStatusCodes)r.GetInt32(r.GetOrdinal("ErrorCode"));
            row.LastSynchronisation = r.GetDateTime(r.GetOrdinal("LastSyncTime"));
            row.LastSynchronisationAttempt = r.GetDateTime(r.GetOrdinal("LastSyncAttempt"));
            row.PlaylistPersistentID = (ulong)r.GetInt64(r.GetOrdinal("PlaylistPersitentID"));
            row.SyncSubscriptionType = (SyncSubscriptionType)r.GetInt32(r.GetOrdinal("SubscriptionType"));
            row.WatchFolderLocation = r.GetString(r.GetOrdinal("WatchedFolderLocation"));
            row.Flags = (SyncSubscriptionFlags)r.GetInt32(r.GetOrdinal("Flags"));
            row.Destination = r.GetString(r.GetOrdinal("Destination"));
            row.Description = r.GetString(r.GetOrdinal("Description"));

            return row;
        }

        public void ResetSubscription(string key)
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(54683) + key + " ... ");
            SyncSubscription s = FindSubscription(key);
            // The subscription's sync items are removed even when no cached subscription matches
            // the key.
            ServerState.Sync.RemoveItems(SyncItemStatus.All, key);
            if (s != null)
            {
                // The earliest value the SQL date type accepts is used here instead of
                // DateTime.MinValue, which is below that range. UpdateSubscription then writes it
                // and recounts the statistics, which come out at zero because the items were just
                // removed.
                s.LastSynchronisation = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                UpdateSubscription(s);
            }
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(54683) + key + ".");
        }

        // Reset statistical data for all subscriptions
        public void RefreshAllStatistics()
        {
            // Only properties of the cached objects change in this loop, not the dictionary
            // itself, so looping over Keys stays valid.
            foreach (string key in subscriptions.Keys)
            {
                UpdateStatistics(key);
            }
        }
        // Reset statistical data for a particular subscription
        public void UpdateStatistics(string key)
        {
            int waitingSynced = 0;
            int waitingNotSynced = 0;
            ulong totalTransfered = 0;
            ulong totalRemaining = 0;

            // Get all synced the load it stored in the subscriptions object
            List<SyncItem> items = ServerState.Sync.GetItemsByStatusAndSubscription(SyncItemStatus.All, key);

            foreach (SyncItem item in items)
			{
				
				// Only Synchronized and Queued items are counted, and every other status is
				// ignored. For example, two synchronized items of 100 and 50 bytes and one queued
				// item of 30 bytes give FilesComplete 2, BytesComplete 150, FilesQueued 1 and
				// BytesQueued 30.
				switch (item.Status)
				{
					case SyncItemStatus.Synchronized:
						waitingSynced += 1;
						totalTransfered += item.TotalBytes;
						break;
					case SyncItemStatus.Queued:
						waitingNotSynced += 1;
						totalRemaining += item.TotalBytes;
						break;
				}
            }

            // The indexer throws KeyNotFoundException if the key is not in the cache.
            subscriptions[key].BytesComplete = totalTransfered;
            subscriptions[key].BytesQueued = totalRemaining;
            subscriptions[key].FilesComplete = waitingSynced;
            subscriptions[key].FilesQueued = waitingNotSynced;
        }

        // Get a list of currently known sync subscriptions from memory
        public List<SyncSubscription> GetAllSubscriptions()
        {
            // A new list is returned, so callers can add to it or remove from it without touching
            // the cache. The subscription objects in it are the same instances the cache holds.
            List<SyncSubscription> _list = new List<SyncSubscription>();
            foreach (SyncSubscription subscription in subscriptions.Values)
            {
                _list.Add(subscription);
            }
            return _list;
        }

        // Return a list of known Sync Subscriptions from the database
        public List<SyncSubscription> LoadSubscriptions()
        {
            // Start with a clean slate ...
            subscriptions.Clear();

            // Pull data from the database 
            try
            {
                // Every row becomes a cached subscription keyed by its GUID.
                using (SqlCeCommand cmd = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(54702), Connection))
                {
                    SqlCeResultSet r = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
                    try
                    {
                        if (r.HasRows)
                        {
                            while (r.Read())
                            {
                                SyncSubscription row = getRow(r);
                                // A duplicate GUID makes Add throw. The outer catch then logs it,
                                // leaving the rows read so far in the cache and skipping
                                // RefreshAllStatistics.
                                subscriptions.Add(row.GUID, row);
                            }
                        }
                    }
                    finally { if (r != null) r.Dispose(); }

                    // Obtain download statistics
                    RefreshAllStatistics();
                }
            }
            catch (Exception e)
            {
                // On failure, the cache holds whatever was loaded before the exception, and that
                // is what is returned.
                Logger.LogVerbose("Unable to read the subscriptions from the database: " + e.ToString());
            }

            return GetAllSubscriptions();
        }

        // Tell the sync routines to watch a new subscriptions or update an existing one
        public void InsertSubscription(SyncSubscription item)
        {
            try
            {
                // Building and writing the log line sits in its own try with an empty catch, so a
                // failure while logging cannot stop the insert.
                object[] param = new object[] { EmbeddedResourceLoader.GetCachedString(54762), item.GUID, EmbeddedResourceLoader.GetCachedString(5725), item.SyncSubscriptionType, EmbeddedResourceLoader.GetCachedString(5725), item.PlaylistPersistentID };
                Logger.LogVerbose(String.Concat(param));
            }
            catch (Exception) { }

            try
            {
                using (SqlCeCommand cmd = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(54539), Connection))
                {

                    cmd.Parameters.Add("@GUID", item.GUID);
                    cmd.Parameters.Add("@ServerGUID", item.ServerGUID);
                    cmd.Parameters.Add("@ErrorCode", item.ErrorCode);
                    cmd.Parameters.Add("@LastSyncTime", item.LastSynchronisation);
                    cmd.Parameters.Add("@LastSyncAttempt", item.LastSynchronisationAttempt);
                    // The ulong ID is stored as a signed 64-bit value; getRow reverses this cast.
                    cmd.Parameters.Add("@PlaylistPersitentID", (Int64)item.PlaylistPersistentID);
                    cmd.Parameters.Add("@SubscriptionType", item.SyncSubscriptionType);
                    // A null watch folder is stored as an empty string.
                    cmd.Parameters.Add("@WatchedFolderLocation", item.WatchFolderLocation ?? "");
                    cmd.Parameters.Add("@Destination", item.Destination);
                    cmd.Parameters.Add("@Description", item.Description);
                    cmd.Parameters.Add("@Flags", item.Flags);

                    // Run the query
                    cmd.ExecuteNonQuery();
                    Logger.LogVerbose("Subscription added.");
                }
            }
            catch (Exception e)
            {
                // The subscription is cached even if this insert failed. If its GUID is already
                // cached, the Add below throws, and nothing in this method catches it.
                Logger.LogVerbose("Failed to database connection ... " + e.ToString());
            }

            // Add it to the list of subscriptions
            subscriptions.Add(item.GUID, item);
        }

        // Tell the sync routines to watch a new subscriptions or update an existing one
        public void UpdateSubscription(SyncSubscription item)
        {
            try
            {
                object[] param = new object[] { EmbeddedResourceLoader.GetCachedString(54048), item.GUID, EmbeddedResourceLoader.GetCachedString(5725), item.SyncSubscriptionType, EmbeddedResourceLoader.GetCachedString(5725), item.PlaylistPersistentID };
                Logger.LogVerbose(String.Concat(param));
            }
            catch (Exception) { }

            try
            {
                // Only the error code, the two sync times, the destination, the description and
                // the flags are written here. The server GUID, playlist ID, subscription type and
                // watch folder in the table keep their earlier values.
                using (SqlCeCommand cmd = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(54083), Connection))
                {
                    // Set query parameters
                    cmd.Parameters.Add("@GUID", item.GUID);
                    cmd.Parameters.Add("@ErrorCode", item.ErrorCode);
                    cmd.Parameters.Add("@LastSyncTime", item.LastSynchronisation);
                    cmd.Parameters.Add("@LastSyncAttempt", item.LastSynchronisationAttempt);
                    cmd.Parameters.Add("@Destination", item.Destination);
                    cmd.Parameters.Add("@Description", item.Description);
                    cmd.Parameters.Add("@Flags", item.Flags);

                    // Run the query
                    cmd.ExecuteNonQuery();
                    Logger.LogVerbose("Watch updated.");

                    // Now rebalance the statistics
                    UpdateStatistics(item.GUID);
                    // Statistics are recounted only after the query succeeds. UpdateStatistics
                    // reads the cache entry for this GUID, so an item that is not cached yet
                    // throws, and the catch below logs it.
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(7642));
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Failed to updated database connection ... " + e.ToString());
            }

            // Add it to the list of subscriptions
            subscriptions[item.GUID] = item;
        }

        public SyncSubscription FindSubscription(string key)
        {
            // Returns null, rather than throwing, when the key is not cached.
            return subscriptions.ContainsKey(key) ? subscriptions[key] : null;
        }

        // Remove a watch from the database
        public void DeleteSubscription(SyncSubscription item)
        {
            Logger.LogVerbose("Attempting to remove the watch for the subscription: " + item.GUID + "...");
            try
            {
                using (SqlCeCommand cmd = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(53634), Connection))
                {
                    // The row to delete is chosen by the subscription's GUID.
                    SqlCeParameter p = cmd.Parameters.Add("@GUID", item.GUID);

                    // Run the query
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // The cache entry is removed even when the delete failed. Remove does nothing if
                // the GUID is not cached.
                Logger.LogVerbose("Failed to watch for removal .." + e.ToString());
            }

            // Remove it from the list of subscriptions
            subscriptions.Remove(item.GUID);
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(7642));
        }

        /// <summary>
        /// The cache shared by every method here. Keys are subscription GUID strings compared with
        /// the default case-sensitive string comparer.
        /// </summary>
        private Dictionary<string, SyncSubscription> subscriptions = new Dictionary<string, SyncSubscription>();
    }
}
