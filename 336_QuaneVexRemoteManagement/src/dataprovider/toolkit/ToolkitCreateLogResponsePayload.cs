/*
 * Response payload whose ToJson serializes its public properties, ShareUrl (empty by default) and
 * Result, into a JObject.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.RemoteManagement.DataProvider;

namespace QuaneVex.RemoteManagement.dataprovider.toolkit
{

    class ToolkitCreateLogResponsePayload : IResponsePayload
    {
        public JObject ToJson()
        {
            return JObject.FromObject(this);
        }
        public string ShareUrl { get; set; } = string.Empty;
        public ResultPayload Result { get; set; } = new ResultPayload();
    }
}
