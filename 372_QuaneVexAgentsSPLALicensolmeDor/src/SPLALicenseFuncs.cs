/*
 * Runs a PowerShell script embedded in the assembly through the container link to gather Remote
 * Desktop licence and session data. It then turns the JSON output into a Result with count
 * measurements, structured values and a readable message. One method drives the flow: it builds
 * the script parameters, queues the script, waits on the returned event, runs an error check, and
 * then parses the rdpInfo, rdpOUData, rdpSessColl and rdpSessOffice sections. Windows Server
 * counts come from the Active Directory OS list rather than from the script. The instance keeps an
 * empty-output counter between calls, so reusing one instance lets two empty outputs in a row be
 * reported as Waiting before the third is processed.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.SPLALicensolmeDor
{
    public class SPLALicenseFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so entries from this helper appear under the
        /// agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SPLALicensolmeDor));

        /// <summary>
        /// Counts consecutive empty script outputs. It lives on the instance, so it carries across
        /// calls, and any non-empty output resets it to zero.
        /// </summary>
        private int emptyCount = 0;

        /// <summary>
        /// Fills and returns the passed-in result; callers should use the returned reference
        /// because the error check rebinds it. The message is assembled in strBuilder and written
        /// only at the end, so the early Waiting returns leave Message untouched.
        /// </summary>
        public Result getSPLALicenseInformation(string username, string password, string domain, bool ignoreTSExpire, IContainerLink link, string agentGuid, Result result)
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine("RDP SPLA License Overview");
            strBuilder.AppendLine("-----------------------------------------------");

            try
            {

                // The measurements use the Count unit; the three counts set after parsing are
                // stored here.
                result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Count);
                // The script is read from an embedded manifest resource, so this name must match
                // the resource name compiled into the assembly.
                byte[] scriptData = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.SPLALicensolmeDor.RDPLicenseCheck_Advanced.ps1"));

                Dictionary<string, object> scriptParameters = new Dictionary<string, object>();

                PSInitArgs psInitArgs = new PSInitArgs();

                // Credentials are passed only when all three are non-empty; if any one is missing,
                // the script gets none of them. The password is encrypted with
                // PowerShellAPI.Encrypt before it is queued.
                if (username != string.Empty && password != string.Empty && domain != string.Empty)
                {
                    scriptParameters.Add("username", username);
                    scriptParameters.Add("password", PowerShellAPI.Encrypt(password));
                    scriptParameters.Add("domain", domain);
                }

                // useTSExpire is the inverse of the flag: true sends 0 and false sends 1.
                if (ignoreTSExpire)
                {
                    scriptParameters.Add("useTSExpire", 0);
                }
                else {
                    scriptParameters.Add("useTSExpire", 1);
                }


                //initialize PSResult Parameter
                PSResult psResult = new PSResult();
                // The event starts unsignalled and the wait below blocks on it until the queued
                // script completes.
                psResult.WaitEvent = new ManualResetEvent(false);
                psResult.TimeoutInMinutes = 5;


                // The call returns the PSResult to use from here on, so the local variable is
                // replaced with it.
                psResult = link.EnqueuePowerShell(agentGuid, scriptData, scriptParameters, psInitArgs, ShellType.PowerShell, psResult);


                //Check queue state
                if (psResult.CurrentState == QueueStatus.NoInstanceAvailable)
                {
                    result.State = ResultState.Waiting;
                    return result;
                }
                else if (psResult.CurrentState == QueueStatus.Queued)
                {
                    // Waits up to 20 minutes, separately from the 5-minute TimeoutInMinutes handed
                    // to the queue. If the wait itself runs out, the state is forced to Timeout so
                    // the next check handles both cases alike.
                    if (WaitHandle.WaitAny(new WaitHandle[] { psResult.WaitEvent }, new TimeSpan(0, 20, 0)) == WaitHandle.WaitTimeout)
                    {

                        log4.Debug(" Timeout waitOne");

                        psResult.CurrentState = QueueStatus.Timeout;

                    }


                    // A timeout, whether reported by the queue or set by the wait above, ends the
                    // check as Unknown with the timeOutScript value.
                    if (psResult.CurrentState == QueueStatus.Timeout)
                    {
                        result.State = ResultState.Unknown;
                        strBuilder.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                        result.addValue("timeOutScript", new ResultValue(ResultState.Unknown));
                    }
                    else
                    {
                        string jsonResult = psResult.Result;

                        log4.Debug("SPLA Result: " + jsonResult);

                        // Empty output is tolerated twice in a row. With emptyCount at 0 and then
                        // at 1, the method increments it and returns Waiting. On the third empty
                        // output (count 2) it falls through, and the empty text goes to the error
                        // check.
                        if (string.IsNullOrEmpty(jsonResult))
                        {
                            if (this.emptyCount <= 1)
                            {
                                this.emptyCount += 1;
                                result.State = ResultState.Waiting;
                                return result;
                            }
                        }
                        else
                        {
                            this.emptyCount = 0;
                        }

                        // The returned array holds the updated result at index 0 and the builder
                        // at index 1. Both locals are rebound so that later appends land in the
                        // returned builder.
                        object[] errObjOut = PScriptFuncs.getErrorMsg(jsonResult, result, strBuilder);
                        result = (Result)errObjOut[0];
                        strBuilder = (StringBuilder)errObjOut[1];


                        // Parsing continues only when the error check left the state Successful.
                        if (result.State == ResultState.Successful)
                        {
                            try
                            {
                                SimplePSObject simPs = PowerShellAPI.convertJSONToSimpleObject(jsonResult);
                                if (result.State == ResultState.Successful)
                                {

                                    // A null conversion result means there is no usable data, so
                                    // it is reported as Unknown with exPSError.
                                    if (simPs == null)
                                    {
                                        result.State = ResultState.Unknown;
                                        result.addValue("exPSError", new ResultValue(ResultState.Unknown));
                                        strBuilder.AppendLine("--No information via powershell available!!");
                                    }
                                    else
                                    {

                                        // extraData is reparsed as a JObject. rdpInfo must be an
                                        // array whose first element holds licCnt and
                                        // licCntThisMonth; otherwise the cast or index throws into
                                        // the catch below.
                                        JObject extraData = JObject.Parse(simPs.extraData.ToJsonString());
                                        JObject extraDataSub = (JObject)((JArray)extraData["rdpInfo"])[0];

                                        ResultValue rdpInfoData = new ResultValue(ResultState.Ok);

                                        // Values are read through JValue.Value and ToString, so
                                        // numbers arriving as JSON integers or as numeric strings
                                        // both parse. Any other value throws into the catch.
                                        int lisCnt = int.Parse((((JValue)extraDataSub["licCnt"]).Value).ToString());
                                        int licCntMonth = int.Parse((((JValue)extraDataSub["licCntThisMonth"]).Value).ToString()); 

                                        // Server counts are taken from the Active Directory OS
                                        // list, not from the script output.
                                        Dictionary<string, string> osList = ActiveDirectory.Instance.ComputerOSList;

                                        Dictionary<string, int> osOverview = new Dictionary<string, int>();

                                        int winSrvCnt = 0;

                                        foreach (KeyValuePair<string, string> kv in osList)
                                        {

                                            // Only OS strings containing both "Windows" and
                                            // "Server" (case-sensitive) are counted. Each distinct
                                            // string gets its own tally and winSrvCnt totals them:
                                            // OS string A seen twice and B once give tallies 2 and
                                            // 1 and winSrvCnt 3.
                                            if (kv.Value.Contains("Windows") && kv.Value.Contains("Server") ) {
                                                if (!osOverview.ContainsKey(kv.Value))
                                                {
                                                    osOverview.Add(kv.Value, 1);
                                                }
                                                else {
                                                    osOverview[kv.Value]++;
                                                }
                                                winSrvCnt++;
                                            }


                                        }

                                        result.MeasurementValues.setValue("RDP License count", lisCnt);
                                        result.MeasurementValues.setValue("RDP License month count", licCntMonth);
                                        result.MeasurementValues.setValue("Windows server count", winSrvCnt);

                                        strBuilder.AppendLine("--User Count: " + lisCnt.ToString());
                                        strBuilder.AppendLine("--User Count (this month): " + licCntMonth.ToString());
                                        strBuilder.AppendLine("--Windows server: " + winSrvCnt.ToString());

                                        rdpInfoData.addValue("userCnt",lisCnt);
                                        rdpInfoData.addValue("userMonthCnt", licCntMonth);
                                        rdpInfoData.addValue("winSrvCnt",winSrvCnt);
                                        
                                        result.addValue("rdpInfo",rdpInfoData);

                                        // The entries are reordered by descending count before
                                        // being added, one osOverview value per OS string.
                                        osOverview = osOverview.OrderByDescending(x => x.Value).ToDictionary(x => x.Key,x => x.Value);

                                        foreach (KeyValuePair<string,int> kv in osOverview) {
                                            ResultValue orderedOsCnt = new ResultValue();
                                            orderedOsCnt.addValue("osName",kv.Key);
                                            orderedOsCnt.addValue("osCnt",kv.Value);

                                            result.addValue("osOverview",orderedOsCnt);
                                        }
                                        

                                        // rdpOUData holds Name/Count pairs. Slash-separated names
                                        // are rolled up so that every ancestor path also receives
                                        // the count.
                                        JArray rdpOUData = (JArray)extraData["rdpOUData"];

                                        // The SortedDictionary keeps OU keys in sorted order, so
                                        // the ouInfo values are written in key order.
                                        SortedDictionary<string,int> ouData = new SortedDictionary<string, int>();
                                        HashSet<string> flatNames = new HashSet<string>();

                                        foreach (JToken token in rdpOUData)
                                        {
                                            JObject ouObj = (JObject)token;

                                            string name = (((JValue)ouObj["Name"]).Value).ToString();
                                            int value = int.Parse((((JValue)ouObj["Count"]).Value).ToString());

                                            // Example: "A/B/C" with Count 3 adds 3 to "A", "A/B"
                                            // and "A/B/C"; a later "A/B" with Count 2 brings "A"
                                            // and "A/B" to 5. Leading or doubled slashes yield
                                            // keys built from the empty segments as they stand.
                                            if (name.Contains("/")) {
                                                String[] splitString = name.Split(new string[] { "/" }, StringSplitOptions.None);

                                                String currentString = "";

                                                foreach (String singleString in splitString) {
                                                    currentString += singleString;

                                                    if (ouData.ContainsKey(currentString))
                                                    {

                                                        ouData[currentString] += value;


                                                    }
                                                    else {
                                                        ouData.Add(currentString, value);
                                                    }
                                                    // The separator is re-added after each segment, so
                                                    // the next key is the full prefix path.
                                                    currentString += "/";
                                                }
                                            }

                                            // Paths with a slash were already added by the loop
                                            // above; this only catches names without one, adding to
                                            // any count already summed from child paths, and a
                                            // duplicate flat name keeps its first count.
                                            if (!name.Contains("/") && flatNames.Add(name))
                                            {
                                                if (ouData.ContainsKey(name))
                                                {
                                                    ouData[name] += value;
                                                }
                                                else
                                                {
                                                    ouData.Add(name, value);
                                                }
                                            }
                                            

                                        }

                                        //Write to ResultValue
                                        foreach (KeyValuePair<string, int> ouKVPair in ouData)
                                        {
                                            ResultValue ouInfo = new ResultValue(ResultState.Ok);
                                            ouInfo.addValue("name", ouKVPair.Key);
                                            ouInfo.addValue("cnt", ouKVPair.Value);

                                            result.addValue("ouInfo",ouInfo);
                                        }

                                        

                                        //Check if rdp server is available
                                        object noRDPSrv = null;
                                        // If the noRDPServer key is missing, the indexer yields
                                        // null and reading Value throws. The empty catch then
                                        // leaves noRDPSrv null. Any non-null value that is present
                                        // marks the host as lacking the Remote Desktop module.
                                        try
                                        {
                                            noRDPSrv = ((JValue)extraDataSub["noRDPServer"]).Value;
                                        }
                                        catch (Exception) { }


                                        //Check if RDPServer is available
                                        strBuilder.AppendLine();
                                        strBuilder.AppendLine("Remote Session Host Overview");
                                        strBuilder.AppendLine("---------------------------------------------------------");
                                        if (noRDPSrv != null)
                                        {
                                            result.addValue("noRDPSrvInfo", new ResultValue(ResultState.Ok));
                                            strBuilder.AppendLine("---INFO: Please make sure that this sensor is executed on an system where the Remote Desktop module is available!");
                                        }
                                        else
                                        {
                                            // Either session array may be absent, so each one is
                                            // checked for null before use.
                                            JArray rdpSessColl = (JArray)extraData["rdpSessColl"];
                                            Dictionary<string, string> rdpOfficeSess = new Dictionary<string, string>();

                                            JArray rdpSessOffice = (JArray)extraData["rdpSessOffice"];
                                            if (rdpSessOffice != null)
                                            {
                                                foreach (var token in rdpSessOffice)
                                                {
                                                    JObject officeSrvCnt = (JObject)token;

                                                    string collName = (((JValue)officeSrvCnt["Name"]).Value).ToString();
                                                    string value = (((JValue)officeSrvCnt["Office"]).Value).ToString();

                                                    // Only the first Office value for each collection
                                                    // name is kept; later duplicates are ignored.
                                                    if (!rdpOfficeSess.ContainsKey(collName))
                                                    {
                                                        rdpOfficeSess.Add(collName, value);
                                                    }
                                                }
                                            }


                                            if (rdpSessColl != null)
                                            {

                                                foreach (var token in rdpSessColl)
                                                {

                                                    JObject collCnt = (JObject)token;

                                                    string collName = (((JValue)collCnt["Name"]).Value).ToString();
                                                    int userCount = int.Parse((((JValue)collCnt["Count"]).Value).ToString());

                                                    int userMonthCount = 0;

                                                    // CountMonth is optional; if it is missing or
                                                    // unparsable, the month count stays 0.
                                                    try
                                                    {
                                                        userMonthCount = int.Parse((((JValue)collCnt["CountMonth"]).Value).ToString());
                                                    }
                                                    catch (Exception) { }

                                                    strBuilder.AppendLine("---" + collName + ": " + userCount.ToString() + " users , this month " + userMonthCount.ToString() + " users");


                                                    String rdpProdCode = "";
                                                    if (rdpOfficeSess.ContainsKey(collName))
                                                    {
                                                        rdpProdCode = rdpOfficeSess[collName];
                                                    }

                                                    // Collections with no Office entry, or with an empty
                                                    // one, show "N/A".
                                                    if (String.IsNullOrEmpty(rdpProdCode))
                                                    {
                                                        rdpProdCode = "N/A";
                                                    }
                                                    strBuilder.AppendLine("--------Product: " + rdpProdCode);
                                                    strBuilder.AppendLine();

                                                    ResultValue collNameInfo = new ResultValue(ResultState.Ok);
                                                    collNameInfo.addValue("collName",collName);
                                                    collNameInfo.addValue("userCnt",userCount);
                                                    collNameInfo.addValue("userMonthCnt",userMonthCount);
                                                    collNameInfo.addValue("product",rdpProdCode);

                                                    // One collUserInfo value is added per collection,
                                                    // all under the same key.
                                                    result.addValue("collUserInfo",collNameInfo);

                                                }
                                            }
                                        }

                                    }
                                }




                            }
                            catch (Exception ex)
                            {
                                // Any cast, index or parse failure in the parsing block lands here
                                // and marks the result Unknown with psProcessErr. Values already
                                // added before the failure stay on the result.
                                log4.Error("SPLALicense Health  powershell handle api results", ex);
                                strBuilder.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.Unknown;
                                result.addValue("psProcessErr", new ResultValue(ResultState.Unknown));
                            }
                        }

                    }

                }
                else
                {
                    // Any queue state other than NoInstanceAvailable and Queued ends the check as
                    // Unknown with exPSError.
                    log4.Debug("Queue State is: " + psResult.CurrentState.ToString());
                    result.State = ResultState.Unknown;
                    result.addValue("exPSError", new ResultValue(ResultState.Unknown));
                    strBuilder.AppendLine("--No information via powershell available!!");
                }
            }
            catch (Exception ex)
            {
                // Failures outside the parsing block, such as reading the resource or queuing the
                // script, end here with exPSError.
                log4.Error("SPLA License in powerShell funcs", ex);
                result.State = ResultState.Unknown;
                result.addValue("exPSError", new ResultValue(ResultState.Unknown));
                strBuilder.AppendLine("--No information via powershell available!!");
            }

            // Message is set on every path that reaches this point, including the timeout and
            // error paths.
            result.Message = strBuilder.ToString();

            return result;
        }

    }
}
