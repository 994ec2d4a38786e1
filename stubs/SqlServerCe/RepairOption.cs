// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe.RepairOption): what SqlCeEngine.Repair keeps.
namespace System.Data.SqlServerCe
{
    /// <summary>
    /// SQL Server Compact also has DeleteCorruptedRows and RecoverCorruptedRows; this stub lacks
    /// them.
    /// </summary>
    public enum RepairOption
    {
        /// <summary>Keep every row that can still be read.</summary>
        RecoverAllPossibleRows = 2
    }
}
