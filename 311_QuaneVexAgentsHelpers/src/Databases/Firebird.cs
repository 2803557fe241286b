/*
 * Builds Firebird client connections and commands for DatabaseManager from a database file path, a
 * port and optional credentials. Each getConnection call formats a new connection string against
 * localhost with READONLY=YES. The static Dispose clears the client's connection pools and ignores
 * any error.
 */
using System;
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;

namespace QuaneVex.Agents.Helpers.Databases
{
	public class Firebird : IDatabase
	{
		private string dbFile;
		private int port;
		private string password;
		private string username;
		private const int FIREBIRD_DEFAULT_PORT = 3050;

		public Firebird(string dbFile, int port, string username, string password)
		{
			this.dbFile = dbFile;

			// A port of 0 falls back to 3050.
			if (port.Equals(string.Empty) || port.Equals(0))
			{
				this.port = FIREBIRD_DEFAULT_PORT;
			}
			else
			{
				this.port = port;
			}
			this.username = username;
			this.password = password;
		}

		private FbConnection setupConnection(string dbFile, int port, string username, string password)
		{
			string connectionString = string.Empty;

			// Credentials are left out only when both are null or empty; if just one is given,
			// both fields are written, the missing one as empty text.
			if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
			{
				connectionString = String.Format("Database=localhost:{0};DataSource=localhost;Charset=NONE;Port={1};ServerType=1;READONLY=YES;",
					dbFile, port);
			}
			else
			{
				connectionString = String.Format("User ID={0};Password={1};Database=localhost:{2};DataSource=localhost;Charset=NONE;Port={3};ServerType=1;READONLY=YES;",
					username, password, dbFile, port);
			}

			return new FirebirdSql.Data.FirebirdClient.FbConnection(connectionString);
		}

		public DbConnection getConnection()
		{
			return setupConnection(dbFile, port, username, password);
		}


		public DbCommand getCommand(String sqlQuery)
		{
			return new FbCommand(sqlQuery);
		}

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
