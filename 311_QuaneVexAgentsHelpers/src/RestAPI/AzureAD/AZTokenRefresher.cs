/*
 * Obtains app-only access tokens with the Microsoft Identity Client. aquireNewToken decides from a
 * previously returned AuthenticationResult whether a new token is needed, and refreshToken builds
 * a confidential client for the tenant and acquires a token with the client secret. Neither method
 * keeps state, so the caller holds the result between calls.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.IO;

using QuaneVex.Utilities;
using Newtonsoft.Json.Linq;

using Microsoft.Identity.Client;

namespace QuaneVex.Agents.Helpers.RestAPI.AzureAD
{
    public class AZTokenRefresher
    {
        /// <summary>
        /// Check if a fresh token aquisition is needed
        /// </summary>
        /// <param name="token">The old token</param>
        public static bool aquireNewToken(AuthenticationResult token)
        {
            bool retVal = false;

            if (token != null)
            {
                DateTime dateNow = DateTime.Now;
                // ExpiresOn is compared in local time against DateTime.Now, so a token counts as
                // usable until its expiry moment has passed, with no early margin.
                if (dateNow.CompareTo(token.ExpiresOn.LocalDateTime) > 0)
                {
                    retVal = true;
                }
            }
            else
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// gets a new token
        /// </summary>
        public static AuthenticationResult refreshToken(string permissionUrl, string tenantID, string appID, string clientSecret)
        {
            AuthenticationResult authResult = null;
            var app = ConfidentialClientApplicationBuilder.Create(appID)
                        .WithClientSecret(clientSecret)
                        .WithAuthority(new Uri("https://login.microsoftonline.com/" + tenantID), true)
                        .WithExperimentalFeatures(true)
                        .Build();

            Task<AuthenticationResult> authResultTask = app.AcquireTokenForClient(new string[] { permissionUrl }).ExecuteAsync();
            // Waits at most 30000 ms; if the task has not finished by then, null is returned. A
            // faulted task also counts as completed, so reading Result then throws an
            // AggregateException.
            authResultTask.Wait(30000);

            if (authResultTask.IsCompleted )
            {
                authResult = authResultTask.Result;
            }

            return authResult;

        }
    }
}
