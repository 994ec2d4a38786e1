// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe.ResultSetOptions): how a result set may be read.
// Every result set of this stand-in is read into memory, so it can always be scrolled.
using System;

namespace System.Data.SqlServerCe
{
    [Flags]
    public enum ResultSetOptions
    {
        /// <summary>
        /// SQL Server Compact also offers Updatable and Sensitive; this stub lacks them.
        /// </summary>
        Scrollable = 1
    }
}
