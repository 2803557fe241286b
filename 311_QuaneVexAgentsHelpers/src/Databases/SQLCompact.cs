using System.Data.Common;
using System.IO;
using QuaneVex.Agents.Helpers.Databases;
using System.Data.SqlServerCe;

namespace QuaneVex.Agents.Helpers.Databases {
    /// <summary>
    /// Connection factory for a local SQL Server Compact file opened only for reading.
    /// </summary>
    public class SQLCompact : IDatabase {
        private string fullPathToDbFile = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLCompact"/> class.
        /// </summary>
        /// <param name="pathToDbFile">The full path of database file</param>
        public SQLCompact(string pathToDbFile) {
            this.fullPathToDbFile = pathToDbFile;
        }

        /// <summary>
        /// Setup an SQLCompact connection
        /// </summary>
        /// <param name="fullPathToDbFile">The full path of database file</param>
        /// <returns>The SqlCeConnection to the SQLCompact database</returns>
        public SqlCeConnection setupConnection(string fullPathToDbFile) {
            // Opens the file read only and puts temp files in the user temp folder. The path is
            // not quoted, so a ';' in it splits the connection string.
            SqlCeConnection connection = new SqlCeConnection(string.Format("Data Source={0};Mode = Read Only;Temp Path=" + Path.GetTempPath() + ";Persist Security Info=False;", fullPathToDbFile));
            return connection;
        }

        public DbConnection getConnection() {
            // Returns a new, unopened connection on every call.
            return setupConnection(fullPathToDbFile);
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <param name="sqlQuery">The SQL query.</param>
        /// <returns>The SQL command</returns>
        public DbCommand getCommand(string sqlQuery) {
            return new SqlCeCommand(sqlQuery);
        }
    }
}
