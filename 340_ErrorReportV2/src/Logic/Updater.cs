using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Linq;
using System.Reflection;
using log4net;

namespace ErrorReportV2.Logic
{
    class Updater
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public string toolkitVersionUrl = "https://update.vendor.example/download/toolkit/currentVersion";

        public Updater() { }

        /// <summary>
        ///  Compares the current toolkit version to the one online and returns true if its up to date
        /// </summary>
        /// <returns>Return true if the Version is up to date</returns>
        public bool CheckForUpdate(string url)
        {
            // Fails open: any error, including a non-numeric response, returns true, so the caller
            // treats the toolkit as current.
            log.Debug("Checking for update");
            try
            {
                //Get the current version from assembly information
                string currentVersion = Assembly.GetExecutingAssembly().GetName().Version.Build.ToString();
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);

               // Command webRequest to close connection after receving a message
                webRequest.AllowAutoRedirect = true;
                webRequest.KeepAlive = false;
                webRequest.Method = "GET";
                // Bypasses caches so a newly published number is seen at once.
                webRequest.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);

                string webText = string.Empty;
                using (var httpResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        webText = streamReader.ReadToEnd();
                    }
                }
                log.Debug("CurrentVersion: " + webText);
                //Check if the string (which is expected to be the build number of the toolkit) is a valid number and bigger than the current version in toolkit
                if (Convert.ToInt32(currentVersion) < Convert.ToInt32(webText))
                {
                    // Only a strictly older local build is out of date. An equal or newer build
                    // counts as current.
                    return false;
                }
                else
                {
                    return true;
                }                    
            }
            catch (Exception ex)
            {
                log.Error("Error while trying to check for update: " + ex);
                //Update Skipper, if the server has an error while trying to get the version
                return true;
            }       
        }

        /// <summary>
        /// Gets the number of the latest update
        /// </summary>
        /// <returns>Returns a number, using the build number</returns>
        public int UpdateNumber()
        {
            string webText;
            int result;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    webText = wc.DownloadString(toolkitVersionUrl);
                }
                // A body that is not an integer already throws here, before result is set. It then
                // ends as -1, the marker for a number that could not be fetched or parsed.
                log.Debug("UpdateNumber: " + Convert.ToInt32(webText));
                result = Convert.ToInt32(webText);                
            }
            catch (Exception ex)
            {
                log.Error("Couldnt get update number: " + ex);
                result = -1;
            }
            return result;
        }
    }
}
