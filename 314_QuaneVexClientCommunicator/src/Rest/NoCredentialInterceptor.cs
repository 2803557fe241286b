/*
 * A credential interceptor that adds no credentials to outgoing data. getCredentials returns a new
 * AccessToken on each call, and this class never raises TokenUpdated.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Interfaces.Communicator;

namespace QuaneVex.Client.Communicator.Rest
{
    public class NoCredentialInterceptor : ICredentialInterceptor
    {
        public event EventHandler<TokenUpdateEventArgs> TokenUpdated;

        public void addCredentials(Dictionary<string, object> data)
        {
            // fake it
        }

        public object getCredentials()
        {
            return new AccessToken();
        }
    }
}
