/*
 * Keeps a registry of SQL Server Compact stores and runs engine-level create, compact and repair
 * on the configured cache file. Each instance adds itself to a shared static list when
 * constructed, so ConnectAll and CloseAll can open or close every store in construction order.
 * Connect opens the instance connection and then runs UpgradeSchema under a lock on the instance.
 * Derived stores can use the existence checks, ExecuteScript and the version helpers to decide
 * when to upgrade and to record the result.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using elnoTo.Common;

namespace elnoTo
{
    /// <summary>
    /// Base for stores that share one connection string; derived classes supply the schema and
    /// readiness by overriding UpgradeSchema and IsReady.
    /// </summary>
    class SqlCeDatabase
    {
        protected SqlCeDatabase()
        {
            // The lock guards the shared list while instances are added; ConnectAll and CloseAll
            // read it without this lock.
            lock (instances)
            {
                instances.Add(this);
            }
        }

        public static List<SqlCeDatabase> Instances
        {
            get
            {
                return instances;
            }
        }


        private SqlCeConnection connection = null;
        protected SqlCeConnection Connection
        {
            get
            {
                return connection;
            }
        }

        public static void ConnectAll()
        {
            foreach (var database in Instances)
            {
                database.Connect();
            }
        }

        public static void CloseAll ()
        {
            foreach (var database in Instances)
            {
                database.Disconnect();
            }
        }

        /// <summary>
        /// A second call does nothing, because the field is set to null after close and dispose.
        /// </summary>
        public void Disconnect()
        {
            if (Connection != null)
            {
                Connection.Close();
                Connection.Dispose();

                connection = null;
            }
        }

        /// <summary>
        /// Does nothing when the file is missing; Repair errors reach the caller.
        /// </summary>
        public static void RepairDatabase(string path)
        {
            if (File.Exists(path))
            {
                // Builds the connection string by putting the path, 2048 and a cached string into
                // a cached format.
                string connectionString = string.Format(EmbeddedResourceLoader.GetCachedString(27617), path, 2048, EmbeddedResourceLoader.GetCachedString(7207));

                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(27433));

                SqlCeEngine engine = new SqlCeEngine(connectionString);
                // A null first argument gives no separate destination, so the repair works on the
                // file named in the engine's connection string.
                engine.Repair(null, RepairOption.RecoverAllPossibleRows);

                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(7642));
                return;
            }
        }

        /// <summary>
        /// Errors are logged, not thrown, so callers carry on after a failed compact.
        /// </summary>
        public static void CompactDatabase()
        {
            if (File.Exists(ConfigurationStatic.CacheFile))
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(27470));

                try
                {
                    SqlCeEngine engine = new SqlCeEngine(ConfigurationStatic.ConnectionString);
                    engine.Compact(null);
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(27293));
                }
                catch (Exception e)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(27266) + e.ToString());
                }
            }
        }

        /// <summary>
        /// Runs only when the cache file is missing; creation errors reach the caller.
        /// </summary>
        public static void CreateDatabase ()
        {
            if (File.Exists(ConfigurationStatic.CacheFile) == false)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(27348));

                new SqlCeEngine(ConfigurationStatic.ConnectionString).CreateDatabase();
            }
        }

        /// <summary>
        /// Entries are added by the constructor and never removed, so the list keeps every instance
        /// made.
        /// </summary>
        private static readonly List<SqlCeDatabase> instances = new List<SqlCeDatabase>();

        /// <summary>
        /// Doubles single quotes so a name like O'Brien becomes O''Brien inside a quoted SQL
        /// literal; null stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public bool TableExists (string tableName)
        {
            try
            {
                // The escaped name goes between two cached fragments to form the query.
                var query = EmbeddedResourceLoader.GetCachedString(27149) + EscapeSql(tableName) + EmbeddedResourceLoader.GetCachedString(21911);
                
                using (var command = new SqlCeCommand(query, Connection))
                {
                    // Convert.ToString turns a null or DBNull scalar into an empty string, so a
                    // query that finds no row returns false.
                    string retrieve = Convert.ToString(command.ExecuteScalar());

                    return retrieve != "";
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(27207) + tableName + EmbeddedResourceLoader.GetCachedString(27233) + e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Works like TableExists, but matches a table and column name pair.
        /// </summary>
        public bool ExistsByColumn (string tableName, string columnName)
        {
            try
            {
                var query = EmbeddedResourceLoader.GetCachedString(27237) + EscapeSql(tableName) + EmbeddedResourceLoader.GetCachedString(27101) + EscapeSql(columnName) + EmbeddedResourceLoader.GetCachedString(27079);

                using (var command = new SqlCeCommand(query, Connection))
                {
                    var result = Convert.ToString(command.ExecuteScalar());
                    return result != "";
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(27076) + tableName + EmbeddedResourceLoader.GetCachedString(27233) + e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Works like ExistsByColumn, with a key name in place of the column name.
        /// </summary>
        public bool ExistsByKey (string tableName, string keyName)
        {
            try
            {
                var query = EmbeddedResourceLoader.GetCachedString(27109) + EscapeSql(tableName) + EmbeddedResourceLoader.GetCachedString(26959) + EscapeSql(keyName) + EmbeddedResourceLoader.GetCachedString(27079);

                using (var command = new SqlCeCommand(query, Connection))
                {
                    var result = Convert.ToString(command.ExecuteScalar());
                    return result != "";
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(26997) + tableName + EmbeddedResourceLoader.GetCachedString(27233) + e.ToString());
                return false;
            }
        }

        /// <summary>Creates or upgrades the store's tables; Connect runs it once the connection is open.</summary>
        public virtual void UpgradeSchema()
        {
        }

        /// <summary>
        /// The base is never ready; derived stores override this.
        /// </summary>
        public virtual bool IsReady
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Weights the first four dot-separated parts by 10^13, 10^9, 10^6 and 10^3. For example,
        /// parts 1, 2, 3 and 4 give 10002003004000. Numbers keep version order only while the
        /// second part stays below 10000 and the third and fourth stay below 1000. A part that is
        /// not a number makes Convert throw.
        /// </summary>
        public static ulong ParseVersion (string version)
        {
            if (version != null && version != "")
            {
                // A cached suffix is added before splitting, so the four parts are read from the
                // extended string.
                version += EmbeddedResourceLoader.GetCachedString(26762);
                var parts = version.Split('.');
                return Convert.ToUInt64(parts[0]) * 10000000000000UL +
                    Convert.ToUInt64(parts[1]) * 1000000000UL +
                    Convert.ToUInt64(parts[2]) * 1000000UL +
                    Convert.ToUInt64(parts[3]) * 1000UL;
            }

            // Null or empty input gives 0, which IsUpdateRequired treats as no stored version.
            return 0UL;
        }

        /// <summary>
        /// Returns true when there is no stored version, when it parses to 0, or when it is lower
        /// than the given version.
        /// </summary>
        protected bool IsUpdateRequired(string version)
        {
            var storedVersion = ServerState.Config.GetParameter(ParameterNames.DatabaseVersion);

            if (storedVersion == null)
            {
                return true;
            }

            ulong stored = ParseVersion(storedVersion);
            if (stored == 0)
            {
                return true;
            }

            return stored < ParseVersion(version);
        }

        public void SaveVersion()
        {
            // Stores the parsed number as text, not the dotted version string.
            ServerState.Config.SetParameter(ParameterNames.DatabaseVersion, ParseVersion(ConfigurationStatic.Version).ToString());
        }

        /// <summary>
        /// Each call creates a new connection and assigns it to the field.
        /// </summary>
        public virtual void Connect()
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                connection = new System.Data.SqlServerCe.SqlCeConnection(ConfigurationStatic.ConnectionString);
                if (connection.State == System.Data.ConnectionState.Closed)
                {
                    connection.Open();
                }
                // UpgradeSchema runs while this thread holds the monitor, so a call to
                // ExecuteScript from inside it enters again without blocking, since Monitor allows
                // the same thread to re-enter.
                UpgradeSchema();
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        protected void ExecuteScript (string script)
        {
            System.Threading.Monitor.Enter(this);
            try
            {                
                // Splits on a cached separator and drops empty pieces, so a trailing separator
                // adds no empty statement.
                var parts = script.Split(new string[] { EmbeddedResourceLoader.GetCachedString(26759) },
                    StringSplitOptions.RemoveEmptyEntries);

                foreach (var statement in parts)
                {
                    try
                    {
                        // Each statement gets its own short-lived connection, separate from the
                        // instance connection.
                        using (var scriptConnection = new SqlCeConnection(ConfigurationStatic.ConnectionString))
                        {
                            using (var command = new SqlCeCommand(statement, scriptConnection))
                            {
                                if (scriptConnection.State == System.Data.ConnectionState.Closed)
                                {
                                    scriptConnection.Open();
                                }
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed statement is logged with the whole script and the loop
                        // continues, so the statements after it still run.
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(26756) + script + EmbeddedResourceLoader.GetCachedString(26792) + e.ToString());
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
    }
}
