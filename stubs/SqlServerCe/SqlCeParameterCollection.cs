// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe.SqlCeParameterCollection): the parameters of a
// SqlCeCommand, given by name ("@name" or "name") and value.
using System.Collections.Generic;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeParameterCollection
    {
        private readonly List<SqlCeParameter> parameters = new List<SqlCeParameter>();

        internal SqlCeParameterCollection()
        {
        }

        public SqlCeParameter Add(string parameterName, object value)
        {
            SqlCeParameter parameter = new SqlCeParameter(parameterName, value);
            parameters.Add(parameter);
            return parameter;
        }

        public SqlCeParameter AddWithValue(string parameterName, object value)
        {
            return Add(parameterName, value);
        }

        internal IEnumerable<SqlCeParameter> Items
        {
            get { return parameters; }
        }
    }
}
