using RestSharp;
using QuaneVex.Extension.Handler.Avira.IAS.Model;

namespace QuaneVex.Extension.Handler.Avira.IAS.API
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface ILicenseApi
    {
        /// <summary>
        /// Returns a license file containing all relevant information.
        /// </summary>
        /// 
        /// <param name="containerType"></param>
        LicenseFileResponse LicenseGetPost(LicenseFileRequest containerType);
    }
}
