using RestSharp;
using QuaneVex.Extension.Handler.Avira.IAS.Model;

namespace QuaneVex.Extension.Handler.Avira.IAS.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IRegistryFilterApi
    {
        /// <summary>
        /// Returns information on registry locations that should be excluded from on-access scanning. 
        /// </summary>
        /// 
        /// <param name="authRequest"></param>
        AntivirusRegistryFilter FilterPost(TokenAuthRequest authRequest);
    }
}
