using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace QuaneVex.RemoteManagement.DataProvider.performanceOverview
{
    internal class PerformanceOverviewPayload
    {
        public string Name { get; set; }
        [JsonConverter(typeof(StringEnumConverter))] public CommandType ResultOfCommand { get; set; }
    }
    internal class PerformanceOverviewResponsePayload : IResponsePayload
    {
        public ResultPayload Result { get; set; }
        public List<PerformanceOverviewPayload> PerformanceList = new List<PerformanceOverviewPayload>();

        public void addPerformance(PerformanceOverviewPayload performance) { PerformanceList.Add(performance); }
        public JObject ToJson() { return JObject.FromObject(this); }
    }
}
