// Stands in for System.Data.SqlServerCe (SQL Server Compact, not served by any registry).
// Called members only: SqlCeConnection(string), SqlCeCommand(string). The SQL CE engine is a
// Windows-only native library; opening a connection here fails with NotSupportedException, which
// the callers catch like any connection error.
namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : StandIns.StandInConnection
    {
        public SqlCeConnection(string connectionString) : base(connectionString, "SQL Server Compact") { }
    }

    public sealed class SqlCeCommand : StandIns.StandInCommand
    {
        public SqlCeCommand(string commandText) : base(commandText) { }
    }
}
