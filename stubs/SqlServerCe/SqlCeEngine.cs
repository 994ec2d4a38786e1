// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe.SqlCeEngine): creates, compacts and repairs a
// database file, here a SQLite database (through Mono.Data.Sqlite).
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        private static readonly Regex CreateStatement = new Regex(@"^\s*CREATE\s+(UNIQUE\s+)?(TABLE|INDEX)\s+(IF\s+NOT\s+EXISTS\s+)?", RegexOptions.IgnoreCase);

        private readonly string dataSource;

        public SqlCeEngine(string connectionString)
        {
            dataSource = SqlCeConnection.GetDataSource(connectionString);
        }

        /// <summary>Creates a new, empty database file; like SQL Server Compact, it fails when the file exists.</summary>
        public void CreateDatabase()
        {
            if (File.Exists(dataSource))
            {
                throw new IOException("The database file already exists: " + dataSource);
            }
            lock (SqlCeConnection.LockFor(dataSource))
            {
                using (SqliteConnection sqlite = SqlCeConnection.OpenSqlite(dataSource))
                using (SqliteCommand command = new SqliteCommand("PRAGMA user_version = 1", sqlite))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Reclaims unused space; into a new file when destConnectionString names another file, else in place.</summary>
        public void Compact(string destConnectionString)
        {
            string destination = string.IsNullOrEmpty(destConnectionString) ? dataSource : SqlCeConnection.GetDataSource(destConnectionString);
            bool inPlace = Path.GetFullPath(destination) == Path.GetFullPath(dataSource);
            lock (SqlCeConnection.LockFor(dataSource))
            using (SqliteConnection sqlite = OpenExisting())
            {
                Run(sqlite, inPlace ? "VACUUM" : "VACUUM INTO '" + destination.Replace("'", "''") + "'");
            }
        }

        /// <summary>
        /// Checks the database and, when it is damaged, rebuilds it from every row that can still be read (into the file
        /// destConnectionString names, or in place). Fails when the file is not a database.
        /// </summary>
        public void Repair(string destConnectionString, RepairOption options)
        {
            string destination = string.IsNullOrEmpty(destConnectionString) ? dataSource : SqlCeConnection.GetDataSource(destConnectionString);
            lock (SqlCeConnection.LockFor(dataSource))
            {
                string rebuilt = destination + ".repair";
                using (SqliteConnection sqlite = OpenExisting())
                {
                    string check = Convert.ToString(Scalar(sqlite, "PRAGMA integrity_check"));
                    if (check == "ok")
                    {
                        Run(sqlite, "REINDEX");
                        if (Path.GetFullPath(destination) != Path.GetFullPath(dataSource))
                        {
                            Run(sqlite, "VACUUM INTO '" + destination.Replace("'", "''") + "'");
                        }
                        return;
                    }
                    if (File.Exists(rebuilt))
                    {
                        File.Delete(rebuilt);
                    }
                    Run(sqlite, "ATTACH DATABASE '" + rebuilt.Replace("'", "''") + "' AS rebuilt");
                    List<string[]> objects = new List<string[]>();
                    using (SqliteCommand command = new SqliteCommand("SELECT type, name, sql FROM sqlite_master WHERE type IN ('table', 'index') AND sql IS NOT NULL AND name NOT LIKE 'sqlite_%' ORDER BY CASE type WHEN 'table' THEN 0 ELSE 1 END", sqlite))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            objects.Add(new string[] { reader.GetString(0), reader.GetString(1), reader.GetString(2) });
                        }
                    }
                    foreach (string[] item in objects)
                    {
                        Match create = CreateStatement.Match(item[2]);
                        Run(sqlite, item[2].Substring(0, create.Length) + "rebuilt." + item[2].Substring(create.Length));
                        if (item[0] == "table")
                        {
                            CopyRows(sqlite, item[1]);
                        }
                    }
                    Run(sqlite, "DETACH DATABASE rebuilt");
                }
                SqliteConnection.ClearAllPools();
                File.Copy(rebuilt, destination, true);
                File.Delete(rebuilt);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Copies a table's rows into the rebuilt database: all at once, or row by row past the damaged ones, up from the
        /// first row and then down from the last: a page whose cell pointers are broken can answer a rowid already passed,
        /// and the rows beyond it are read from the other end.
        /// </summary>
        private static void CopyRows(SqliteConnection sqlite, string table)
        {
            string quoted = "\"" + table.Replace("\"", "\"\"") + "\"";
            try
            {
                // not the bare SELECT *, which SQLite copies as the stored records, a damaged page's garbage with them
                Run(sqlite, "INSERT INTO rebuilt." + quoted + " SELECT * FROM main." + quoted + " WHERE 1");
                return;
            }
            catch (SqliteException)
            {
            }
            Run(sqlite, "DELETE FROM rebuilt." + quoted);
            long low = long.MinValue, high = long.MaxValue;
            for (int pass = 0; pass < 2; pass++)
            {
                while (true)
                {
                    object next;
                    try
                    {
                        next = Scalar(sqlite, pass == 0 ? "SELECT MIN(rowid) FROM main." + quoted + " WHERE rowid > " + low : "SELECT MAX(rowid) FROM main." + quoted + " WHERE rowid < " + high);
                    }
                    catch (SqliteException)
                    {
                        break;
                    }
                    if (next == null || next is DBNull)
                    {
                        break;
                    }
                    long rowid = Convert.ToInt64(next);
                    if (rowid <= low || rowid >= high)
                    {
                        break;
                    }
                    if (pass == 0)
                    {
                        low = rowid;
                    }
                    else
                    {
                        high = rowid;
                    }
                    try
                    {
                        Run(sqlite, "INSERT INTO rebuilt." + quoted + " SELECT * FROM main." + quoted + " WHERE rowid = " + rowid);
                    }
                    catch (SqliteException)
                    {
                    }
                }
            }
        }

        private SqliteConnection OpenExisting()
        {
            if (!File.Exists(dataSource))
            {
                throw new FileNotFoundException("The database file cannot be found. Check the path to the database. [ Data Source = " + dataSource + " ]", dataSource);
            }
            return SqlCeConnection.OpenSqlite(dataSource);
        }

        private static void Run(SqliteConnection sqlite, string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, sqlite))
            {
                command.ExecuteNonQuery();
            }
        }

        private static object Scalar(SqliteConnection sqlite, string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, sqlite))
            {
                return command.ExecuteScalar();
            }
        }
    }
}
