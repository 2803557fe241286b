/*
 * Builds Npgsql connections and commands for a PostgreSQL server from settings fixed at
 * construction. The constructor stores the server, database, credentials and integrated-security
 * flag. Each getConnection call formats them into a connection string through setupConnection and
 * returns a new, unopened NpgsqlConnection. getCommand creates a command that holds only the SQL
 * text, so the caller must attach a connection before executing it.
 */
using System.Data.Common;
using Npgsql;

namespace QuaneVex.Agents.Helpers.Databases {
    public class PostgreSQL : IDatabase {
        private string dbName, dbServer, password, username;
        private bool integratedSecurity;
        private const int POSTGRE_DEFAULT_PORT = 5432;
        private int port;

        public PostgreSQL(string dbName, string dbServer, int port, string username, string password, bool integratedSecurity) {
            this.dbName = dbName;
            this.dbServer = dbServer;
            // A port of 0 falls back to 5432; any other value, negative included, is kept as
            // given.
            if (port.Equals(string.Empty) || port.Equals(0)) {
                this.port = POSTGRE_DEFAULT_PORT;
            }
            else {
                this.port = port;
            }
            this.username = username;
            this.password = password;
            this.integratedSecurity = integratedSecurity;
        }

        /// <summary>
        /// Setup an PostgreSQL connection
        /// </summary>
        /// <param name="dbName">Name of the database.</param>
        /// <param name="dbServer">The database server.</param>
        /// <param name="port">The port of database (5432 is standard port)</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="integratedSecurity">Integrated Security of database connection</param>
        /// <returns></returns>
        public NpgsqlConnection setupConnection(string dbName, string dbServer, int port, string username, string password, bool integratedSecurity) {

            // Values go into the string as they are, in the order server, database, user,
            // password, port, flag; the bool renders as True or False.
            var npgsqlConnection = new NpgsqlConnection(
                string.Format(
                "Server={0};Database={1};User Id={2};Password={3};Port={4};Integrated Security={5};", dbServer, dbName, username, password, port, integratedSecurity));

            return npgsqlConnection;
        }

        public DbCommand getCommand(string sqlQuery) {
            return new NpgsqlCommand(sqlQuery);


        }

        public DbConnection getConnection() {
            return setupConnection(dbName, dbServer, port, username, password, integratedSecurity);
        }
    }
}
