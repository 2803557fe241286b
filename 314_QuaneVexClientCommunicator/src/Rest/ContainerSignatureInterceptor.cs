using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Communicator.Rest
{
    // Credential interceptor that authenticates requests with signed headers
    // built from the container's secret key instead of tokens.
    public class ContainerSignatureInterceptor : ICredentialInterceptor, IRequestHeaderProvider
    {
        /// <summary>
        /// Logger shared by every instance of this interceptor.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof (ContainerSignatureInterceptor));
        private readonly ContainerProperties properties;

        // required by the interface, never raised
#pragma warning disable 67
        public event EventHandler<TokenUpdateEventArgs> TokenUpdated;
#pragma warning restore 67

        public ContainerSignatureInterceptor(ContainerProperties properties)
        {
            this.properties = properties;
        }

        // request bodies are not signed - credentials travel in the signed headers only
        public void addCredentials(Dictionary<string, object> data)
        {
        }

        // credentials are sent as headers (see getHeaders)
        public object getCredentials()
        {
            // An empty object adds no fields when RestDispatcher merges credentials into a
            // POST/PUT body.
            return new { };
        }

        public IDictionary<string, string> getHeaders()
        {
            try
            {
                // Without properties or a secret key the request goes out with no signature
                // headers, not with an error.
                if (properties == null || string.IsNullOrEmpty(properties.SecretKey))
                    return new Dictionary<string, string>();

                // Each call builds a fresh header set, so every request carries its own signature.
                return ContainerSignature.create(properties.CustomerNr, properties.ContainerId, properties.SecretKey);
            }
            catch (Exception ex)
            {
                // Signing failures are swallowed here. The caller always gets a dictionary and the
                // request is still sent, without the headers.
                log.Warn("could not sign request to occ connector, sending it unsigned", ex);
                return new Dictionary<string, string>();
            }
        }
    }
}
