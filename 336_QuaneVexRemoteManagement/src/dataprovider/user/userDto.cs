/*
 * Payload types for the user namespace. The request carries a user name and domain, both empty by
 * default. The response holds a single result, and its parameterless constructor yields OK with an
 * empty message. ToJson serializes the response's public properties.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.RemoteManagement.DataProvider;

namespace QuaneVex.RemoteManagement.dataprovider.user
{
    class UserRequestPayload : IRequestPayload
    {
        public string userName { get; set; } = "";
        public string domain { get; set; } = "";
    }

    class UserResponsePayload : IResponsePayload
    {
        public ResultPayload Result { get; set; } = new ResultPayload();

        public UserResponsePayload()
            : this(ResultType.OK, string.Empty)
        { }
        public UserResponsePayload(ResultType resultType, string resultMessage)
        {
            Result = new ResultPayload() {
                Type = resultType, Message = resultMessage
            };
        }

        public JObject ToJson()
        {
            return JObject.FromObject(this);
        }
    }
}
