using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using NLog;

namespace QuaneVex.RemoteManagement.DataProvider.process
{
    internal class ProcessResponsePayload : IResponsePayload
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public ResultPayload Result { get; set; }

        public List<ProcessPayload> ProcessList { get; } = new List<ProcessPayload>();

        public ProcessResponsePayload() : this(ResultType.OK, string.Empty) { }

        public ProcessResponsePayload(ResultType resultType, string resultMessage)
        {
            Result = new ResultPayload() {Type = resultType, Message = resultMessage};
        }

        public void addProcess(ProcessPayload process) { ProcessList.Add(process); }

        public override string ToString()
        {
            StringBuilder resultStringBuilder = new StringBuilder();
            resultStringBuilder.AppendLine("Process");
            resultStringBuilder.AppendFormat("Result: {0} - {1}; ", Result.Type, Result.Message);
            resultStringBuilder.AppendFormat("Number of processes: {0}; ", ProcessList.Count);
            if (ProcessList.Count == 1) resultStringBuilder.AppendLine(ProcessList[0].ToString());
            return resultStringBuilder.ToString();
        }

        public JObject ToJson() { return JObject.FromObject(this); }
    }
}
