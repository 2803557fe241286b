using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaneVex.RemoteManagement.DataProvider.explorer
{
    class ExplorerResponsePayload : IResponsePayload
    {
        public FilePayload File { get; set; }

        public JObject ToJson()
        {
            return JObject.FromObject(this);
        }

        public ResultPayload Result { get; set; } = new ResultPayload();
    }


}
