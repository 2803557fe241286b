/*
 * Builds FirebirdClient connections to a database file served on localhost and wraps query text in
 * FirebirdClient commands. The constructor stores the file path, port and credentials. Each
 * getConnection call then formats a fresh, unopened connection from them. The static Dispose
 * clears the client's connection pools.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Data.Common;

namespace QuaneVex.Agent.Common.Database
{
    public class Firebird : Database
    {
        private string dbFile;
        private int port;
        private string password;
        private string username;
        private const int FIREBIRD_DEFAULT_PORT = 3050;

        public Firebird(string dbFile, int port, string username, string password)
        {
            this.dbFile = dbFile;
            // A port of 0 falls back to 3050; any other value, negative included, is kept as
            // given.
            if (port.Equals(string.Empty) || port.Equals(0))
                this.port = FIREBIRD_DEFAULT_PORT;
            else
                this.port = port;
            this.username = username;
            this.password = password;
        }

        private FbConnection setupConnection(string dbFile, int port, string username, string password)
        {
            string connectionString = string.Empty;
            // Credentials are left out only when both user name and password are null or empty; if
            // just one is set, both go in, with the missing one formatted as an empty value.
            if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
            {
                // The file path is prefixed with localhost:, so it names a file on the host this
                // code runs on; for example C:\data\db.fdb becomes
                // Database=localhost:C:\data\db.fdb.
                connectionString = string.Format("Database=localhost:{0};" +
                                                 "DataSource=localhost;" +
                                                 "Charset=NONE;" +
                                                 "Port={1};" +
                                                 "ServerType=1;" +
                                                 "READONLY=YES;",
                                                 dbFile,
                                                 port);
            }
            else
            {
                connectionString = string.Format("User ID={0};Password={1};" +
                                                 "Database=localhost:{2};" +
                                                 "DataSource=localhost;" +
                                                 "Charset=NONE;" +
                                                 "Port={3};" +
                                                 "ServerType=1;" +
                                                 "READONLY=YES;",
                                                 username,
                                                 password,
                                                 dbFile,
                                                 port);
            }

            return new FbConnection(connectionString);
        }

        public DbConnection getConnection()
        {
            return this.setupConnection(dbFile, port, username, password);
        }

        public DbCommand getCommand(string sqlQuery)
        {
            return new FbCommand(sqlQuery);
        }

        /// <summary>
        /// It is static rather than an IDisposable member, so it must be called on the type, and
        /// any failure while clearing the pools is swallowed.
        /// </summary>
        public static void Dispose()
        {
            try
            {
                FbConnection.ClearAllPools();
            }
            catch (Exception)
            {
            }
        }
    }
}
