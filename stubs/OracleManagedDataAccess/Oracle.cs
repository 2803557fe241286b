// Stands in for Oracle.ManagedDataAccess.Client (ODP.NET managed; only the .NET Core package is
// served, not the net48 one). Called members only: OracleConnection(string), CreateCommand(), OracleCommand(string),
// ExecuteReader(), OracleDataReader (the ADO.NET reader members), OracleException.
// No Oracle wire protocol here: opening a connection fails with NotSupportedException, which the
// callers catch like any connection error.
namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleConnection : StandIns.StandInConnection
    {
        public OracleConnection(string connectionString) : base(connectionString, "Oracle") { }

        public new OracleCommand CreateCommand() => new OracleCommand(null) { Connection = this };
    }

    public sealed class OracleCommand : StandIns.StandInCommand
    {
        public OracleCommand(string commandText) : base(commandText) { }

        /// <summary>Fails like every command here: a connection never opens.</summary>
        public new OracleDataReader ExecuteReader() => throw new System.InvalidOperationException("connection is not open");
    }

    /// <summary>The rows of a query, read through the ADO.NET reader members; none exists here (no command runs).</summary>
    public abstract class OracleDataReader : System.Data.Common.DbDataReader
    {
        private protected OracleDataReader() { }
    }

    /// <summary>An error the Oracle server reports; never raised here (no Oracle wire protocol).</summary>
    public sealed class OracleException : System.Data.Common.DbException
    {
        private OracleException() { }
    }
}
