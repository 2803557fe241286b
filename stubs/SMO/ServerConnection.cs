// Replacement for Microsoft.SqlServer.Management.Common.ServerConnection and SqlConnectionInfo
// (SMO's ConnectionInfo assembly): the members 228 and 231 call, directly or by reflection. The
// connection is a System.Data.SqlClient connection to ServerInstance, with SQL authentication
// (Login/Password) or, with LoginSecure, the Windows identity of the process. ConnectAsUser (SMO
// logs on as another Windows user for it) is not done here: Connect then throws.
using System;
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
    public class SqlConnectionInfo
    {
    }

    public class ServerConnection
    {
        private SqlConnection connection;

        public ServerConnection()
        {
            LoginSecure = true;
        }

        public ServerConnection(string serverInstance, string userName, string password)
        {
            ServerInstance = serverInstance;
            Login = userName;
            Password = password;
        }

        public string ServerInstance { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public bool LoginSecure { get; set; }
        public bool ConnectAsUser { get; set; }
        public string ConnectAsUserName { get; set; }
        public string ConnectAsUserPassword { get; set; }

        // The login of the open connection as the server names it.
        public string TrueLogin
        {
            get { return (string)ExecuteScalar("SELECT SUSER_SNAME()"); }
        }

        public bool IsOpen
        {
            get { return connection != null && connection.State == ConnectionState.Open; }
        }

        public void Connect()
        {
            if (IsOpen)
            {
                return;
            }
            if (ConnectAsUser)
            {
                throw new NotSupportedException("ConnectAsUser (a Windows logon as " + ConnectAsUserName + ") is not available");
            }
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = ServerInstance;
            if (LoginSecure)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = Login;
                builder.Password = Password;
            }
            SqlConnection c = new SqlConnection(builder.ConnectionString);
            c.Open();
            connection = c;
        }

        public void Disconnect()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        internal object ExecuteScalar(string sql, params SqlParameter[] parameters)
        {
            Connect();
            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                cmd.Parameters.AddRange(parameters);
                return cmd.ExecuteScalar();
            }
        }

        internal DataTable ExecuteTable(string sql)
        {
            Connect();
            using (SqlDataAdapter adapter = new SqlDataAdapter(sql, connection))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }
    }
}
