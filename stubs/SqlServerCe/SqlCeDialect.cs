// Part of the stand-in for Microsoft SQL Server Compact: where SQL Server Compact's SQL means something SQLite reads
// differently, the statement is translated before SQLite runs it, so the program's SQL stays as it is:
//  - SELECT TOP n / TOP (n) becomes LIMIT n;
//  - INFORMATION_SCHEMA.TABLES, COLUMNS and INDEXES become look-ups in SQLite's catalogue;
//  - text columns created by CREATE TABLE / ALTER TABLE compare case-insensitively (COLLATE NOCASE), as in SQL
//    Server Compact, whose default collation ignores case.
// Parameter values are handed over as SQL Server Compact stores them (enums as numbers, unsigned as signed).
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeDialect
    {
        private static readonly Regex SelectTop = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))\s*", RegexOptions.IgnoreCase);
        private static readonly Regex SchemaDefinition = new Regex(@"^\s*(CREATE\s+TABLE|ALTER\s+TABLE)\b", RegexOptions.IgnoreCase);
        private static readonly Regex TextType = new Regex(@"(?<=[\w\]""]\s+)(?<!\b(ADD|COLUMN)\s+)\b(nvarchar|varchar|nchar|char|ntext|text)\b(?>(\s*\(\s*(\d+|max)\s*\))?)(?!\s*COLLATE)", RegexOptions.IgnoreCase);
        private static readonly Regex InformationSchema = new Regex(@"\bINFORMATION_SCHEMA\s*\.\s*(TABLES|COLUMNS|INDEXES)\b", RegexOptions.IgnoreCase);

        private const string Tables =
            "(SELECT name COLLATE NOCASE AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%')";

        /// <summary>
        /// DATA_TYPE is the declared type as written, length included (nvarchar(100)), whereas SQL
        /// Server Compact gives the bare type name.
        /// </summary>
        private const string Columns =
            "(SELECT m.name COLLATE NOCASE AS TABLE_NAME, p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.type AS DATA_TYPE, " +
            "CASE p.\"notnull\" WHEN 0 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE, p.dflt_value AS COLUMN_DEFAULT " +
            "FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite_%')";

        private const string Indexes =
            "(SELECT m.name COLLATE NOCASE AS TABLE_NAME, 'PK_' || m.name AS INDEX_NAME, p.name COLLATE NOCASE AS COLUMN_NAME, 1 AS PRIMARY_KEY, 1 AS \"UNIQUE\" " +
            "FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite_%' AND p.pk > 0 " +
            "UNION ALL SELECT m.name, il.name, ii.name, 0, il.\"unique\" " +
            "FROM sqlite_master m JOIN pragma_index_list(m.name) il JOIN pragma_index_info(il.name) ii WHERE m.type = 'table' AND il.origin <> 'pk')";

        public static string Translate(string sql)
        {
            Match top = SelectTop.Match(sql);
            if (top.Success)
            {
                string limit = top.Groups[2].Success ? top.Groups[2].Value : top.Groups[3].Value;
                sql = top.Groups[1].Value + sql.Substring(top.Length);
                sql = sql.TrimEnd().TrimEnd(';').TrimEnd() + " LIMIT " + limit;
            }
            if (SchemaDefinition.IsMatch(sql))
            {
                sql = TextType.Replace(sql, match => match.Value + " COLLATE NOCASE");
            }
            return InformationSchema.Replace(sql, match =>
            {
                switch (match.Groups[1].Value.ToUpperInvariant())
                {
                    case "TABLES":
                        return Tables;
                    case "COLUMNS":
                        return Columns;
                    default:
                        return Indexes;
                }
            });
        }

        /// <summary>SQL Server Compact takes parameter names with or without the '@'.</summary>
        public static string ParameterName(string name)
        {
            if (string.IsNullOrEmpty(name) || name[0] == '@' || name[0] == ':' || name[0] == '$')
            {
                return name;
            }
            return "@" + name;
        }

        public static object ParameterValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value);
            }
            if (value is ulong)
            {
                return unchecked((long)(ulong)value);
            }
            if (value is uint)
            {
                return (long)(uint)value;
            }
            return value;
        }
    }
}
