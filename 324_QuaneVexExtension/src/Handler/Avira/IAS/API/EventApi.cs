using RestSharp;
using QuaneVex.Extension.Handler.Avira.IAS.Model;

namespace QuaneVex.Extension.Handler.Avira.IAS.Api
{
    /// <summary>
    /// IEventApi over REST: POST {basePath}/event with the event as JSON.
    /// </summary>
    public class EventApi : IEventApi
    {
        private readonly RestClient client;

        public EventApi(string basePath)
        {
            client = new RestClient(basePath);
        }

        public void EventPost(AviraEvent aviraEvent)
        {
            RestRequest req = new RestRequest("event", Method.POST);
            req.AddParameter("application/json", aviraEvent.ToJson(), ParameterType.RequestBody);
            RegistryFilterApi.Check(client.Execute(req), "EventPost");
        }
    }
}
