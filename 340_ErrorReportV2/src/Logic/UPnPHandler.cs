/*
 * Finds devices by running an external discovery tool, then fetches each device's JSON state page.
 * getOCCConnectorState() runs UPnPDiscover.exe from the tool folder and turns its JSON array
 * output into UPnPObject URLs. It then requests each URL plus "/state" and joins the indented
 * replies into one text block. The overload taking a URL skips discovery and queries that one
 * address. The last discovered list is kept in a field so getUPnPList can report it later. Devices
 * that do not answer or return unparsable JSON are left out silently instead of failing the whole
 * result.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ErrorReportV2.Logic
{
    class UPnPHandler
    {
        private string upnpToolPath;
        private string temporaryOutputFolder;
        /// <summary>
        /// Set only by startUPnPDiscovery and null until the first discovery runs, which
        /// getUPnPList reports as an empty string.
        /// </summary>
        private List<UPnPObject> globalUpnpList;

        public UPnPHandler(string upnpToolPath, string temporaryOutputFolder)
        {
            this.upnpToolPath = upnpToolPath;
            this.temporaryOutputFolder = temporaryOutputFolder;
        }

        public UPnPHandler(string upnpToolPath) : this(upnpToolPath, string.Empty)
        {
        }

        /// <summary>
        /// getAgentsPath always appends a backslash, so the tool path is never empty here and the
        /// empty-path check in getOCCConnectorState does not fire for this constructor.
        /// </summary>
        public UPnPHandler()
        {
            upnpToolPath = getAgentsPath();
            temporaryOutputFolder = string.Empty;
        }

        /// <summary>
        /// Returns the upnp list as strings seperated by linebreaks
        /// </summary>
        public string getUPnPList()
        {
            if(globalUpnpList == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            // One URL per line in discovery order; every line, the last included, ends with a
            // newline.
            foreach(UPnPObject upnpObject in globalUpnpList)
            {
                sb.AppendLine(upnpObject.Url);
            }
            return sb.ToString();
        }

        /// <summary>
        ///  Get OCC State page content
        /// </summary>
        public string getOCCConnectorState()
        {
            StringBuilder sb = new StringBuilder();
            // A null or empty tool folder is a precondition failure reported with
            // UpnpToolNotSetException, not with an empty result.
            if(!string.IsNullOrEmpty(upnpToolPath))
            {
                List<UPnPObject> upnpList = startUPnPDiscovery();

                Dictionary<string, string> filteredStates =  getConnectorStateJSON(upnpList);
                // Only devices whose state page answered and parsed are counted; if none were
                // found or all failed, a single placeholder line is returned instead.
                if (filteredStates.Count > 0)
                {
                    foreach(KeyValuePair<string,string> filteredState in filteredStates)
                    {
                        // The key is the device URL, so the header names the exact address that
                        // was queried.
                        sb.AppendLine("JSON from state page " + filteredState.Key + "/state");
                        sb.AppendLine(filteredState.Value);
                        sb.AppendLine();
                    }
                }
                else
                {
                    sb.AppendLine("No OCC State data available!");
                }

            }
            else
            {
                throw new UpnpToolNotSetException("Toolpath not yet set!");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Queries one known address without running discovery or checking the tool path, and
        /// leaves globalUpnpList untouched; if that request fails, the result is an empty string
        /// rather than the placeholder line.
        /// </summary>
        public string getOCCConnectorState(string url)
        {
            StringBuilder sb = new StringBuilder();
            List<UPnPObject> ourList = new List<UPnPObject>();
            ourList.Add(new UPnPObject(url));
            Dictionary<string, string> filteredStates = getConnectorStateJSON(ourList);
            foreach (KeyValuePair<string, string> filteredState in filteredStates)
            {
                sb.AppendLine("JSON from state page " + filteredState.Key + "/state");
                sb.AppendLine(filteredState.Value);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Starts the UPnP Discovery using UPnPDiscover.exe
        /// </summary>
        private List<UPnPObject> startUPnPDiscovery()
        {
            // The executable is looked up inside upnpToolPath, so that folder must contain
            // UPnPDiscover.exe.
            ProcessStartInfo processStartInfo = new ProcessStartInfo(Path.Combine(upnpToolPath, "UPnPDiscover.exe"));
            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;

            Process chmodtool;
            string output;
            try
            {
                chmodtool = Process.Start(processStartInfo);
                // All standard output is read before WaitForExit, because waiting first could
                // block once the tool fills the redirected output buffer.
                output = chmodtool.StandardOutput.ReadToEnd();
                chmodtool.WaitForExit();
            }
            catch (Exception e)
            {
                throw e;
            }

            JArray jsonArray;
            try
            {
                // The tool's output must be a JSON array; anything else makes JArray.Parse throw,
                // and the exception reaches the caller.
                jsonArray = JArray.Parse(output);
            }
            catch(Exception ex)
            {
                throw ex;
            }

            List<UPnPObject> upnpObjects = new List<UPnPObject>();
            for (int i = 0; i < jsonArray.Count; i++)
            {
                // A missing url property gives a UPnPObject with a null Url; its state request
                // later fails and is skipped.
                UPnPObject tempObject = new UPnPObject((string)jsonArray[i]["url"]);
                upnpObjects.Add(tempObject);
            }
            // The list is replaced on every discovery, so getUPnPList only shows the latest run.
            globalUpnpList = upnpObjects;
            return upnpObjects;
        }

        /// <summary>
        /// Gets the Connector State from the webpage
        /// </summary>
        private Dictionary<string, string> getConnectorStateJSON(List<UPnPObject> upnpList)
        {
            Dictionary<string, string> returnDictionaries = new Dictionary<string, string>();

            foreach (UPnPObject up in upnpList)
            {

                // Any failure for one device, such as a bad URL, a network error or a parse error,
                // is swallowed so the remaining devices are still queried.
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(up.Url + "/state");
                    request.ContentType = @"application/json";
                    request.Accept = "application/json";
                    request.Method = "GET";
                    request.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    // GetResponse already throws a WebException for error statuses, which lands in
                    // the catch; this check also drops other success codes such as 204.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            StreamReader reader = new StreamReader(stream);
                            string result = reader.ReadToEnd();
                            // Parsing as a JObject requires the body to be a JSON object and
                            // rewrites it with Json.NET's indented formatting; an array or invalid
                            // JSON throws, and the device is skipped.
                            result = JObject.Parse(result).ToString();
                            // Add throws on a URL that is already present, so a device listed
                            // twice by discovery is reported once.
                            returnDictionaries.Add(up.Url,result);
                        }

                    }
                }
                catch (Exception)
                {

                }                
            }
            return returnDictionaries;
        }

        /// <summary>
        /// Returns the value of the first Entries element, or null when Entries, that element or
        /// its value is missing; throws if the input is not a JSON object.
        /// </summary>
        public string extractFilename(string input)
        {
            JObject parsedObject = JObject.Parse(input);
            string filename = (string)parsedObject.SelectToken("Entries[0].value");
            return filename;
        }

        public string getAgentsPath()
        {
            // The folder comes from a ProcessHandler built for "CCService"; the trailing backslash
            // lets callers use the result as a directory prefix.
            ProcessHandler agentPathhandler = new ProcessHandler("CCService");
            return agentPathhandler.ServiceFolder + @"\";
        }

        private bool isIPv4()
        {
            return true;
        }
    }

    /// <summary>
    /// Immutable holder for one device base URL as reported by the discovery tool.
    /// </summary>
    public class UPnPObject
    {
        private string url;
        public string Url
        {
            get
            {
                return url;
            }
        }

        public UPnPObject(string url)
        {
            this.url = url;
        }
    }

    /// <summary>
    /// Thrown by getOCCConnectorState() when no tool folder is set.
    /// </summary>
    public class UpnpToolNotSetException : Exception
    {
        public UpnpToolNotSetException(string message) : base(message)
        {

        }
    }
}
