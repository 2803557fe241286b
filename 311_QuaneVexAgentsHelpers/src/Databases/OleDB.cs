/*
 * Wraps an OLE DB provider name, a data source and credentials as an IDatabase for
 * DatabaseManager. Every getConnection call builds a new OleDbConnection from those four values.
 * getCommand returns an unbound OleDbCommand whose connection DatabaseManager sets before running
 * it.
 */
using System.Data.Common;
using System.Data.OleDb;

namespace QuaneVex.Agents.Helpers.Databases
{
	public class OleDB : IDatabase
	{
		string dataSource = string.Empty;
		string provider = string.Empty;
		string username = string.Empty;
		string password = string.Empty;

		public OleDB(string dataSource, string provider, string username, string password)
		{
			this.dataSource = dataSource;
			this.provider = provider;
			this.username = username;
			this.password = password;
		}

		private OleDbConnection setupConnection(string dataSource, string provider, string username, string password)
		{
			// Only these four keys are written; no other connection options are added.
			return new OleDbConnection(string.Format("Provider={0};Data Source={1};User Id={2};Password={3}", provider, dataSource, username, password));
		}

		public DbConnection getConnection()
		{
			return setupConnection(dataSource, provider, username, password);
		}

		public DbCommand getCommand(string sqlQuery)
		{
			return new OleDbCommand(sqlQuery);
		}
	}
}
