using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace QuaneVex.Agents.WebserverAgent
{
    /// <summary>
    /// Webserver Agent grabs the MD5-Hash code of the source of a defined Webpage and compares it with old one.
    /// If there is a difference or the function is reverse that means if there are NO difference an ERROR-Result will be returned
    /// </summary>
    [AgentAttribute("WebserverAgent", "E242728C-8FA4-4e2c-9154-6AEFD31C889C", true, Author = "Jordan Example", Version = "1.0", CreateDate = "03.06.2008", Category = "Network")]
    public class WebserverAgent : GenericAgent 
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WebserverAgent));
        private WebServerFuncs funcs = new WebServerFuncs();
        private SensorDB db;

        /// <summary>
        /// standard method to initialize the agent
        /// </summary>
        /// <returns>Result, if found websites are different or not</returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            if (no_arguments())
            {
	            result.State = ResultState.UnknownError;
	            return result;
            }

            try
            {
                string page = this.Parameter["Website"];
                this.db = new SensorDB(this.GetType().Name, this.Guid);
                Boolean reverse = false;
                
                if (!isParameterEmpty("isReversed"))
                {
                    // Boolean.Parse throws on anything other than "true" or "false" (any case).
                    // The outer catch then turns that into a Critical result.
                    reverse = Boolean.Parse(Parameter["isReversed"]);
                }
                
		        // The Result passed in is filled in and returned. Its State is set only on
		        // Critical paths, so otherwise it keeps the state set when it was created.
		        result = this.funcs.getWebServerInfo(page, this.db, reverse, result);
		    }
	        catch (Exception e)
            {
                log4.Debug("Webserver, unknownInit", e);
                result.Message = "An unknown error has occured during the initialisation of our website check!";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

	        // The summary is added after every path except the missing-website return, so it
	        // reflects the final state.
	        result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// called when the hash of the website should be set explicitly
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData rd = new RemoteData();

            try
            {
                if (no_arguments())
                {
	                rd.setError("Please fill out the website first!!");
	                return rd;
                }

                String page = this.Parameter["Website"];
                this.db = new SensorDB(this.GetType().Name, this.Guid);
                // Stores the current page's hash as the new baseline, no matter what was stored
                // before.
                this.funcs.setWebsiteHash(page, this.db);
                // Restarts the schedule with the same interval, so the next check compares against
                // the hash just stored.
                restart(this.Interval);
            }
            catch (Exception e)
            {
                log4.Debug("Website hash setting failed", e);
                rd.setError("Setting hash not possible");
            }
            return rd;
        }

        /// <summary>
        /// Only "Website" is required. "isReversed" is optional and defaults to false.
        /// </summary>
        public bool no_arguments()
        {
            if (this.isParameterEmpty("Website"))
            {
                return true;
            }
            return false;
        }
        
        #region Not Implemented

        public override System.Collections.Generic.List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }

    public class WebServerFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WebserverAgent));
        private String websiteHash = string.Empty;

        /// <summary>
        /// decides whether to monitor (reverse=false all changes) an website or to keep always the same
        /// </summary>
        /// <param name="website">uri to the website</param>
        /// <param name="db">database instance for this WebserverAgent</param>
        /// <param name="reverse">Boolean value to False ==> Agent monitors changes (in respect to the last run) in the specified website OR
        ///                              to True  ==> Agent keeps the whole time the website in the same stat (first run)</param>
        /// <param name="result">instance that holds parameters for this agent and gives back the result after</param>
        /// <returns>result: instance with the result of this agent (incl. message)</returns>
        public Result getWebServerInfo(string website, SensorDB db, bool reverse, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Website Change Overview");
            sb.AppendLine("-------------------------------------");

            try
            {
                string webSite = db.readFromDB("website");

                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Counted);

                // An empty stored value means no fingerprint yet. This run only stores the hash
                // and reports Ok without comparing. A fetch that fails on every attempt throws,
                // so nothing is stored and the next run initialises again.
                if (webSite.Equals(string.Empty))
                {
                    string hashValue = getWebsiteHash(website);
                    db.saveInDB("website", hashValue);

                    log4.Debug("set website hash: " + hashValue);

                    db.setAlreadyRanFlag();
                    result.addValue("initData", new ResultValue(ResultState.Ok));
                    sb.AppendLine("--INFO: Initialisation of website finished!");
                }
                else
                {
                    // The stored hash is kept in a field. This instance holds it between calls,
                    // but each run reads it again from the database.
                    this.websiteHash = webSite;

                    //Websitescan:
                    string newHash = getWebsiteHash(website);
                    ResultValue rVal = null;

                    //Decide error or not
                    int result2 = this.websiteHash.CompareTo(newHash);
                    if (!reverse)
                    {
                        if (result2 == 0)
                        {
                            result.MeasurementValues.setValue("Website changed", 0.0);

                            rVal = new ResultValue(ResultState.Ok);
                            sb.AppendLine("--OK: Website has not changed");
                        }
                        else
                        {
                            result.MeasurementValues.setValue("Website changed", 1.0);

                            rVal = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            rVal.addValue("hasChanged", 1);
                            sb.AppendLine("--Error: Website has changed");
                        }
                    }
                    else
                    {
                        // In reverse mode the new hash is stored on every run, so each run is
                        // compared with the one before it. In normal mode the stored hash is left
                        // alone, so every run after a change keeps reporting Critical until the
                        // hash is reset through getRemoteData.
                        db.saveInDB("website", newHash);

                        if (result2 == 0)
                        {
                            result.MeasurementValues.setValue("Website changed", 0.0);
                            rVal = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            sb.AppendLine("--Error: Website has not changed");
                        }
                        else
                        {
                            result.MeasurementValues.setValue("Website changed", 1.0);
                            rVal = new ResultValue(ResultState.Ok);
                            rVal.addValue("hasChanged", 1);
                            sb.AppendLine("--OK: Website has changed");
                        }
                    }
                    // rVal is set on every branch of the comparison, so it is never null here.
                    rVal.addValue("website", website);
                    result.addValue("webInfo", rVal);
                }

                //Check for no script tags 
                try
                {
                    if (checkNoScriptTag(website))
                    {
                        sb.AppendLine("--Information: There is a script-tag in the webcode, probably not all changes can be detected!");
                        result.addValue("scriptTagFound", new ResultValue(ResultState.Warning));
                    }
                }
                catch (Exception e)
                {
                    log4.Debug("No check for scripts done bc: ", e);
                }


            }
            catch (Exception e)
            {
                log4.Error("Webserver execute", e);
                sb.AppendLine("--ERROR: An unknown error occured during the execution of our website check!");
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// sets the initial website hash after execution of the agent
        /// </summary>
        /// <param name="website">uri of the observed website</param>
        /// <param name="db">database instance for this WebserverAgent</param>
        public void setWebsiteHash(string website, SensorDB db)
        {
            string hashValue = getWebsiteHash(website);
            db.saveInDB("website", hashValue);

            log4.Debug("set website hash: " + hashValue);
        }

        private string getWebsiteHash(string website)
        {
            int maxRetry = 5;
            int retries = 0;
            String hash = String.Empty;
            // Only addresses beginning with "www" get a scheme added. Any other address without a
            // scheme is passed to HttpWebRequest.Create as it stands.
            if (website.StartsWith("www"))
            {
                website = "http://" + website;
            }

            bool wasError = false;
            MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();

            do
            {
                try
                {
                    // Create a request to the url
                    using (var response = (HttpWebResponse)HttpWebRequest.Create(website).GetResponse())
                    using (var stream = response.GetResponseStream())
                    {
                        // md5 the html
                        hash = Convert.ToBase64String(md5Provider.ComputeHash(stream));
                        wasError = false;
                    }
                }
                catch (Exception)
                {
                    retries++;
                    wasError = true;
                    log4.Debug("Retry " + retries);
                    if (retries > maxRetry)
                    {
                        throw;
                    }
                }
            } while (wasError && retries <= maxRetry);

            return hash;
        }

        private bool checkNoScriptTag(string website)
        {
            String Site = String.Empty;
            if (website.StartsWith("www"))
            {
                website = "http://" + website;
            }
            var request = (HttpWebRequest)HttpWebRequest.Create(website);
            // This request sends its own user agent while getWebsiteHash sends none. The server
            // may return different markup to each, so the script check can look at other content
            // than the one that was hashed.
            request.UserAgent = "Mozilla/5.0 (Linux; U; Android 2.2; en-us; Nexus One Build/FRF91) AppleWebKit/533.1 (KHTML, like Gecko) Version/4.0 Mobile Safari/533.1";
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var receiveStream = new System.IO.StreamReader(response.GetResponseStream()))
            {
                Site = receiveStream.ReadToEnd().ToString();
            }
            // Either "<noscript>" or "<script" counts as a script tag. The match is
            // case-sensitive, so upper-case tags such as "<SCRIPT" are not seen.
            if (Site.Contains("<noscript>") || Site.Contains("<script"))
            {
                return true;
            }
            return false;
        }
    }
}
