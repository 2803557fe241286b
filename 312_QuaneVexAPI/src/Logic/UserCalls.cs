/*
 * Fetches the user that the owning Connect is authenticated as, via GET /{version}/me through
 * Connect.Execute.
 */
using RestSharp;
using QuaneVex.API.Data;

namespace QuaneVex.API.Logic
{
    public class UserCalls
    {
        private readonly Connect api;

        public UserCalls(Connect api)
        {
            this.api = api;
        }
        
        public User me()
        {
            var request = new RestRequest();
            request.Resource = "/{version}/me";
            
            return api.Execute<User>(request);
        }
    }
}
