/*
 * Declares POST, PUT and GET calls against a server URL and path, plus execution of a prepared
 * HttpWebRequest.
 */
using System.Net;

namespace QuaneVex.Interfaces.Communicator
{
    public interface IRestDispatcher : IRequestDispatcher
    {
        IRestResult post(string serverUrl, string path, object data = null, bool addCredentials = true);
        IRestResult put(string serverUrl, string path, object data = null, bool addCredentials = true);
        IRestResult get(string serverUrl, string path, object data = null, bool addCredentials = true);
        /// <summary>
        /// Two-string calls bind here, not to the overload with defaulted arguments.
        /// </summary>
        IRestResult get(string serverUrl, string url);
        IRestResult executeRequest(HttpWebRequest req);
    }
}
