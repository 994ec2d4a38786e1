/*
 * Stores conversion jobs in a SQL Server Compact table named Conversions, using the connection,
 * script runner and table and column checks of the SqlCeDatabase base class. UpgradeSchema brings
 * an older table up to date one step at a time. Insert, update and delete write rows and then push
 * an ADD, UPDATE, REMOVE or CLEAR notice through HomeServerService. Every read runs a SELECT and
 * maps each row through createConversionFromDataReader. Errors are logged and swallowed, so a
 * failed read returns an empty list or null, and a failed write sends no notice.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlServerCe;
using System.Data.Common;
using elnoTo.Conversions;
using elnoTo.Common;
using elnoTo.WCF;
using elnoTo.Properties;

namespace elnoTo
{
    class ConversionDatabase : SqlCeDatabase 
    {
        override public void Connect()
        {
            base.Connect();
        }


        /// <summary>
        /// Each step checks for one table or column and runs its resource script only when that
        /// piece is missing, so a database that is already current is left as it is. The table must
        /// be created first so the column checks that follow can find it.
        /// </summary>
        public override void UpgradeSchema()
        {
            if (!TableExists("Conversions"))
            {
                Logger.LogVerbose("Conversions tabel does not exist, creating..");
                String createTableSql = Resources.ConversionsCreate;
                ExecuteScript(createTableSql);
            }

            if (!ExistsByColumn("Conversions", "TargetPersistentID"))
            {
                Logger.LogVerbose("TargetPersistentID column in Conversions does not exist, creating..");
                String alterTableTargetPersistentIDSql = Resources.ConversionsAddTargetPersistentID;
                ExecuteScript(alterTableTargetPersistentIDSql);
            }

            if (!ExistsByColumn("Conversions", "DVDID"))
            {
                Logger.LogVerbose("DVDID column in Conversions does not exist, creating..");
                String alterTableDVDID = Resources.ConversionsAddDVDID;
                ExecuteScript(alterTableDVDID);
            }

            if (!ExistsByColumn("Conversions", "Flags"))
            {
                Logger.LogVerbose("Flags column in Conversions does not exist, creating..");
                String alterTableFlags = Resources.ConversionsAddFlags;
                ExecuteScript(alterTableFlags);
            }


            if (!ExistsByColumn("Conversions", "Profile"))
            {
                Logger.LogVerbose("Profile column in Conversions does not exist, creating..");
                String alterTableProfile = Resources.ConversionsAddProfile;
                ExecuteScript(alterTableProfile);
            }

            // Update, delete and lookup all find rows by Guid, so adding this column also gives
            // every existing row a fresh Guid.
            if (!ExistsByColumn("Conversions", "Guid"))
            {
                Logger.LogVerbose("Guid column in Conversions does not exist, creating..");
                String alterTableGuid = Resources.ConversionsAddGuid;
                ExecuteScript(alterTableGuid);

                // The rows are read before any Guid values exist; the reader maps the NULL Guid to
                // an empty string, so each Conversion here starts with "".
                List<Conversion> cs = GetAllConversions();
                foreach (Conversion c in cs)
                {
                    c.Guid = Guid.NewGuid().ToString();
                    try
                    {
                        // Rows have no key yet, so they are matched on Title, Source and
                        // Destination. If two rows share all three, each pass updates both, and
                        // both end up with the Guid from the later pass.
                        using (SqlCeCommand command = new SqlCeCommand("UPDATE Conversions SET Guid=@guid WHERE Title=@title AND Source=@source AND Destination=@destination", Connection))
                        {
                            command.Parameters.Add("guid", c.Guid);
                            command.Parameters.Add("source", c.Source);
                            command.Parameters.Add("title", c.Title);
                            command.Parameters.Add("destination", c.Destination);
                            command.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one row is logged, and the loop goes on with the next row.
                        Logger.LogVerbose("Error in adding" + e.ToString());
                    }
                }

            }

            // When ExistsByKey reports StartTime, the whole table is rebuilt from the
            // ConversionsRebuild script. The log message ties this to an outdated StartTime type.
            if (ExistsByKey("Conversions", "StartTime"))
            {
                Logger.LogVerbose("StartTime column DateType is deprecated in Conversions, deleting..");
                ExecuteScript(Resources.ConversionsRebuild);
            }
        }

        /// <summary>
        /// The Guid comes from the caller and is not generated here. The ADD notice is sent only
        /// after the insert succeeds; any exception skips it and is only logged.
        /// </summary>
        public void InsertConversion(Conversion conversion)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand("INSERT INTO Conversions(Guid, Source, Title, Engine, StartTime, EndTime, Progress, Status, SourceType, Comment, TargetPersistentID, DVDID, Destination, Flags, Profile) "
                                                              + "VALUES(@guid, @source, @title, @engine, @startTime, @endTime, @progress, @status, @sourceType, @comment, @targetPersistentID, @DVDID, @destination, @flags, @profile)", Connection))
                {
                    command.Parameters.Add("guid", conversion.Guid);
                    command.Parameters.Add("source", conversion.Source);
                    command.Parameters.Add("title", conversion.Title); 

                    // All the new parameters
                    command.Parameters.Add("engine", conversion.Engine);

                    // Both DateTime.MinValue and the UTC minimum mean "not set" and are stored as
                    // NULL. The reader turns NULL back into the UTC minimum, so an unset time
                    // survives a save and reload. For example, a new job with StartTime =
                    // DateTime.MinValue is written as NULL and read back as MinValueUtc.
                    if (conversion.StartTime == DateTime.MinValue || conversion.StartTime == ExtensionMethods.MinValueUtc())
                        command.Parameters.Add("startTime", System.DBNull.Value);
                    else
                        command.Parameters.Add("startTime", conversion.StartTime);

                    if (conversion.EndTime == DateTime.MinValue || conversion.EndTime == ExtensionMethods.MinValueUtc())
                        command.Parameters.Add("endTime", System.DBNull.Value);
                    else
                        command.Parameters.Add("endTime", conversion.EndTime);

                    command.Parameters.Add("progress", conversion.Progress);
                    command.Parameters.Add("status", conversion.Status);
                    command.Parameters.Add("sourceType", conversion.SourceType);
                    command.Parameters.Add("comment", conversion.Comment);
                    // The id is written as an Int64; createConversionFromDataReader casts the
                    // column back with (UInt64) on read.
                    command.Parameters.Add("targetPersistentID", (Int64)conversion.TargetPersistentID);
                    command.Parameters.Add("DVDID", conversion.DVDID);
                    command.Parameters.Add("destination", conversion.Destination);
                    command.Parameters.Add("flags", conversion.Flags);                    
                    command.Parameters.Add("profile", conversion.Profile);

                    command.ExecuteNonQuery();
                }

                HomeServerService.NotifyConversionChanged(Common.Action.ADD,conversion);
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Error in add conversion " + e.ToString());
            }
        }

        /// <summary>
        /// Rows are matched on Guid alone, and Source and Title are never changed. The affected row
        /// count is not checked, so an unknown Guid changes nothing but still sends the UPDATE
        /// notice.
        /// </summary>
        public void UpdateConversion(Conversion conversion)
        {
            // Update the other fields
            try
            {
                using (SqlCeCommand command = new SqlCeCommand("UPDATE Conversions SET Engine = @engine, "
                                                              + "StartTime = @startTime, EndTime = @endTime, Progress = @progress"
                                                              + ", Status = @status, Destination=@destination, SourceType = @sourceType, Comment = @comment, TargetPersistentID = @targetPersistentID, DVDID = @DVDID, Flags = @flags, Profile = @profile "
                                                              + "WHERE Guid = @guid", Connection))
                {
                    command.Parameters.Add("guid", conversion.Guid);

                    command.Parameters.Add("engine", conversion.Engine);

                    // All the new parameters
                    if (conversion.StartTime == DateTime.MinValue || conversion.StartTime == ExtensionMethods.MinValueUtc())
                        command.Parameters.Add("startTime", System.DBNull.Value);
                    else
                        command.Parameters.Add("startTime", conversion.StartTime);

                    if (conversion.EndTime == DateTime.MinValue || conversion.EndTime == ExtensionMethods.MinValueUtc())
                        command.Parameters.Add("endTime", System.DBNull.Value);
                    else
                        command.Parameters.Add("endTime", conversion.EndTime);
                    
                    command.Parameters.Add("progress", conversion.Progress);
                    command.Parameters.Add("status", conversion.Status);
                    command.Parameters.Add("destination", conversion.Destination);
                    
                    command.Parameters.Add("sourceType", conversion.SourceType);
                    command.Parameters.Add("comment", conversion.Comment);
                    command.Parameters.Add("targetPersistentID", (Int64)conversion.TargetPersistentID);
                    command.Parameters.Add("DVDID", conversion.DVDID);
                    command.Parameters.Add("flags", conversion.Flags);

                    command.Parameters.Add("profile", conversion.Profile);

                    command.ExecuteNonQuery();                    
                }


                HomeServerService.NotifyConversionChanged(Common.Action.UPDATE,conversion);
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Error in update conversion" + e.ToString());
            }

        }

        /// <summary>
        /// The lock on this instance keeps this method and DeleteConversion from running at the
        /// same time. Insert and update do not take it. The CLEAR notice carries no conversion.
        /// </summary>
        public void DeleteAllConversions()
        {
            Logger.LogVerbose("Clearing conversions..");
            lock (this)
            {
                try
                {
                    using (SqlCeCommand command = new SqlCeCommand("DELETE FROM Conversions", Connection))
                    {
                        command.ExecuteNonQuery();

                    }
                    HomeServerService.NotifyConversionChanged(Common.Action.CLEAR,null);
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Error in clear conversions" + e.ToString());
                }
            }
            // This line is logged whether or not the delete succeeded.
            Logger.LogVerbose("Clear conversions..");
            return;
        }

        /// <summary>
        /// Takes the same lock as DeleteAllConversions.
        /// </summary>
        public void DeleteConversion(String guid)
        {
            Logger.LogVerbose("Removing conversion with hash: " + guid);
            lock (this)
            {
                try
                {
                    // We need this to notify the clients about the removed conversion
                    Conversion conversion = GetConversionByGuid(guid);

                    using (SqlCeCommand command = new SqlCeCommand("DELETE FROM Conversions WHERE Guid=@guid", Connection))
                    {
                        command.Parameters.Add("guid", guid);
                        command.ExecuteNonQuery();                        
                    }
                    // GetConversionByGuid returns null for an unknown Guid, so this REMOVE notice
                    // can carry null while the DELETE affects no rows.
                    HomeServerService.NotifyConversionChanged(Common.Action.REMOVE,conversion);
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Error in remove conversions" + e.ToString());
                }
            }
            Logger.LogVerbose("Removed conversion..");
            return;
        }

        #region Get the conversions

        /// <summary>
        /// Maps the current row of a result set to a Conversion, looking up each column by name, so
        /// every SELECT that uses it must list all these columns. Source, Destination, Title,
        /// Progress, Engine, Status and SourceType are read without a null check. A NULL in any of
        /// them throws, and the caller's catch then ends the whole read, keeping only the rows
        /// mapped so far.
        /// </summary>
        private Conversion createConversionFromDataReader(SqlCeResultSet reader)
        {
            Conversion c = new Conversion();

            c.Source = reader.GetString(reader.GetOrdinal("Source"));
            c.Destination = reader.GetString(reader.GetOrdinal("Destination"));
            c.Title = reader.GetInt32(reader.GetOrdinal("Title"));

            // Make sure that they are not null
            if (reader[reader.GetOrdinal("Flags")] is DBNull)
                c.Flags = 0;
            else
                c.Flags = (Conversion.ConversionFlags)reader.GetInt32(reader.GetOrdinal("Flags"));

            if (reader[reader.GetOrdinal("Profile")] is DBNull)
                c.Profile = "";
            else
                c.Profile = reader.GetString(reader.GetOrdinal("Profile"));

            if(reader[reader.GetOrdinal("Guid")] is DBNull)
                c.Guid = "";
            else
                c.Guid = reader.GetString(reader.GetOrdinal("Guid"));

            if(reader[reader.GetOrdinal("DVDID")] is DBNull)
                c.DVDID = "";
            else
                c.DVDID = reader.GetString(reader.GetOrdinal("DVDID"));

            // Must have a progress
            c.Progress = reader.GetInt32(reader.GetOrdinal("Progress"));
            c.Engine = (Conversion.Engines)reader.GetInt32(reader.GetOrdinal("Engine"));
            c.Status = (Conversion.Statuses)reader.GetInt32(reader.GetOrdinal("Status"));

            if (reader[reader.GetOrdinal("Comment")] is DBNull)
                c.Comment = "";
            else
                c.Comment = reader.GetString(reader.GetOrdinal("Comment"));

            if (reader[reader.GetOrdinal("TargetPersistentID")] is DBNull)
                c.TargetPersistentID = 0;
            else
                c.TargetPersistentID = (UInt64)reader.GetInt64(reader.GetOrdinal("TargetPersistentID"));

            c.SourceType = (Conversion.Sources)reader.GetInt32(reader.GetOrdinal("SourceType"));

            // NULL times become the UTC minimum, one of the two values that insert and update
            // treat as "not set".
            if (reader[reader.GetOrdinal("StartTime")] is DBNull)
                c.StartTime = ExtensionMethods.MinValueUtc();
            else
                c.StartTime = reader.GetDateTime(reader.GetOrdinal("StartTime"));

            if (reader[reader.GetOrdinal("EndTime")] is DBNull)
                c.EndTime = ExtensionMethods.MinValueUtc();
            else
                c.EndTime = reader.GetDateTime(reader.GetOrdinal("EndTime"));
            
            return c;
        }

        // Return all the conversions
        public List<Conversion> GetAllConversions()
        {
            // An empty source and a title of -1 switch off both filters in QueryConversions, so
            // this returns every row ordered by StartTime.
            return QueryConversions("", -1);
        }

        // Returns a converions given a source
        public List<Conversion> GetConversionsByFilter(String source)
        {
            // A title of -1 switches off the title filter. Passing an empty source switches off
            // the source filter too and returns every row.
            return QueryConversions(source, -1);
        }

        // Should return a list of conversions given a status
        // with a limit
        public List<Conversion> GetConversionsByStatus(Conversion.Statuses status, int limit)
        {
            // A limit above zero adds TOP (n) to the query; zero or a negative value means no
            // limit. For example, limit 1 builds "SELECT TOP (1) Guid, ..." and returns only the
            // row that sorts first by StartTime.
            List<Conversion> conversions = new List<Conversion>();
            try
            {
                using (SqlCeCommand command = new SqlCeCommand("SELECT " + (limit > 0 ? "TOP (" + limit + ") " : "") + "Guid, Source,Destination, Profile, Progress, Title, Engine, StartTime, EndTime, Status, TargetPersistentID, SourceType, Comment, DVDID, Flags"
                                                               + " FROM Conversions "
                                                               + " WHERE Status=@status"
                                                               + " ORDER BY StartTime ", Connection))
                {
                    command.Parameters.AddWithValue("status", status);

                    using (SqlCeResultSet reader = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                conversions.Add(createConversionFromDataReader(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Error in GetConversions " + e.ToString());
            }
            return conversions;

        }

        /// <summary>
        /// Asks for a single row, so the result is the earliest match by StartTime. It returns null
        /// when nothing matches or the query failed.
        /// </summary>
        public Conversion GetFirstConversionByStatus(Conversion.Statuses status)
        {
            List<Conversion> conversions = GetConversionsByStatus(status, 1);
            if (conversions != null && conversions.Count > 0)
                return conversions[0];
            else return null;
        }

        /// <summary>
        /// The query has no ORDER BY, so when several rows share the source, the one returned is
        /// the first the result set yields. Every match is still read into the list.
        /// </summary>
        public Conversion FindConversion(String source)
        {
            List<Conversion> conversions = new List<Conversion>();
            try
            {
                String stringCommand = "SELECT Guid, Source,Destination, Progress, Profile, Title, Engine, StartTime, EndTime, Status, TargetPersistentID, SourceType, Comment, DVDID, Flags"
                       + " FROM Conversions "
                       + " WHERE Source=@source ";


                using (SqlCeCommand command = new SqlCeCommand(stringCommand, Connection))
                {
                    command.Parameters.Add("source", source);

                    using (SqlCeResultSet reader = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                conversions.Add(createConversionFromDataReader(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Error in GetConversions " + e.ToString());
            }

            if (conversions.Count == 0)
                return null;
            else return conversions[0];
        }
        
        /// <summary>
        /// Returns from inside the loop on the first row; the using blocks still dispose the reader
        /// and the command. It returns null when no row matches or an error was logged.
        /// </summary>
        public Conversion GetConversionByGuid(String guid)
        {
            List<Conversion> conversions = new List<Conversion>();
            try
            {
                String stringCommand = "SELECT Guid, Source,Destination, Progress, Profile, Title, Engine, StartTime, EndTime, Status, TargetPersistentID, SourceType, Comment, DVDID, Flags"
                       + " FROM Conversions "
                       + " WHERE Guid=@guid ";


                using (SqlCeCommand command = new SqlCeCommand(stringCommand, Connection))
                {
                    command.Parameters.Add("guid", guid);

                    using (SqlCeResultSet reader = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                return createConversionFromDataReader(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Error in GetConversions " + e.ToString());
            }

            return null;
        }

        public List<Conversion> QueryConversions(String source, int title)
        {
            List<Conversion> conversions = new List<Conversion>();
            try
            {
                String stringCommand = "SELECT Guid, Source,Progress, Destination, Profile, Title, Engine, StartTime, EndTime, Status, TargetPersistentID, SourceType, Comment, DVDID, Flags"
                                                               + " FROM Conversions WHERE ("
                                                               + (source == "" ? "1=1 OR " : "")
                                                               + "Source=@source) AND ("
                                                               + (title == -1 ? "1=1 OR " : "")
                                                               + "Title=@title) ORDER BY StartTime ";


                using (SqlCeCommand command = new SqlCeCommand(stringCommand, Connection))
                {
                    command.Parameters.Add("source", source);
                    command.Parameters.Add("title", title);
                    using (SqlCeResultSet reader = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                conversions.Add(createConversionFromDataReader(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Error in GetConversions " + e.ToString());
            }
            // When an exception was caught, this holds whatever rows were mapped before it.
            return conversions;
        }
        #endregion
    }
}
