/*
 * Produces SqlClient connections and commands for one SQL Server database. The constructor settles
 * the port and whether Windows authentication is used. getConnection then builds one of four
 * connection strings from those fields, varying by SQL login versus SSPI and by whether
 * MultipleActiveResultSets is enabled.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace QuaneVex.Agent.Common.Database
{
    /// <summary>
    /// SQL Server connection factory; a port above 0 other than 1433 is written into the connection
    /// string.
    /// </summary>
    public class MsSql : Database
    {
        private string dbName;
        private string dbServer;
        private int port;
        private string password;
        private string username;
        private bool integratedSecurity;
        private bool multipleActiveResultSets = false;
        private const int MS_SQL_DEFAULT_PORT = 1433;

        /// <summary>
        /// Shorter form that leaves multiple active result sets off.
        /// </summary>
        public MsSql(string dbName, string dbServer, int port, string username, string password, bool integratedSecurity) : this(dbName, dbServer, port, username, password, integratedSecurity, false)
        {
        }

        public MsSql(string dbName, string dbServer, int port, string username, string password, bool integratedSecurity, bool multipleResultSetsAllowed)
        {
            this.dbName = dbName;
            this.dbServer = dbServer;
            // A port of 0 is stored as 1433, which setupConnection later leaves out of the string.
            if (port.Equals(string.Empty) || port.Equals(0))
                this.port = MS_SQL_DEFAULT_PORT;
            else
                this.port = port;
            this.integratedSecurity = integratedSecurity;
            // An empty user name and password switch to integrated security even when false was
            // passed, so no SQL login with blank credentials is built.
            if (username.Equals(string.Empty) && password.Equals(string.Empty))
                this.integratedSecurity = true;
            this.username = username;
            this.password = password;
            this.multipleActiveResultSets = multipleResultSetsAllowed;
        }

        private SqlConnection setupConnection(string dbName, string dbServer, string username, string password, bool integratedSecurity, bool multipleResultSetsAllowed)
        {
            string connectionString;
            // Only a positive, non-default port is appended, using SQL Server's comma syntax:
            // server db01 with port 1444 gives Data Source=db01,1444, while 1433 leaves db01
            // alone.
            if (port > 0 && port != MS_SQL_DEFAULT_PORT)
                dbServer = dbServer + "," + port;
            // The integratedSecurity argument picks the login mode; whether MARS is added is read
            // from the multipleActiveResultSets field set in the constructor.
            if (integratedSecurity == false)
            {
                if (multipleActiveResultSets)
                    connectionString = string.Format("Data Source={0}; Initial Catalog={1}; User ID={2}; Password={3}; MultipleActiveResultSets=true;", dbServer, dbName, username, password);
                else
                    connectionString = string.Format("Data Source={0}; Initial Catalog={1}; User ID={2}; Password={3};", dbServer, dbName, username, password);
            }
            else
            {
                if (multipleActiveResultSets)
                    connectionString = string.Format("Data Source={0}; Initial Catalog={1}; Integrated Security=SSPI; MultipleActiveResultSets=true;", dbServer, dbName);
                else
                    connectionString = string.Format("Data Source={0}; Initial Catalog={1}; Integrated Security=SSPI;", dbServer, dbName);
            }

            return new SqlConnection(connectionString);
        }

        public DbConnection getConnection()
        {
            return setupConnection(dbName, dbServer, username, password, integratedSecurity, this.multipleActiveResultSets);
        }

        public DbCommand getCommand(string sqlQuery)
        {
            return new SqlCommand(sqlQuery);
        }
    }
}
