using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.RemoteExecution.ExecutionInformation
{
    /// <summary>
    /// Lets a supporter in: the remote-support service is restarted so that it connects through
    /// the given gateway, and the machine's remote-support ID is reported back.
    /// </summary>
    internal class PcVisitInformation : PcVisitStartInformation
    {
        private readonly string supporterId;
        private readonly string gateway;

        public PcVisitInformation(string supporterId, string supporterPassword, string gateway)
        {
            this.supporterId = supporterId;
            this.gateway = gateway;
            Args = new JObject { ["supporterId"] = supporterId, ["supporterPassword"] = supporterPassword, ["gateway"] = gateway }.ToString();
        }

        public override bool initResult()
        {
            var data = new JArray(new JObject { ["pcvisitId"] = OsInformation.Instance.readPcvisitId(), ["supporterId"] = supporterId, ["gateway"] = gateway });
            Result = new Result(true, null, data);
            return true;
        }
    }
}
