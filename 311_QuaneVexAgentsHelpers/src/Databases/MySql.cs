/*
 * Builds MySQL connector connections and commands for DatabaseManager from a server, a database, a
 * port and credentials. Each getConnection call formats a new connection string with old guids
 * enabled.
 */
using System;
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace QuaneVex.Agents.Helpers.Databases
{
	public class MySQL : IDatabase
	{
		private string dbName;
		private string dbServer;
		private int port;
		private string password;
		private string username;
		private const int MYSQL_DEFAULT_PORT = 3306;

		/// <summary>
		/// Leaves every field at its default (null strings, port 0), and getConnection formats
		/// those values unchanged.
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
			{
				this.port = MYSQL_DEFAULT_PORT;
			}
			else
			{
				this.port = port;
			}
			this.username = username;
			this.password = password;
		}

		private MySqlConnection setupConnection(string dbName, string dbServer, int port, string username, string password)
		{
			return new MySqlConnection(string.Format(@"Server={0};Database={1};Uid={2};Pwd={3};Port={4};old guids=true;"
				, dbServer, dbName, username, password, port));
		}

		public DbConnection getConnection()
		{
			return setupConnection(dbName, dbServer, port, username, password);
		}


		public DbCommand getCommand(String sqlQuery)
		{
			return new MySqlCommand(sqlQuery);
		}

	}
}
