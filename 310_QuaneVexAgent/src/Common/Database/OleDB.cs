/*
 * Builds OLE DB connections from a provider name, data source and credentials, and wraps query
 * text in OleDbCommand objects.
 */
using System.Data.Common;
using System.Data.OleDb;

namespace QuaneVex.Agent.Common.Database
{
    public class OleDB : Database
    {
        private string dataSource = string.Empty;
        private string provider = string.Empty;
        private string username = string.Empty;
        private string password = string.Empty;

        public OleDB(string dataSource, string provider, string username, string password)
        {
            this.dataSource = dataSource;
            this.provider = provider;
            this.username = username;
            this.password = password;
        }

        private OleDbConnection setupConnection(string dataSource, string provider, string username, string password)
        {
            // The provider string picks the OLE DB driver that interprets the data source.
            return new OleDbConnection(string.Format("Provider={0};Data Source={1};User Id={2};Password={3}", provider, dataSource, username, password));
        }

        public DbCommand getCommand(string sqlQuery)
        {
            return new OleDbCommand(sqlQuery);
        }

        /// <summary>
        /// Implemented explicitly, so getConnection is reachable only through a Database reference,
        /// as DatabaseManager holds it, not through a variable typed OleDB.
        /// </summary>
        DbConnection Database.getConnection()
        {
            return setupConnection(dataSource, provider, username, password);
        }
    }
}
