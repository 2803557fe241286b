// Shared by stubs/SqlServerCe and stubs/OracleManagedDataAccess (compiled into each):
// an ADO.NET connection/command pair for a database engine that this host does not have. Open()
// and the Execute* methods throw NotSupportedException naming the engine.
using System.Data;
using System.Data.Common;

namespace StandIns
{
    public abstract class StandInConnection : DbConnection
    {
        private readonly string engine;

        protected StandInConnection(string connectionString, string engine)
        {
            ConnectionString = connectionString;
            this.engine = engine;
        }

        public override string ConnectionString { get; set; }
        public override string Database => string.Empty;
        public override string DataSource => string.Empty;
        public override string ServerVersion => string.Empty;
        public override ConnectionState State => ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { }
        public override void Open() => throw new System.NotSupportedException(engine + " is not available on this host");
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new System.NotSupportedException(engine + " is not available on this host");
        protected override DbCommand CreateDbCommand() => throw new System.NotSupportedException(engine + " is not available on this host");
    }

    public abstract class StandInCommand : DbCommand
    {
        protected StandInCommand(string commandText) { CommandText = commandText; }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => null;
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { }
        public override int ExecuteNonQuery() => throw notOpen();
        public override object ExecuteScalar() => throw notOpen();
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => throw notOpen();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw notOpen();
        private System.Exception notOpen() => new System.InvalidOperationException("connection is not open");
    }
}
