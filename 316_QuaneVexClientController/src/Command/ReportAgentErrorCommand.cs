/*
 * Builds an AgentInfo from the request fields and hands it to the master container's
 * reportAgentError, answering success true once that returns. customer, error and forceError are
 * cast directly, so a missing one throws out of action before anything is reported.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.RPC;

namespace QuaneVex.Client.Controller.Command
{
    class ReportAgentErrorCommand : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "reportAgentError";
        }

        public override JObject action(string containerId, JObject data)
        {
            if (!isInitialized())
            {
                return null;
            }

            AgentInfo ai = new AgentInfo();
            ai.containerId = (string)data["containerId"];
            ai.customer = (int)data["customer"];
            ai.error = (bool)data["error"];
            ai.forceError = (bool)data["forceError"];
            ai.guid = (string)data["guid"];
            ai.measurementValue = (string)data["measurementValue"];
            ai.message = (string)data["message"];
            // rsmData and stateHash are optional. A failed conversion is ignored and the field
            // keeps AgentInfo's default.
            try
            {
                ai.rsmData = (string)data["rsmData"];
            } catch
            {
            }
            try
            {
                ai.stateHash = (string)data["stateHash"];
            }
            catch
            {
            }

            container.reportAgentError(ai);

            JObject result = new JObject();
            result.Add("success", true);
            return result;
        }
    }
}
