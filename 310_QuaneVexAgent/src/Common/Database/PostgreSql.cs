/*
 * Creates Npgsql connections and commands for a PostgreSQL server, storing host, database, port,
 * credentials and an integrated-security flag until getConnection formats them.
 */
using Npgsql;
using System;
using System.Data.Common;

namespace QuaneVex.Agent.Common.Database
{
    public class PostgreSql : Database
    {
        private string dbName;
        private string dbServer;
        private int port;
        private string password;
        private string username;
        private bool integratedSecurity;
        private const int POSTGRE_DEFAULT_PORT = 5432;

        public PostgreSql(string dbName, string dbServer, int port, string username, string password, bool integratedSecurity)
        {
            this.dbName = dbName;
            this.dbServer = dbServer;
            // A port of 0 becomes 5432.
            if (port.Equals(string.Empty) || port.Equals(0))
                this.port = POSTGRE_DEFAULT_PORT;
            else
                this.port = port;
            this.username = username;
            this.password = password;
            this.integratedSecurity = integratedSecurity;
        }

        /// <summary>
        /// Public, so callers can build a connection from arbitrary values instead of the stored
        /// fields.
        /// </summary>
        public NpgsqlConnection setupConnection(string dbName, string dbServer, int port, string username, string password, bool integratedSecurity)
        {
            // With Pooling=false each opened connection is its own physical session, and
            // Timeout=30 stops connection attempts after 30 seconds. The bool is formatted as True
            // or False, giving for example Integrated Security=False.
            return new NpgsqlConnection(string.Format("Server={0};Database={1};User Id={2};Password={3};Port={4};Integrated Security={5};Pooling=false;Connection Idle Lifetime=5;Timeout=30;", dbServer, dbName, username, password, port, integratedSecurity));
        }

        public DbCommand getCommand(string sqlQuery)
        {
            return new NpgsqlCommand(sqlQuery);
        }

        public DbConnection getConnection()
        {
            return this.setupConnection(dbName, dbServer, port, username, password, integratedSecurity);
        }
    }
}
