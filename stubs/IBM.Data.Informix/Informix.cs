// Stands in for IBM.Data.Informix (the Informix .NET provider, which runs on the native IBM Informix
// Client SDK). Called members only: IfxConnection, IfxCommand, IfxDataReader. Like the provider, it
// needs the Client SDK: it speaks to the server through the SDK's Informix ODBC driver
// (System.Data.Odbc), with the provider's connection string (Host, Server, Service, Database, UID,
// Password, Protocol) turned into the driver's keywords. Without the SDK, Open() fails with the ODBC
// driver manager's error, which the callers catch like any connection error.
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;

namespace IBM.Data.Informix
{
    public sealed class IfxConnection : IDisposable
    {
        internal readonly OdbcConnection Odbc;

        public IfxConnection(string connectionString)
        {
            Odbc = new OdbcConnection(toOdbc(connectionString));
        }

        public ConnectionState State => Odbc.State;

        public void Open() => Odbc.Open();

        public void Close() => Odbc.Close();

        public void Dispose() => Odbc.Dispose();

        /// <summary>
        /// The provider's keywords as the ODBC driver names them (password is PWD); the driver of the
        /// process's bitness unless the string names one.
        /// </summary>
        private static string toOdbc(string connectionString)
        {
            var provider = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var odbc = new OdbcConnectionStringBuilder();
            foreach (string key in provider.Keys)
            {
                string name = key.Equals("password", StringComparison.OrdinalIgnoreCase) ? "PWD" : key.ToUpperInvariant();
                if (name == "DRIVER")
                    odbc.Driver = (string)provider[key];
                else
                    odbc[name] = provider[key];
            }
            if (string.IsNullOrEmpty(odbc.Driver))
                odbc.Driver = Environment.Is64BitProcess ? "IBM INFORMIX ODBC DRIVER (64-bit)" : "IBM INFORMIX ODBC DRIVER";
            return odbc.ConnectionString;
        }
    }

    public sealed class IfxCommand : IDisposable
    {
        private readonly OdbcCommand odbc;

        public IfxCommand(string commandText, IfxConnection connection)
        {
            odbc = new OdbcCommand(commandText, connection.Odbc);
        }

        public IfxDataReader ExecuteReader() => new IfxDataReader(odbc.ExecuteReader());

        public int ExecuteNonQuery() => odbc.ExecuteNonQuery();

        public void Dispose() => odbc.Dispose();
    }

    public sealed class IfxDataReader : IDisposable
    {
        private readonly OdbcDataReader odbc;

        internal IfxDataReader(OdbcDataReader reader)
        {
            odbc = reader;
        }

        public object this[int i] => odbc[i];

        public object this[string name] => odbc[name];

        public bool Read() => odbc.Read();

        public object GetValue(int i) => odbc.GetValue(i);

        public void Close() => odbc.Close();

        public void Dispose() => odbc.Dispose();
    }
}
