/*
 * Fetches product data for a serial number from a remote web service and parses the XML reply into
 * lists of messages and components. retrieveInformation builds a keyed request from parts of the
 * serial and the current time. It sends the request through the container link when one was given
 * and through WebClient otherwise, then appends the parsed entries to the public lists.
 * TaltevelMessage and TaltevelComponent are plain property holders filled from that XML.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using log4net;

using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.TaltevelIpmpStatusAgent
{
    public class TaltevelInformation
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TaltevelInformation));

        /// <summary>
        /// Null when the parameterless constructor was used; retrieveInformation then downloads
        /// directly with WebClient.
        /// </summary>
        private IContainerLink link;

        /// <summary>
        /// Both lists are appended to on each call and never cleared here, so two calls to
        /// retrieveInformation collect the entries of both replies.
        /// </summary>
        private List<TaltevelMessage> messages = new List<TaltevelMessage>();
        public List<TaltevelMessage> Messages
        {
            get { return messages; }
            set { messages = value; }
        }

        private List<TaltevelComponent> components = new List<TaltevelComponent>();
        public List<TaltevelComponent> Components
        {
            get { return components; }
            set { components = value; }
        }

        /// <summary>
        /// Set to true by any message whose type is success; a later reply never resets it to
        /// false.
        /// </summary>
        private bool isTaltevelServer = false;
        public bool IsTaltevelServer
        {
            get { return isTaltevelServer; }
            set { isTaltevelServer = value; }
        }

        /// <summary>
        /// Holds the serial of the last call whose reply was parsed completely; a failed call
        /// leaves it unchanged.
        /// </summary>
        private string snUsed = string.Empty;
        public string SnUsed
        {
            get { return snUsed; }
            set { snUsed = value; }
        }

        private const string TALTEVEL_REQ = "http://www.partnershop.example/_php/webservices/monitor_server.php?sn={0}&timestamp={1}&cwnsel={2}&extended=1";
        private const string SHARED_KEY = "SHARED_KEY_PLACEHOLDER";
        public TaltevelInformation(IContainerLink link)
        {
            this.link = link;
        }

        public TaltevelInformation() { }

        /// <summary>
        /// Needs a serial of at least seven characters, because characters 0-2 and 3-6 feed the
        /// key; a shorter serial throws in Substring and the catch below adds nothing. For example,
        /// ABC1234X gives ABC and 1234.
        /// </summary>
        public void retrieveInformation(string sn)
        {
            string response = string.Empty;

            try
            {
                string calcSN = sn.Substring(0, 3);
                string hashSN = sn.Substring(3, 4);

                int timestamp = 0;
                string sTimestamp;
                string key;
                string strReq;

                timestamp = this.conv_Date2Timestam();
                sTimestamp = timestamp.ToString();
                // The key is the MD5 of the first part, the timestamp, the shared constant and the
                // second part, in that order; BitConverter returns hex pairs joined by dashes, and
                // the loop strips the dashes to leave 32 hex characters.
                key = GetMD5Hash(calcSN + sTimestamp + SHARED_KEY + hashSN);
                while (key.Contains("-"))
                    key = key.Replace("-", "");


                // All three query values are escaped before they are placed into the request
                // template.
                strReq = string.Format(TALTEVEL_REQ, Uri.EscapeDataString(sn), Uri.EscapeDataString(sTimestamp), Uri.EscapeDataString(key));
                if (link != null)
                {
                    response = link.sendHttpMessage(new HttpRequest(strReq));
                }
                else
                {
                    using (WebClient req = new WebClient())
                    {
                        response = req.DownloadString(strReq);
                    }
                }

                XmlDocument doc = new XmlDocument();
                // With no resolver, external documents or DTDs referenced in the reply are not
                // fetched while it loads.
                doc.XmlResolver = null;
                doc.LoadXml(response);

                //Find Possible Messages
                XmlNodeList message = doc.GetElementsByTagName("TALTEVEL_MESSAGE");

                XmlNodeList components = doc.GetElementsByTagName("TALTEVEL_COMPONENT");

                foreach (XmlNode node in message)
                {
                    TaltevelMessage tMsg = new TaltevelMessage();

                    tMsg.Message = node.InnerText;

                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        if (attr.Name == "lang")
                            tMsg.Language = attr.Value;
                        else if (attr.Name == "type")
                        {
                            // Only type success clears the error flag; any other type sets it, and
                            // a message with no type attribute keeps the default false.
                            if (attr.Value == "success")
                            {
                                tMsg.Error = false;
                                isTaltevelServer = true;
                            }
                            else
                                tMsg.Error = true;
                        }
                    }

                    this.Messages.Add(tMsg);
                }

                foreach (XmlNode cmpNode in components)
                {
                    TaltevelComponent tComp = new TaltevelComponent();

                    //Iterate trough underlying child nodes
                    foreach (XmlNode cmpChildNode in cmpNode.ChildNodes)
                    {
                        //Check for right nodes
                        if (cmpChildNode.Name == "TALTEVEL_PID") tComp.ProductID = cmpChildNode.InnerText;
                        else if (cmpChildNode.Name == "TALTEVEL_PDESCRIPTION") tComp.Description = cmpChildNode.InnerText;
                        else if (cmpChildNode.Name == "TALTEVEL_PQUANTITY")
                        {
                            // An empty quantity becomes 0; non-numeric text makes Int32.Parse
                            // throw, which ends the whole parse in the catch with the earlier
                            // messages and components already added.
                            if (cmpChildNode.InnerText == string.Empty)
                                tComp.Quantity = 0;
                            else
                                tComp.Quantity = Int32.Parse(cmpChildNode.InnerText);
                        }
                        else if (cmpChildNode.Name == "TALTEVEL_PMFGID") tComp.ProductManufactorID = cmpChildNode.InnerText;
                        else if (cmpChildNode.Name == "TALTEVEL_PMANUFACTURER") tComp.Manufactor = cmpChildNode.InnerText;
                    }
                    this.Components.Add(tComp);
                }

                // Reached only when every step above has succeeded.
                this.snUsed = sn;
            }
            catch (Exception ex)
            {
                log4.Error("Taltevel API in ServerStatus failed", ex);
                // Logs the raw reply at debug level; it is empty if the failure came before a
                // response arrived.
                log4.Debug("XML RESPONSE: " + response);
            }
        }

        /// <summary>
        /// Returns the empty string for null or empty input, and otherwise the MD5 digest as
        /// uppercase hex pairs separated by dashes; the input bytes come from Encoding.Default.
        /// </summary>
        private string GetMD5Hash(string TextToHash)
        {
            //Check wether data was passed
            if ((TextToHash == null) || (TextToHash.Length == 0))
            {
                return string.Empty;
            }

            //Calculate MD5 hash. This requires that the string is splitted into a byte[].
            MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
            byte[] bs = System.Text.Encoding.Default.GetBytes(TextToHash);

            return BitConverter.ToString(x.ComputeHash(bs));
        }

        /// <summary>
        /// Counts the seconds from the Unix epoch to the local current time by subtracting raw
        /// ticks, so the machine's local clock sets the value; Convert.ToInt32 rounds the
        /// fractional seconds to a whole number.
        /// </summary>
        private int conv_Date2Timestam()
        {
            var datetimeUnixstart = new DateTime(1970, 1, 1);
            var now = DateTime.Now;

            var span = new TimeSpan(now.Ticks - datetimeUnixstart.Ticks);
            return Convert.ToInt32(span.TotalSeconds);
        }
    }

    /// <summary>
    /// One message element from the reply: its text, its lang attribute, and whether its type was
    /// anything other than success.
    /// </summary>
    public class TaltevelMessage
    {
        private string message = string.Empty;
        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        private bool error;
        public bool Error
        {
            get { return error; }
            set { error = value; }
        }

        private string language = string.Empty;
        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        public TaltevelMessage() { }
    }

    /// <summary>
    /// One component element; any field missing from the XML keeps its empty or zero default.
    /// </summary>
    public class TaltevelComponent
    {
        private string productID = string.Empty;
        public string ProductID
        {
            get { return productID; }
            set { productID = value; }
        }

        private int quantity = 0;
        public int Quantity
        {
            get { return quantity; }
            set { quantity = value; }
        }

        private string description = string.Empty;
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        private string productManufactorID = string.Empty;
        public string ProductManufactorID
        {
            get { return productManufactorID; }
            set { productManufactorID = value; }
        }

        private string manufactor = string.Empty;
        public string Manufactor
        {
            get { return manufactor; }
            set { manufactor = value; }
        }

        public TaltevelComponent() { }
    }
}
