/*
 * Creates MySqlConnector connections and commands from a stored server, database name, port and
 * credentials, with a new connection object for each getConnection call.
 */
using MySqlConnector;
using System;
using System.Data.Common;

namespace QuaneVex.Agent.Common.Database
{
    public class MySQL : Database
    {
        private string dbName;
        private string dbServer;
        private int port;
        private string password;
        private string username;
        private const int MYSQL_DEFAULT_PORT = 3306;

        /// <summary>
        /// Leaves every field unset, so a connection built from it has an empty server, database
        /// and credentials and Port=0.
        /// </summary>
        public MySQL()
        {
        }

        public MySQL(string dbName, string dbServer, int port, string username, string password)
        {
            this.dbName = dbName;
            this.dbServer = dbServer;
            // A port of 0 becomes 3306.
            if (port.Equals(string.Empty) || port.Equals(0))
                this.port = MYSQL_DEFAULT_PORT;
            else
                this.port = port;
            this.username = username;
            this.password = password;
        }

        private MySqlConnection setupConnection(string dbName, string dbServer, int port, string username, string password)
        {
            // All five values are formatted into one string on every call; nothing is cached or
            // opened here.
            return new MySqlConnection(string.Format("Server={0};Database={1};Uid={2};Pwd={3};Port={4};old guids=true;", dbServer, dbName, username, password, port));
        }

        public DbConnection getConnection()
        {
          return  this.setupConnection(dbName, dbServer, port, username, password);
        }

        public DbCommand getCommand(string sqlQuery)
        {
            return new MySqlCommand(sqlQuery);
        }
    }
}
