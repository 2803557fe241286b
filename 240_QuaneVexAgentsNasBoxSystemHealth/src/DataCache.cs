/*
 * Builds the addresses and request bodies used to query a NAS box for its system status, version
 * and log, switching between two device request styles through the Method setting. A caller sets
 * Method once and then asks for each URL with the device's IP or host name. Any value other than
 * Old or New makes every getter return an empty string. ProtocolElement holds one log entry as
 * title, time and severity.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes;
using System;
using System.Web;

namespace QuaneVex.Agents.NasBoxSystemHealthAgent
{
    public class NasboxMethodInfo
    {
        private readonly string SYSTEM_INFO_URI = "http://{0}/adm/getmain.php?fun=systatus&update=1&262";
        /// <summary>
        /// The New style sends both system-info and log queries to this same endpoint, so the POST
        /// body decides what is returned.
        /// </summary>
        private readonly string SYSTEM_INFO_V5_G2_URI = "http://{0}/adm/setmain.php";
        private readonly string SYSTEM_VERSION_URI = "http://{0}/adm/getmain.php";
        private readonly string LOG_INFO_URI = "http://{0}/adm/getmain.php?fun=log";
        private readonly string LOG_POST_DATA = "start=0&limit=30&sort=postdate&dir=DESC";
        /// <summary>
        /// Form-encoded body whose params field carries a JSON array asking for the first 30
        /// entries of the sys category at all levels.
        /// </summary>
        private readonly string LOG_V5_G2_POST_DATA = "fun=setlog&action=query&params=[{\"start\":0,\"limit\":30,\"catagory\":\"sys\",\"level\":\"all\"}]";


        /// <summary>
        /// Defaults to Old, so the URL getters work before any detection has set the style.
        /// </summary>
        private NasboxMethod method = NasboxMethod.Old;
        public NasboxMethod Method
        {
            get { return method; }
            set { method = value; }
        }

        /// <summary>
        /// The ip value replaces {0} as the URL host, so a port can be given as "host:port".
        /// </summary>
        public string getBaseUrl(string ip)
        {
            switch (this.method)
            {
                case NasboxMethod.Old:
                    return String.Format(SYSTEM_INFO_URI, ip);
                case NasboxMethod.New:
                    return String.Format(SYSTEM_INFO_V5_G2_URI, ip);
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Both styles use the same version URL; only an undetected style yields an empty string.
        /// </summary>
        public string getVersionUrl(string ip)
        {
            switch (this.method)
            {
                case NasboxMethod.Old:
                    return String.Format(SYSTEM_VERSION_URI, ip);
                case NasboxMethod.New:
                    return String.Format(SYSTEM_VERSION_URI, ip);
                default:
                    return String.Empty;
            }
        }

        public string getLogUrl(string ip)
        {
            switch (this.method)
            {
                case NasboxMethod.Old:
                    return String.Format(LOG_INFO_URI, ip);
                case NasboxMethod.New:
                    return String.Format(SYSTEM_INFO_V5_G2_URI, ip);
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Needs no IP because only the URL differs per host.
        /// </summary>
        public string getLogPostData()
        {
            switch (this.method)
            {
                case NasboxMethod.Old:
                    return LOG_POST_DATA;
                case NasboxMethod.New:
                    return LOG_V5_G2_POST_DATA;
                default:
                    return String.Empty;
            }
        }
    }

    public class ProtocolElement
    {
        private string title;
        private DateTime postedOn;
        private ProtocolStatus status;

        #region Getter & Setter

        public string Title
        {
            get { return title; }
            set { title = value; }
        }
        public DateTime PostedOn
        {
            get { return postedOn; }
            set { postedOn = value; }
        }
        public ProtocolStatus Status
        {
            get { return status; }
            set { status = value; }
        }

        #endregion

    }

    /// <summary>
    /// NotDetected falls into every getter's default branch.
    /// </summary>
    public enum NasboxMethod
    {
        NotDetected = -1,
        Old = 1,
        New = 2
    }

    public enum ProtocolStatus
    {
        INFO = 0,
        Warning = 1,
        Error = 2
    }

}
