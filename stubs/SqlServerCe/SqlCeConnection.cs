// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe.SqlCeConnection): a connection to a database
// file, opened in SQLite through Mono.Data.Sqlite. It takes SQL Server Compact's connection string
// ("Data Source=<file>;..."); only the Data Source is used.
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        private static readonly Dictionary<string, object> fileLocks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private readonly string dataSource;
        private SqliteConnection connection;

        public SqlCeConnection(string connectionString)
        {
            dataSource = GetDataSource(connectionString);
        }

        public ConnectionState State
        {
            get { return connection == null ? ConnectionState.Closed : connection.State; }
        }

        /// <summary>Opens the database file; like SQL Server Compact, it must exist (SqlCeEngine.CreateDatabase makes it).</summary>
        public void Open()
        {
            if (State == ConnectionState.Open)
            {
                throw new InvalidOperationException("The connection is already open.");
            }
            if (!File.Exists(dataSource))
            {
                throw new FileNotFoundException("The database file cannot be found. Check the path to the database. [ Data Source = " + dataSource + " ]", dataSource);
            }
            connection = OpenSqlite(dataSource);
        }

        public void Close()
        {
            if (connection != null)
            {
                connection.Close();
                connection.Dispose();
                connection = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        internal SqliteConnection Sqlite
        {
            get
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The connection is not open.");
                }
                return connection;
            }
        }

        /// <summary>One lock per database file: the program shares its connections between threads and opens
        /// further ones for scripts; every statement on a file runs alone.</summary>
        internal object FileLock
        {
            get { return LockFor(dataSource); }
        }

        internal static object LockFor(string path)
        {
            string key = Path.GetFullPath(path);
            lock (fileLocks)
            {
                object fileLock;
                if (!fileLocks.TryGetValue(key, out fileLock))
                {
                    fileLock = new object();
                    fileLocks.Add(key, fileLock);
                }
                return fileLock;
            }
        }

        internal static SqliteConnection OpenSqlite(string path)
        {
            SqliteConnection sqlite = new SqliteConnection("Data Source=" + path + ";Version=3;");
            sqlite.Open();
            return sqlite;
        }

        /// <summary>The file named by "Data Source" (or "DataSource") in a SQL Server Compact connection string.</summary>
        internal static string GetDataSource(string connectionString)
        {
            foreach (string part in (connectionString ?? "").Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                string key = part.Substring(0, equals).Replace(" ", "").Trim();
                if (key.Equals("DataSource", StringComparison.OrdinalIgnoreCase))
                {
                    return part.Substring(equals + 1).Trim().Trim('"', '\'');
                }
            }
            throw new ArgumentException("The connection string has no Data Source: " + connectionString);
        }
    }
}
