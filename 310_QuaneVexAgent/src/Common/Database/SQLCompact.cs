/*
 * Opens SQL Server Compact database files in read-only mode and wraps query text in SqlCeCommand
 * objects; the path is stored unchanged and used on each getConnection call.
 */
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;

namespace QuaneVex.Agent.Common.Database
{
    public class SQLCompact : Database
    {
        private string fullPathToDbFile;

        public SQLCompact(string pathToDbFile)
        {
            this.fullPathToDbFile = pathToDbFile;
        }

        public SqlCeConnection setupConnection(string fullPathToDbFile)
        {
            // The current user's temp folder is supplied as Temp Path alongside read-only mode. It
            // is joined into the format string itself, not passed as a format argument.
            return new SqlCeConnection(string.Format("Data Source={0};" +
                                       "Mode = Read Only;" +
                                       "Temp Path=" + Path.GetTempPath() + ";" +
                                       "Persist Security Info=False;",
                                       fullPathToDbFile));
        }

        public DbConnection getConnection()
        {
            return this.setupConnection(fullPathToDbFile);
        }

        public DbCommand getCommand(string sqlQuery)
        {
            return new SqlCeCommand(sqlQuery);
        }
    }
}
