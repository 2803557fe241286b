using System;
using System.Collections.Generic;

namespace QuaneVex.Interfaces.Communicator
{
    /// <summary>
    /// Add Credentials to a Request
    /// </summary>
    public interface ICredentialInterceptor
    {
        /// <summary>
        /// adds the credentails to the dictionary
        /// </summary>
        void addCredentials(Dictionary<string, object> data);

        /// <summary>
        /// Returns a object which holds the credentials
        /// </summary>
        object getCredentials();

        /// <summary>
        /// Raised when the credential token changes so holders can use the new token.
        /// </summary>
        event EventHandler<TokenUpdateEventArgs> TokenUpdated;
    }
}
