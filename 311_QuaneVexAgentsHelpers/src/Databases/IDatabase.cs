/*
 * Database backend contract: supplies a provider-specific connection and command.
 */
using System.Data.Common;

namespace QuaneVex.Agents.Helpers.Databases {
    public interface IDatabase {
        DbConnection getConnection();
        DbCommand getCommand(string sqlQuery);
    }
}
