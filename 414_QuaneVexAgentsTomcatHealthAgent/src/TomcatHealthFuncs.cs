/*
 * Runs the Tomcat manager checks over HTTP with basic authentication and records them into the
 * caller's Result. getApacheTomcatStatus fetches the status XML to judge JVM free memory and
 * per-connector busy threads. It then fetches the plain-text application list and judges each
 * selected application's run state, building a readable report that becomes the result message.
 * The two phases have separate try blocks, so an exception while reading status still lets the
 * application phase run. Every problem raises the result state to Critical, and nothing here
 * lowers it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using QuaneVex.Agents.Helpers.OCC;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using System.IO;
using System.Text;

namespace QuaneVex.Agents.TomcatHealthAgent
{
    public class TomcatHealthFuncs
    {
        /// <summary>
        /// Logs under the agent's type, so these messages share the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TomcatHealthAgent));
        /// <summary>Tomcat Apache health check functions</summary>
        /// <param name="host">host</param>
        /// <param name="port">port</param>
        /// <param name="username">username string</param>
        /// <param name="password">password</param>
        /// <param name="minMemFreRAW">minMem</param>
        /// <param name="maxBusyThreads">maxThreads</param>
        /// <param name="selectedAPPsRAW">selectedApps</param>
        /// <param name="useHTTPS">use https</param>
        /// <param name="managerName">managerName</param>
        /// <param name="result">the check result</param>
        /// <returns>the check result</returns>
        public Result getApacheTomcatStatus(string host, int port, string username, string password, string minMemFreRAW, int maxBusyThreads, string selectedAPPsRAW, bool useHTTPS, string managerName, Result result)
        {
            // Collects the readable report across both phases; it becomes result.Message even when
            // errors occurred.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Apache Tomcat Health");
            sb.AppendLine("----------------------------------------------");
            string url = BuildUrl(host, port, useHTTPS, managerName, "manager");
            string url_apps = BuildUrl(host, port, useHTTPS, managerName, "apps");
            log4.Debug("Using URLs for API calls: ");
            log4.Debug("Manager: " + url);
            log4.Debug("App-List: " + url_apps);

            // Parsed outside the try blocks, so a failure here escapes to the caller instead of
            // being reported in the message.
            List<String> selectedAPPs = OCCRemoteListParser.parseRemoteList(selectedAPPsRAW);
            try
            {
                int minMemFreePerc = -1;
                GenericUnit minMemFreReal = null;
                // A value containing a percent sign is read as a percentage, and the digits before
                // the pipe become the threshold, so 10|% gives 10. Without a pipe, IndexOf returns
                // -1, Substring throws, and the general catch below reports it. Any other value is
                // handed to GenericUnit as an absolute size.
                if (minMemFreRAW.Contains("%"))
                {
                    minMemFreePerc = int.Parse(minMemFreRAW.Substring(0, minMemFreRAW.IndexOf("|")));
                }
                else
                {
                    minMemFreReal = new GenericUnit(minMemFreRAW.ToString());
                }
                string status = getAPIResponse(url, username, password);
                log4.Debug("Logging status: " + status);

                XmlDocument statusXDoc = new XmlDocument();
                statusXDoc.LoadXml(status);
                // The element indexers return null for a missing child, so an unexpected document
                // shape surfaces as a NullReferenceException caught by the general handler.
                XmlElement memNode = statusXDoc["status"]["jvm"]["memory"];

                //Memory Calc
                double memFreeB = double.Parse(memNode.Attributes["free"].InnerText);
                double memTotalB = double.Parse(memNode.Attributes["total"].InnerText);
                double memMaxB = double.Parse(memNode.Attributes["max"].InnerText);

                // The JVM can still grow from total up to max, so that headroom counts as free.
                // Example: free 100 MB, total 500 MB and max 1000 MB give 600 MB available.
                double currentFree = memFreeB + memMaxB - memTotalB;

                GenericUnit currentAvailMem = new GenericUnit((long)currentFree, MeasurementUnit.byte_a);
                GenericUnit totalGUMem = new GenericUnit((long)memMaxB, MeasurementUnit.byte_a);

                // Continuing the example, used is 400 MB, which is 40.0 percent of max, so free is
                // 60.0 percent.
                double currentUsedMem = memMaxB - currentFree;
                double currentMemFreePerc = 100 - Math.Round(currentUsedMem * 100 / memMaxB, 1);
                currentMemFreePerc = Math.Round(currentMemFreePerc, 1);

                //Thread info
                XmlNodeList connectorList = statusXDoc["status"].GetElementsByTagName("connector");
                List<TomcatConnection> conInfos = new List<TomcatConnection>();

                foreach (XmlNode n_con in connectorList)
                {
                    string connName = n_con.Attributes["name"].InnerText;
                    // Each connector needs a threadInfo child with all three counts. A missing one
                    // throws here and also skips the memory verdict, since the checks below run
                    // only after all parsing is done.
                    XmlElement threadNode = n_con["threadInfo"];

                    int maxThreads = int.Parse(threadNode.Attributes["maxThreads"].InnerText);
                    int curThreads = int.Parse(threadNode.Attributes["currentThreadCount"].InnerText);
                    int curBusyThread = int.Parse(threadNode.Attributes["currentThreadsBusy"].InnerText);

                    TomcatConnection conInfo = new TomcatConnection();
                    conInfo.ConnName = connName;
                    conInfo.MaxThreads = maxThreads;
                    conInfo.CurThreads = curThreads;
                    conInfo.BusyThreads = curBusyThread;
                    conInfos.Add(conInfo);
                }

                //check the obtained values
                ResultValue checkData = new ResultValue(ResultState.Info);
                // Set by a memory failure or any thread failure and turned into summaryState
                // below.
                bool overViewWarning = false;
                // memory
                if (minMemFreePerc != -1)  //percentage handling
                {
                    // Only strictly below fails; a reading equal to the threshold passes.
                    if (currentMemFreePerc < minMemFreePerc)
                    {
                        result.State = ResultState.Critical;
                        overViewWarning = true;
                        checkData.addValue("memState", ResultState.Critical);
                        sb.AppendLine("--ERROR: " + currentMemFreePerc + "% memory free ( " + currentAvailMem.getAsMByte() + "/" + totalGUMem.getAsMByte() + " MB )");
                    }
                    else
                    {
                        checkData.addValue("memState", ResultState.Ok);
                        sb.AppendLine("--OK: " + currentMemFreePerc + "% memory free ( " + currentAvailMem.getAsMByte() + "/" + totalGUMem.getAsMByte() + " MB )");
                    }

                }
                else //USE REAL VALUES
                {
                    // Compares bytes, while the report line still shows the percentage and
                    // megabyte figures.
                    if (currentAvailMem.getAsByte() < minMemFreReal.getAsByte())
                    {
                        result.State = ResultState.Critical;
                        overViewWarning = true;
                        checkData.addValue("memState", ResultState.Critical);
                        sb.AppendLine("--ERROR: " + currentMemFreePerc + "% memory free ( " + currentAvailMem.getAsMByte() + "/" + totalGUMem.getAsMByte() + " MB )");
                    }
                    else
                    {
                        checkData.addValue("memState", ResultState.Ok);
                        sb.AppendLine("--OK: " + currentMemFreePerc + "% memory free ( " + currentAvailMem.getAsMByte() + "/" + totalGUMem.getAsMByte() + " MB )");
                    }
                 }
                checkData.addValue("percFree", currentMemFreePerc);
                checkData.addValue("availMem", currentAvailMem.getAsMByte());
                checkData.addValue("maxMem", totalGUMem.getAsMByte());

                // threads
                if (conInfos.Count > 0 && maxBusyThreads != -1)
                {
                    sb.AppendLine();
                    sb.AppendLine("Connection Thread Info");
                    sb.AppendLine("-----------------------------------");
                    foreach (TomcatConnection conInfo in conInfos)
                    {
                        ResultValue threadCheckData = null;
                        // Busy threads exactly at the limit still pass.
                        if (conInfo.BusyThreads > maxBusyThreads)
                        {
                            threadCheckData = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            overViewWarning = true;
                            sb.AppendLine("--ERROR: Connection " + conInfo.ConnName + " has too many busy threads ( " + conInfo.BusyThreads + " )");
                        }
                        else
                        {
                            threadCheckData =new ResultValue(ResultState.Ok);
                            sb.AppendLine("--OK: Connection " + conInfo.ConnName + " busy threads ( " +  conInfo.BusyThreads + " )");
                        }
                        threadCheckData.addValue("connName", conInfo.ConnName);
                        threadCheckData.addValue("currThreads", conInfo.CurThreads);
                        threadCheckData.addValue("maxThreads", conInfo.MaxThreads);
                        threadCheckData.addValue("busyThreads", conInfo.BusyThreads);
                        // Each connector adds another value under the same threadInfo key.
                        checkData.addValue("threadInfo", threadCheckData);
                    }
                }

                if (overViewWarning)
                {
                    checkData.addValue("summaryState", ResultState.Critical);
                }
                else
                {
                    checkData.addValue("summaryState", ResultState.Ok);
                }
                result.addValue("perfInfo", checkData);
            }
            catch (WebException wex)
            {
                log4.Debug("Tomcat Apache, status XML webEx", wex);
                result.State = ResultState.Critical;

                // Response is null when no HTTP reply arrived, as with name resolution or
                // connection failures.
                HttpWebResponse wexResp = wex.Response as HttpWebResponse;
                ResultValue requestError = new ResultValue(ResultState.Critical);
                if (wexResp != null)
                {
                    switch (wexResp.StatusCode)
                    {
                        // A 401 is recorded as permDenied and a 403 as credWrong, each with value
                        // 1; other codes record their name.
                        case HttpStatusCode.Unauthorized:
                            requestError.addValue("permDenied", 1);
                            sb.AppendLine("--ERROR: The given user does not have the needed permission to fulfill this request!");
                            break;
                        case HttpStatusCode.Forbidden:
                            requestError.addValue("credWrong", 1);
                            sb.AppendLine("--ERROR: The entered credentials seems to be incorrect!");
                            break;
                        default:
                            requestError.addValue("statusCode", wexResp.StatusCode.ToString());
                            sb.AppendLine("--ERROR: Received " + wexResp.StatusCode.ToString() + " as HTTP status code!");
                            break;
                    }

                }
                else
                {
                    sb.AppendLine("--ERROR: Received an unknown error fulfilling this request, message: " + wex.Message);
                    requestError.addValue("msg", wex.Message);
                }
                result.addValue("reqErr", requestError);

            }
            catch (Exception e)
            {
                log4.Debug("Tomcat Apache, unknown exec Error", e);
                // Malformed XML, missing attributes and unparsable numbers all end here, leaving
                // no perfInfo value.
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                sb.AppendLine("--ERROR: An unknown error has occured during the execution of our Apache Tomcat check!");
            }
            //APPS
            try
            {
                // This phase runs even if the status phase failed.
                sb.AppendLine();
                sb.AppendLine("Tomcat Application Status");
                sb.AppendLine("-----------------------------------------");
                // check the apps unless app checking is disabled
                if (!selectedAPPs.Contains("-NONE-"))
                {
                    string appsRaw = getAPIResponse(url_apps, username, password);
                    List<TomcatApplication> apps = getTomcatApps(appsRaw);
                    // Zero parsed applications, including an empty body, is Critical.
                    if (apps.Count == 0)
                    {
                        result.State = ResultState.Critical;
                        result.addValue("noApps", new ResultValue(ResultState.Critical));
                        sb.AppendLine("--ERROR: No applications found! Please check the webpage with the given user for any errors!");
                    }
                    else
                    {
                        List<ResultValue> appInfos = new List<ResultValue>();
                        int appsOK = 0;
                        foreach (TomcatApplication app in apps)
                        {
                            // An empty selection means every listed application is checked.
                            if (selectedAPPs.Count > 0)
                            {   // apps should be checked
                                if (!selectedAPPs.Contains(app.Name))
                                {
                                    //app is not selected, no need to check it
                                    continue;
                                }
                            }

                            ResultValue appState = null;
                            // Only the exact, case-sensitive text running counts as healthy; any
                            // other state fails.
                            if (app.Status != "running")
                            {
                                result.State = ResultState.Critical;
                                appState = new ResultValue(ResultState.Critical);
                                sb.AppendLine("--ERROR: Application " + app.Name + " state is " + app.Status);
                            }
                            else
                            {
                                appsOK++;
                                appState = new ResultValue(ResultState.Ok);
                                sb.AppendLine("--OK: Application " + app.Name + " state is " + app.Status);
                            }
                            sb.AppendLine("----Info: " + app.ActiveSessions + " active sessions");
                            sb.AppendLine();

                            appState.addValue("name", app.Name);
                            appState.addValue("stateStr", app.Status);
                            appState.addValue("activSess", app.ActiveSessions);
                            appInfos.Add(appState);
                        }

                        // This is zero when none of the selected names matched a listed
                        // application. In that case no appInfo value is added and the state is
                        // unchanged.
                        if (appInfos.Count > 0)
                        {
                            ResultValue appOVVal = null;
                            // Example: three checked apps with two running give succCnt 2 and a
                            // Critical overview.
                            if (appsOK != appInfos.Count)
                            {
                                result.State = ResultState.Critical;
                                appOVVal = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                appOVVal = new ResultValue(ResultState.Ok);
                            }
                            appOVVal.addValue("succCnt", appsOK);
                            appInfos.ForEach(item =>
                            {
                                appOVVal.addValue("items", item);
                            });
                            result.addValue("appInfo", appOVVal);
                        }
                    }
                }
                else
                {
                    result.addValue("appsIgno", new ResultValue(ResultState.Info));
                    sb.AppendLine("--Information: Checking for apps disabled");
                }
            }
            catch (WebException wex)
            {
                log4.Debug("Tomcat Apache, status XML webEx", wex);
                result.State = ResultState.Critical;

                HttpWebResponse wexResp = wex.Response as HttpWebResponse;
                ResultValue requestError = new ResultValue(ResultState.Critical);

                // Without an HTTP response only the state is raised; no listErr value or report
                // line is added.
                if (wexResp != null)
                {
                    switch (wexResp.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            requestError.addValue("permDenied", 1);
                            sb.AppendLine("--ERROR: The given user does not have the needed permission to fulfill this request!");
                            sb.AppendLine("-----Please make sure that the given user has the manager.script role added!");
                            break;
                        case HttpStatusCode.Forbidden:
                            requestError.addValue("credWrong", 1);
                            sb.AppendLine("--ERROR: The entered credentials seems to be incorrect!");
                            break;
                        default:
                            requestError.addValue("statusCode", wexResp.StatusCode.ToString());
                            sb.AppendLine("--ERROR: Received " + wexResp.StatusCode.ToString() + " as HTTP status code!");
                            break;
                    }
                    result.addValue("listErr", requestError);
                }
            }
            catch (Exception e)
            {
                log4.Debug("Tomcat Apache,app status unknown error Error", e);
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                sb.AppendLine("--ERROR: An unknown error has occured during the access of the tomcat application status!");
            }
            // Assigned last so the message holds both phases' lines and any error text.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Parses the manager's text list. Only lines starting with a slash are applications, and
        /// each is split on colons. Example: /shop:running:3:shop gives name /shop, status running
        /// and 3 sessions, and fields past the third are ignored. A line with fewer than three
        /// fields or a non-numeric count throws, and null or empty input returns an empty list.
        /// </summary>
        public List<TomcatApplication> getTomcatApps(string appTextRaw)
        {
            List<TomcatApplication> apps = new List<TomcatApplication>();
            if (!String.IsNullOrEmpty(appTextRaw))
            {
                log4.Debug("Logging APP: " + appTextRaw);
                using (StringReader reader = new StringReader(appTextRaw))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("/"))
                        {
                            string[] splittedVals = line.Split(new string[] { ":" }, StringSplitOptions.None);
                            TomcatApplication app = new TomcatApplication();
                            app.Name = splittedVals[0].Trim();
                            app.Status = splittedVals[1].Trim();
                            app.ActiveSessions = int.Parse(splittedVals[2].Trim());
                            apps.Add(app);
                        }
                    }
                }
            }
            return apps;
        }

        /// <summary>
        /// Sets the header directly, so credentials go out with the first request without waiting
        /// for a challenge. Encoding.Default is the platform default, so non-ASCII characters
        /// depend on the host's code page.
        /// </summary>
        private void SetBasicAuthHeader(WebRequest req, String userName, String userPassword)
        {
            string authInfo = userName + ":" + userPassword;
            byte[] inputBytes = Encoding.Default.GetBytes(authInfo);
            string authHeaderVal = System.Convert.ToBase64String(inputBytes);
            req.Headers["Authorization"] = "Basic " + authHeaderVal;
        }

        /// <summary>Returns the text of the remote URL</summary>
        /// <param name="url">the url to use</param>
        /// <param name="username">username</param>
        /// <param name="password">password</param>
        /// <returns>the return value as string</returns>
        internal string getAPIResponse(String url, String username, String password)
        {
            String fResult = string.Empty;
            log4.Debug("Calling " + url);
            HttpWebRequest wr_http = null;    
            // Any exception on the first attempt, including an HTTP error status, leads to one
            // retry after a pause. A failure on that retry is not caught and propagates, so the
            // caller's WebException handlers can inspect the response.
            try
            {
                wr_http = (HttpWebRequest)WebRequest.Create(url);
                wr_http.UserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/51.0.2704.103 Safari/537.36";
                SetBasicAuthHeader(wr_http, username, password);

                // Disposing the response and reader releases the connection.
                using (WebResponse resp = wr_http.GetResponse())
                {
                    using (StreamReader stream = new StreamReader(resp.GetResponseStream()))
                    {
                        fResult = stream.ReadToEnd();
                    }
                }
            }
            catch (Exception wex)
            {
                log4.Debug("Retry in 5 seconds, reason: ", wex);                
                // Blocks the calling thread, so a failing server costs at least five seconds per
                // call before the final error.
                System.Threading.Thread.Sleep(5 * 1000);
                wr_http = (HttpWebRequest)WebRequest.Create(url);
                wr_http.UserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/51.0.2704.103 Safari/537.36";
                SetBasicAuthHeader(wr_http, username, password);
                using (WebResponse resp = wr_http.GetResponse())
                {
                    using (StreamReader stream = new StreamReader(resp.GetResponseStream()))
                    {
                        fResult = stream.ReadToEnd();
                    }
                }
            }          
            return fResult;
        }

        /// <summary>Builds the URL for the given configuration</summary>
        /// <param name="host">host</param>
        /// <param name="port">port</param>
        /// <param name="useHTTPS">use https</param>
        /// <param name="managerName">managerName</param>
        /// <param name="mode">mode of the url response</param>
        /// <returns>the built URL</returns>
        internal string BuildUrl(string host, int port, bool useHTTPS, string managerName, string mode = "manager")
        {
            string protocol = "http://";
            if (useHTTPS)
            {
                protocol = "https://";
            }
            string new_url = string.Empty;
            // Mode is compared case-insensitively. apps selects the text list, and anything else,
            // including manager, selects the XML status page.
            switch (mode.ToLower())
            {
                case "apps":                   
                    new_url = string.Format("{0}{1}:{2}//{3}//text//list", protocol,host,port,managerName);
                    break;

                case "manager":
                default:
                    new_url = string.Format("{0}{1}:{2}//{3}//status?XML=true", protocol, host, port, managerName);
                    break;
            }
            log4.Debug("URL built: " + new_url);
            return new_url;
        }
    }
}
