using System.Net;
using RestSharp;
using QuaneVex.Extension.Handler.Avira.IAS.Model;

namespace QuaneVex.Extension.Handler.Avira.IAS.Api
{
    /// <summary>
    /// IRegistryFilterApi over REST: POST {basePath}/filter with the container's token, answered
    /// with the filter as JSON.
    /// </summary>
    public class RegistryFilterApi : IRegistryFilterApi
    {
        private readonly RestClient client;

        public RegistryFilterApi(string basePath)
        {
            client = new RestClient(basePath);
        }

        public AntivirusRegistryFilter FilterPost(TokenAuthRequest authRequest)
        {
            RestRequest req = new RestRequest("filter", Method.POST);
            req.RequestFormat = DataFormat.Json;
            req.AddBody(authRequest);
            IRestResponse resp = Check(client.Execute(req), "FilterPost");
            return Newtonsoft.Json.JsonConvert.DeserializeObject<AntivirusRegistryFilter>(resp.Content);
        }

        /// <summary>Throws when the server could not be reached or answered with an error (400 and up).</summary>
        internal static IRestResponse Check(IRestResponse resp, string call)
        {
            if (resp.StatusCode == 0 || (int)resp.StatusCode >= 400)
            {
                throw new WebException(string.Format("Error calling {0}: {1} {2}", call, (int)resp.StatusCode, resp.ErrorMessage ?? resp.StatusDescription));
            }
            return resp;
        }
    }
}
