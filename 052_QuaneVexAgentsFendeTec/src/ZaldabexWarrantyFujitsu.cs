/* Purpose: Downloads warranty information for a given Fujitsu serial number from Fujitsus web service.
* */
using log4net;
using System;
using System.Net;
using System.IO;
using System.Xml;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.FendeTec {
    /// <summary>
    /// Parsed reply of the Fujitsu warranty service. The fields other than Status are set only when
    /// the status code is 0.
    /// </summary>
    public class FujitsuWarranty {
        private string product = string.Empty;
        private string serviceCode = string.Empty;
        private string serviceDesc = string.Empty;
        private DateTime warrantEnd = DateTime.MinValue;
        private FujitsuStatusCode status = new FujitsuStatusCode();

        public string Product {
            get {
                return product;
            }
            set {
                product = value;
            }
        }

        public string ServiceCode {
            get {
                return serviceCode;
            }
            set {
                serviceCode = value;
            }
        }

        public DateTime WarrantEnd {
            get {
                return warrantEnd;
            }
            set {
                warrantEnd = value;
            }
        }

        public string ServiceDesc {
            get {
                return serviceDesc;
            }
            set {
                serviceDesc = value;
            }
        }

        public FujitsuStatusCode Status {
            get {
                return status;
            }
            set {
                status = value;
            }
        }
    }

    /// <remarks>
    /// Holds information about the results of a web service call to Fujitsu API.
    /// </remarks>
    public class FujitsuStatusCode {
        /// <summary>
        /// Starts at -1, so an object that was never filled in does not read as success (0).
        /// </summary>
        private int code = -1;
        private String statusMessage = string.Empty;

        /// <summary>
        /// Status code: 0 -> no error
        /// </summary>
        public int Code {
            get {
                return code;
            }
            set {
                code = value;
            }
        }

        /// <summary>
        /// String that holds a description of the status code.
        /// </summary>
        public String StatusMessage {
            get {
                return statusMessage;
            }
            set {
                statusMessage = value;
            }
        }

    }

    public class FujitsuAPI {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FendeTec));

        /// <summary>
        /// Never throws. If the call or parsing fails, the returned object keeps Status.Code at -1.
        /// </summary>
        public static FujitsuWarranty getWarrantyInformation(string serial, string fujitsiAPIPW) {
            //Save the results in this object
            FujitsuWarranty fujitsuWarranty = new FujitsuWarranty();
                        
            try {
                string response = string.Empty;
                response = getFujitsuAPIResponse(serial,fujitsiAPIPW);

                // One retry after 5 seconds when the first call gives an empty reply. A second
                // empty reply makes LoadXml throw, which is logged below.
                if (string.IsNullOrEmpty(response)) {
                    //wait 5 sec and try again
                    Thread.Sleep(5000);
                    response = getFujitsuAPIResponse(serial,fujitsiAPIPW);
                }
                
                try {
                    //load the web response into the document
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(response);

                    //Check Results
                    FujitsuStatusCode status = new FujitsuStatusCode();
                    // The status number and text must both exist in the reply. If either is
                    // absent, parsing throws and the default status remains.
                    status.Code = int.Parse(doc["WarrantyData"]["Status"]["Number"].InnerText);
                    status.StatusMessage = doc["WarrantyData"]["Status"]["Text"].InnerText;
                    fujitsuWarranty.Status = status;

                    //check if there is any relevant data
                    if (status.Code == 0) {
                        fujitsuWarranty.Product = doc["WarrantyData"]["Product"].InnerText;
                        fujitsuWarranty.ServiceDesc = doc["WarrantyData"]["WarrantyServiceDescription"].InnerText;
                        fujitsuWarranty.ServiceCode = doc["WarrantyData"]["WarrantyServiceCode"].InnerText;
                        //Convert the date string into a date object
                        try {
                            // Expects an ISO date first. Other formats fall back to parsing with
                            // the current culture, and a failure there abandons the whole parse.
                            fujitsuWarranty.WarrantEnd = DateTime.ParseExact(doc["WarrantyData"]["WarrantyEnd"].InnerText, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        } catch (Exception) {
                            fujitsuWarranty.WarrantEnd = DateTime.Parse(doc["WarrantyData"]["WarrantyEnd"].InnerText);
                        }
                    }
                } catch (Exception ex) {
                    log4.Debug($"Error while parsing fujitsu result: {Environment.NewLine + response}",ex);
                }
                
            } catch (Exception ex) {
                log4.Debug("Fujitsu API serial",ex);
            }
            return fujitsuWarranty;
        }
        
        /// <summary>
        /// Sends a GET to the warranty service with the given password. Any failure returns an
        /// empty string, which the caller treats as a reason to retry.
        /// </summary>
        public static string getFujitsuAPIResponse(string serial, string pw) {
            string response = string.Empty;

            try {
                //construct the url
                string url = "https://aftersales.ts.fujitsu.com/wswcm/wsWCM.asmx/BaseWarrantyInfo?pAccount=MileNixWS" +
                             "&pPassword=" + HttpUtility.UrlEncode(pw) +
                             "&pSerialNumber=" + serial +
                             "&pLanguage=0";
                
                //call the api and get response as string
                var req = ( HttpWebRequest ) WebRequest.Create(url);
                // These settings change the process-wide ServicePointManager, so every later
                // request in the process is affected too.
                ServicePointManager.Expect100Continue = true;
                //Needed for a working web request
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The certificate is accepted only when no SSL policy error is reported.
                req.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, certificate, chain, errors) => errors == SslPolicyErrors.None);
                req.Proxy = WebRequest.GetSystemWebProxy();
                req.CookieContainer = new CookieContainer();
                
                // Response Handling
                req.Method = "GET";
                using (WebResponse serviceRes = req.GetResponse()) {
                    using (var reader = new StreamReader(serviceRes.GetResponseStream())) {
                        response = reader.ReadToEnd();
                    }
                }
            
            } catch (Exception) {
                // response is still empty at this point, so this line logs no reply text.
                log4.Debug($"Error while parsing fujitsu result: {Environment.NewLine + response}");
            }

            return response;
        }

        /// <summary>
        /// <para>Calls the Fujitsu warranty API and returns the result as a string. The serial of the device to check must be
        /// passed.</para>
        /// <para>If there is a network error this function will return an EMPTY string.</para>
        /// </summary>
        /// <param name="serial">A valid Fujitsu serial number</param>
        /// <returns>The result of the Fujitsu API call as a string</returns>
        public static string getFujitsuAPIResponse(string serial) {
            // Same request as the overload above, but with its own fixed password. Any failure
            // returns an empty string.
            string response = string.Empty;

            try {
                //construct the url
                string url = "https://aftersales.ts.fujitsu.com/wswcm/wsWCM.asmx/BaseWarrantyInfo?pAccount=MileNixWS" +
                             "&pPassword=" + HttpUtility.UrlEncode("<FUJITSU_LEGACY_API_PASSWORD>") +
                             "&pSerialNumber=" + serial +
                             "&pLanguage=0";
                
                //call the api and get response as string
                var req = ( HttpWebRequest ) WebRequest.Create(url);
                ServicePointManager.Expect100Continue = true;
                //Needed for a working web request
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                req.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, certificate, chain, errors) => errors == SslPolicyErrors.None);
                req.Proxy = WebRequest.GetSystemWebProxy();
                req.CookieContainer = new CookieContainer();


                // Response Handling
                req.Method = "GET";
                using (WebResponse serviceRes = req.GetResponse()) {
                    using (var reader = new StreamReader(serviceRes.GetResponseStream())) {
                        response = reader.ReadToEnd();
                    }
                }
            
            } catch (Exception ex) {
                log4.Debug("Can't get any web information from api: ",ex);
                response = string.Empty;
            }

            return response;
        }
    }    
}
