/*
 * Opens Oracle Managed Data Access connections by spelling out a full connect descriptor inline,
 * and wraps query text in OracleCommand objects.
 */
using System;
using System.Data.Common;

namespace QuaneVex.Agent.Common.Database
{
    public class Oracle : Database
    {
        private string dbName;
        private string dbServer;
        private int port;
        private string password;
        private string username;
        private const int ORACLE_DEFAULT_PORT = 1521;

        public Oracle(string dbName, string dbServer, int port, string username, string password)
        {
            this.dbName = dbName;
            this.dbServer = dbServer;
            // A port of 0 becomes 1521.
            if (port.Equals(string.Empty) || port.Equals(0))
                this.port = ORACLE_DEFAULT_PORT;
            else
                this.port = port;
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// The global:: prefix is needed because this class is itself named Oracle, which would
        /// otherwise hide the Oracle namespace.
        /// </summary>
        private global::Oracle.ManagedDataAccess.Client.OracleConnection setupConnection(string dbName, string dbServer, int port, string username, string password)
        {
            // Placeholder {4}, the last argument, is the lower-cased database name used as
            // SERVICE_NAME: for dbName ORCL, server db01 and port 1521, the descriptor reads HOST
            // = db01, PORT= 1521, SERVICE_NAME = orcl.
            return new global::Oracle.ManagedDataAccess.Client.OracleConnection(
                                string.Format("Data Source = (DESCRIPTION = ( ADDRESS_LIST = " +
                                               "(ADDRESS = (HOST = {0}) (PORT= {1}) (PROTOCOL = TCP))) " +
                                               "(CONNECT_DATA = (SERVICE_NAME = {4})));User Id = {2};password = {3};", dbServer, port, username, password, dbName.ToLower()));
        }

        public DbConnection getConnection()
        {
            return this.setupConnection(dbName, dbServer, port, username, password);
        }

        public DbCommand getCommand(string sqlQuery)
        {
            return new global::Oracle.ManagedDataAccess.Client.OracleCommand(sqlQuery);
        }
    }
}
