// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe.SqlCeResultSet): the rows a query returned.
// The rows are read from SQLite into memory when the query runs, then read forward with Read() and the typed getters.
// As in SQL Server Compact, a typed getter on a NULL value throws (SqlNullValueException).
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeResultSet : IDisposable
    {
        private readonly string[] names;
        private readonly List<object[]> rows = new List<object[]>();
        private int position = -1;

        internal SqlCeResultSet(SqliteDataReader reader)
        {
            names = new string[reader.FieldCount];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = reader.GetName(i);
            }
            while (reader.Read())
            {
                object[] row = new object[names.Length];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = ReadValue(reader, i);
                }
                rows.Add(row);
            }
        }

        public bool HasRows
        {
            get { return rows.Count > 0; }
        }

        public bool Read()
        {
            if (position < rows.Count)
            {
                position++;
            }
            return position < rows.Count;
        }

        public object this[int ordinal]
        {
            get { return Value(ordinal); }
        }

        public int GetOrdinal(string name)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException(name);
        }

        public bool IsDBNull(int ordinal)
        {
            return Value(ordinal) is DBNull;
        }

        /// <summary>
        /// These getters convert what SQLite gave, unlike SQL Server Compact, whose typed getters
        /// convert nothing and throw InvalidCastException when the column holds another type; here
        /// an integer column read with GetString gives its digits, and a text value "42" read with
        /// GetInt32 gives 42.
        /// </summary>
        public string GetString(int ordinal)
        {
            return Convert.ToString(NotNull(ordinal), CultureInfo.InvariantCulture);
        }

        public int GetInt32(int ordinal)
        {
            return Convert.ToInt32(NotNull(ordinal), CultureInfo.InvariantCulture);
        }

        public long GetInt64(int ordinal)
        {
            return Convert.ToInt64(NotNull(ordinal), CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(int ordinal)
        {
            return Convert.ToBoolean(NotNull(ordinal), CultureInfo.InvariantCulture);
        }

        public DateTime GetDateTime(int ordinal)
        {
            return Convert.ToDateTime(NotNull(ordinal), CultureInfo.InvariantCulture);
        }

        /// <summary>Copies bytes of a binary value into buffer; with a null buffer, returns the value's length.</summary>
        public long GetBytes(int ordinal, long dataIndex, byte[] buffer, int bufferIndex, int length)
        {
            byte[] data = NotNull(ordinal) as byte[];
            if (data == null)
            {
                throw new InvalidCastException("The value is not binary.");
            }
            if (buffer == null)
            {
                return data.Length;
            }
            long count = Math.Max(0, Math.Min(length, data.Length - dataIndex));
            Array.Copy(data, dataIndex, buffer, bufferIndex, count);
            return count;
        }

        public void Dispose()
        {
            rows.Clear();
        }

        private object Value(int ordinal)
        {
            if (position < 0 || position >= rows.Count)
            {
                throw new InvalidOperationException("No data exists for the row/column.");
            }
            return rows[position][ordinal];
        }

        private object NotNull(int ordinal)
        {
            object value = Value(ordinal);
            if (value is DBNull)
            {
                throw new SqlNullValueException();
            }
            return value;
        }

        /// <summary>A value as its declared column type gives it (datetime as DateTime, bit as bool, ...).</summary>
        private static object ReadValue(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return DBNull.Value;
            }
            try
            {
                return reader.GetValue(i);
            }
            catch (FormatException)
            {
                return reader.GetString(i);
            }
        }
    }
}
