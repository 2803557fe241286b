/*
 * Reads and deletes messages in one mailbox through Microsoft Graph v1.0, where the mailbox is
 * MailConfig.ExchangeEmail, and turns Graph JSON into addresses and UTC dates. Every call goes
 * through ExecuteRequest, which first runs EnsureAccessToken to fill or reuse the access token
 * cached in azureToken, then sends the request with that token as a bearer header. Folder listing
 * follows the "@odata.nextLink" pages until enough messages are collected. Every failure leaves as
 * a MailRobotException: the HTTP or network status picks the ErrorCase, and the Graph error code
 * and message go into the inner exception's text.
 */
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.MailRobotAgent
{
    class ExchangeOnlineGraphClient
    {
        /// <summary>
        /// Prefixed to relative paths only; absolute URLs such as nextLink pages are sent
        /// unchanged.
        /// </summary>
        private const string GRAPH_BASE_URL = "https://graph.microsoft.com/v1.0";
        /// <summary>
        /// Scope passed to AZTokenRefresher whenever a new token is fetched.
        /// </summary>
        private const string GRAPH_SCOPE = "https://graph.microsoft.com/.default";

        /// <summary>
        /// Starts null and is kept across requests on this instance;
        /// AZTokenRefresher.aquireNewToken decides when it is replaced.
        /// </summary>
        private AuthenticationResult azureToken;

        /// <summary>
        /// The message id is escaped so that characters such as '/', '+' or '=' stay inside one
        /// path segment. The response body is discarded, and a failure arrives as a
        /// MailRobotException.
        /// </summary>
        public void DeleteMessage(MailConfig config, string messageId)
        {
            ExecuteRequest(config,"DELETE", "/users/" + Uri.EscapeDataString(config.ExchangeEmail) + "/messages/" + Uri.EscapeDataString(messageId), null);
        }

        /// <summary>
        /// Newest messages first.
        /// </summary>
        public JArray GetFolderMessages(MailConfig config, string folderName, string selectFields, int top)
        {
            return GetFolderMessages(config, folderName, selectFields, top, "receivedDateTime desc");
        }

        /// <summary>
        /// Collects at most top messages across pages, and each page asks for at most 200. For
        /// example, top = 500 requests pages of 200 and stops after 200 + 200 + 100. selectFields
        /// goes into the URL without escaping. A top of zero or less returns an empty array without
        /// sending any request.
        /// </summary>
        public JArray GetFolderMessages(MailConfig config, string folderName, string selectFields, int top, string orderBy)
        {
            string url = "/users/" + Uri.EscapeDataString(config.ExchangeEmail) + "/mailFolders/" + Uri.EscapeDataString(folderName)
                + "/messages?$select=" + selectFields + "&$top=" + Math.Min(top, 200).ToString(CultureInfo.InvariantCulture)
                + "&$orderby=" + Uri.EscapeDataString(orderBy);

            JArray messages = new JArray();

            while (!string.IsNullOrEmpty(url) && messages.Count < top)
            {
                JToken payload = ExecuteRequest(config,"GET", url, null);
                // A page without a "value" array adds nothing, but its nextLink is still followed.
                JArray value = payload["value"] as JArray;

                if (value != null)
                {
                    foreach (JToken token in value)
                    {
                        messages.Add(token);
                        // Stops inside the current page; the while condition then ends paging.
                        if (messages.Count >= top)
                        {
                            break;
                        }
                    }
                }

                // A missing nextLink gives an empty string and ends the loop. A present one is an
                // absolute URL, which ExecuteRequest sends as it is.
                url = Convert.ToString(payload["@odata.nextLink"]);
            }

            return messages;
        }

        public string GetParticipantAddress(JToken messageToken, string fieldName)
        {
            // Walks field → emailAddress → address with null checks, so a missing level yields an
            // empty string instead of an exception.
            return Convert.ToString(messageToken[fieldName]?["emailAddress"]?["address"]);
        }

        public DateTime ParseGraphDateTime(string dateTimeValue)
        {
            DateTime parsed;

            // German dotted text such as "05.03.2024 14:07:09" is read day-first as local time and
            // then converted.
            if (DateTime.TryParseExact(dateTimeValue, new[] { "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss", "dd.MM.yyyy H:mm:ss", "d.M.yyyy HH:mm:ss" }, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.AssumeLocal, out parsed))
            {
                return parsed.ToUniversalTime();
            }

            // Culture-neutral text such as ISO "2024-03-05T14:07:09Z" is kept in UTC, and text
            // without an offset is taken as UTC. The German patterns run first so dotted day-first
            // text never reaches this parse.
            if (DateTime.TryParse(dateTimeValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return parsed;
            }

            // Last attempt: the machine's culture, read as local time and converted.
            if (DateTime.TryParse(dateTimeValue, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsed))
            {
                return parsed.ToUniversalTime();
            }

            // Thrown as a plain FormatException, not wrapped in a MailRobotException.
            throw new FormatException("The value '" + dateTimeValue + "' could not be parsed as a Graph date/time.");
        }

        /// <summary>
        /// The client secret is MailLoginPass. If any of the three values is missing, this fails
        /// with CredentialErr before any network call.
        /// </summary>
        private void EnsureAccessToken(MailConfig config)
        {
            if (string.IsNullOrEmpty(config.TenantID) || string.IsNullOrEmpty(config.AppID) || string.IsNullOrEmpty(config.MailLoginPass))
            {
                throw CreateMailRobotException(ErrorCase.CredentialErr, new InvalidOperationException("Exchange Online requires tenantID, appID and client secret."));
            }

            // The fetched result replaces the cache, which may leave it null; the check below
            // catches that.
            if (AZTokenRefresher.aquireNewToken(azureToken))
            {
                azureToken = AZTokenRefresher.refreshToken(GRAPH_SCOPE, config.TenantID, config.AppID, config.MailLoginPass);
            }

            if (azureToken == null || string.IsNullOrEmpty(azureToken.AccessToken))
            {
                throw CreateMailRobotException(ErrorCase.CredentialErr, new InvalidOperationException("Exchange Online token acquisition failed."));
            }
        }

        /// <summary>
        /// Returns the parsed JSON body, or an empty JObject when there is no body, such as a
        /// DELETE reply. The token is checked on every call.
        /// </summary>
        private JToken ExecuteRequest(MailConfig config, string method, string relativeUrl, JToken body)
        {
            try
            {
                EnsureAccessToken(config);

                // Adds TLS 1.2 to the process-wide protocol set without removing the protocols
                // already enabled.
                System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                HttpWebRequest request = WebRequest.Create(relativeUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? relativeUrl : GRAPH_BASE_URL + relativeUrl) as HttpWebRequest;
                request.Method = method;
                request.Accept = "application/json";
                request.ContentType = "application/json";
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + azureToken.AccessToken;

                if (body != null)
                {
                    using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                    {
                        writer.Write(body.ToString());
                    }
                }

                // GetResponse throws a WebException for error statuses, which is handled below.
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    Stream responseStream = response.GetResponseStream();

                    if (responseStream == null)
                    {
                        return new JObject();
                    }

                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        string responseContent = reader.ReadToEnd();

                        // An empty body becomes an empty JObject, so callers that index "value" or
                        // "@odata.nextLink" get null instead of a parse error.
                        if (string.IsNullOrWhiteSpace(responseContent))
                        {
                            return new JObject();
                        }

                        return JToken.Parse(responseContent);
                    }
                }
            }
            catch (WebException webEx)
            {
                // HTTP and network failures get their ErrorCase from the status.
                throw CreateGraphMailException(method, relativeUrl, webEx);
            }
            catch (MailRobotException)
            {
                // Credential errors raised by EnsureAccessToken pass through unchanged instead of
                // being rewrapped as UnknownError.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as invalid JSON in a reply, becomes UnknownError with
                // the method and URL in the message.
                throw CreateMailRobotException(ErrorCase.UnknownError, new Exception("Graph request failed (" + method + " " + relativeUrl + ").", ex));
            }
        }

        /// <summary>
        /// Maps the failure to an ErrorCase. With a response: 401 and 403 give CredentialErr, 404
        /// gives ServerNotFound, 429 and other 4xx give EWS_RequestError, 5xx gives
        /// ServerNotAvailable, and anything below 400 stays UnknownError. Without a response, the
        /// network status decides.
        /// </summary>
        private MailRobotException CreateGraphMailException(string method, string relativeUrl, WebException webEx)
        {
            HttpWebResponse response = webEx.Response as HttpWebResponse;
            ErrorCase errorCase = ErrorCase.UnknownError;
            // The error body is read once here and then reused for the message text.
            string responseMessage = ReadErrorResponse(webEx);

            if (response != null)
            {
                switch ((int)response.StatusCode)
                {
                    case 401:
                    case 403:
                        errorCase = ErrorCase.CredentialErr;
                        break;
                    case 404:
                        errorCase = ErrorCase.ServerNotFound;
                        break;
                    case 429:
                        errorCase = ErrorCase.EWS_RequestError;
                        break;
                    default:
                        if ((int)response.StatusCode >= 500)
                        {
                            errorCase = ErrorCase.ServerNotAvailable;
                        }
                        else if ((int)response.StatusCode >= 400)
                        {
                            errorCase = ErrorCase.EWS_RequestError;
                        }
                        break;
                }
            }
            else
            {
                // No HTTP response: a DNS failure counts as ServerNotFound, and connection,
                // transfer and timeout failures count as ServerNotAvailable.
                switch (webEx.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                        errorCase = ErrorCase.ServerNotFound;
                        break;
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.Timeout:
                        errorCase = ErrorCase.ServerNotAvailable;
                        break;
                    default:
                        errorCase = ErrorCase.UnknownError;
                        break;
                }
            }

            // The WebException stays attached as the inner exception of the inner exception.
            Exception innerException = new Exception(BuildGraphErrorMessage(method, relativeUrl, response, webEx, responseMessage), webEx);
            return CreateMailRobotException(errorCase, innerException);
        }

        /// <summary>
        /// Produces text such as "Graph request failed (GET /users/…). HTTP 404 NotFound. Details:
        /// code: message", with "Network status: …" in place of the HTTP part when there is no
        /// response.
        /// </summary>
        private string BuildGraphErrorMessage(string method, string relativeUrl, HttpWebResponse response, WebException webEx, string responseMessage)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("Graph request failed (");
            builder.Append(method);
            builder.Append(" ");
            builder.Append(relativeUrl);
            builder.Append("). ");

            if (response != null)
            {
                builder.Append("HTTP ");
                builder.Append((int)response.StatusCode);
                builder.Append(" ");
                builder.Append(response.StatusCode);
                builder.Append(".");
            }
            else
            {
                builder.Append("Network status: ");
                builder.Append(webEx.Status);
                builder.Append(".");
            }

            string normalizedResponse = TryExtractGraphErrorMessage(responseMessage);
            if (!string.IsNullOrWhiteSpace(normalizedResponse))
            {
                builder.Append(" Details: ");
                builder.Append(normalizedResponse);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Prefers "code: message" from Graph's error object, then the message alone. Non-JSON
        /// bodies, or JSON without error.message, are returned raw.
        /// </summary>
        private string TryExtractGraphErrorMessage(string responseMessage)
        {
            if (string.IsNullOrWhiteSpace(responseMessage))
            {
                return string.Empty;
            }

            try
            {
                JToken parsed = JToken.Parse(responseMessage);
                string graphCode = Convert.ToString(parsed["error"]?["code"]);
                string graphMessage = Convert.ToString(parsed["error"]?["message"]);

                if (!string.IsNullOrWhiteSpace(graphCode) && !string.IsNullOrWhiteSpace(graphMessage))
                {
                    return graphCode + ": " + graphMessage;
                }

                if (!string.IsNullOrWhiteSpace(graphMessage))
                {
                    return graphMessage;
                }
            }
            catch (Exception)
            {
            }

            return responseMessage;
        }

        /// <summary>
        /// Returns an empty string when there is no response, no stream, or a read error, so
        /// building the error report never throws from here.
        /// </summary>
        private string ReadErrorResponse(WebException webEx)
        {
            try
            {
                if (webEx.Response == null)
                {
                    return string.Empty;
                }

                using (Stream responseStream = webEx.Response.GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        return string.Empty;
                    }

                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Both fields are set, so callers can read the category and the underlying cause.
        /// </summary>
        private MailRobotException CreateMailRobotException(ErrorCase errorCase, Exception originalException)
        {
            MailRobotException exception = new MailRobotException();
            exception.ErrorCase = errorCase;
            exception.OriginalEx = originalException;

            return exception;
        }
    }
}
