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
        private QueueItem ParseQueueItemEntityFromDataReader(SqlCeResultSet resultSet)
        {
            QueueItem item = new QueueItem()
            {
                Description = resultSet.GetString(resultSet.GetOrdinal("InputPath")),
                Timestamp = resultSet.GetDateTime(resultSet.GetOrdinal("DateEnqueued")),
                SecondaryType = (QueueType)resultSet.GetInt32(resultSet.GetOrdinal("QueueType")),
                PrimaryType = (QueueType)resultSet.GetInt32(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(40759))),
                Status = (QueueItem.QueueItemStatus)resultSet.GetInt32(resultSet.GetOrdinal("PriorityHigh")),
                Id = new Guid(resultSet.GetString(resultSet.GetOrdinal("ID"))),
            };

            return item;
        }

        public override void UpgradeSchema()
        {
            bool tableExists = TableExists("3.0.0.16");
            if (tableExists)
            {
                return;
            }

            Logger.LogVerbose("Updating Queue schema - all cached data will be lost");
            ExecuteScript(Properties.Resources.QueueCreate);
        }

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

        public QueueItem GetNextItem(QueueType t, bool immediate)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(Properties.Resources.QueueDequeue, Connection))
                {
                    SqlCeParameter param = command.Parameters.AddWithValue("@queueType", t);
                    SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable);

                    try
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                QueueItem item = ParseQueueItemEntityFromDataReader(resultSet);
                                if (immediate)
                                {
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

        public QueueItem FindItem(QueueType t, string path, QueueItem.QueueItemStatus s)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(Properties.Resources.QueueGetItem, Connection))
                {
                    SqlCeParameter _queueTypeParam = command.Parameters.AddWithValue("@queueType", t);
                    SqlCeParameter _pathParam = command.Parameters.AddWithValue("@inputPath", path);
                    SqlCeParameter _statusParam = command.Parameters.AddWithValue("@PriorityHigh", s);

                    SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable);
                    try
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                return ParseQueueItemEntityFromDataReader(resultSet);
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
                                QueueItem item = ParseQueueItemEntityFromDataReader(resultSet);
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

        public int CountItems(QueueType t)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(Properties.Resources.QueueGetSize, Connection))
                {
                    SqlCeParameter param = command.Parameters.AddWithValue("@queueType", t);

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


        public void AddItemIfMissing(QueueType t, string path, bool checkExisting)
        {
            if (checkExisting)
            {
                QueueItem _item = FindItem(t, path, QueueItem.QueueItemStatus.Ready);
                if (_item != null)
                    return;
                _item = new QueueItem { Description = path, Status = QueueItem.QueueItemStatus.Ready, SecondaryType = t };
                InsertItem(_item);
            }
            else
            {
                QueueItem _item = new QueueItem { Description = path, Status = QueueItem.QueueItemStatus.Ready, SecondaryType = t };
                InsertItem(_item);
            }
        }

        public void InsertItem(QueueItem item)
        {
            try
            {
                using (var command = new SqlCeCommand(Properties.Resources.QueueInsert, Connection))
                {
                    SqlCeParameter _param1 = command.Parameters.Add("@inputPath", item.Description);
                    SqlCeParameter _param2 = command.Parameters.Add("@queueType", item.SecondaryType);
                    SqlCeParameter _param3 = command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(40156), item.PrimaryType);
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

        public void ClearQueue(QueueType t)
        {
            DoClearQueue(t, true, QueueItem.QueueItemStatus.Ready);
        }

        public void ClearQueueByStatus(QueueType t, QueueItem.QueueItemStatus queueEntryType)
        {
            DoClearQueue(t, false, queueEntryType);
        }

        private void DoClearQueue(QueueType t, bool skipQueueEntrytypeCheck, QueueItem.QueueItemStatus queueEntryType)
        {
            string message = "Clearing queue of type " + t.ToString() + ".";
            Logger.LogVerbose(message);

            if (!skipQueueEntrytypeCheck)
            {
                Logger.LogVerbose("\t\tExcluding all item(s) with a status of " + queueEntryType.ToString());
            }

            lock(this)
            {
                try
                {
                    using (var command =
                        new SqlCeCommand(Properties.Resources.QueueClearQueue +
                        (skipQueueEntrytypeCheck ? "" : Properties.Resources.QueueClearQueueSkipEntryType), Connection))
                    {
                        command.Parameters.Add("@queueType", t);
                        if (!skipQueueEntrytypeCheck)
                            command.Parameters.Add("@PriorityHigh", queueEntryType);
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("SQLError: " + ex.ToString());
                }
            }

            Logger.LogVerbose("\t\tSuccessfully cleared queue.");
        }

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
