/*
 * Declares a REST response exposing HTTP status, raw body, the body as a JSON object or array, and
 * an OK flag.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Interfaces.Communicator
{
    public interface IRestResult
    {
        HttpStatusCode HttpStatus { get; set; }
        string Body { get; }
        JObject Json { get; }
        JArray JsonArray { get; }
        bool IsOK { get; }
        string StatusDescription { get; }


    }
}
