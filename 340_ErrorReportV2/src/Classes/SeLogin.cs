/*
 * Pairs an HTTP status code with a name string.
 */
using System.Net;
using System.Net.Http;

namespace ErrorReportV2.Classes
{
    class SeLogin
    {
        public HttpStatusCode code { get; set; }

        public string name { get; set; }
    }
}
