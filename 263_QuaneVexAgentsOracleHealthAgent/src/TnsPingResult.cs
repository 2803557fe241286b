/*
 * Holds the outcome of one TNS ping (message, elapsed milliseconds, host, service name, status and
 * an error flag) as plain read/write properties with no validation, so callers fill it in and read
 * it back in any order.
 */
using log4net;

namespace QuaneVex.Agents.OracleHealthAgent
{
    public class TnsPingResult
    {
        private string msg = string.Empty;

        /// <summary>
        /// Starts at -1 and stays there until a caller sets Milliseconds.
        /// </summary>
        private int milliseconds = -1;

        private string host = string.Empty;

        private string service_name = string.Empty;

        private string status = string.Empty;

        /// <summary>
        /// Defaults to false, so a result counts as a success until a caller sets IsError.
        /// </summary>
        private bool isError;

        public bool IsError
        {
            get { return isError; }
            set { isError = value; }
        }

        public string Msg
        {
            get { return msg; }
            // Like the other setters, this stores any value, null included; the string fields only
            // start out empty.
            set { msg = value; }
        }

        public int Milliseconds
        {
            get { return milliseconds; }
            set { milliseconds = value; }
        }

        public string Host
        {
            get { return host; } 
            set { host = value; }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        public string ServiceName
        {
            get { return service_name; }
            set { service_name = value; }
        }
    }
}
