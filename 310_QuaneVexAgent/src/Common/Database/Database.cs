/*
 * Backend contract: hands DatabaseManager a connection and a command for query text.
 */
using System.Data.Common;

namespace QuaneVex.Agent.Common.Database
{
    public interface Database
    {
        DbConnection getConnection();
        DbCommand getCommand(string sqlQuery);
    }
}
