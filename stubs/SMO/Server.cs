// Replacement for Microsoft.SqlServer.Management.Smo.Server, Login and LoginCollection (SMO): the
// members 228 calls. Edition is SERVERPROPERTY('Edition'), the logins are the server principals
// (SQL logins, Windows logins and groups) of sys.server_principals, and Login.IsMember asks
// IS_SRVROLEMEMBER on the server.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public Server()
            : this(new ServerConnection())
        {
        }

        public Server(string name)
            : this(new ServerConnection())
        {
            ConnectionContext.ServerInstance = name;
        }

        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        public ServerConnection ConnectionContext { get; }

        public string Edition
        {
            get { return System.Convert.ToString(ConnectionContext.ExecuteScalar("SELECT SERVERPROPERTY('Edition')")); }
        }

        public LoginCollection Logins
        {
            get
            {
                List<Login> logins = new List<Login>();
                DataTable table = ConnectionContext.ExecuteTable(
                    "SELECT name, sid FROM sys.server_principals WHERE type IN ('S', 'U', 'G')");
                foreach (DataRow row in table.Rows)
                {
                    logins.Add(new Login(this, (string)row["name"], row["sid"] as byte[]));
                }
                return new LoginCollection(logins);
            }
        }
    }

    public class Login
    {
        private readonly Server parent;

        internal Login(Server parent, string name, byte[] sid)
        {
            this.parent = parent;
            Name = name;
            Sid = sid ?? new byte[0];
        }

        public string Name { get; }
        public byte[] Sid { get; }

        public bool IsMember(string role)
        {
            object member = parent.ConnectionContext.ExecuteScalar("SELECT IS_SRVROLEMEMBER(@role, @login)",
                new SqlParameter("@role", role), new SqlParameter("@login", Name));
            return member != null && member != System.DBNull.Value && System.Convert.ToInt32(member) == 1;
        }
    }

    public class LoginCollection : IEnumerable
    {
        private readonly List<Login> logins;

        internal LoginCollection(List<Login> logins)
        {
            this.logins = logins;
        }

        /// <summary>
        /// The login of that name, null when there is none (as in SMO).
        /// </summary>
        public Login this[string name]
        {
            get { return logins.Find(l => string.Equals(l.Name, name, System.StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator GetEnumerator()
        {
            return logins.GetEnumerator();
        }
    }
}
