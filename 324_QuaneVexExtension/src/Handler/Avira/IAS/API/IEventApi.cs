using RestSharp;
using QuaneVex.Extension.Handler.Avira.IAS.Model;

namespace QuaneVex.Extension.Handler.Avira.IAS.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IEventApi
    {
        /// <summary>
        /// Transmits an event report (log) to IAS, where it may be analyzed, visualized, or similar.
        /// </summary>
        /// 
        /// <param name="aviraEvent"></param>
        void EventPost(AviraEvent aviraEvent);
    }
}
