/*
 * Fetches a status report for one serial number from a remote web service and turns its XML reply
 * into lists of messages and hardware components. retrieveInformation builds a signed query from
 * parts of the serial, the current seconds count and a shared key, then fetches it. It uses the
 * container link when one was given and falls back to a direct WebClient download if that reply is
 * empty. It then parses TALTEVEL_MESSAGE and TALTEVEL_COMPONENT elements into TaltevelMessage and
 * TaltevelComponent objects. Callers read Messages, Components, IsTaltevelServer and SnUsed after
 * the call, because failures are only logged, never thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Net;
using log4net;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.WelnoMex
{
    public class TaltevelInformation
    {
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(TaltevelInformation));
        /// <summary>
        /// Parsed messages are appended and never cleared, so calling retrieveInformation twice on
        /// one instance accumulates both replies.
        /// </summary>
        private List<TaltevelMessage> messages = new List<TaltevelMessage>();
        private List<TaltevelComponent> components = new List<TaltevelComponent>();
        private IContainerLink link;
        /// <summary>
        /// Only set to true, by a message whose type is "success"; retrieveInformation never resets
        /// it to false.
        /// </summary>
        private bool isTaltevelServer = false;
        /// <summary>
        /// Assigned only after the whole reply has parsed without an exception, so it stays empty
        /// after any failed call.
        /// </summary>
        private string snUsed = string.Empty;

        /// <summary>
        /// Placeholders are filled in order with the serial, the timestamp and the hex digest, each
        /// URI-escaped.
        /// </summary>
        private const string TALTEVEL_REQ = "http://www.vendor-service.example/_php/webservices/status_server.php?sn={0}&timestamp={1}&cwnsel={2}&extended=1";
        private const string SHARED_KEY = "SHARED_KEY_PLACEHOLDER";

        /// <summary>
        /// With a link, requests go through the container connection first; the parameterless
        /// constructor leaves link null, so every request is a direct download.
        /// </summary>
        public TaltevelInformation(IContainerLink link)
        {
            this.link = link;
        }
        public TaltevelInformation()
        {
        }

        public List<TaltevelMessage> Messages
        {
            get { return messages; }
            set { messages = value; }
        }

        public List<TaltevelComponent> Components
        {
            get { return components; }
            set { components = value; }
        }
        
        public bool IsTaltevelServer
        {
            get { return isTaltevelServer; }
            set { isTaltevelServer = value; }
        }

        public string SnUsed
        {
            get { return snUsed; }
            set { snUsed = value; }
        }

        /// <summary>
        /// Needs sn of at least seven characters: a shorter or null sn throws inside the try, is
        /// logged, and leaves every list and property unchanged.
        /// </summary>
        public void retrieveInformation(string sn)
        {
            string xml_text = string.Empty;
            try
            {
                // For sn "ABC1234XYZ" this gives "ABC" and "1234"; characters after the seventh
                // are left out of the digest but the full sn is still sent.
                string first3chars = sn.Substring(0, 3);
                string last4chars = sn.Substring(3,4);

                int ts = conv_Date2Timestam();
                string ts_s = ts.ToString();
                // The digest input order is first three characters, timestamp, key, then the next
                // four, so the server must rebuild it in the same order.
                string cwsel = GetMD5Hash(first3chars + ts_s + SHARED_KEY + last4chars);

                // GetMD5Hash returns bytes joined by dashes, so removing them leaves 32 uppercase
                // hex characters.
                while (cwsel.Contains("-"))
                {
                    cwsel = cwsel.Replace("-", "");
                }

                string request = string.Format(TALTEVEL_REQ, Uri.EscapeDataString(sn), Uri.EscapeDataString(ts_s), Uri.EscapeDataString(cwsel));

                if (link != null)
                {
                    //Connect to Taltevel Homepage via OCC Connection
                    xml_text = link.sendHttpMessage(new HttpRequest(request));

                    log4.Debug("XML RESPONSE over OCC Conn: " + xml_text);

                    // Only a null or empty reply triggers the direct call; an exception from
                    // sendHttpMessage skips the fallback and goes straight to the catch block.
                    if (string.IsNullOrEmpty(xml_text))
                    {
                        log4.Debug("XML RESPONSE over OCC Conn empty!");

                        //Connect to Taltevel Homepage directly
                        using (WebClient client = new WebClient())
                        {
                            xml_text = client.DownloadString(request);
                        }

                        log4.Debug("XML RESPONSE after Direct Call: " + xml_text);
                    }
                }
                else
                {
                    //Connect to Taltevel Homepage directly
                    using (WebClient client = new WebClient())
                    {
                        xml_text = client.DownloadString(request);
                    }
                }              

                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities in the reply are not fetched.
                doc.XmlResolver = null;
                // An empty or malformed reply throws XmlException here, before any message or
                // component is added.
                doc.LoadXml(xml_text);
                
                // GetElementsByTagName matches at any depth, not just under the root.
                XmlNodeList message_node = doc.GetElementsByTagName("TALTEVEL_MESSAGE");
                XmlNodeList component_node = doc.GetElementsByTagName("TALTEVEL_COMPONENT");

                foreach (XmlNode nd in message_node)
                {
                    TaltevelMessage message = new TaltevelMessage();
                    message.Message = nd.InnerText;

                    // Attributes other than lang and type are ignored; a message without a type
                    // attribute keeps Error at its default of false.
                    foreach (XmlAttribute attr in nd.Attributes)
                    {
                        if (attr.Name == "lang")
                        {
                            message.Language = attr.Value;
                        }
                        else if (attr.Name == "type")
                        {
                            // The comparison is exact and case-sensitive, so "Success" counts as
                            // an error.
                            if (attr.Value == "success")
                            {
                                message.Error = false;

                                //A 'success' message means the server and our query input are officially correct
                                this.isTaltevelServer = true;
                            }
                            else
                            {
                                message.Error = true;
                            }
                        }
                    }

                    // Messages are added as they are parsed, so a later failure among the
                    // components leaves them in the list while SnUsed stays unset.
                    this.Messages.Add(message);
                }

                foreach (XmlNode nd in component_node)
                {
                    TaltevelComponent component = new TaltevelComponent();
                    // Only direct children are read; unknown ones are skipped and missing ones
                    // leave the defaults of empty strings and 0.
                    foreach (XmlNode cNode in nd.ChildNodes)
                    {
                        if(cNode.Name == "TALTEVEL_PID")
                        {
                            component.ProductID = cNode.InnerText;
                        } 
                        else if(cNode.Name == "TALTEVEL_PDESCRIPTION")
                        {
                            component.Description = cNode.InnerText;
                        }
                        else if(cNode.Name == "TALTEVEL_PQUANTITY")
                        {
                            // An empty element means 0; non-numeric or out-of-range text makes
                            // Int32.Parse throw, ending the parse with earlier components already
                            // added.
                            if (cNode.InnerText == string.Empty)
                            {
                                component.Quantity = 0;
                            }
                            else 
                            {
                                component.Quantity = Int32.Parse(cNode.InnerText);
                            }
                        }
                        else if(cNode.Name == "TALTEVEL_PMFGID")
                        {
                            component.ProductManufactorID = cNode.InnerText;
                        }
                        else if(cNode.Name == "TALTEVEL_PMANUFACTURER")
                        {
                            component.Manufactor = cNode.InnerText;
                        }
                    }
                    this.Components.Add(component);
                }

                snUsed = sn;
                
            }
            catch (Exception ex)
            {
                log4.Error("Taltevel API in ServerStatus failed", ex);
                log4.Debug("XML RESPONSE: " + xml_text);
            }
        }

        /// <summary>
        /// Returns an empty string for null or empty input; otherwise the 16 MD5 bytes in
        /// BitConverter form, 47 characters such as "9E-10-...".
        /// </summary>
        private string GetMD5Hash(string TextToHash)
        {
            //Check wether data was passed
            if ((TextToHash == null) || (TextToHash.Length == 0)) 
            {
                return string.Empty;
            }

            //Calculate MD5 hash. This requires that the string is splitted into a byte[].
            MD5CryptoServiceProvider x = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // Encoding.Default is the system code page, so non-ASCII serials may hash differently
            // on machines with different settings.
            byte[] bs             = System.Text.Encoding.Default.GetBytes(TextToHash);
            bs                    = x.ComputeHash(bs);
            return                System.BitConverter.ToString(bs); 
        }
                  
        /// <summary>
        /// Counts seconds from the 1970 origin to the local clock's now; Ticks are 100 ns units,
        /// and Convert.ToInt32 rounds half to even, so 15,000,000 ticks (1.5 s) becomes 2.
        /// </summary>
        private int conv_Date2Timestam()
        {
            DateTime origin = new DateTime(1970, 1, 1);
            DateTime now    = DateTime.Now;
            TimeSpan diff   = new TimeSpan(now.Ticks - origin.Ticks);
            return Convert.ToInt32(diff.TotalSeconds);
        }
    }

    /// <summary>
    /// Holds one parsed message; unset fields stay as empty strings and false.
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
            get { return message; }
            set { message = value; }
        }

        public bool Error
        {
            get { return error; }
            set { error = value; }
        }

        public string Language
        {
            get { return language; }
            set { language = value; }
        }
    }

    /// <summary>
    /// Holds one parsed component; child elements absent from the reply show up as empty strings
    /// and a Quantity of 0.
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
            get { return productID; }
            set { productID = value; }
        }

        public int Quantity
        {
            get { return quantity; }
            set { quantity = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string ProductManufactorID
        {
            get { return productManufactorID; }
            set { productManufactorID = value; }
        }

        public string Manufactor
        {
            get { return manufactor; }
            set { manufactor = value; }
        }
    }
}
