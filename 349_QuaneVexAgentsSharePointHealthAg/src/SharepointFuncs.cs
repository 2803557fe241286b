/*
 * Checks the health of a local SharePoint installation and reports it as a Result with a state and
 * a text message. The installed version is detected from registry keys and cached. Auto-start
 * SharePoint and IIS Windows services are then checked. If nothing has failed, an embedded
 * PowerShell script is queued through the container link and its JSON output is parsed. Servers,
 * farms, databases, web apps and service instances each become a grouped ResultValue, and any
 * failing item makes the overall state Critical. A second entry point runs a different embedded
 * script synchronously and returns name-to-status maps. These maps use the same key forms that the
 * selection lists of the health check expect.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.SharePointHealthAgent
{
    /// <summary>
    /// Keeps state between calls in its fields: the detected version, a counter of consecutive
    /// empty script outputs and the message builder. The same instance therefore has to be reused
    /// from run to run for the empty-output grace and the version cache to work.
    /// </summary>
    class SharepointFuncs
    {
        /// <summary>
        /// Number of consecutive health runs whose PowerShell output was null or empty. The first
        /// such run returns NeutralWarning instead of being evaluated. Later empty runs are passed
        /// on to error parsing. Any non-empty output resets it to 0.
        /// </summary>
        private int emptyCount = 0;

        /// <summary>
        /// Cached result of isInstalled: "2013", "2010", "2019" or empty. An empty value is never
        /// treated as cached, so the registry is read again on every call until an installation is
        /// found. "2010" selects the 32-bit shell, and every other value selects the 64-bit one.
        /// </summary>
        private string version = string.Empty;

        /// <summary>
        /// Text report built up during a health run. It is replaced at the start of each
        /// getSharePointHealth call, and getListInformation also overwrites it with the builder
        /// returned from getErrorMsg.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(SharePointHealthAgent));

        /// <summary>
        /// Convenience overload that passes an empty string as the raw database ignore list and
        /// otherwise behaves exactly like the full overload.
        /// </summary>
        public Result getSharePointHealth(string usedInstances, string usedServers, String agentGuid, IContainerLink link, Result result)
        {
            return getSharePointHealth(usedInstances, usedServers, string.Empty, agentGuid, link, result);
        }

        /// <summary>
        /// Runs the stages in order: install detection, service check, then PowerShell evaluation.
        /// Each stage can only lower the state passed in. The later stages run only if the caller's
        /// result is still Ok after detection, so a result that arrives in any other state is
        /// returned with just the header and any detection message. The two NeutralWarning early
        /// returns (queue disabled, first empty output) leave result.Message unassigned. Every
        /// other path assigns the accumulated text at the end.
        /// </summary>
        public Result getSharePointHealth(string usedInstances, string usedServers, string ignoreDBsRaw, String agentGuid, IContainerLink link, Result result)
        {
            // The builder is a field, so it is recreated here to stop text from the previous run
            // being appended to.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Sharepoint Health");
            oldMessage.AppendLine("-----------------------------------------");
            List<string> instances = new List<string>();
            List<string> ignoreDBs = new List<string>();

            try
            {
                // Detection runs only while nothing has been cached. If it yields an empty string,
                // the next call tries again.
                if (this.version == string.Empty)
                {
                    this.version = isInstalled();
                }
                log4.Debug("version=" + this.version);
                // isInstalled swallows its own exceptions and returns empty, so this branch is the
                // usual not-installed path. The catch below handles exceptions raised elsewhere in
                // this block.
                if (this.version == String.Empty)
                {
                    result.State = ResultState.Critical;
                    result.addValue("notInstalled", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("No installation of Sharepoint found!");
                }
            }
            catch (Exception ex)
            {
                log4.Error("SharePoint Health installed", ex);
                result.State = ResultState.Critical;
                result.addValue("notinstalled", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("No installation of Sharepoint found!");
            }

            // Only continue when nothing has failed so far. The service check and the PowerShell
            // stage are separate try blocks inside this branch. A crash in the service check
            // therefore still lets the PowerShell stage start, but a Critical state from it blocks
            // the JSON evaluation further down.
            if (result.State == ResultState.Ok)
            {
                //now use the service controller to handle some infos
                try
                {
                    // The instance selection list is consulted later through
                    // foundSPServiceInstance. The ignore list is compared with database
                    // DisplayName values using List.Contains, which is an exact, case-sensitive
                    // match.
                    instances = OCCRemoteListParser.parseRemoteList(usedInstances);
                    ignoreDBs = OCCRemoteListParser.parseRemoteList(ignoreDBsRaw);

                    oldMessage.AppendLine("");
                    oldMessage.AppendLine("Service Check");

                    // Counts matched automatic services, and always ends up equal to
                    // svcResult.Count, because both are incremented for exactly the same services.
                    int svcCount = 0;

                    var svcResult = new List<ResultValue>();

                    // Counts how many of the matched services are in the Running state. It is
                    // compared with svcResult.Count after the loop.
                    int svcStarts = 0;

                    //search for currently existing sharepoint services and check state
                    foreach (ServiceController svc in ServiceController.GetServices())
                    {
                        //search only for sharepoint services or iis webadmin or w3svc
                        if (svc.DisplayName.Contains("SharePoint") || svc.ServiceName == "IISADMIN" || svc.ServiceName == "W3SVC")
                        {
                            //also test only if auto start
                            var ctrlServ = new ServiceControllerEx(svc.ServiceName);
                            // Services for which isAutomatic returns false are skipped entirely
                            // and affect neither counter, so a stopped manual service never raises
                            // an error.
                            if (ctrlServ.isAutomatic())
                            {
                                ResultValue svcVal = null;
                                svcCount++;
                                // Any status other than Running is a failure, including
                                // transitional ones such as StartPending or Paused. For example, a
                                // service that is restarting during the check makes the run
                                // Critical.
                                if (svc.Status != ServiceControllerStatus.Running)
                                {
                                    svcVal = new ResultValue(ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    oldMessage.AppendLine("--ERROR: Service " + svc.DisplayName + " is not running, State is : " + svc.Status.ToString());
                                }
                                else
                                {
                                    svcStarts++;
                                    svcVal = new ResultValue(ResultState.Ok);
                                    oldMessage.AppendLine("--OK: Service " + svc.DisplayName + " is running");
                                }
                                svcVal.addValue("svcName", svc.ServiceName);
                                svcVal.addValue("dispName", svc.DisplayName);
                                svcVal.addValue("svcState", svc.Status.ToString());
                                svcResult.Add(svcVal);
                            }

                        }
                        // Every enumerated controller is closed, matched or not, so the handles
                        // from GetServices are released inside the loop.
                        svc.Close();
                    }

                    //stop if we did not get any matching sharepoint service at all
                    if (svcCount == 0)
                    {
                        // If no SharePoint-named, IISADMIN or W3SVC service is both present and
                        // automatic, the run is Critical with the noSvcFnd marker, and no svcInfo
                        // group is added.
                        result.State = ResultState.Critical;
                        result.addValue("noSvcFnd", new ResultValue(ResultState.Critical));
                        oldMessage.AppendLine("--ERROR: No sharepoint service found");
                    }
                    else
                    {
                        ResultValue svcOVVal = null;
                        // The group node mirrors the overall result. For example, 7 matched
                        // services with 6 running gives startCnt 6 and a Critical svcInfo, and
                        // result.State was already set to Critical inside the loop.
                        if (svcStarts != svcResult.Count)
                        {
                            result.State = ResultState.Critical;
                            svcOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            svcOVVal = new ResultValue(ResultState.Ok);
                        }
                        svcOVVal.addValue("startCnt", svcStarts);
                        // Each per-service ResultValue is attached to the group under the repeated
                        // key "items", keeping the enumeration order of the services.
                        svcResult.ForEach(item => { svcOVVal.addValue("items", item); });
                        result.addValue("svcInfo", svcOVVal);
                    }
                }
                catch (Exception ex)
                {
                    // A failure here does not stop the PowerShell stage below, but the Critical
                    // state it sets prevents the script's JSON from being evaluated.
                    log4.Error("SharePoint Health, serviceCheck", ex);
                    result.State = ResultState.Critical;
                    result.addValue("noSvcCheck", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--No service check made!");
                }

                //now use the powershell to get some infos/config information
                try
                {
                    // The script is read as bytes from a resource embedded in this assembly and
                    // handed to the container link. The resource name must match the embedded file
                    // exactly.
                    byte[] content = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.SharePointHealthAgent.SharePointHealthScript.ps1"));
                    var dict = new Dictionary<string, object>();
                    PSInitArgs initArgs = new PSInitArgs();
                    PSResult psResult = new PSResult();

                    // The event starts unsignaled, and the object carrying it is passed to
                    // EnqueuePowerShell. The five-minute value is handed to the link, while the
                    // local wait below is 1,200,000 ms, which is 20 minutes.
                    psResult.WaitEvent = new ManualResetEvent(false);
                    psResult.TimeoutInMinutes = 5;

                    log4.Debug("before version=" + this.version);
                    // Only "2010" uses the 32-bit shell. "2013" and "2019" both take the 64-bit
                    // branch, even though the debug text there says "in 2013".
                    if (this.version == "2010")
                    {
                        // psResult is replaced by the object the link returns, and it is that
                        // object's WaitEvent and state that are checked from here on.
                        psResult = link.EnqueuePowerShell(agentGuid, content, dict, initArgs, ShellType.PowerShell32, psResult);
                    }
                    else
                    {
                        log4.Debug("in 2013");
                        psResult = link.EnqueuePowerShell(agentGuid, content, dict, initArgs, ShellType.PowerShell64, psResult);
                    }

                    // If the queue is disabled, the run is reported as NeutralWarning and returns
                    // at once. Any service-check lines are not copied into result.Message on this
                    // path. A state that is neither Disabled nor Enqueued skips evaluation
                    // entirely and leaves the result as the service check set it.
                    if (psResult.CurrentState == QueueStatus.Disabled)
                    {
                        result.State = ResultState.NeutralWarning;
                        return result;
                    }
                    else if (psResult.CurrentState == QueueStatus.Enqueued)
                    {
                        // Blocks for up to 20 minutes, exiting the synchronization context first.
                        // If the event is not signaled by then, the state is forced to Timeout so
                        // that the branch below reports it.
                        if (!psResult.WaitEvent.WaitOne(1200000, true))
                        {
                            log4.Debug("Timeout waitOne");
                            psResult.CurrentState = QueueStatus.Timeout;
                        }

                        // Timeout is reached either by the local wait expiring or by the link
                        // setting that state itself before signaling.
                        if (psResult.CurrentState == QueueStatus.Timeout)
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                            result.addValue("timeOutScript", new ResultValue(ResultState.Critical));
                        }
                        else
                        {
                            // Return result to test count and no answer
                            string psResultResult = psResult.Result;
                            // Empty-output grace. For example, outputs empty, empty, data give
                            // NeutralWarning on the first run. The second run continues into
                            // getErrorMsg with the empty string. The third run is evaluated
                            // normally and resets the counter to 0.
                            if (string.IsNullOrEmpty(psResultResult))
                            {
                                if (this.emptyCount == 0)
                                {
                                    this.emptyCount++;
                                    result.State = ResultState.NeutralWarning;
                                    return result;
                                }
                                else
                                {
                                    this.emptyCount++;
                                }
                            }
                            else
                            {
                                this.emptyCount = 0;
                            }

                            // getErrorMsg returns a two-element array holding the possibly updated
                            // Result and message builder. Both are taken back, because it may add
                            // error text and change the state.
                            object[] errRes = PScriptFuncs.getErrorMsg(psResultResult, result, oldMessage);

                            result = (Result)errRes[0];
                            oldMessage = (StringBuilder)errRes[1];

                            // JSON is only interpreted if the state is still Ok at this point. A
                            // failed service check or a script error reported by getErrorMsg
                            // therefore suppresses all of the sections below.
                            if (result.State == ResultState.Ok)
                            {
                                try
                                {
                                    // A null object means the output could not be turned into a
                                    // PowerShell object. That is reported as exPSError, the same
                                    // key the outer catch uses.
                                    SimplePSObject psObj = PowerShellAPI.convertJSONToSimpleObject(psResultResult);

                                    if (result.State == ResultState.Ok)
                                    {
                                        if (psObj == null)
                                        {
                                            result.State = ResultState.Critical;
                                            result.addValue("exPSError", new ResultValue(ResultState.Critical));
                                            oldMessage.AppendLine("--No information via powershell available!!");
                                        }
                                        else
                                        {
                                            // extraData is serialized back to JSON and parsed so
                                            // that it can be navigated by key. The keys Servers,
                                            // Farms, Databases, WebApps and ServiceInstance are
                                            // expected. A missing array, or a missing property
                                            // inside an element, makes foreach or .Value throw.
                                            // The catch below then adds psProcessErr, while groups
                                            // added before the throw stay in the result.
                                            JObject jObj = JObject.Parse(psObj.extraData.ToJsonString());

                                            //check the status of all servers in sharepoint
                                            JArray serverArr = (JArray)jObj["Servers"];
                                            // With usedServers empty, every server is checked.
                                            // Otherwise a server is checked only if its
                                            // DisplayName exactly equals an entry of the parsed
                                            // list. If no entry matches, no srvInfo group and no
                                            // Server Overview section are produced, and the state
                                            // is not affected.
                                            List<string> servers = OCCRemoteListParser.parseRemoteList(usedServers);
                                            StringBuilder serverStatistic = new StringBuilder();
                                            var serverResults = new List<ResultValue>();
                                            int serverSuccesses = 0;


                                            foreach (JToken curObj in serverArr)
                                            {
                                                JObject currentSrvObj = (JObject)curObj;
                                                string curName = ((JValue)currentSrvObj["DisplayName"]).Value.ToString();

                                                //check for empty or if current server is contained in usedServer list
                                                if (usedServers == string.Empty || servers.Contains(curName))
                                                {
                                                    // Only the exact string "Online" counts as healthy.
                                                    // Any other status text, whatever its casing or
                                                    // meaning, marks the server Critical.
                                                    string curServerState = ((JValue)currentSrvObj["Status"]).Value.ToString();
                                                    ResultValue serverVal = null;
                                                    //we need online server for farm etc
                                                    if (curServerState == "Online")
                                                    {
                                                        serverSuccesses++;
                                                        serverVal = new ResultValue(ResultState.Ok);
                                                        serverStatistic.AppendLine("--OK: Server " + curName + " has state: " + curServerState);
                                                    }
                                                    else
                                                    {
                                                        result.State = ResultState.Critical;
                                                        serverVal = new ResultValue(ResultState.Critical);
                                                        serverStatistic.AppendLine("--ERROR: Server " + curName + " has a bad state: " + curServerState);
                                                    }
                                                    serverVal.addValue("name", curName);
                                                    serverVal.addValue("srvState", curServerState);
                                                    serverResults.Add(serverVal);
                                                }
                                            }
                                            // The section header is written only when at least one
                                            // server line was produced, so filtered-out or empty
                                            // server lists leave no heading behind.
                                            if (serverStatistic.ToString() != string.Empty)
                                            {
                                                oldMessage.AppendLine("");
                                                oldMessage.AppendLine("Server Overview");
                                                oldMessage.AppendLine(serverStatistic.ToString());
                                            }
                                            if (serverResults.Count > 0)
                                            {
                                                ResultValue serverOVVal = null;
                                                // For example, 3 selected servers with 2 online
                                                // gives succCnt 2 and a Critical srvInfo group,
                                                // matching the Critical overall state already set in
                                                // the loop.
                                                if (serverSuccesses != serverResults.Count)
                                                {
                                                    result.State = ResultState.Critical;
                                                    serverOVVal = new ResultValue(ResultState.Critical);
                                                }
                                                else
                                                {
                                                    serverOVVal = new ResultValue(ResultState.Ok);
                                                }
                                                serverOVVal.addValue("succCnt", serverSuccesses);

                                                serverResults.ForEach(item => { serverOVVal.addValue("items", item); });
                                                result.addValue("srvInfo", serverOVVal);
                                            }

                                            //check the status of all farms in sharepoint
                                            JArray farmArr = (JArray)jObj["Farms"];
                                            // Farms are not filtered by any selection list, so
                                            // every farm returned by the script is checked. Their
                                            // name is read from the lowercase "name" key, unlike
                                            // the DisplayName used by the other sections.
                                            StringBuilder farmStatistic = new StringBuilder();
                                            var farmResults = new List<ResultValue>();
                                            int farmSuccesses = 0;


                                            foreach (JToken curObj in farmArr)
                                            {
                                                JObject currentFarmObj = (JObject)curObj;
                                                // A farm element without "name" or "Status" makes
                                                // the JValue cast null and .Value throw, which ends
                                                // the whole evaluation through the inner catch.
                                                string curName = ((JValue)currentFarmObj["name"]).Value.ToString();
                                                string curFarmState = ((JValue)currentFarmObj["Status"]).Value.ToString();
                                                ResultValue farmVal = null;
                                                if (curFarmState == "Online")
                                                {
                                                    farmSuccesses++;
                                                    farmVal = new ResultValue(ResultState.Ok);
                                                    farmStatistic.AppendLine("--OK: Farm " + curName + " has state: " + curFarmState);
                                                }
                                                else
                                                {
                                                    result.State = ResultState.Critical;
                                                    farmVal = new ResultValue(ResultState.Critical);
                                                    farmStatistic.AppendLine("--ERROR: Farm " + curName + " has a bad state: " + curFarmState);
                                                }
                                                farmVal.addValue("name", curName);
                                                farmVal.addValue("farmState", curFarmState);
                                                farmResults.Add(farmVal);
                                            }
                                            if (farmStatistic.ToString() != string.Empty)
                                            {
                                                oldMessage.AppendLine("");
                                                oldMessage.AppendLine("Farm Overview");
                                                oldMessage.AppendLine(farmStatistic.ToString());
                                            }
                                            if (farmResults.Count > 0)
                                            {
                                                ResultValue farmVVal = null;
                                                // The group is Critical unless every farm was
                                                // "Online". For example, 1 of 2 online gives succCnt
                                                // 1 and a Critical farmInfo.
                                                if (farmSuccesses != farmResults.Count)
                                                {
                                                    result.State = ResultState.Critical;
                                                    farmVVal = new ResultValue(ResultState.Critical);
                                                }
                                                else
                                                {
                                                    farmVVal = new ResultValue(ResultState.Ok);
                                                }
                                                farmVVal.addValue("succCnt", farmSuccesses);

                                                farmResults.ForEach(item => { farmVVal.addValue("items", item); });
                                                result.addValue("farmInfo", farmVVal);
                                            }

                                            //check the status of all databases in sharepoint
                                            JArray dbArr = (JArray)jObj["Databases"];
                                            // Databases are all enumerated and logged at debug
                                            // level. The ignore list decides whether a status
                                            // counts toward the result.
                                            StringBuilder dbStatistic = new StringBuilder();
                                            var dbResults = new List<ResultValue>();
                                            int dbSuccesses = 0;


                                            foreach (JToken curObj in dbArr)
                                            {
                                                JObject currentDbObj = (JObject)curObj;
                                                string curName = ((JValue)currentDbObj["DisplayName"]).Value.ToString();
                                                string cudDBState = ((JValue)currentDbObj["Status"]).Value.ToString();
                                                log4.Debug("Database found: " + curName + ", State: " + cudDBState);
                                                ResultValue dbVal = null;
                                                // A database named in the ignore list is counted as
                                                // a success whatever its status. It gets the OkCool
                                                // state and ignored=1, and can never make the group
                                                // Critical. For example, 4 databases with one
                                                // offline but ignored gives dbSuccesses 4 of 4 and
                                                // an Ok dbInfo.
                                                if (!ignoreDBs.Contains(curName))
                                                {
                                                    if (cudDBState == "Online")
                                                    {
                                                        dbSuccesses++;
                                                        dbVal = new ResultValue(ResultState.Ok);
                                                        dbStatistic.AppendLine("--OK: Database " + curName + " has state: " + cudDBState);
                                                    }
                                                    else
                                                    {
                                                        result.State = ResultState.Critical;
                                                        dbVal = new ResultValue(ResultState.Critical);
                                                        dbStatistic.AppendLine("--ERROR: Database " + curName + " has a bad state: " + cudDBState);
                                                    }
                                                }
                                                else
                                                {
                                                    dbVal = new ResultValue(ResultState.OkCool);
                                                    dbSuccesses++;
                                                    dbVal.addValue("ignored", 1);
                                                    dbStatistic.AppendLine("--Information: Ignored Database " + curName + " has state: " + cudDBState);
                                                }
                                                dbVal.addValue("name", curName);
                                                dbVal.addValue("dbState", cudDBState);
                                                dbResults.Add(dbVal);
                                            }
                                            if (dbStatistic.ToString() != string.Empty)
                                            {
                                                oldMessage.AppendLine("");
                                                oldMessage.AppendLine("Database Overview");
                                                oldMessage.AppendLine(dbStatistic.ToString());
                                            }
                                            if (dbResults.Count > 0)
                                            {
                                                ResultValue dbVVal = null;
                                                // Ignored databases are included in both sides of
                                                // this comparison, so only databases that are not
                                                // ignored and not "Online" can make the group
                                                // Critical.
                                                if (dbSuccesses != dbResults.Count)
                                                {
                                                    result.State = ResultState.Critical;
                                                    dbVVal = new ResultValue(ResultState.Critical);
                                                }
                                                else
                                                {
                                                    dbVVal = new ResultValue(ResultState.Ok);
                                                }
                                                dbVVal.addValue("succCnt", dbSuccesses);

                                                dbResults.ForEach(item => { dbVVal.addValue("items", item); });
                                                result.addValue("dbInfo", dbVVal);
                                            }

                                            //check the status of all webapps in sharepoint
                                            JArray webArr = (JArray)jObj["WebApps"];
                                            // Web apps are not filtered, and each entry also
                                            // records its Url, which appears in both the message
                                            // line and the "url" value.
                                            StringBuilder webStatistic = new StringBuilder();
                                            var appResults = new List<ResultValue>();
                                            int webSuccesses = 0;


                                            foreach (JToken curObj in webArr)
                                            {
                                                JObject currentAppObj = (JObject)curObj;
                                                string curName = ((JValue)currentAppObj["DisplayName"]).Value.ToString();
                                                string curWebState = ((JValue)currentAppObj["Status"]).Value.ToString();
                                                // The Url property is required as well. If it is
                                                // missing, the cast yields null and .Value throws
                                                // like the other required keys.
                                                string curWebUrl = ((JValue)currentAppObj["Url"]).Value.ToString();
                                                ResultValue appVal = null;
                                                if (curWebState == "Online")
                                                {
                                                    webSuccesses++;
                                                    appVal = new ResultValue(ResultState.Ok);
                                                    webStatistic.AppendLine("--OK: WebApp " + curName + " ( Url is " + curWebUrl + " ) has state: " + curWebState);
                                                }
                                                else
                                                {
                                                    result.State = ResultState.Critical;
                                                    appVal = new ResultValue(ResultState.Critical);
                                                    webStatistic.AppendLine("--ERROR: WebApp " + curName + " ( Url is " + curWebUrl + " ) has a bad state: " + curWebState);
                                                }
                                                appVal.addValue("name", curName);
                                                appVal.addValue("webState", curWebState);
                                                appVal.addValue("url", curWebUrl);
                                                appResults.Add(appVal);
                                            }
                                            if (webStatistic.ToString() != string.Empty)
                                            {
                                                oldMessage.AppendLine("");
                                                oldMessage.AppendLine("WebApp Overview");
                                                oldMessage.AppendLine(webStatistic.ToString());
                                            }
                                            if (appResults.Count > 0)
                                            {
                                                ResultValue appVal = null;
                                                // Same rule as the other groups: all web apps must
                                                // be "Online" for appInfo to be Ok, and succCnt
                                                // records how many were.
                                                if (webSuccesses != appResults.Count)
                                                {
                                                    result.State = ResultState.Critical;
                                                    appVal = new ResultValue(ResultState.Critical);

                                                }
                                                else
                                                {
                                                    appVal = new ResultValue(ResultState.Ok);
                                                }
                                                appVal.addValue("succCnt", webSuccesses);
                                                appResults.ForEach(item => { appVal.addValue("items", item); });
                                                result.addValue("appInfo", appVal);
                                            }
                                            //check the status of all servicesinstances in sharepoint
                                            JArray instArr = (JArray)jObj["ServiceInstance"];
                                            // Service instances are identified by TypeName plus
                                            // ID, because several instances can share a type name.
                                            StringBuilder spInstStatistic = new StringBuilder();
                                            var spInstResults = new List<ResultValue>();
                                            int instSuccesses = 0;


                                            foreach (JToken curObj in instArr)
                                            {
                                                JObject currentInstObj = (JObject)curObj;
                                                string curTypeName = ((JValue)currentInstObj["TypeName"]).Value.ToString();
                                                string curInstState = ((JValue)currentInstObj["Status"]).Value.ToString();
                                                string curID = ((JValue)currentInstObj["ID"]).Value.ToString();

                                                // With usedInstances empty, every instance is
                                                // checked. Otherwise the instance must match an
                                                // entry of the list by type name alone, or by the
                                                // "TypeName||ID" form that getListInformation
                                                // produces.
                                                if (usedInstances == string.Empty || foundSPServiceInstance(instances, curTypeName, curID))
                                                {
                                                    ResultValue spInstVal = null;
                                                    if (curInstState == "Online")
                                                    {
                                                        instSuccesses++;
                                                        spInstVal = new ResultValue(ResultState.Ok);
                                                        spInstStatistic.AppendLine("--OK: SPInstance " + curTypeName + " ( " + curID + " ) has state: " + curInstState);
                                                    }
                                                    else
                                                    {
                                                        result.State = ResultState.Critical;
                                                        spInstVal = new ResultValue(ResultState.Critical);
                                                        spInstStatistic.AppendLine("--ERROR: SPInstance " + curTypeName + " ( " + curID + " ) has a bad state: " + curInstState);
                                                    }
                                                    spInstVal.addValue("name", curTypeName);
                                                    spInstVal.addValue("id", curID);
                                                    spInstVal.addValue("spState", curInstState);
                                                    spInstResults.Add(spInstVal);
                                                }
                                            }
                                            if (spInstStatistic.ToString() != string.Empty)
                                            {
                                                oldMessage.AppendLine("");
                                                oldMessage.AppendLine("SPInstance Overview");
                                                oldMessage.AppendLine(spInstStatistic.ToString());
                                            }
                                            if (spInstResults.Count > 0)
                                            {
                                                ResultValue spInstVal = null;
                                                // For example, 5 selected instances with 4 online
                                                // gives succCnt 4 and a Critical spInstInfo. If no
                                                // instance was selected, the group is omitted.
                                                if (instSuccesses != spInstResults.Count)
                                                {
                                                    result.State = ResultState.Critical;
                                                    spInstVal = new ResultValue(ResultState.Critical);

                                                }
                                                else
                                                {
                                                    spInstVal = new ResultValue(ResultState.Ok);
                                                }
                                                spInstVal.addValue("succCnt", instSuccesses);
                                                spInstResults.ForEach(item => { spInstVal.addValue("items", item); });
                                                result.addValue("spInstInfo", spInstVal);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception while reading the JSON ends here. Groups added
                                    // before the failing section remain in the result alongside
                                    // psProcessErr.
                                    log4.Error("Sharepoint Health  powershell handle api results", ex);
                                    oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                    result.State = ResultState.Critical;
                                    result.addValue("psProcessErr", new ResultValue(ResultState.Critical));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures in loading the script, enqueueing it or waiting on the
                    // event. These are reported with the same exPSError key used when the object
                    // conversion yields null.
                    log4.Error("SharePointHealth in powerShell funcs", ex);
                    result.State = ResultState.Critical;
                    result.addValue("exPSError", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--No information via powershell available!!");
                }
            }
            // Reached by all paths except the two NeutralWarning early returns, so the message
            // reflects every stage that ran.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Matches one service instance against the selection list. Entries containing "||" must
        /// equal "TypeName||ID" exactly, and entries without it match every instance of that type
        /// name. For example, with entries "A" and "B||7", instance A/any ID matches, B/7 matches
        /// and B/8 does not. Any exception, such as a null list or entry, is swallowed and yields
        /// false.
        /// </summary>
        private bool foundSPServiceInstance(List<string> chosenList, string currentEntry, string currentID)
        {
            bool foundIt = false;
            try
            {
                foreach (string curOption in chosenList)
                {
                    if (curOption.Contains("||"))
                    {
                        if (curOption == currentEntry + "||" + currentID)
                        {
                            foundIt = true;
                            break;
                        }
                        // An entry with an ID is never compared against the type name alone, so
                        // "B||7" cannot match instance B/8 by falling through to the next test.
                        continue;
                    }
                    if (curOption == currentEntry)
                    {
                        foundIt = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return foundIt;
        }

        /// <summary>
        /// Returns a name-to-status map for type "servers" (server DisplayName), "database"
        /// (database DisplayName) or any other value (service instances keyed "TypeName||ID").
        /// These are the same key forms the selection lists of the health check accept. Failures
        /// are reported by throwing, not by a Result.
        /// </summary>
        public Dictionary<string, string> getListInformation(string type, string guid, IContainerLink link)
        {
            Dictionary<string, string> curList = new Dictionary<string, string>();
            try
            {
                // Uses the same cached detection as the health check, so either entry point can
                // fill the version field for the other.
                if (this.version == string.Empty)
                {
                    this.version = isInstalled();
                }
                if (this.version == String.Empty)
                {
                    throw new Exception("No installation of Sharepoint found!");
                }
            }
            catch (Exception ex)
            {
                log4.Error("SharePoint Health installed list", ex);
                // Every exception in detection, including the one thrown just above, is rethrown
                // with the same fixed message, and the original is only logged.
                throw new Exception("No installation of Sharepoint found!");
            }
            try
            {
                byte[] content = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.SharePointHealthAgent.SharePointHealthScript_getList.ps1"));
                var dict = new Dictionary<string, object>();
                PSResult psResult = new PSResult();

                // The script runs synchronously through DirectPowerShell, with no queue or wait
                // event. The boolean argument is true only for "2010", mirroring the 32-bit shell
                // choice in the health check.
                if (this.version == "2010")
                {
                    psResult = link.DirectPowerShell(guid, content, dict, true, psResult);
                }
                else
                {
                    psResult = link.DirectPowerShell(guid, content, dict, false, psResult);
                }

                // Only the Finished state is accepted. Any other state, such as a timeout or a
                // disabled queue, is logged with the raw output and turned into an exception.
                if (psResult.CurrentState != QueueStatus.Finished)
                {
                    log4.Error("SharePoint getRemoteData failed PSResult, " + psResult.Result);
                    throw new Exception("Could not read information from powershell");
                }
                // The Result is a throwaway used only so getErrorMsg can run. Its returned builder
                // is stored in the shared field, and any text in it is treated as a script error
                // and thrown.
                Result result = new Result("", -1, "");
                var listMessage = new StringBuilder();
                object[] errRes = PScriptFuncs.getErrorMsg(psResult.Result, result, listMessage);

                result = (Result)errRes[0];
                oldMessage = (StringBuilder)errRes[1];

                if (oldMessage.ToString() != string.Empty)
                {
                    throw new Exception(oldMessage.ToString());
                }

                //serialize our powershell result
                SimplePSObject psObj = PowerShellAPI.convertJSONToSimpleObject(psResult.Result);

                // A null object is not an error here. It returns an empty dictionary.
                if (psObj != null)
                {
                    JObject jObj = JObject.Parse(psObj.extraData.ToJsonString());

                    if (type == "servers")
                    {
                        //collect all servers and online state
                        JArray serverArr = (JArray)jObj["Servers"];

                        foreach (JToken curObj in serverArr)
                        {
                            JObject currentSrvObj = (JObject)curObj;
                            string curName = ((JValue)currentSrvObj["DisplayName"]).Value.ToString();
                            string curServerState = ((JValue)currentSrvObj["Status"]).Value.ToString();
                            // Dictionary.Add throws on duplicate keys, so two servers with the
                            // same DisplayName cause the generic "No information" exception
                            // instead of a partial list.
                            curList.Add(curName, curServerState);
                        }
                    }
                    else if (type == "database")
                    {
                        //collect all databases and online state
                        JArray dbArr = (JArray)jObj["Databases"];

                        foreach (JToken curObj in dbArr)
                        {
                            JObject currentDbObj = (JObject)curObj;
                            string curName = ((JValue)currentDbObj["DisplayName"]).Value.ToString();
                            string cudDBState = ((JValue)currentDbObj["Status"]).Value.ToString();
                            curList.Add(curName, cudDBState);
                        }
                    }
                    else
                    {
                        //collect all serviceInstances and online state
                        JArray instArr = (JArray)jObj["ServiceInstance"];

                        foreach (JToken curObj in instArr)
                        {
                            JObject currentInstObj = (JObject)curObj;
                            string curTypeName = ((JValue)currentInstObj["TypeName"]).Value.ToString();
                            string curInstState = ((JValue)currentInstObj["Status"]).Value.ToString();
                            string curID = ((JValue)currentInstObj["ID"]).Value.ToString();
                            // The key joins type name and ID with "||" so that it can be fed
                            // straight back as an entry for foundSPServiceInstance.
                            curList.Add(curTypeName + "||" + curID, curInstState);
                        }
                    }



                }
            }
            catch (Exception ex)
            {
                log4.Error("SharePointHealth in powerShell funcs list", ex);
                // Every failure in this block, including the specific messages thrown above,
                // reaches the caller as this one fixed message. The details are only in the log.
                throw new Exception("No information via powershell available!!");
            }
            return curList;
        }

        /// <summary>
        /// Probes the 15.0, then the 14.0, then the 16.0 registry keys, and the first hit wins. For
        /// example, a machine carrying both the 14.0 and 15.0 markers reports "2013". Returns an
        /// empty string when none match or when the probing throws.
        /// </summary>
        public string isInstalled()
        {
            string vers = string.Empty;
            try
            {
                if (findSharePoint("2013"))
                {
                    vers = "2013";
                }
                else if (findSharePoint("2010"))
                {
                    vers = "2010";
                }
                else if (findSharePoint("2019"))
                {
                    vers = "2019";
                }
            }
            catch (Exception)
            {
                //intentionally empty
            }
            return vers;
        }

        /// <summary>
        /// Opens the version's key under HKEY_LOCAL_MACHINE read-only, in the registry view of the
        /// running process. The version counts as found only if the "SharePoint" value reads
        /// exactly "Installed". A missing value defaults to "" and yields false, and an
        /// unrecognized version string leaves the key null.
        /// </summary>
        private bool findSharePoint(string vers)
        {
            RegistryKey keyWow = null;
            bool found = false;
            try
            {
                switch (vers)
                {
                    case "2010":
                        keyWow = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0");
                        break;
                    case "2013":
                        keyWow = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0");
                        break;
                    case "2019":
                        keyWow = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\16.0");
                        break;
                }

                if (keyWow != null)
                {
                    log4.Debug("found sharepoint Key..");
                    if (keyWow.GetValue("SharePoint", "").ToString() == "Installed")
                    {
                        log4.Debug("found sharepoint value");
                        found = true;
                    }
                }
            }
            catch (Exception)
            {
                //intentionally empty
            }
            finally
            {
                // The key is closed in all cases. When no key was opened, Close on null throws,
                // and the empty catch absorbs it.
                try
                {
                    keyWow.Close();
                    keyWow = null;
                }
                catch (Exception) { }
            }
            return found;
        }
    }
}
