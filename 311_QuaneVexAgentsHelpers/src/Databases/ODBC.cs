/*
 * Wraps an ODBC data source name and credentials as an IDatabase for DatabaseManager.
 * getConnection builds a new OdbcConnection from a Dsn, Uid and Pwd string on each call.
 * getCommand returns an OdbcCommand bound to no connection, which DatabaseManager attaches before
 * running it.
 */
using System.Data.Common;
using System.Data.Odbc;

namespace QuaneVex.Agents.Helpers.Databases
{
	public class ODBC : IDatabase
	{
		private string dataSource = string.Empty;
		private string username = string.Empty;
		private string password = string.Empty;

		public ODBC(string dataSource, string username, string password)
		{
			this.dataSource = dataSource;
			this.username = username;
			this.password = password;
		}

		private OdbcConnection setupConnection(string dataSource, string username, string password)
		{
			return new OdbcConnection(string.Format("Dsn={0};Uid={1};Pwd={2}", dataSource, username, password));
		}

		public DbConnection getConnection()
		{
			return setupConnection(dataSource, username, password);
		}

		public DbCommand getCommand(string sqlQuery)
		{
			return new OdbcCommand(sqlQuery);
		}
	}
}
