/*
 * Builds SqlClient connections and commands for DatabaseManager from a server, a database name, a
 * port, and either a SQL login or integrated security. The constructor settles the port and the
 * authentication mode once. Each getConnection call then formats a fresh connection string from
 * those fields, optionally with multiple active result sets.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace QuaneVex.Agents.Helpers.Databases
{
	public class MsSql : IDatabase
	{
		private string dbName;
		private string dbServer;
		private int port;
		private string password;
		private string username;
		private Boolean integratedSecurity;
		private Boolean multipleActiveResultSets;
		private const int MS_SQL_DEFAULT_PORT = 1433;

		/// <summary>
		/// Same as the full constructor with multiple active result sets turned off.
		/// </summary>
		public MsSql(string dbName, string dbServer, int port, string username, string password, bool integratedSecurity)
			: this(dbName, dbServer, port, username, password, integratedSecurity, false)
		{
		}

		public MsSql(string dbName, string dbServer, int port, string username, string password, bool integratedSecurity, Boolean multipleResultSetsAllowed)
		{
			this.dbName = dbName;
			this.dbServer = dbServer;
			// A port of 0 becomes 1433.
			if (port.Equals(string.Empty) || port.Equals(0))
			{
				this.port = MS_SQL_DEFAULT_PORT;
			}
			else
			{
				this.port = port;
			}
			this.integratedSecurity = integratedSecurity;

			// Empty username and password force integrated security even when false was passed; a
			// null username makes this Equals call throw.
			if (username.Equals(string.Empty) && password.Equals(string.Empty))
			{
				this.integratedSecurity = true;
			}
			this.username = username;
			this.password = password;
			this.multipleActiveResultSets = multipleResultSetsAllowed;
		}

		private SqlConnection setupConnection(string dbName, string dbServer, string username, string password, bool integratedSecurity, Boolean multipleResultSetsAllowed)
		{
			string connectionString;
			// A non-default port is appended after a comma, e.g. server db01 with port 1500 gives
			// Data Source=db01,1500; port 1433 leaves the server name as it is.
			if (port > 0 && port != MS_SQL_DEFAULT_PORT)
			{
				dbServer = dbServer + "," + port;
			}
			// Four variants: SQL login or SSPI, each with or without
			// MultipleActiveResultSets=true.
			if (!integratedSecurity)
			{
				if (multipleActiveResultSets)
				{
					connectionString = string.Format("Data Source={0}; Initial Catalog={1}; User ID={2}; Password={3}; MultipleActiveResultSets=true;", dbServer, dbName, username, password);
				}
				else
				{
					connectionString = string.Format("Data Source={0}; Initial Catalog={1}; User ID={2}; Password={3};", dbServer, dbName, username, password);
				}
			}
			else
			{
				//Integrated Security
				if (multipleActiveResultSets)
				{
					connectionString = string.Format("Data Source={0}; Initial Catalog={1}; Integrated Security=SSPI; MultipleActiveResultSets=true;", dbServer, dbName);
				}
				else
				{
					connectionString = string.Format("Data Source={0}; Initial Catalog={1}; Integrated Security=SSPI;", dbServer, dbName);
				}
			}
			return new SqlConnection(connectionString);
		}

		public DbConnection getConnection()
		{
			return setupConnection(dbName, dbServer, username, password, integratedSecurity, multipleActiveResultSets);
		}


		public DbCommand getCommand(String sqlQuery)
		{
			return new SqlCommand(sqlQuery);
		}

	}
}
