/*
 * Queries a remote status web service for one serial number and keeps the answer as lists of
 * messages and components. retrieveInformation signs the request with an MD5 checksum over parts
 * of the serial, the current timestamp and a shared key. It sends the request through the
 * container link when one was given, or else directly with WebClient, and parses the XML reply
 * into TaltevelMessage and TaltevelComponent objects. IsTaltevelServer records a success reply,
 * and SnUsed records the serial whose reply was fully parsed. Failures are only logged and leave
 * whatever was collected before the error.
 */
using log4net;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace QuaneVex.Agents.SyleDor
{
    /// <summary>
    /// retrieveInformation never clears the lists or resets isTaltevelServer, so calling it again
    /// on one instance adds to earlier results.
    /// </summary>
    public class TaltevelInformation
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TaltevelInformation));
        private List<TaltevelMessage> messages = new List<TaltevelMessage>();
        private List<TaltevelComponent> components = new List<TaltevelComponent>();
        /// <summary>
        /// When null, retrieveInformation downloads directly instead of going through the
        /// container.
        /// </summary>
        private IContainerLink link;
        private bool isTaltevelServer;

        /// <summary>
        /// Placeholders: {0} serial, {1} timestamp, {2} checksum; all three are URL-escaped before
        /// formatting.
        /// </summary>
        private const string TALTEVEL_REQ = @"http://www.partnershop.example/_php/webservices/status_server.php?sn={0}&timestamp={1}&cwnsel={2}&extended=1";

        /// <summary>
        /// Used only inside the checksum, between the timestamp and the serial tail; it is never
        /// sent itself.
        /// </summary>
        private const string SHARED_KEY = "YOUR_SHARED_KEY";

        public TaltevelInformation( IContainerLink link )
        {
            this.link = link;
        }

        /// <summary>
        /// Leaves link null, so requests go out through WebClient.
        /// </summary>
        public TaltevelInformation()
        {
        }

        public List<TaltevelMessage> Messages
        {
            get
            {
                return this.messages;
            }

            set
            {
                this.messages = value;
            }
        }

        public List<TaltevelComponent> Components
        {
            get
            {
                return this.components;
            }

            set
            {
                this.components = value;
            }
        }

        public bool IsTaltevelServer
        {
            get
            {
                return this.isTaltevelServer;
            }

            set
            {
                this.isTaltevelServer = value;
            }
        }

        /// <summary>
        /// Set only after a reply was parsed to the end, so after a failed call it is still empty
        /// or holds an earlier serial.
        /// </summary>
        private string snUsed = string.Empty;

        public string SnUsed
        {
            get { return this.snUsed; }
            set { this.snUsed = value; }
        }

        public void retrieveInformation( string sn )
        {
            string rXml = string.Empty;
            try
            {
                // The serial needs at least seven characters, or Substring throws into the catch;
                // e.g. "ABC1234XY" gives vn "ABC" and np "1234", and characters past the seventh
                // are not hashed but are still sent as sn.
                string vn = sn.Substring(0, 3);
                string np = sn.Substring(3, 4);

                int ts = ( int )conv_Date2Timestam( );
                var timestamp = ts.ToString();
                // Input order is vn, timestamp, shared key, np; for timestamp 1000 and the serial
                // above it is "ABC" + "1000" + key + "1234".
                var csum = GetMD5Hash(vn + timestamp + SHARED_KEY + np);

                // BitConverter output looks like "0A-1B-..."; removing the dashes leaves 32
                // uppercase hex characters.
                while (csum.Contains("-"))
                    csum = csum.Replace("-", "");

                var reqUrl = string.Format(TALTEVEL_REQ, Uri.EscapeDataString(sn), Uri.EscapeDataString(timestamp), Uri.EscapeDataString(csum));

                // rXml keeps the raw reply text so the catch can log it.
                if (this.link != null)
                {
                    rXml = this.link.sendHttpMessage(new HttpRequest(reqUrl));
                }
                else
                {
                    using (WebClient wc = new WebClient())
                    {
                        rXml = wc.DownloadString(reqUrl);
                    }
                }

                XmlDocument xmlDoc = new XmlDocument();
                // Malformed or empty XML throws here, so no messages or components are added and
                // snUsed is not updated.
                xmlDoc.LoadXml(rXml);

                var Taltevel_Message_List = xmlDoc.GetElementsByTagName("TALTEVEL_MESSAGE");
                var Taltevel_Component_List = xmlDoc.GetElementsByTagName("TALTEVEL_COMPONENT");


                // Each TALTEVEL_MESSAGE element anywhere in the document becomes one message, with
                // the element's inner text as its text.
                foreach (XmlNode node in Taltevel_Message_List)
                {
                    TaltevelMessage msg = new TaltevelMessage();
                    msg.Message = node.InnerText;

                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        if (attr.Name == "lang")
                            msg.Language = attr.Value;
                        else if (attr.Name == "type")
                        {
                            // Only type "success" marks the server as recognised; any other type
                            // is an error, and a message without a type attribute keeps Error
                            // false.
                            if (attr.Value == "success")
                            {
                                msg.Error = false;
                                this.isTaltevelServer = true;
                            }
                            else
                                msg.Error = true;
                        }
                    }
                    Messages.Add(msg);
                }

                // Unlisted child elements are ignored, and a missing child leaves that property at
                // its default.
                foreach (XmlNode node in Taltevel_Component_List)
                {
                    TaltevelComponent cmp = new TaltevelComponent();

                    foreach (XmlNode node2 in node.ChildNodes)
                    {
                        if (node2.Name == "TALTEVEL_PID")
                            cmp.ProductID = node2.InnerText;
                        else if (node2.Name == "TALTEVEL_PDESCRIPTION")
                            cmp.Description = node2.InnerText;
                        else if (node2.Name == "TALTEVEL_PQUANTITY")
                        {
                            // An empty quantity counts as 0; non-numeric text makes int.Parse
                            // throw, which ends parsing but keeps the messages and components
                            // already added.
                            if (node2.InnerText == string.Empty)
                            {
                                cmp.Quantity = 0;
                            }
                            else
                            {
                                cmp.Quantity = int.Parse(node2.InnerText);
                            }
                        }
                        else if (node2.Name == "TALTEVEL_PMFGID")
                            cmp.ProductManufactorID = node2.InnerText;
                        else if (node2.Name == "TALTEVEL_PMANUFACTURER")
                            cmp.Manufactor = node2.InnerText;

                    }

                    Components.Add(cmp);
                }

                this.snUsed = sn;
            }
            catch (Exception ex)
            {
                // The raw reply goes to the debug log; it is empty if the failure happened before
                // the reply arrived.
                log4.Error("Taltevel API in ServerStatus failed", ex);
                log4.Debug("XML RESPONSE: " + rXml);
            }


        }

        /// <summary>
        /// Returns an empty string for null or empty input; otherwise the MD5 digest of the text's
        /// Encoding.Default bytes as dashed hex, so non-ASCII input can hash differently where the
        /// default encoding differs.
        /// </summary>
        private string GetMD5Hash(string TextToHash)
        {
            if (TextToHash == null || TextToHash.Length == 0)
            {
                return string.Empty;
            }

            MD5CryptoServiceProvider x = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bs = System.Text.Encoding.Default.GetBytes(TextToHash);
            bs = x.ComputeHash(bs);
            return BitConverter.ToString(bs);

        }

        #region Date2Timestamp

        /// <summary>
        /// gibt aktuellem Datum entsprechenden Unix Timestamp zurueck
        /// </summary>
        /// <returns>Timestamp in Sekunden</returns>
        private int conv_Date2Timestam()
        {
            // Seconds since the Unix epoch measured against local time, rounded by
            // Convert.ToInt32.
            DateTime start = new DateTime(1970, 1, 1);
            DateTime dEnd = DateTime.Now;
            TimeSpan ts = new TimeSpan(dEnd.Ticks - start.Ticks);
            return Convert.ToInt32(ts.TotalSeconds);
        }

        #endregion Date2Timestamp

    }

        #region TaltevelMessage

    /// <summary>
    /// One status message from the reply: its text, its lang attribute, and whether its type was
    /// anything other than "success".
    /// </summary>
    public class TaltevelMessage
    {
        private string message = string.Empty;
        private bool error = false;
        private string language = string.Empty;

        public TaltevelMessage()
        {
        }

        public string Message
        {
            get
            {
                return this.message;
            }

            set
            {
                this.message = value;
            }
        }

        public bool Error
        {
            get
            {
                return this.error;
            }

            set
            {
                this.error = value;
            }
        }

        public string Language
        {
            get
            {
                return this.language;
            }

            set
            {
                this.language = value;
            }
        }
    }
    #endregion //TaltevelMessage

    #region TaltevelComponent

    /// <summary>
    /// One component from the reply; its strings stay empty and Quantity stays 0 when the matching
    /// child element is absent.
    /// </summary>
    public class TaltevelComponent
    {
        private string productID = string.Empty;
        private int quantity = 0;
        private string description = string.Empty;
        private string productManufactorID = string.Empty;
        private string manufactor = string.Empty;

        public TaltevelComponent()
        {
        }

        public string ProductID
        {
            get
            {
                return this.productID;
            }

            set
            {
                this.productID = value;
            }
        }

        public int Quantity
        {
            get
            {
                return this.quantity;
            }

            set
            {
                this.quantity = value;
            }
        }

        public string Description
        {
            get
            {
                return this.description;
            }

            set
            {
                this.description = value;
            }
        }

        public string ProductManufactorID
        {
            get
            {
                return this.productManufactorID;
            }

            set
            {
                this.productManufactorID = value;
            }
        }

        public string Manufactor
        {
            get
            {
                return this.manufactor;
            }

            set
            {
                this.manufactor = value;
            }
        }

    }
    #endregion //TaltevelComponent
}
