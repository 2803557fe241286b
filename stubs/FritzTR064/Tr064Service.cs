// Stands in for the FritzTR064 client library (SOAP proxies generated for the Fritz!Box TR-064
// services). This file: the SOAP call that every service class makes, TR-064 style: a POST of a
// SOAP 1.1 envelope to the service's control URL below the box's base address (http://box:49000),
// SOAPAction "<service type>#<action>", HTTP digest authentication with the credentials set on
// SoapHttpClientProtocol; the answer's out arguments by name, a SOAP fault as exception.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace FritzTR064
{
    /// <summary>
    /// Connection settings of one service proxy (the generated proxies carry these on their SOAP client).
    /// </summary>
    public class SoapHttpClientProtocol
    {
        public ICredentials Credentials { get; set; }
        /// <summary>Milliseconds.</summary>
        public int Timeout { get; set; } = 20000;
    }

    /// <summary>
    /// The SOAP fault a service answered with (UPnP error code and description when the box sends them).
    /// </summary>
    public class Tr064Exception : Exception
    {
        public Tr064Exception(string message, Exception inner = null) : base(message, inner) { }
    }

    public abstract class Tr064Service
    {
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly string controlUrl;
        private readonly string serviceType;

        protected Tr064Service(string url, string controlPath, string serviceType)
        {
            controlUrl = url.TrimEnd('/') + controlPath;
            this.serviceType = serviceType;
        }

        public SoapHttpClientProtocol SoapHttpClientProtocol { get; } = new SoapHttpClientProtocol();

        /// <summary>
        /// Calls action with the in arguments (name, value pairs) and gives the out arguments by name.
        /// </summary>
        protected Dictionary<string, string> Invoke(string action, params string[] inArguments)
        {
            XNamespace u = serviceType;
            var call = new XElement(u + action, new XAttribute(XNamespace.Xmlns + "u", serviceType));
            for (int i = 0; i + 1 < inArguments.Length; i += 2)
                call.Add(new XElement(inArguments[i], inArguments[i + 1]));
            var envelope = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "s", SOAP.NamespaceName),
                    new XAttribute(SOAP + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                    new XElement(SOAP + "Body", call)));
            byte[] body = Encoding.UTF8.GetBytes(envelope.Declaration + envelope.ToString(SaveOptions.DisableFormatting));

            var request = (HttpWebRequest)WebRequest.Create(controlUrl);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Headers.Add("SOAPAction", "\"" + serviceType + "#" + action + "\"");
            request.Credentials = SoapHttpClientProtocol.Credentials;
            request.Timeout = SoapHttpClientProtocol.Timeout;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);

            XDocument answer;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                    answer = XDocument.Load(stream);
            }
            catch (WebException e) when (e.Response != null && e.Response.ContentType != null && e.Response.ContentType.Contains("xml"))
            {
                // A SOAP fault comes with status 500 and its description in the body.
                XDocument fault;
                using (Stream stream = e.Response.GetResponseStream())
                    fault = XDocument.Load(stream);
                string code = fault.Descendants().FirstOrDefault(x => x.Name.LocalName == "errorCode")?.Value;
                string text = fault.Descendants().FirstOrDefault(x => x.Name.LocalName == "errorDescription")?.Value
                    ?? fault.Descendants().FirstOrDefault(x => x.Name.LocalName == "faultstring")?.Value;
                throw new Tr064Exception(action + " failed: " + (code == null ? "" : code + " ") + text, e);
            }

            XElement result = answer.Descendants().FirstOrDefault(x => x.Name.LocalName == action + "Response");
            if (result == null)
                throw new Tr064Exception(action + ": no " + action + "Response in the answer");
            var outArguments = new Dictionary<string, string>();
            foreach (XElement argument in result.Elements())
                outArguments[argument.Name.LocalName] = argument.Value;
            return outArguments;
        }

        // Out argument conversions; an argument the answer lacks leaves the caller's value as it was.
        protected static void Set(Dictionary<string, string> outArguments, string name, ref string value)
        {
            if (outArguments.TryGetValue(name, out string text))
                value = text;
        }

        protected static void Set(Dictionary<string, string> outArguments, string name, ref bool value)
        {
            if (outArguments.TryGetValue(name, out string text))
                value = text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        protected static void Set(Dictionary<string, string> outArguments, string name, ref byte value)
        {
            if (outArguments.TryGetValue(name, out string text))
                value = byte.Parse(text, CultureInfo.InvariantCulture);
        }

        protected static void Set(Dictionary<string, string> outArguments, string name, ref ushort value)
        {
            if (outArguments.TryGetValue(name, out string text))
                value = ushort.Parse(text, CultureInfo.InvariantCulture);
        }

        protected static void Set(Dictionary<string, string> outArguments, string name, ref uint value)
        {
            if (outArguments.TryGetValue(name, out string text))
                value = uint.Parse(text, CultureInfo.InvariantCulture);
        }

        protected static void Set(Dictionary<string, string> outArguments, string name, ref ulong value)
        {
            if (outArguments.TryGetValue(name, out string text))
                value = ulong.Parse(text, CultureInfo.InvariantCulture);
        }

        protected static void Set(Dictionary<string, string> outArguments, string name, ref DateTime value)
        {
            if (outArguments.TryGetValue(name, out string text) && !string.IsNullOrEmpty(text))
                value = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}
