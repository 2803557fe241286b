/*
 * Carries one request: a session ID, a command type, untyped credentials, a JSON payload and a
 * flag named skipCredentials.
 */
namespace QuaneVex.RemoteManagement.Communication
{
    class MessageData
    {
        public string SessionId { get; set; }  
        public CommandType CommandType { get; set; }    
        public object Credentials { get; set; }
        public Newtonsoft.Json.Linq.JObject RequestPayload { get; set; }
         public bool skipCredentials { get; set; }
    }
}
