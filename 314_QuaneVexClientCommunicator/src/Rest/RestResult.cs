/*
 * Immutable-bodied wrapper for an HTTP response: status code, raw body text and optional status
 * description, with Json and JsonArray parsing the body on demand and IsOK testing for 200 only.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Communicator;
using System;
using System.Net;

namespace QuaneVex.Client.Communicator.Rest
{
    public class RestResult : IRestResult
    {
        public RestResult(String resultBody) : this(resultBody, HttpStatusCode.OK)
        {
        }

        /// <summary>
        /// The chained constructor stores "{}" for an empty body, but Body is then reassigned here,
        /// so a null or empty resultBody stays as given.
        /// </summary>
        public RestResult(String resultBody, HttpStatusCode httpStatus) : this(httpStatus, null, resultBody)
        {
            Body = resultBody;
            HttpStatus = httpStatus;
        }

        /// <summary>
        /// Omitted optional arguments arrive as null, so new RestResult(HttpStatusCode.NotFound)
        /// has Body "{}", an empty JObject from Json and an empty StatusDescription.
        /// </summary>
        public RestResult(HttpStatusCode httpStatus, [System.Runtime.InteropServices.Optional] string statusDescription, [System.Runtime.InteropServices.Optional] string resultBody)
        {
            if (string.IsNullOrEmpty(resultBody))
                resultBody = "{}";
            if (string.IsNullOrEmpty(statusDescription))
                statusDescription = string.Empty;

            Body = resultBody;
            HttpStatus = httpStatus;
            StatusDescription = statusDescription;
        }

        public HttpStatusCode HttpStatus { get; set; }
        public String Body { get; }

        public JObject Json
        {
            get
            {
                try
                {
                    // Parsed again on every access; a body that is not a JSON object, or is null,
                    // yields null.
                    return JObject.Parse(Body);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public JArray JsonArray
        {
            get
            {

                try
                {
                    return JArray.Parse(Body);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public Boolean IsOK
        {
            // Other 2xx codes such as 201 count as not OK.
            get { return HttpStatus == HttpStatusCode.OK; }
        }

        public string StatusDescription { get; }
    }
}
