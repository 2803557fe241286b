/*
 * Connects through an ODBC data source name configured on the machine, passing the stored user and
 * password, and wraps query text in OdbcCommand objects.
 */
using System.Data.Common;
using System.Data.Odbc;

namespace QuaneVex.Agent.Common.Database
{
    public class Odbc : Database
    {
        private string dataSource = string.Empty;
        private string username = string.Empty;
        private string password = string.Empty;

        public Odbc(string dataSource, string username, string password)
        {
            this.dataSource = dataSource;
            this.username = username;
            this.password = password;
        }

        private OdbcConnection setupConnection(string dataSource, string username, string password)
        {
            // The DSN supplies the driver and server details, so only the name and credentials
            // appear in the string, for example Dsn=Stock;Uid=agent;Pwd=x.
            return new OdbcConnection(string.Format("Dsn={0};Uid={1};Pwd={2}", dataSource, username, password));
        }

        public DbConnection getConnection()
        {
            return this.setupConnection(dataSource, username, password);
        }

        public DbCommand getCommand(string sqlQuery)
        {
            return new OdbcCommand(sqlQuery);
        }
    }
}
