using QuaneVex.Database;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.SymantecEndpointProtectionAgent
{
    /// <summary>
    /// Remembers the id of the external helper process an agent started (here QuaneVex.Start32Bit),
    /// per agent guid and process type, in the client's LastProcessDB (ProcessID.db).
    /// </summary>
    internal class ProcessHelper
    {
        public bool saveLastProcessID(ExternalProcessType type, string guid, int processId)
        {
            return new LastProcessDB().saveInDB(type.ToString(), processId.ToString(), guid);
        }
    }
}
