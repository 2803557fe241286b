using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace QuaneVex.RemoteManagement.DataProvider.network
{
    internal class NetworkResponsePayload : IResponsePayload
    {
        public ResultPayload Result { get; set; }
        public List<NetworkPayload> NetworkList { get; } = new List<NetworkPayload>();

        public void addNetwork(NetworkPayload network) { NetworkList.Add(network); }
        public JObject ToJson() { return JObject.FromObject(this); }
    }
}
