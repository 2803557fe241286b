using System;
using System.Data.Common;
using Oracle.ManagedDataAccess.Client;
using QuaneVex.Agents.Helpers.Databases;

namespace QuaneVex.Agents.Helpers.Databases {
    /// <summary>
    /// Oracle connection factory that connects through an explicit TCP descriptor built from host,
    /// port and service name, not through a TNS alias.
    /// </summary>
    public class Oracle : IDatabase {
        private String dbName,
                       dbServer,
                       password,
                       username;
        private const int ORACLE_DEFAULT_PORT = 1521;
        private int port;

        /// <summary>
        /// Initializes a new instance of the <see cref="Oracle"/> class.
        /// </summary>
        /// <param name="dbName">Name of the database.</param>
        /// <param name="dbServer">The database server.</param>
        /// <param name="port">The port.</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        public Oracle(String dbName, String dbServer, int port, String username, String password) {
            this.dbName = dbName;
            this.dbServer = dbServer;
            // A port of 0 falls back to 1521. Comparing an int with String.Empty through Equals is
            // never true, so only the zero test matters.
            if (port.Equals(String.Empty) || port.Equals(0)) {
                this.port = ORACLE_DEFAULT_PORT;
            }
            else {
                this.port = port;
            }
            this.username = username;
            this.password = password;

        }

        /// <summary>
        /// Setup an Oracle connection
        /// </summary>
        /// <param name="dbName">Name of the database.</param>
        /// <param name="dbServer">The database server.</param>
        /// <param name="port">The port.</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns>The OracleConnection object</returns>
        private OracleConnection setupConnection(
            String dbName,
            String dbServer,
            int port,
            String username,
            String password) {

            // The service name is lowercased before it goes into the descriptor. Values are
            // inserted unescaped, so a ';' or ')' in any of them changes the connection string.
            return new OracleConnection(
                String.Format("Data Source = (DESCRIPTION = ( ADDRESS_LIST = (ADDRESS = (HOST = {0}) (PORT= {1}) (PROTOCOL = TCP))) (CONNECT_DATA = (SERVICE_NAME = {4})));User Id = {2};password = {3};",
                dbServer, port, username, password, dbName.ToLower()));
        }



        /// <summary>
        /// Returns the database connection.
        /// </summary>
        /// <returns>The database connection</returns>
        public DbConnection getConnection() {
            // Each call builds a new, unopened connection, and the caller owns opening and
            // disposing it.
            return setupConnection(dbName, dbServer, port, username, password);
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <param name="sqlQuery">The SQL query.</param>
        /// <returns>The SQL command</returns>
        public DbCommand getCommand(string sqlQuery) {
            // The command has no connection attached; the caller must set one before executing it.
            return new OracleCommand(sqlQuery);
        }
    }
}
