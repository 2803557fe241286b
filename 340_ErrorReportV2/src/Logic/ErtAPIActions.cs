/*
 * Wraps the ticket service's HTTP API for the error report tool. Most public methods build one
 * request against a route appended to apiUrl, send it, and turn the reply into a result object,
 * list, id or flag. Every route except the FAQ search goes through one shared HttpClient, which
 * the static constructor sets up with the AuthorizationKey header and a 30-second timeout; the FAQ
 * search builds its own HttpWebRequest. Most methods block on .Result, while registerUser,
 * registerTicket and completRegisterUser are awaited. Every public method catches and logs its own
 * failures and returns null, false, an empty string or an error value, so callers check the return
 * rather than catch.
 */
using ErrorReportV2.Classes;
using ErrorReportV2.Logic.FileUpload;

using log4net;

using Microsoft.Win32;

using Newtonsoft.Json;

using QuaneVex.Utilities;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace ErrorReportV2.Logic
{
    public static class ErtAPIActions
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Base address of the ticket API. Every route is appended by plain string concatenation,
        /// for example apiUrl + "ticket", so the value must end with a slash.
        /// </summary>
        private static readonly string apiUrl;
        /// <summary>
        /// Sent as the AuthorizationKey header on every request of the shared client. The FAQ
        /// request in getMatchingKBArticles does not go through that client, so it does not carry
        /// this header.
        /// </summary>
        private const string apiKey = @"<API_KEY>";

        /// <summary>
        /// One client reused by every method except getMatchingKBArticles. Its default header and
        /// timeout apply to each request sent through it, including concurrent requests from the
        /// awaited methods.
        /// </summary>
        private static readonly HttpClient client;


        static ErtAPIActions()
        {
            apiUrl = @"https://ticket.support.example/api/";
            client = new HttpClient();
            client.DefaultRequestHeaders.Add("AuthorizationKey", apiKey);
            // This is set in the static constructor, which runs before any method can send,
            // because HttpClient rejects a change to Timeout once it has sent a request. A request
            // that takes longer than 30 seconds fails with a cancellation exception, and the
            // callers' catch blocks turn it into their error results.
            client.Timeout = TimeSpan.FromSeconds(30);
        }


        /// <summary>
        /// Posts the needed infos about the newly created Ticket and returns the random ticketnumber to ERT
        /// </summary>
        /// <param name="ticket"></param>
        /// <returns>Random ticket number</returns>

        public static string PostTicketInfos(Ticket ticket)
        {
            // First sends the ticket with the file bytes inline. If that attempt fails for any
            // reason (network error, non-success status, unparsable reply or null file bytes), it
            // uploads the file from filePath and resends with the resulting URL and "file": null.
            // Returns the reply's id field, or null when the second attempt fails or when filePath
            // or the upload URL is null.
            try
            {
                log.Debug("Create Ticket, API Url: " + apiUrl + "ticket");

                // Replace the special characters 
                ticket.description = ticket.description.Replace("\n", "/n");
                // Both replacements write back into the caller's Ticket, so the object keeps the
                // altered description after return. A null description throws here, and the outer
                // catch then returns null.
                ticket.description = ticket.description.Replace("\r", "/r");

                // The body is assembled by hand. Text fields go through ToJsonString, which adds
                // quotes and escaping, but the decoded file bytes are inserted unquoted, so
                // ticket.file must already hold UTF-8 text of a valid JSON value. Urgency is
                // always 41. A null ticket.file makes GetString throw, which leads to the upload
                // fallback.
                StringContent content = new StringContent("{" +
                    "\"email\": " + ToJsonString(ticket.email) + "," +
                    "\"title\": " + ToJsonString(ticket.title) + "," +
                    "\"description\": " + ToJsonString(ticket.description) + "," +
                    "\"fileUrl\": " + ToJsonString(ticket.fileUrl) + "," +
                    "\"file\": " + Encoding.UTF8.GetString(ticket.file) + "," +
                    "\"fileName\": " + ToJsonString(ticket.fileName) + "," +
                    "\"urgency\": 41" +
                "}",
                Encoding.UTF8,
                "application/json");

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, apiUrl + "ticket");
                request.Content = content;

                try
                {
                    // .Result blocks the calling thread until the send completes. It rethrows
                    // failures wrapped in an AggregateException, so the logged e.Message is the
                    // wrapper's message.
                    HttpResponseMessage response = client.SendAsync(request).Result;
                    // Turns any non-2xx status into an exception, so a rejected inline upload also
                    // falls through to the upload path below.
                    response.EnsureSuccessStatusCode();

                    // The reply must be a JSON object. Casting its id field to string gives null
                    // when the field is absent, and that null is returned as the ticket id.
                    string ticketId = (string)Newtonsoft.Json.Linq.JObject.Parse(response.Content.ReadAsStringAsync().Result)["id"];

                    log.Info("Ticket ID: " + ticketId);

                    return ticketId;
                }
                catch (Exception e)
                {
                    log.Error("Exception while trying to post to Api: " + e.Message);
                    log.Info("Ticket file path: " + ticket.filePath);

                    // Without a local path there is nothing to upload. This exception escapes to
                    // the outer catch, which returns null.
                    if (ticket.filePath == null) { throw new Exception("FilePath is null"); }

                    // The URL is stored on the caller's Ticket before the retry, so it stays set
                    // even if the second post fails.
                    ticket.fileUrl = Uploader.upload(ticket.filePath);

                    if (ticket.fileUrl == null) { throw new Exception("FileUrl after upload is null"); }

                    log.Info("Ticket data URL: " + ticket.fileUrl);

                    // The body matches the first attempt, except that fileUrl now holds the upload
                    // address and file is sent as JSON null.
                    content = new StringContent("{" +
                    "\"email\": " + ToJsonString(ticket.email) + "," +
                    "\"title\": " + ToJsonString(ticket.title) + "," +
                    "\"description\": " + ToJsonString(ticket.description) + "," +
                    "\"fileUrl\": " + ToJsonString(ticket.fileUrl) + "," +
                    "\"file\": null," +
                    "\"fileName\": " + ToJsonString(ticket.fileName) + "," +
                    "\"urgency\": 41" +
                    "}",
                    Encoding.UTF8,
                    "application/json");

                    // A new HttpRequestMessage is required because HttpClient refuses to send the
                    // same request message twice.
                    request = new HttpRequestMessage(HttpMethod.Post, apiUrl + "ticket");
                    request.Content = content;

                    // The inner catch does not cover this second attempt, so its exceptions reach
                    // the outer catch and the method returns null.
                    HttpResponseMessage resp = client.SendAsync(request).Result;
                    log.Debug($"Create Ticket Status Code: {resp.StatusCode}");
                    resp.EnsureSuccessStatusCode();
                    return (string)Newtonsoft.Json.Linq.JObject.Parse(resp.Content.ReadAsStringAsync().Result)["id"];
                }

            }
            catch (Exception e)
            {
                log.Error("Exception while trying to post to Api: " + e.Message);

                // Null tells the caller that no ticket id was obtained.
                return null;
            }
        }

        /// <summary>
        /// Turns any value into a quoted, escaped JSON string literal using its ToString. Null
        /// becomes an empty string, so a null email is sent as "" rather than JSON null. Example: a
        /// title of Disk "C" full becomes the literal "Disk \"C\" full", with the outer quotes
        /// included.
        /// </summary>
        private static string ToJsonString(object value)
        {
            return JsonConvert.ToString(value?.ToString() ?? string.Empty);
        }
        /// <summary>
        /// Uploads the file from the filepath to the ert filehoster.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string UploadFile(string filePath)
        {
            // Returns the upload URL. When the uploader returns null or empty, or throws, it
            // returns an empty string, so callers test for empty rather than null.
            try
            {
                string url = Uploader.upload(filePath);

                if (url != null && url != string.Empty)
                {
                    return url;
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                log.Error("Error while trying to upload zip file: " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Posts {"userInput": ...} to the faq route and returns the knowledge-base results
        /// deserialized from the reply. Returns null when the status is not 200, when the request
        /// fails, or when the body cannot be read as a list.
        /// </summary>
        public static List<TicketFAQResult> getMatchingKBArticles(string input)
        {
            try
            {
                log.Debug("Posting input");

                TicketFAQInput faqInput = new TicketFAQInput()
                {
                    userInput = input
                };
                var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(faqInput));
 
                // Built with HttpWebRequest instead of the shared client, so neither the
                // AuthorizationKey header nor the client's 30-second timeout applies.
                // HttpWebRequest's own default timeout governs this call.
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(apiUrl + "faq");
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // ContentLength must be the byte count of the UTF-8 payload, not the string
                // length; a single ä counts as two bytes. It has to be set before GetRequestStream
                // is called, and a mismatch makes the write fail.
                httpWebRequest.ContentLength = data.Length;
                httpWebRequest.ContentType = "application/json; charset=UTF-8";
                httpWebRequest.Accept = "application/json";
                httpWebRequest.Method = "POST";

                using (var stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                List<TicketFAQResult> faqResult = null;

                // GetResponse throws a WebException for error statuses such as 404 or 500, and the
                // first catch handles those. The else branch therefore only sees non-error
                // statuses other than 200.
                using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                {   
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        log.Debug("Status Code: " + response.StatusCode.ToString());

                        using (var stream = response.GetResponseStream())
                        using (var reader = new StreamReader(stream))
                        {
                            faqResult = JsonConvert.DeserializeObject<List<TicketFAQResult>>(reader.ReadToEnd());

                            // A body of literal null deserializes to null and makes Count throw.
                            // The general catch then returns null.
                            log.Debug("Matching KB Articles: " + faqResult.Count.ToString());
                        }   
                    }
                    else
                    {
                        log.Info($"API response: {response.StatusCode} {response.StatusDescription}");
                    }
                }

                return faqResult;
            }
            catch (WebException e)
            {
                log.Error("Webexception while trying to post to Api faq route: " + e.Message);
                return null;
            }
            catch (Exception e)
            {
                log.Error("Exception while trying to post to Api faq route: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Fetches all of the user's tickets, with the email placed into the URL path as given.
        /// Never returns null: any failure returns an object whose apiAnswer is NoConnection. This
        /// includes a non-success status, or a null body that makes ret.apiAnswer throw in the log
        /// line.
        /// </summary>
        public static TicketEntryBrace getAllUserTickets(string email)
        {
            try
            {
                log.Debug("Getting all user tickets");

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, apiUrl + "conversation/all/" + email);

                HttpResponseMessage response = client.SendAsync(request).Result;

                log.Debug($"Get all Tickets Status Code: {response.StatusCode}");

                response.EnsureSuccessStatusCode();

                TicketEntryBrace ret = JsonConvert.DeserializeObject<TicketEntryBrace>(response.Content.ReadAsStringAsync().Result);
                log.Debug($"Status Code: {response.StatusCode}, Answer: {ret.apiAnswer}");

                return ret;
            }
            catch (WebException e)
            {
                log.Error("Webexception while trying to get all user tickets: ", e);
                return new TicketEntryBrace() { apiAnswer = ConnectionTyp.NoConnection };
            }
            catch (Exception e)
            {
                log.Error("Exception while trying to get all user tickets: ", e);
                return new TicketEntryBrace() { apiAnswer = ConnectionTyp.NoConnection };
            }
        }

        /// <summary>
        /// PUTs the email and the last update time as JSON and returns the entries from the reply.
        /// Failures return an object whose api_answer is NoConnection; the field is api_answer here
        /// but apiAnswer on TicketEntryBrace.
        /// </summary>
        public static ReturnUpdatedEntries getAllUpdatedUserTickets(string email, DateTime last_update_date)
        {
            try
            {
                log.Debug("Getting all updated user tickets");

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, apiUrl + "conversation/allUpdated");

                // A null encoding makes StringContent fall back to UTF-8.
                StringContent content = new StringContent(JsonConvert.SerializeObject(new UpdateDate()
                {
                    email = email,
                    lastUpdate = last_update_date
                }), null, "application/json");

                request.Content = content;

                HttpResponseMessage response = client.SendAsync(request).Result;

                log.Debug($"Get all updated Tickets Status Code: {response.StatusCode}");

                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<ReturnUpdatedEntries>(response.Content.ReadAsStringAsync().Result);
            }
            catch (WebException e)
            {
                log.Error("Webexception while trying to get all user tickets: ", e);
                return new ReturnUpdatedEntries() { api_answer = ConnectionTyp.NoConnection };
            }
            catch (Exception e)
            {
                log.Error("Exception while trying to get all user tickets: ", e);
                return new ReturnUpdatedEntries() { api_answer = ConnectionTyp.NoConnection };
            }
        }

        public static List<Conversation> getConversationMessages(long ticketId)
        {
            try
            {
                log.Debug($"Getting conversation for ticket {ticketId}");

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"{apiUrl}conversation/{ticketId}");

                HttpResponseMessage response = client.SendAsync(request).Result;

                // Unlike most methods here, this tests for exactly 200 instead of calling
                // EnsureSuccessStatusCode, so a 204 or any other success code also returns null. A
                // null body makes ret.messages throw, and the catch returns null.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    GetConversationsResponse ret = JsonConvert.DeserializeObject<GetConversationsResponse>(response.Content.ReadAsStringAsync().Result);

                    return ret.messages;
                }
                else
                {
                    log.Info($"Get Conversation for ticket {ticketId} API response: {response.StatusCode}");
                    return null;
                }
            }
            catch (WebException e)
            {
                log.Error("Webexception while trying to get all user ticket conversation messages: ", e);
                return null;
            }
            catch (Exception e)
            {
                log.Error("Exception while trying to get all user ticket conversation messages: ", e);
                return null;
            }
        }

        /// <summary>
        /// Requests the probably already existing verifycode
        /// </summary>
        /// <param name="ticketIdArray"></param>
        /// <param name="userEmail"></param>
        public static VerifyCodeResponse requestVerificationCode(string[] ticketIdArray, string userEmail)
        {
            // Posts {"email": ..., "ticketIdList": [...]} to access/request and returns the parsed
            // reply. Any failure returns a response whose verifyEmailAnswerEnum is API_ERROR. This
            // includes a null ticketIdArray, which makes string.Join throw while logging.
            try
            {
                log.Debug("Requesting verification code for tickets "+string.Join(", ",ticketIdArray)+" with email "+userEmail);

                String jsonString = JsonConvert.SerializeObject(new {email = userEmail, ticketIdList = ticketIdArray});

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, apiUrl + "access/request");

                StringContent content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                request.Content = content;

                HttpResponseMessage response = client.SendAsync(request).Result;

                log.Debug($"Request verification code Status Code: {response.StatusCode}");

                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<VerifyCodeResponse>(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception e)
            {
                log.Error($"Can't send verification email, {e}");
            }
            return new VerifyCodeResponse() { verifyEmailAnswerEnum = VerifyEmailAnswerEnum.API_ERROR };
        }

        /// <summary>
        /// Sends regurlarresend code request
        /// </summary>
        /// <param name="email"></param>
        /// <param name="verifyCode"></param>
        /// <returns></returns>
        public static VerifyCodeReturnTyp sendVerificationCode(string email, string verifyCode)
        {
            // Posts the email as a JSON string to access/send, with the code in the path. The
            // status code is not checked, so the reply body alone decides the result. The body
            // must be exactly a member name or number of VerifyCodeReturnTyp, because Enum.Parse
            // is case-sensitive here; otherwise parsing throws and API_Error is returned.
            try
            {
                log.Debug("Sending verification code to email "+email);

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, apiUrl + "access/send/" + verifyCode);

                StringContent content = new StringContent(ToJsonString(email), null, "application/json");

                request.Content = content;

                HttpResponseMessage response = client.SendAsync(request).Result;

                log.Debug($"Send verification code Status Code: {response.StatusCode}");

                return (VerifyCodeReturnTyp)Enum.Parse(typeof(VerifyCodeReturnTyp), response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception e)
            {
                log.Error($"Cant send verification email, {e}");
            }
            return VerifyCodeReturnTyp.API_Error;
        }

        public static bool sendConversationReply(string email, long ticketId, Conversation message)
        {
            // PUTs the email, ticket id and message to the conversation route. Returns true only
            // for a 2xx reply and false on any failure.
            try
            {
                log.Info($"Sending reply to ticket {ticketId}");

                ConversationPutRequest postConversation = new ConversationPutRequest()
                {
                    email = email,
                    ticketId = ticketId,
                    message = message
                };

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, apiUrl + "conversation");

                StringContent content = new StringContent(JsonConvert.SerializeObject(postConversation), null, "application/json");

                request.Content = content;

                HttpResponseMessage response = client.SendAsync(request).Result;

                log.Debug($"Send reply Status Code: {response.StatusCode}");

                response.EnsureSuccessStatusCode();

                return true;
            }
            catch (WebException e)
            {
                log.Error("Webexception while trying to send reply to ticket: " + e.Message);
                return false;
            }
            catch (Exception e)
            {
                log.Error("Exception while trying to send reply to ticket: " + e.Message);
                return false;
            }
        }

        public static List<Conversation> getRefreshedConversations(string ticketId)
        {
            // Reads the conversation/attachment route into its messages list. Returns null on a
            // non-success status, on a null body (ret.messages throws), or on any other exception.
            try
            {
                log.Debug("Getting all refreshed ticket conversations for ticket " + ticketId);

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, apiUrl + "conversation/attachment/" + ticketId);

                HttpResponseMessage response = client.SendAsync(request).Result;

                log.Debug("Get refreshed conversations Status Code: " + response.StatusCode.ToString());

                response.EnsureSuccessStatusCode();

                GetConversationsResponse ret = JsonConvert.DeserializeObject<GetConversationsResponse>(response.Content.ReadAsStringAsync().Result);

                return ret.messages;
            }
            catch (WebException e)
            {
                log.Error("Webexception while trying to get all user ticket conversation messages: ", e);
                return null;
            }
            catch (Exception e)
            {
                log.Error("Exception while trying to get all user ticket conversation messages: ", e);
                return null;
            }
        }

        public static List<Attachment> getRefreshedStartAttachment(string ticketId)
        {
            // Follows the same pattern for the first-attachment route, but deserializes the reply
            // directly as a list of Attachment. A body of literal null is therefore returned as
            // null without an error being logged.
            try
            {
                log.Debug("Getting first attachment for ticket " + ticketId);

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, apiUrl + "conversation/attachment/first/" + ticketId);

                HttpResponseMessage response = client.SendAsync(request).Result;

                log.Debug("Get refreshed start attachment Status Code: " + response.StatusCode.ToString());

                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<List<Attachment>>(response.Content.ReadAsStringAsync().Result);
            }
            catch (WebException e)
            {
                log.Error("Webexception while trying to get all user ticket conversation messages: ", e);
                return null;
            }
            catch (Exception e)
            {
                log.Error("Exception while trying to get all user ticket conversation messages: ", e);
                return null;
            }
        }

        public static async System.Threading.Tasks.Task<List<long>> registerUser(string email)
        {
            // Unlike most methods here, this is awaited rather than blocked on. It PUTs the email
            // and returns the list of numbers from the reply, or null on any failure.
            try
            {
                log.Debug($"Registering user with email {email}");

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, apiUrl + "conversation/register");

                StringContent content = new StringContent(ToJsonString(email), null, "application/json");

                request.Content = content;

                HttpResponseMessage response = await client.SendAsync(request);

                log.Debug($"Register user Status Code: {response.StatusCode}");

                response.EnsureSuccessStatusCode();

                var str = await response.Content.ReadAsStringAsync();

                var tmp = JsonConvert.DeserializeObject<List<long>>(str);

                return tmp;
            }
            catch (Exception e)
            {
                log.Error($"Can´t register user, {e}");
                return null;
            }
        }

        public static async System.Threading.Tasks.Task<bool> registerTicket(long ticketId)
        {
            // Sends a PUT with no body, so the ticket id in the path is all the request carries.
            // Returns true on 2xx and false otherwise.
            try
            {
                log.Debug($"Registering ticket with id {ticketId}");

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, $"{apiUrl}conversation/register/{ticketId}");

                HttpResponseMessage response = await client.SendAsync(request);

                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception e)
            {
                log.Error($"Can´t register ticket {ticketId}, {e}");
                return false;
            }
        }

        public static async System.Threading.Tasks.Task<bool> completRegisterUser(string email)
        {
            // POSTs the email as a JSON string to conversation/register/done. Returns true on 2xx
            // and false on any failure.
            try
            {
                log.Debug("Complet registering user with email " + email);

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, apiUrl + "conversation/register/done");

                StringContent content = new StringContent(ToJsonString(email), null, "application/json");

                request.Content = content;

                HttpResponseMessage response = await client.SendAsync(request);

                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception e)
            {
                log.Error($"Can´t complet registering user with email {email}, {e}");
                return false;
            }
        }

        public static FreshDeskTicket getTicketInfo(string ticketId)
        {
            // Returns the parsed ticket info, or null on a non-success status or any exception.
            try
            {
                log.Debug("Getting ticket info for ticket " + ticketId);

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, apiUrl + "conversation/get/info/" + ticketId);
                HttpResponseMessage response = client.SendAsync(request).Result;

                log.Debug($"Get ticket info Status Code: {response.StatusCode}");

                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<FreshDeskTicket>(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception e)
            {
                log.Error($"Can´t send verification email, {e}");
            }
            return null;
        }

        public static bool unlinkForeignTicket(string ticketId, string email)
        {
            // Sends a DELETE whose body is the email as a JSON string, which HttpClient allows on
            // a request message. Returns true only for a 2xx reply.
            try
            {
                log.Debug($"Unlink ticket {ticketId} from user {email}");

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, apiUrl + "conversation/unlink/" + ticketId);

                StringContent content = new StringContent(ToJsonString(email), null, "application/json");

                request.Content = content;

                HttpResponseMessage response = client.SendAsync(request).Result;

                log.Debug($"Unlink ticket Status Code: {response.StatusCode}");

                response.EnsureSuccessStatusCode();

                return true;
            }
            catch (Exception e)
            {
                log.Error($"Can´t send verification email, {e}");
            }
            return false;
        }
    }
}
