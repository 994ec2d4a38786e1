/*
 * Keeps work queues in a SQL Server Compact table, running SQL text held in the project resources
 * over the inherited Connection. Each public operation builds a command, binds parameters and
 * catches and logs any exception instead of rethrowing, so a failure shows up only as null, 0 or
 * no effect. Rows become QueueItem objects through ReadQueueItem, and the item status lives in the
 * PriorityHigh column. GetNextItem claims the first row of a queue by deleting it or marking it
 * InProcess. Only clearing and deleting lock on the instance; reads, inserts and status updates do
 * not.
 */
using System;
using System.Collections.Generic;
using System.Text;
using elnoTo;
using elnoTo.Common;
using System.Data.SqlServerCe;

namespace elnoTo
{
    class QueueStore : SqlCeDatabase
    {
        /// <summary>
        /// Maps the current row by column name. The integer columns are cast to enums without range
        /// checks. A malformed ID string makes the Guid constructor throw, which the calling method
        /// catches and logs.
        /// </summary>
        private QueueItem ReadQueueItem(SqlCeResultSet resultSet)
        {
            QueueItem item = new QueueItem()
            {
                Description = resultSet.GetString(resultSet.GetOrdinal("InputPath")),
                Timestamp = resultSet.GetDateTime(resultSet.GetOrdinal("DateEnqueued")),
                Queue = (QueueType)resultSet.GetInt32(resultSet.GetOrdinal("QueueType")),
                NextQueue = (QueueType)resultSet.GetInt32(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(40759))),
                Status = (QueueItem.QueueItemStatus)resultSet.GetInt32(resultSet.GetOrdinal("PriorityHigh")),
                Id = new Guid(resultSet.GetString(resultSet.GetOrdinal("ID"))),
            };

            return item;
        }

        /// <summary>
        /// If a table named by the literal already exists, nothing changes; otherwise the create
        /// script runs, which the log warns drops cached data.
        /// </summary>
        public override void UpgradeSchema()
        {
            if (TableExists("3.0.0.16"))
            {
                return;
            }

            Logger.LogVerbose("Updating Queue schema - all cached data will be lost");
            ExecuteScript(Properties.Resources.QueueCreate);
        }

        /// <summary>
        /// The in-memory status is assigned before the query, so the object holds the new value
        /// even when the database update throws and is only logged.
        /// </summary>
        public void UpdateStatus(QueueItem item, QueueItem.QueueItemStatus s)
        {
            item.Status = s;
            try
            {
                using (var command = new SqlCeCommand(Properties.Resources.QueueUpdateItem, Connection))
                {
                    command.Parameters.Add("@PriorityHigh", s);
                    command.Parameters.Add("@ID", item.Id.ToString());
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("SQLError: " + ex.ToString());
            }
        }

        /// <summary>
        /// Only the first row is used: the loop returns on its first pass, so which item comes out
        /// is set by the dequeue query's ordering. With immediate true the row is deleted and the
        /// caller owns the item outright; otherwise it stays in the table marked InProcess. The
        /// result is null for an empty queue or any error.
        /// </summary>
        public QueueItem GetNextItem(QueueType t, bool immediate)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(Properties.Resources.QueueDequeue, Connection))
                {
                    command.Parameters.AddWithValue("@queueType", t);
                    SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable);

                    try
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                QueueItem item = ReadQueueItem(resultSet);
                                if (immediate)
                                {
                                    // DeleteItem takes the instance lock, but this read and the
                                    // delete are not one locked step.
                                    DeleteItem(item.Id);
                                }
                                else
                                {
                                    UpdateStatus(item, QueueItem.QueueItemStatus.InProcess);
                                }

                                return item;
                            }
                        }
                    }
                    finally
                    {
                        if (resultSet != null)
                            resultSet.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("SQLError: " + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Matches queue type, input path and status together, returning the first matching row or
        /// null when none match or the query fails.
        /// </summary>
        public QueueItem FindItem(QueueType t, string path, QueueItem.QueueItemStatus s)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(Properties.Resources.QueueGetItem, Connection))
                {
                    command.Parameters.AddWithValue("@queueType", t);
                    command.Parameters.AddWithValue("@inputPath", path);
                    command.Parameters.AddWithValue("@PriorityHigh", s);

                    SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable);
                    try
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                return ReadQueueItem(resultSet);
                            }
                        }
                    }
                    finally
                    {
                        if (resultSet != null)
                            resultSet.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("SQLError: " + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Writes one verbose log line per row with id, status and path.
        /// </summary>
        public void LogAllItems()
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(Properties.Resources.QueueLogItems, Connection))
                {
                    SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable);

                    try
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                QueueItem item = ReadQueueItem(resultSet);
                                Logger.LogVerbose(item.Id.ToString() + ", " + item.Status + ", " + item.Description);
                            }
                        }
                    }
                    finally
                    {
                        if (resultSet != null)
                            resultSet.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("SQLError: " + ex.ToString());
            }
        }

        /// <summary>
        /// Reads the first column of the first row. An empty result and a failed query both give 0,
        /// so callers cannot tell them apart.
        /// </summary>
        public int CountItems(QueueType t)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(Properties.Resources.QueueGetSize, Connection))
                {
                    command.Parameters.AddWithValue("@queueType", t);

                    SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable);

                    try
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                return resultSet.GetInt32(0);
                            }
                        }
                    }
                    finally
                    {
                        if (resultSet != null)
                            resultSet.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("SQLError: " + ex.ToString());
            }

            return 0;
        }


        /// <summary>
        /// The duplicate check only looks for Ready items. An item with the same path that is
        /// InProcess does not block a new insert. With checkExisting false the path is inserted
        /// unconditionally.
        /// </summary>
        public void AddItemIfMissing(QueueType t, string path, bool checkExisting)
        {
            if (checkExisting)
            {
                QueueItem _item = FindItem(t, path, QueueItem.QueueItemStatus.Ready);
                if (_item != null)
                    return;
                _item = new QueueItem { Description = path, Status = QueueItem.QueueItemStatus.Ready, Queue = t };
                InsertItem(_item);
            }
            else
            {
                QueueItem _item = new QueueItem { Description = path, Status = QueueItem.QueueItemStatus.Ready, Queue = t };
                InsertItem(_item);
            }
        }

        /// <summary>
        /// DateEnqueued is stamped with local time at insert, not taken from the item, so the
        /// Timestamp a caller set is not stored.
        /// </summary>
        public void InsertItem(QueueItem item)
        {
            try
            {
                using (var command = new SqlCeCommand(Properties.Resources.QueueInsert, Connection))
                {
                    command.Parameters.Add("@inputPath", item.Description);
                    command.Parameters.Add("@queueType", item.Queue);
                    // The parameter name comes from the resource loader. It must match the
                    // placeholder in the insert script.
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(40156), item.NextQueue);
                    command.Parameters.Add("@PriorityHigh", item.Status);
                    command.Parameters.Add("@DateEnqueued", DateTime.Now);
                    command.Parameters.Add("@ID", item.Id.ToString());
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("SQLError: " + ex.ToString());
            }
        }

        /// <summary>
        /// allStatuses is true, so the status argument passed here is not bound or used.
        /// </summary>
        public void ClearQueue(QueueType t)
        {
            DoClearQueue(t, true, QueueItem.QueueItemStatus.Ready);
        }

        /// <summary>
        /// The given status is bound into the extra SQL clause appended in DoClearQueue. The log
        /// there describes items with that status as excluded from the delete.
        /// </summary>
        public void ClearQueueByStatus(QueueType t, QueueItem.QueueItemStatus status)
        {
            DoClearQueue(t, false, status);
        }

        private void DoClearQueue(QueueType t, bool allStatuses, QueueItem.QueueItemStatus status)
        {
            Logger.LogVerbose("Clearing queue of type " + t.ToString() + ".");

            if (!allStatuses)
            {
                Logger.LogVerbose("\t\tExcluding all item(s) with a status of " + status.ToString());
            }

            // Serializes clearing with DeleteItem and other clears on the same instance. Other
            // methods do not take this lock.
            lock(this)
            {
                try
                {
                    // The skip clause is concatenated onto the base delete only when a status
                    // filter is wanted, so the base script must end where a further condition can
                    // follow.
                    using (var command =
                        new SqlCeCommand(Properties.Resources.QueueClearQueue +
                        (allStatuses ? "" : Properties.Resources.QueueClearQueueSkipEntryType), Connection))
                    {
                        command.Parameters.Add("@queueType", t);
                        if (!allStatuses)
                            command.Parameters.Add("@PriorityHigh", status);
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("SQLError: " + ex.ToString());
                }
            }

            // This line runs even when the command threw and the error was only logged, so it does
            // not prove rows were removed.
            Logger.LogVerbose("\t\tSuccessfully cleared queue.");
        }

        /// <summary>
        /// Removes the row whose ID column equals the Guid's string form, under the same instance
        /// lock as queue clearing.
        /// </summary>
        public void DeleteItem(Guid ID)
        {
            lock (this)
            {
                try
                {
                    using (var command = new SqlCeCommand(Properties.Resources.QueueRemoveItem, Connection))
                    {
                        command.Parameters.Add("@ID", ID.ToString());
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("SQLError: " + ex.ToString());
                }
            }
        }
    }
}
