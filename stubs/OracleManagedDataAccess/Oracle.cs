// Stands in for Oracle.ManagedDataAccess.Client (ODP.NET managed; only the .NET Core package is
// served, not the net48 one). Called members only: OracleConnection(string), OracleCommand(string).
// No Oracle wire protocol here: opening a connection fails with NotSupportedException, which the
// callers catch like any connection error.
namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleConnection : StandIns.StandInConnection
    {
        public OracleConnection(string connectionString) : base(connectionString, "Oracle") { }
    }

    public sealed class OracleCommand : StandIns.StandInCommand
    {
        public OracleCommand(string commandText) : base(commandText) { }
    }
}
