/*
 * Immutable carrier of one incoming data request's room, session, credentials and command type.
 * Its payload slots stay settable so that Communicator and CommandManager can fill them as the
 * request is handled.
 */
using QuaneVex.RemoteManagement.Authentication;
using QuaneVex.RemoteManagement.Communication;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace QuaneVex.RemoteManagement
{
    internal class DataCommand: IDataCommand
    {
        public DataCommand(string sourceId, string sessionId, LocalCredentials credentials, EntraIdCredentials entraIdCredentials, CommandType commandType, bool skipCredentials)
        {
            // sourceId is stored as RoomId; Communicator passes the message's room id here.
            RoomId = sourceId;
            SessionId = sessionId;
            LocalCredentials = credentials;
            EntraIdCredentials = entraIdCredentials;
            Command = commandType;
            SkipCredentials = skipCredentials;
        }

        #region IDataCommand Members
        public string RoomId { get; }
        public string SessionId { get; }
        public LocalCredentials LocalCredentials { get; }
        public EntraIdCredentials EntraIdCredentials { get; }
        /// <summary>
        /// Newtonsoft serializes the command type by its enum name rather than its number.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        public CommandType Command { get; }
        public JObject RawRequestPayload { get; set; }
        public IRequestPayload RequestPayload { get; set; }
        public IResponsePayload ResponsePayload { get; set; }
        public bool SkipCredentials { get; set; }
        #endregion
    }
}
