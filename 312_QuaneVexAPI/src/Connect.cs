/*
 * Wraps a RestSharp client for the QuaneVex REST API. Each instance authenticates in one of two
 * ways: with an API key sent as an apiKey query parameter, or with cookies from a login. It also
 * fixes the {version} URL segment to "2", so resources written as "/{version}/..." resolve to
 * "/2/...". Agents, UserCalls and CustomerCalls receive this instance and send every request
 * through Execute, which turns transport errors and non-200 statuses into exceptions and otherwise
 * returns the deserialized body. The static methods createApiKey and GetCookies run before any
 * instance exists, each with its own short-lived client, to obtain the credential one of the
 * constructors then takes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using log4net;
using RestSharp;
using QuaneVex.API.Data;
using QuaneVex.API.Data.Exceptions;
using QuaneVex.API.Logic;
using QuaneVex.Vendor;

namespace QuaneVex.API
{
    public class Connect
    {
        /// <summary>
        /// Fills the {version} URL segment of instance requests and is concatenated directly into
        /// the static auth resources. SetupCalls writes its own "/2" path and does not follow this
        /// value.
        /// </summary>
        static readonly string apiVersion = "2";
        static readonly ILog log4 = LogManager.GetLogger(typeof(Connect));

        private readonly string apiUrl;
        private readonly string apiKey;
        private readonly Agents agents;
        private readonly UserCalls userCalls;
        private readonly CustomerCalls customerCalls;

        /// <summary>
        /// Used by every request this instance makes, including those built in Agents, UserCalls
        /// and CustomerCalls. Its default parameters carry the credential, so it is configured once
        /// in the constructors.
        /// </summary>
        internal RestClient client;

        public Connect(string apiKey) : this(apiKey, Url.API)
        {
        }

        public Connect(string apiKey, string apiUrl)
        {
            // An apiKey starting with "http" is taken to be the URL, so Connect(url, key) behaves
            // like Connect(key, url). A null apiKey throws NullReferenceException at this check.
            if (apiKey.StartsWith("http"))
            {
                // The order of the parameters is not correct --> swap them
                this.apiKey = apiUrl;
                this.apiUrl = apiKey;
            }
            else
            {
                this.apiUrl = apiUrl;
                this.apiKey = apiKey;
            }
            
            // Create RestClient and add default Parameters
            client = new RestClient(this.apiUrl);
            // Default parameters are added to every request executed by this client, so each call
            // carries the key without the helper classes adding it.
            client.AddDefaultParameter(new Parameter("apiKey", this.apiKey, ParameterType.QueryString));
            client.AddDefaultUrlSegment("version", apiVersion);

            // Create Agents
            this.agents = new Agents(this);
            // The helpers are created after the client is configured. They keep only this
            // reference and reach the client through Execute.
            this.userCalls = new UserCalls(this);
            this.customerCalls = new CustomerCalls(this);

            
        }

        /// <summary>
        /// Pass the result of GetCookies here to reuse a login session against Url.API.
        /// </summary>
        public Connect(List<RestResponseCookie> responseCookie) : this(Url.API, responseCookie)
        {
        }

        /// <summary>
        /// With cookie authentication apiKey stays null and the session cookies are sent instead.
        /// Here the URL comes first, the reverse order of the key constructor.
        /// </summary>
        public Connect(string apiUrl, List<RestResponseCookie> responseCookies)
        {
            this.apiUrl = apiUrl;

            // Create RestClient and add default Parameters
            client = new RestClient(this.apiUrl);

            foreach (var responseCookie in responseCookies)
            {
                // Each cookie becomes a default Cookie parameter, so every request replays the
                // whole login session. An empty list leaves the client with no credential at all.
                client.AddDefaultParameter(new Parameter(responseCookie.Name, responseCookie.Value, ParameterType.Cookie));
            }

            client.AddDefaultUrlSegment("version", apiVersion);

            // Create Agents
            agents = new Agents(this);
            userCalls = new UserCalls(this);
            customerCalls = new CustomerCalls(this);
        }



        /// <summary>
        /// Logs in with email and password via POST /2/auth/key and returns the key the server
        /// issues, for use with Connect(apiKey). type, name and the optional validUntil are passed
        /// to the server unchanged, and secondFactor is sent as code. A typical flow is to call
        /// once without a code, catch SecondFactorRequiredException, and then call again with the
        /// code.
        /// </summary>
        public static string createApiKey(string email, string password, int type, string name, long? validUntil = null, string apiUrl = null, string secondFactor = null)
        {
            if (string.IsNullOrEmpty(apiUrl))
            {
                apiUrl = Url.API;
            }

            var client = new RestClient(apiUrl);

            var request = new AuthRequest
            {
                email = email, password = password,
                type = type, name = name,
                validUntil = validUntil,
                code = secondFactor
            };

            var req = new RestRequest
            {
                Method = Method.POST,
                Resource = "/" + apiVersion + "/auth/key",
                RequestFormat = DataFormat.Json,
            }.AddBody(request);

            var response = client.Execute<AuthResponse>(req);
            // Transport failures such as a refused connection or a timeout surface as
            // ErrorException and are wrapped before any status is examined.
            if (response.ErrorException != null)
                throw new ApplicationException("Error retrieving response.  Check inner details for more info.",
                                               response.ErrorException);
            // A 401 is split by the server's message. "two_factor_code_required" means the code is
            // missing, "code invalid" means it was wrong, and anything else is a credential
            // failure that carries the server message.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                if (response.Data.message != null && response.Data.message.Equals("two_factor_code_required"))
                {
                    log4.ErrorFormat("Could not generate API key. Second factor is needed.");
                    throw new SecondFactorRequiredException("Second factor needed for authentication");
                }
                else if (response.Data.message != null && response.Data.message.Equals("code invalid"))
                {
                    log4.ErrorFormat("Could not generate API key. Second factor is invalid.");
                    throw new SecondFactorInvalid("Second factor is invalid");
                }
                else
                {
                    log4.ErrorFormat("Could not generate API key. Status: {0} Message: {1}", response.StatusCode, response.Content);
                    throw new NotAuthorizedException("Answer from server was: " + response.Data.message);
                }

            }

            // Status 420 is treated the same as the missing-code 401 case.
            if (response.StatusCode == (System.Net.HttpStatusCode) 420)
            {
                log4.ErrorFormat("Could not generate API key. Second factor is needed.");
                throw new SecondFactorRequiredException("Second factor needed for authentication");
            }

            // Any remaining status other than 200 is a generic failure, and the raw Content is
            // logged for diagnosis.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                log4.ErrorFormat("Could not generate API key. Status: {0} Message: {1}", response.StatusCode, response.Content);
                throw new ApplicationException("Could not generate API key.");
            }

            log4.Debug("Headers:");
            foreach (var header in response.Headers)
            {
                // Set-Cookie values are masked as *** so that session tokens do not reach the
                // debug log.
                log4.DebugFormat("{0}: {1}", header.Name,
                    string.Equals(header.Name, "Set-Cookie", StringComparison.OrdinalIgnoreCase) ? "***" : header.Value);
            }

            return response.Data.ApiKey;
        }

        /// <summary>
        /// Follows the same login flow as createApiKey but against /2/auth/login, returning the
        /// session cookies for Connect(List&lt;RestResponseCookie&gt;). The status mapping and log
        /// texts mirror createApiKey.
        /// </summary>
        public static List<RestResponseCookie> GetCookies(string email, string password, string apiUrl = null, string secondFactor = null)
        {
            var toReturn = new List<RestResponseCookie>();

            if (string.IsNullOrEmpty(apiUrl))
            {
                apiUrl = Url.API;
            }

            var client = new RestClient(apiUrl);

            var request = new AuthLoginRequest
            {
                email = email, password = password,
                code= secondFactor
            };

            var req = new RestRequest
            {
                Method = Method.POST,
                Resource = "/" + apiVersion + "/auth/login",
                RequestFormat = DataFormat.Json,
            }.AddBody(request);



            var response = client.Execute<AuthLoginResponse>(req);
            if (response.ErrorException != null)
                throw new ApplicationException("Error retrieving response.  Check inner details for more info.",
                                               response.ErrorException);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                if (response.Data.message != null && response.Data.message.Equals("two_factor_code_required"))
                {
                    log4.ErrorFormat("Could not generate API key. Second factor is needed.");
                    throw new SecondFactorRequiredException("Second factor needed for authentication");
                }
                else if (response.Data.message != null && response.Data.message.Equals("code invalid"))
                {
                    log4.ErrorFormat("Could not generate API key. Second factor is invalid.");
                    throw new SecondFactorInvalid("Second factor is invalid");
                }
                else
                {
                    log4.ErrorFormat("Could not generate API key. Status: {0} Message: {1}", response.StatusCode,
                        response.Content);
                    throw new NotAuthorizedException("Answer from server was: " + response.Data.message);
                }
            }

            if (response.StatusCode == (System.Net.HttpStatusCode)420)
            {
                log4.ErrorFormat("Could not generate API key. Second factor is needed.");
                throw new SecondFactorRequiredException("Second factor needed for authentication");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                log4.ErrorFormat("Could not generate API key. Status: {0} Message: {1}", response.StatusCode,
                    response.Content);
                throw new ApplicationException("Could not generate API key.");
            }

            log4.Debug("Headers:");
            foreach (var header in response.Headers)
            {
                log4.DebugFormat("{0}: {1}", header.Name,
                    string.Equals(header.Name, "Set-Cookie", StringComparison.OrdinalIgnoreCase) ? "***" : header.Value);
            }

            // A 200 reply without cookies cannot authenticate later calls, so it is raised as an
            // error. The initial empty list is therefore never returned.
            if (response.Cookies.Count > 0)
            {
                toReturn = new List<RestResponseCookie>(response.Cookies);
            }
            else
            {
                log4.ErrorFormat("Could not read Cookies from httpresponse. Status: {0} Message: {1}", response.StatusCode,
                    response.Content);
                throw new ApplicationException("Could not read Cookies from httpresponse.");
            }

            return toReturn;
        }

        /// <summary>
        /// Forwards to SetupCalls.createFirstUser, which needs no existing credential.
        /// </summary>
        public static FirstUserResponse createFirstUser(string companyName, string street, string streetNumber, string zipCode, string city, string country, string email, string password, string phone, string prename, string surname, string setupSource, string language, string apiUrl = null)
        {
            return SetupCalls.createFirstUser(companyName, street, streetNumber, zipCode, city, country, email, password, phone, prename, surname, setupSource, language, apiUrl);
        }



        /// <summary>
        /// Every instance call goes through here. It resets BaseUrl to this instance's apiUrl,
        /// sends the request with the default credential and version segment, and returns
        /// response.Data. Only status 200 counts as success: 403 becomes
        /// UnauthorizedAccessException, and any other status, including other 2xx codes, becomes
        /// ApplicationException naming the status. T needs a parameterless constructor so RestSharp
        /// can deserialize into it.
        /// </summary>
        public T Execute<T>(RestRequest request) where T : new()
        {
            var client = this.client;
            client.BaseUrl = new Uri(apiUrl);
            var response = client.Execute<T>(request);

            if (response.ErrorException != null)
            {
                var ex = new ApplicationException("Error retrieving response.  Check inner details for more info.", response.ErrorException);
                log4.Error("Error retrieving response.  Check inner details for more info.", response.ErrorException);
                throw ex;
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    throw new UnauthorizedAccessException("Please check your QuaneVex login information");

                throw new ApplicationException("API http error: " + response.StatusCode);
            }

            return response.Data;
        }

        public UserCalls User => userCalls;
        public CustomerCalls Customer => customerCalls;

        public List<AgentState> getAgentState(string agentId)
        {
            return agents.getAgentStates(agentId);
        }
        

        public Agent getAgent(string agentId)
        {
            return agents.getAgent(agentId);
        }

        /// <summary>
        /// Creates or updates an agent at /{version}/agent. A null or empty id selects POST to
        /// create, and any id selects PUT to update. The whole agent is sent as JSON and the
        /// server's copy is returned. A null agent or an empty type is rejected before any request
        /// is sent.
        /// </summary>
        public Agent saveAgent(Agent agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException("agent cannot be null or empty");
            }

            if (String.IsNullOrEmpty(agent.type))
            {
                throw new ArgumentNullException("agentType cannot be null or empty");
            }

            var request = new RestRequest();

            if (String.IsNullOrEmpty(agent.id))
            {
                request.Method = Method.POST;
            }
            else
            {
                request.Method = Method.PUT;
            }

            request.Resource = "/{version}/agent";
            request.RequestFormat = DataFormat.Json;
            request.AddBody(agent);

            return Execute<Agent>(request);
        }

        /// <summary>
        /// Sent as GET because no Method is set. For example, id "42" gives /2/customer/42/setting.
        /// </summary>
        public Customer getCustomerSettings(string customerId)
        {
            var request = new RestRequest();
            request.Resource = "/{version}/customer/{id}/setting";
            request.AddParameter("id", customerId, ParameterType.UrlSegment);

            return Execute<Customer>(request);
        }
    }
}
