/*
 * Sends login credentials as JSON to a fixed HTTP endpoint and maps the reply to an SeLogin
 * holding the HTTP status and a display name. A single HttpClient with a 20-second timeout is
 * created once in the static constructor and shared by every call.
 */
using ErrorReportV2.Classes;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace ErrorReportV2.Logic
{
    class SeApiActions
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly HttpClient client;
        private static readonly string loginApiUrl;

        static SeApiActions()
        {
            client = new HttpClient();
            loginApiUrl = "https://api.example/2/auth/login";
            client.Timeout = TimeSpan.FromSeconds(20);
        }

        /// <summary>
        /// The method is declared async but contains no await. The .Result calls block the caller
        /// until the reply arrives, and the returned Task is already complete. The server's status
        /// code is passed through unchanged, and the name is "User" unless the body has a non-empty
        /// prename. An empty body yields BadRequest. Any exception, such as a timeout or a body
        /// that is not a JSON object, yields BadGateway, and both of these cases use the login
        /// flyout title as name.
        /// </summary>
        public static async Task<SeLogin> loginQuaneVex(string email, string password, string twoFA = null)
        {
            try
            {
                // Build request
                // Fetch data from API endpoint
                log.Debug($"Logging in to QuaneVex");
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, loginApiUrl);
                var content = new StringContent(JsonConvert.SerializeObject(new { email, password, twoFA }), Encoding.UTF8, "application/json");
                request.Content = content;

                HttpResponseMessage response = (client.SendAsync(request)).Result;
                log.Debug($"Login Status Code: {response.StatusCode}");

                string data = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrEmpty(data))
                {
                    return new SeLogin { code = System.Net.HttpStatusCode.BadRequest, name = ErrorReportV2.Properties.Resources.flyoutLoginTitle };
                }

                // Get username from response
                var json = JObject.Parse(data);
                string prename = (string)json["prename"];
                string tmpName = "User";

                if (!string.IsNullOrEmpty(prename))
                {
                    tmpName = prename;
                }

                SeLogin tmpLoginResponse = new SeLogin
                {
                    code = response.StatusCode,
                    name = tmpName
                };

                return tmpLoginResponse;
            }
            catch (Exception ex)
            {
                log.Error($"Can´t login, {ex}");
            }

            SeLogin loginResponse = new SeLogin
            {
                code = System.Net.HttpStatusCode.BadGateway,
                name = ErrorReportV2.Properties.Resources.flyoutLoginTitle
            };

            return loginResponse;
        }
    }
}
