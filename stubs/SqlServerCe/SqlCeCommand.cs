// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe.SqlCeCommand): one SQL statement in SQL Server
// Compact's dialect, run in SQLite. SqlCeDialect translates what SQLite would read differently.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : IDisposable
    {
        private readonly string commandText;
        private readonly SqlCeConnection connection;
        private readonly SqlCeParameterCollection parameters = new SqlCeParameterCollection();

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        public SqlCeParameterCollection Parameters
        {
            get { return parameters; }
        }

        public int ExecuteNonQuery()
        {
            lock (Connection.FileLock)
            {
                using (SqliteCommand command = CreateSqliteCommand())
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>The first column of the first row, or null when there is no row.</summary>
        public object ExecuteScalar()
        {
            lock (Connection.FileLock)
            {
                using (SqliteCommand command = CreateSqliteCommand())
                {
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// The options are ignored: unlike SQL Server Compact, whose result set can be scrollable
        /// or updatable as the options ask, this one is always a forward-only, read-only copy of
        /// every row, read in full before the reader is closed.
        /// </summary>
        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            lock (Connection.FileLock)
            {
                using (SqliteCommand command = CreateSqliteCommand())
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    return new SqlCeResultSet(reader);
                }
            }
        }

        public void Dispose()
        {
        }

        private SqlCeConnection Connection
        {
            get
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The command has no connection.");
                }
                return connection;
            }
        }

        private SqliteCommand CreateSqliteCommand()
        {
            if (string.IsNullOrEmpty(commandText))
            {
                throw new InvalidOperationException("The command text was not set.");
            }
            SqliteCommand command = new SqliteCommand(SqlCeDialect.Translate(commandText), Connection.Sqlite);
            foreach (SqlCeParameter parameter in parameters.Items)
            {
                command.Parameters.AddWithValue(SqlCeDialect.ParameterName(parameter.ParameterName), SqlCeDialect.ParameterValue(parameter.Value));
            }
            return command;
        }
    }
}
