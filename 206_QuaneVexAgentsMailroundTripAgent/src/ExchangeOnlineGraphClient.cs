/*
 * Sends, lists, reads and deletes mail in one mailbox through the Microsoft Graph v1.0 REST API,
 * and pulls addresses and timestamps out of the returned JSON. Each call that talks to the network
 * builds a path under /users/{SmtpEmailFrom} and goes through ExecuteRequest. ExecuteRequest first
 * has EnsureAccessToken make sure a usable bearer token sits in azureToken, then sends the request
 * and parses the reply into a Json.NET token. A missing or blank reply body becomes an empty
 * JObject. Any request failure leaves as a MailRoundTripException whose ErrorCase is derived from
 * the HTTP status or network status, and whose OriginalEx names the method and path.
 */
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.MailroundTripAgent
{
    internal class ExchangeOnlineGraphClient
    {
        private const string GRAPH_BASE_URL = "https://graph.microsoft.com/v1.0";
        private const string GRAPH_SCOPE = "https://graph.microsoft.com/.default";
        /// <summary>
        /// Token shared by every request of this instance; null until the first request. Each
        /// request passes it to AZTokenRefresher.aquireNewToken to decide whether it must be
        /// replaced.
        /// </summary>
        private AuthenticationResult azureToken;

        public void SendMail(RoundtripConfig config, string subject, string body, string to, bool saveToSentItems)
        {
            // Builds a single-recipient, plain-text message:
            // {"subject":…,"body":{"contentType":"Text","content":…},"toRecipients":[{"emailAddress":{"address":to}}]}.
            var message = new JObject(
                new JProperty("subject", subject),
                new JProperty("body", new JObject(
                    new JProperty("contentType", "Text"),
                    new JProperty("content", body))),
                new JProperty("toRecipients", new JArray(
                    new JObject(new JProperty("emailAddress", new JObject(
                        new JProperty("address", to)))))));

            var payload = new JObject(
                new JProperty("message", message),
                new JProperty("saveToSentItems", saveToSentItems));

            // The mail is sent from config.SmtpEmailFrom's mailbox. EscapeDataString turns the '@'
            // into %40 so the address fits in one path segment. An empty reply body comes back as
            // an empty JObject.
            ExecuteRequest(config, "POST", "/users/" + Uri.EscapeDataString(config.SmtpEmailFrom) + "/sendMail", payload);
        }

        public void DeleteMessage(RoundtripConfig config, string messageId)
        {
            ExecuteRequest(config, "DELETE", "/users/" + Uri.EscapeDataString(config.SmtpEmailFrom) + "/messages/" + Uri.EscapeDataString(messageId), null);
        }

        public JArray GetFolderMessages(RoundtripConfig config, string folderName, string selectFields, int top)
        {
            // selectFields goes into the query unescaped, so the caller must pass a URL-safe,
            // comma-separated property list. With top = 10 the query ends
            // "&$top=10&$orderby=receivedDateTime desc", giving the ten newest messages. The
            // invariant culture keeps the number in plain digits.
            var url = "/users/" + Uri.EscapeDataString(config.SmtpEmailFrom) + "/mailFolders/" + Uri.EscapeDataString(folderName) +
                      "/messages?$select=" + selectFields + "&$top=" + top.ToString(CultureInfo.InvariantCulture) + "&$orderby=receivedDateTime desc";

            var response = ExecuteRequest(config, "GET", url, null);
            // If the reply has no "value" property, or it is not an array, an empty JArray is
            // returned instead of null, so callers can iterate without a check.
            return response["value"] as JArray ?? new JArray();
        }

        public JToken GetMessage(RoundtripConfig config, string messageId, string selectFields)
        {
            var url = "/users/" + Uri.EscapeDataString(config.SmtpEmailFrom) + "/messages/" + Uri.EscapeDataString(messageId) +
                      "?$select=" + selectFields;

            // Returns the whole message object, holding only the properties named in selectFields.
            return ExecuteRequest(config, "GET", url, null);
        }

        public string GetParticipantAddress(JToken messageToken, string fieldName)
        {
            // Reads paths such as from.emailAddress.address. If any level is missing, ?. yields
            // null and Convert.ToString turns it into an empty string.
            return Convert.ToString(messageToken[fieldName]?["emailAddress"]?["address"]);
        }

        /// <summary>
        /// Tries German dotted local formats such as "05.03.2024 14:07:09" first, then ISO-style
        /// invariant parsing as UTC, then the machine culture; the German and machine culture values
        /// are treated as local time and converted to UTC.
        /// </summary>
        public DateTime ParseGraphDateTime(string dateTimeValue)
        {
            // "5.3.2024 14:07:09" matches "d.M.yyyy H:mm:ss". An ISO value such as
            // "2024-03-05T13:07:09Z" fails all four patterns and falls through to the next parse.
            if (DateTime.TryParseExact(dateTimeValue, new[] { "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss", "dd.MM.yyyy H:mm:ss", "d.M.yyyy HH:mm:ss" }, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.AssumeLocal, out var result))
                return result.ToUniversalTime();

            // AssumeUniversal only applies when the text carries no offset. An explicit offset
            // such as +01:00 is still honoured, and AdjustToUniversal converts the result to UTC.
            if (DateTime.TryParse(dateTimeValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result))
                return result;

            if (DateTime.TryParse(dateTimeValue, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out result))
                return result.ToUniversalTime();

            // This FormatException is not wrapped in MailRoundTripException, so callers see it
            // directly.
            throw new FormatException("The value '" + dateTimeValue + "' could not be parsed as a Graph date/time.");
        }

        private void EnsureAccessToken(RoundtripConfig config)
        {
            // MailLoginPass is used as the client secret. The check runs before any token call, so
            // missing settings fail fast as CredentialErr.
            if (string.IsNullOrEmpty(config.TenantID) || string.IsNullOrEmpty(config.AppID) || string.IsNullOrEmpty(config.MailLoginPass))
            {
                throw CreateMailRoundTripException(ErrorCase.CredentialErr,
                    new InvalidOperationException("Exchange Online requires tenantID, appID and client secret."));
            }

            if (AZTokenRefresher.aquireNewToken(azureToken))
            {
                azureToken = AZTokenRefresher.refreshToken(GRAPH_SCOPE, config.TenantID, config.AppID, config.MailLoginPass);
            }

            // Also catches the case where no refresh was requested but the cached token is still
            // null or has no access token.
            if (azureToken == null || string.IsNullOrEmpty(azureToken.AccessToken))
            {
                throw CreateMailRoundTripException(ErrorCase.CredentialErr,
                    new InvalidOperationException("Exchange Online token acquisition failed."));
            }
        }

        private JToken ExecuteRequest(RoundtripConfig config, string method, string relativeUrl, JToken body)
        {
            try
            {
                // The token is obtained before any connection, so credential problems surface as
                // CredentialErr rather than as network errors.
                EnsureAccessToken(config);

                // The OR keeps whatever protocols are already enabled and adds TLS 1.2. The
                // setting is process-wide.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                var request = (HttpWebRequest)WebRequest.Create(GRAPH_BASE_URL + relativeUrl);
                request.Method = method;
                request.Accept = "application/json";
                request.ContentType = "application/json";
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + azureToken.AccessToken;

                // Only SendMail passes a body. GET and DELETE pass null, so no request stream is
                // opened for them.
                if (body != null)
                {
                    // Disposing the writer closes the request stream, which has to happen before
                    // GetResponse is called. StreamWriter writes UTF-8 by default.
                    using (var writer = new StreamWriter(request.GetRequestStream()))
                    {
                        writer.Write(body.ToString());
                    }
                }

                // GetResponse throws a WebException for 4xx and 5xx statuses; those are mapped in
                // the catch below.
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    if (stream == null)
                        return new JObject();

                    using (var reader = new StreamReader(stream))
                    {
                        var content = reader.ReadToEnd();
                        // For example, a 202 from sendMail or a 204 from a DELETE has no content
                        // and yields an empty JObject.
                        if (string.IsNullOrWhiteSpace(content))
                            return new JObject();

                        return JToken.Parse(content);
                    }
                }
            }
            catch (WebException webEx)
            {
                throw CreateGraphMailException(method, relativeUrl, webEx);
            }
            catch (MailRoundTripException)
            {
                // Rethrown as is, so a CredentialErr raised by EnsureAccessToken is not rewrapped
                // as UnknownError by the general catch below. It must stay ahead of that catch.
                throw;
            }
            catch (Exception ex)
            {
                throw CreateMailRoundTripException(ErrorCase.UnknownError,
                    new Exception("Graph request failed (" + method + " " + relativeUrl + ").", ex));
            }
        }

        private MailRoundTripException CreateGraphMailException(string method, string relativeUrl, WebException webEx)
        {
            var response = webEx.Response as HttpWebResponse;
            var errorCase = ErrorCase.UnknownError;
            // The error body is read here once, because its stream can only be consumed a single
            // time.
            var responseMessage = ReadErrorResponse(webEx);

            if (response != null)
            {
                // Examples: 401 or 403 → CredentialErr, 404 → ServerNotFound, 429 →
                // EWS_RequestError, 503 → ServerNotAvailable, 409 → EWS_RequestError.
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
                            errorCase = ErrorCase.ServerNotAvailable;
                        else if ((int)response.StatusCode >= 400)
                            errorCase = ErrorCase.EWS_RequestError;
                        break;
                }
            }
            else
            {
                // No HTTP response means the request failed before a status arrived. Statuses not
                // listed, such as SecureChannelFailure, stay UnknownError.
                switch (webEx.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                        errorCase = ErrorCase.ServerNotFound;
                        break;
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.Timeout:
                        errorCase = ErrorCase.ServerNotAvailable;
                        break;
                }
            }

            var exception = new Exception(BuildGraphErrorMessage(method, relativeUrl, response, webEx, responseMessage), webEx);
            return CreateMailRoundTripException(errorCase, exception);
        }

        private string BuildGraphErrorMessage(string method, string relativeUrl, HttpWebResponse response, WebException webEx, string responseMessage)
        {
            // Produces text such as "Graph request failed (GET /users/a%40b.com/messages/x). HTTP
            // 404 NotFound. Details: code: message". When there is no response, "Network status:
            // Timeout." appears instead of the HTTP part.
            var message = new StringBuilder();
            message.Append("Graph request failed (");
            message.Append(method);
            message.Append(" ");
            message.Append(relativeUrl);
            message.Append("). ");

            if (response != null)
            {
                message.Append("HTTP ");
                message.Append((int)response.StatusCode);
                message.Append(" ");
                message.Append(response.StatusCode);
                message.Append(".");
            }
            else
            {
                message.Append("Network status: ");
                message.Append(webEx.Status);
                message.Append(".");
            }

            var extractedResponseMessage = TryExtractGraphErrorMessage(responseMessage);
            if (!string.IsNullOrWhiteSpace(extractedResponseMessage))
            {
                message.Append(" Details: ");
                message.Append(extractedResponseMessage);
            }

            return message.ToString();
        }

        private string TryExtractGraphErrorMessage(string responseMessage)
        {
            // Graph error bodies look like {"error":{"code":…,"message":…}}. The result is "code:
            // message" when both are present, the message alone when only it is present, and
            // otherwise the raw text.
            if (string.IsNullOrWhiteSpace(responseMessage))
                return string.Empty;

            try
            {
                var token = JToken.Parse(responseMessage);
                var code = Convert.ToString(token["error"]?["code"]);
                var message = Convert.ToString(token["error"]?["message"]);

                if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(message))
                    return code + ": " + message;

                if (!string.IsNullOrWhiteSpace(message))
                    return message;
            }
            catch (Exception)
            {
            }

            // Reached as well when the body is not JSON, for example an HTML page, because the
            // parse exception is swallowed above.
            return responseMessage;
        }

        private string ReadErrorResponse(WebException webEx)
        {
            // Never throws: a missing response, a missing stream or a read error all give an empty
            // string.
            try
            {
                if (webEx.Response == null)
                    return string.Empty;

                using (var stream = webEx.Response.GetResponseStream())
                {
                    if (stream == null)
                        return string.Empty;

                    using (var reader = new StreamReader(stream))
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

        private MailRoundTripException CreateMailRoundTripException(ErrorCase errorCase, Exception originalException)
        {
            // Only ErrorCase and OriginalEx are set; the base Exception's Message and
            // InnerException keep their defaults.
            return new MailRoundTripException
            {
                ErrorCase = errorCase,
                OriginalEx = originalException
            };
        }
    }
}
