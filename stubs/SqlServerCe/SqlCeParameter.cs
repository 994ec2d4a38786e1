// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe.SqlCeParameter): a named value of a command,
// handed to SQLite (Mono.Data.Sqlite) when the command runs.
namespace System.Data.SqlServerCe
{
    public sealed class SqlCeParameter
    {
        internal SqlCeParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        internal string ParameterName { get; private set; }

        internal object Value { get; private set; }
    }
}
