using System;
using System.Collections.Generic;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.DataTypes.Domain;
using log4net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Communicator.Rest
{
    /// <summary>
    /// Obtains a token by challenge and response and attaches it to requests. The token state is
    /// static and shared, but lockObj belongs to each instance.
    /// </summary>
    public class TokenCredentialInterceptor : ICredentialInterceptor 
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TokenCredentialInterceptor));

        /// Fired when the token changed. Only here to make the auth-server work in our auth-server code base.
        #pragma warning disable 67
        public event EventHandler<TokenUpdateEventArgs> TokenUpdated;
        #pragma warning restore 67

        object lockObj = new object();
        string authServerUrl;
        ContainerProperties properties;
        RestDispatcher dispatcher;

        public TokenCredentialInterceptor(string authServerUrl, ContainerProperties properties)
        {
            this.authServerUrl = authServerUrl;
            this.properties = properties;
            // Auth calls use a dispatcher without an interceptor, so they never recurse into
            // validateToken.
            dispatcher = new RestDispatcher(new NoCredentialInterceptor());
        }

        public object getCredentials()
        {
            validateToken();
            return new { token = TokenCredentialData.Token };
        }

        public void addCredentials(Dictionary<string, object> data)
        {
            validateToken();
            // Add throws if "token" is already present, for example when a dictionary is reused.
            // The dispatcher turns that into 403.
            data.Add("token", TokenCredentialData.Token);
        }

        /// <summary>
        /// Creates the token if none exists and renews it once expired. It then stores the
        /// protected token in the registry on every call.
        /// </summary>
        private void validateToken()
        {
            // if the data is not initialized, create a new token
            if (!TokenCredentialData.Initialized)
            {
                // lock will makes sure that only one token creation happens for multiple requests
                lock (lockObj)
                {
                    // a different thread may have created a token while this requests acquires the lock
                    if (!TokenCredentialData.Initialized)
                    {
                        // createToken throws on failure and leaves Initialized false, so the next
                        // request tries again.
                        createToken();
                    }
                }
            }

            // renew token, if the current one expired
            if (isTokenExpired())
            {
                // isTokenExpired is false until Initialized, so this never runs before the first
                // token exists.
                lock (lockObj)
                {
                    // check again in case multiple concurrent requests used the expired token
                    if (isTokenExpired())
                    {
                        renewToken();
                    }
                }
            }
            
            try
            {
                // A missing key is skipped. A lack of write access to HKLM is logged and does not
                // fail the request.
                RegistryKey LM = Registry.LocalMachine;
                using (RegistryKey regKey = LM.OpenSubKey(@"SOFTWARE\QuaneVex", true))
                {
                    //Verschlüsseln/signieren und in Registry schreiben
                    if (regKey != null)
                    {
                        // token is transient (refreshed every ~30 minutes), do not store it in plaintext in the registry
                        string internalTTmp = SecurityTools.protectSecret(TokenCredentialData.Token);
                        // Written on every authenticated request, not only when the token changes.
                        regKey.SetValue("internalT", internalTTmp, RegistryValueKind.String);
                        log.Info("saved token internally");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Saving Token internally failed: {0}", ex));
            }
        }

        /// <summary>
        /// Creates a new permanent token for later rest requests.
        /// </summary>
        private void createToken()
        {
            log.Info("have to create rest token");

            // create challenge
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("customerId", properties.CustomerNr);

            // containerId is optional: transmit it only if present (auth-server accepts "" by falling back to customer-level auth)
            if (!string.IsNullOrEmpty(properties.ContainerId))
            {
                parameters.Add("containerId", properties.ContainerId);
            }

            // Step one: an unauthenticated GET returns a challenge id and auth string. A non-200
            // throws with the response body as the message.
            IRestResult response = dispatcher.get(authServerUrl, "/2/auth", parameters, false);
            if (!response.IsOK)
            {
                throw new Exception(response.Body);
            }

            // The token request carries only customerId, id and auth.
            parameters.Remove("containerId");
            parameters.Add("id", response.Json["id"]);

            // create signed auth string
            using (SHA1Managed sha1 = new SHA1Managed())
            {
                // The proof is SHA-1 over the ASCII secret key followed by the challenge, as
                // uppercase hex without dashes: 20 bytes give 40 characters. If "auth" is missing,
                // only the secret key is hashed.
                var hash = sha1.ComputeHash(Encoding.ASCII.GetBytes(properties.SecretKey + response.Json["auth"]?.ToString()));
                parameters.Add("auth", BitConverter.ToString(hash).Replace("-", ""));
            }

            response = dispatcher.post(authServerUrl, "/2/auth/token", parameters, false);
            if (!response.IsOK)
            {
                // A non-200 throws with the server's error field as the message.
                throw new Exception(response.Json["error"].ToString());
            }
            // build token class

            // Note: If you change this to a sequence that sets 'Initialized' earlier, you have to
            // guarantee that at least once it has been properly initialized (see above
            // where we use it to decide whether our initial 'createToken()' has been executed.)
            TokenCredentialData.Token = (string)response.Json["token"];
            TokenCredentialData.RefreshToken = (string)response.Json["refreshToken"];
            // Lifetimes are fixed on the client and counted from now in UTC: 30 minutes for the
            // token, 23 hours for the refresh token.
            TokenCredentialData.TokenExpirationDate = DateTime.UtcNow.AddMinutes(30);
            TokenCredentialData.RefreshTokenExpirationDate = DateTime.UtcNow.AddHours(23);
            log.InfoFormat("created rest token will expire on {0}", TokenCredentialData.TokenExpirationDate);
            
            TokenCredentialData.Initialized = true;
        }

        /// <summary>
        /// Renews the current token.
        /// </summary>
        private void renewToken()
        {
            log.Info("have to renew rest token");
            // If anything below throws, Initialized stays false and the next request creates a new
            // token.
            TokenCredentialData.Initialized = false;

            // create a new token if the refresh token expired
            if (isRefreshTokenExpired())
            {
                createToken();
                return;
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // Unlike createToken, containerId is sent here even when empty.
            parameters.Add("containerId", properties.ContainerId);
            parameters.Add("token", TokenCredentialData.Token);
            parameters.Add("refreshToken", TokenCredentialData.RefreshToken);

            // request new token
            IRestResult response = dispatcher.post(authServerUrl, "/2/auth/refresh", parameters, false);
            // Any non-200 falls back to full creation through the challenge.
            if (response.IsOK)
            {
                // build token class
                TokenCredentialData.Token = (string)response.Json["token"];
                TokenCredentialData.RefreshToken = (string)response.Json["refreshToken"];
                TokenCredentialData.TokenExpirationDate = DateTime.UtcNow.AddMinutes(30);
                TokenCredentialData.RefreshTokenExpirationDate = DateTime.UtcNow.AddHours(23);
                log.InfoFormat("renewed rest token will expire on {0}", TokenCredentialData.TokenExpirationDate);

                TokenCredentialData.Initialized = true;
            }
            else
            {
                // renewal failed, create a new token
                createToken();
            }
        }

        /// <summary>
        /// Public. Compares against the UTC expiry and is false before the first token exists.
        /// </summary>
        public bool isTokenExpired()
        {
            // if not initialized, the token can not be expired, so return false in this case
            return TokenCredentialData.Initialized && DateTime.UtcNow > TokenCredentialData.TokenExpirationDate;
        }

        private bool isRefreshTokenExpired()
        {
            // if not initialized, the token can not be expired, so return false in this case
            return TokenCredentialData.Initialized && DateTime.UtcNow > TokenCredentialData.RefreshTokenExpirationDate;
        }
    }
}
