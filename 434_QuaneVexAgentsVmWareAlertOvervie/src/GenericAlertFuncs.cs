/*
 * Checks a VMware host or VM for triggered alarms through an embedded PowerCLI script and turns
 * the script's JSON answer into a Result with a readable message, and also lists the available
 * hosts or VMs. getAlerts is the entry point: it parses the ignore list, runs getDataFromScript
 * once, and if the result carries a connection, timeout or PowerShell error value it kills the
 * PowerCLI session, waits and runs it a second time. getDataFromScript queues the script, waits
 * for it, filters each alarm through the ignore list, acknowledgement and report level, and falls
 * back to checkRequirements whenever no usable data comes back. The instance fields oldMessage and
 * emptyCount carry state between these methods and across calls on the same instance, so one
 * instance should not run checks concurrently.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using log4net;
using log4net.Config;
using log4net.Repository;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System.Reflection;
using QuaneVex.Agents.PScriptAgent;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.VmWareAlertOverviewAgent
{
    /// <summary>
    /// Holds per-instance state (the message being built and the empty-answer counter), so each
    /// sensor instance keeps its own tolerance for empty script answers.
    /// </summary>
    class GenericAlertFuncs
    {
        /// <summary>
        /// Static logger shared by every instance of this class; it is named after the agent type
        /// rather than this class.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VmWareAlertOverviewAgent));

        /// <summary>
        /// Counts consecutive empty script answers; getDataFromScript reports agentEmpty while it
        /// is at most 1 and resets it on any non-empty answer.
        /// </summary>
        private int emptyCount;
        /// <summary>
        /// Message text shared by getAlerts, getDataFromScript and checkRequirements; helpers
        /// receive it and hand back the builder to keep using, and the list methods also overwrite
        /// it.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Queries for the triggered alerts of the specific entity
        /// </summary>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="name"></param>
        /// <param name="reportLevel"></param>
        /// <param name="isHost"></param>
        /// <param name="isTopLevel"></param>
        /// <param name="guid"></param>
        /// <param name="link"></param>
        /// <param name="ignoredNameSourcesRAW"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public Result getAlerts(string server, string username, string password, string name, string reportLevel ,bool isHost, bool isTopLevel, string guid, IContainerLink link, string ignoredNameSourcesRAW, Result result)
        {
            // Reset on every call so lines from a previous check on this instance do not leak into
            // the new message.
            oldMessage = new StringBuilder();

            //Parse the RAW information into a NameSource list
            List<Alerts> ignoredNameSources = parseIgnoredNameSource(ignoredNameSourcesRAW);

            //To prevent an exception, because an not availability of the result.MeasurementValues
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(0, MeasurementUnit.Undefined);
            }

            //add name corresponding to the sensor type
            if (isHost)
                oldMessage.AppendLine("VmWare Host Alert Overview");
            else
                oldMessage.AppendLine("VmWare VM Alert Overview");

            oldMessage.AppendLine("--------------------------------------");

            bool testRequirement = true;

            //Test if scripts are allowed to run with the execution policy
            try
            {
                // A disallowed execution policy only adds a warning value and a message line; the
                // check still runs, and if the test itself throws, the error is only logged.
                if (!PSRequirements.AreScriptsAllowed())
                {
                    oldMessage.AppendLine("It is not allowed to execute scripts on this system, but this is required by our sensor and the PowerCLI");
                    result.addValue("scriPolErr", new ResultValue(ResultState.Warning));
                }
            }
            catch (Exception ex)
            {
                log4.Error("VmWare  Alert scriptAll", ex);
            }

            if (testRequirement)
            {
                // A name with a space is wrapped in double quotes before it goes to the script,
                // e.g. My VM becomes "My VM"; the quoted form also appears later in the "Check on"
                // line.
                if (name.Contains(" "))
                {
                    log4.Debug("name contains blank, will be corrected...");
                    name = "\"" + name + "\"";
                }

                // First attempt; its result is replaced if the retry below runs.
                result = getDataFromScript(server, username, password, name, reportLevel ,isHost, isTopLevel, guid, link, ignoredNameSources, result);

                // Detects failures by searching the serialized result for value keys:
                // timeOutScript and exPSError are added by getDataFromScript, the others may come
                // from the shared error parsing. Only one retry is made.
                if (result.toJson().ToString().Contains("pConnErr") || result.toJson().ToString().Contains("hostNotFound") || result.toJson().ToString().Contains("timeOutScript") || result.toJson().ToString().Contains("exPSError"))
                {
                    //Kill old Powershell and retry
                    PSInitArgs psArgs = new PSInitArgs();
                    // Builds the same session arguments as getDataFromScript, password encrypted
                    // likewise, so the kill targets that PowerCLI session.
                    psArgs.Servername = server;
                    psArgs.Username = username;
                    psArgs.Password = PowerShellAPI.Encrypt(password);

                    // Kills the PowerCLI shell and then blocks this thread for 30 seconds before
                    // retrying.
                    link.KillPowerShell(psArgs,ShellType.PowerCLI);
                    Thread.Sleep(30000);

                    //Change message
                    result.Clear();
                    // The result is cleared and the header rebuilt, so only the second attempt's
                    // values and lines are reported; the script-policy warning from before is
                    // dropped.
                    oldMessage = new StringBuilder();

                    //add name corresponding to the sensor type
                    if (isHost)
                        oldMessage.AppendLine("VmWare Host Alert Overview");
                    else
                        oldMessage.AppendLine("VmWare VM Alert Overview");

                    oldMessage.AppendLine("--------------------------------------");

                    // The second attempt's outcome is final, whether it succeeds or fails again.
                    result = getDataFromScript(server, username, password, name, reportLevel ,isHost, isTopLevel, guid, link, ignoredNameSources, result);
                }
            }

            // The accumulated text becomes the result message only here, after all attempts.
            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Parses RAW information into single Alerts objects
        /// </summary>
        /// <param name="RAW"></param>
        /// <returns></returns>
        private List<Alerts> parseIgnoredNameSource(string RAW)
        {
            // Each entry is "name/source" or "name/source/state"; for example "CPU
            // usage/esx01/red" gives name "CPU usage", source "esx01", state "red".
            List<Alerts> returnList = new List<Alerts>();
            // The raw setting is split into entries by the shared remote-list parser before each
            // entry is split on '/'.
            List<string> rawSplittedList = OCCRemoteListParser.parseRemoteList(RAW);

            foreach (string currentRaw in rawSplittedList)
            {
                // Parts beyond the third are ignored, and parts are kept untrimmed, unlike the
                // alarm values they are later compared with.
                string[] splittedIgnoredEntity = currentRaw.Split('/');

                // An entry without a '/' has no name/source pair and is skipped.
                if (splittedIgnoredEntity.Length < 2)
                    continue;

                // An Alerts object starts with empty strings, so an entry without a third part
                // keeps an empty state and is matched in two-part form.
                Alerts alert = new Alerts();
                if (splittedIgnoredEntity.Length > 1)
                {
                    alert.CurrentName = splittedIgnoredEntity[0];
                    alert.CurrentSource = splittedIgnoredEntity[1];
                    
                    //plausibility check if a state should also be recognized
                    if (splittedIgnoredEntity.Length > 2)
                    {
                        alert.CurrentState = splittedIgnoredEntity[2];
                    }
                }

                // Logs the whole raw setting next to the parsed parts of this entry.
                log4.Debug("added ignoredName: " + RAW + " parsed: " + alert.CurrentName + "," + alert.CurrentSource + "," + alert.CurrentState);
                log4.Debug("checked string: " + alert.getCheckedString());
                returnList.Add(alert);
            }

            return returnList;
        }

        /// <summary>
        /// Checks if an alert should be ignored due to the ignoredNameSources
        /// </summary>
        /// <param name="currentName"></param>
        /// <param name="currentSource"></param>
        /// <param name="ignoredNameSources"></param>
        /// <returns></returns>
        private bool alertIgnoredDueSource(string currentName, string currentSource,string currentState, List<Alerts> ignoredNameSources)
        {
            //Set the check format
            string formattedStringState = currentName.Trim() + "/" + currentSource.Trim() + "/" + currentState.Trim();
            // Alarm values are trimmed before being joined, e.g. " CPU usage " and "esx01" give
            // "CPU usage/esx01".
            string formattedString = currentName.Trim() + "/" + currentSource.Trim();
            // Every entry is checked without stopping early; the alarm is ignored if any entry
            // matches.
            bool alertIgnored = false;
            //Check each ignored item
            foreach (Alerts checkAlert in ignoredNameSources)
            {
                // The stored entry is escaped and anchored, so it matches the whole name/source
                // string literally.
                Regex regexNameSource = new Regex("^" + Regex.Escape(checkAlert.getCheckedString()) + "$");

                //Depending on the selected format use a different matching string
                if (checkAlert.CurrentState != string.Empty)
                {
                    // An entry with a state only ignores the alarm while its current overall
                    // status equals that state exactly, case included.
                    if (regexNameSource.IsMatch(formattedStringState))
                        alertIgnored = true;
                }
                else
                {
                    // An entry without a state ignores the alarm whatever its status.
                    if (regexNameSource.IsMatch(formattedString))
                        alertIgnored = true;
                }  
            }

            log4.Debug("Ignored: " + alertIgnored);

            return alertIgnored;
        }

        /// <summary>
        /// Parses information from PowerShell into Result objects
        /// </summary>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="name"></param>
        /// <param name="reportLevel"></param>
        /// <param name="isHost"></param>
        /// <param name="isTopLevel"></param>
        /// <param name="guid"></param>
        /// <param name="link"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private Result getDataFromScript(string server, string username, string password, string name, string reportLevel ,bool isHost, bool isTopLevel, string guid, IContainerLink link, List<Alerts> ignoredNameSources, Result result)
        {
            // Any exception in loading, queuing or parsing lands in the outer catch, which reports
            // exPSError and runs the requirements check.
            try
            {
                //load ps1 from assembly
                byte[] bytes = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.VmWareAlertOverviewAgent.VmWareAlert.ps1"));

                //create dict of parameters
                Dictionary<string, object> scriptParameter = new Dictionary<string, object>();//	create dict of parameters
                // Credentials travel in the session arguments, not as script parameters; the
                // password is encrypted before it is handed over.
                PSInitArgs psArgs = new PSInitArgs();
                psArgs.Servername = server;
                psArgs.Username = username;
                psArgs.Password = PowerShellAPI.Encrypt(password);

                // The name parameter is left out entirely when the name is null or empty.
                if (!string.IsNullOrEmpty(name))
                {
                    scriptParameter.Add("name", name);
                }

                // The script receives the flags as 1 or 0 rather than as booleans.
                if (isHost)
                {
                    scriptParameter.Add("isHost", 1);
                }

                else
                {
                    scriptParameter.Add("isHost", 0);
                }

                if (isTopLevel)
                {
                    scriptParameter.Add("isTopLevel", 1);
                }

                else
                {
                    scriptParameter.Add("isTopLevel", 0);
                }

                // The script gets a five-minute timeout, while the wait below allows up to ten
                // minutes on the event.
                PSResult psResult = new PSResult();
                psResult.WaitEvent = new ManualResetEvent(false);
                psResult.TimeoutInMinutes = 5;
                //run script
                psResult = link.EnqueuePowerShell(guid, bytes, scriptParameter,psArgs, ShellType.PowerCLI, psResult);

                // A cancelled job returns at once with state Undefined and no values; the message
                // holds only the header.
                if (psResult.CurrentState == QueueStatus.Cancled)
                {
                    result.State = ResultState.Undefined;
                    return result;
                }
                // Only a job reported as Queued is waited for; any other returned state goes to
                // the error branch further down.
                if (psResult.CurrentState == QueueStatus.Queued)
                {
                    // Waits up to 600000 ms (10 minutes); if the event is never set, the state is
                    // forced to Timeout.
                    if (WaitHandle.WaitAny(new[] { psResult.WaitEvent }, 600000) == WaitHandle.WaitTimeout)
                    {
                        log4.Debug(" Timeout waitOne");
                        psResult.CurrentState = QueueStatus.Timeout;
                    }

                    log4.Debug("VmWare QUEUE STATE: " + psResult.CurrentState);
                    log4.Debug("VmWare Result: " + psResult.Result);

                    // A timeout adds timeOutScript, which makes getAlerts kill the shell and
                    // retry.
                    if (psResult.CurrentState == QueueStatus.Timeout)
                    {
                        result.State = ResultState.Error;
                        oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                        result.addValue("timeOutScript", new ResultValue(ResultState.Error));
                    }

                    else
                    {
                        var resultPS = psResult.Result;

                        //Logic to prevent error state generated by empty result
                        if (string.IsNullOrEmpty(resultPS))
                        {
                            // Tolerates two empty answers in a row: with emptyCount 0 and then 1
                            // it returns agentEmpty, and the third consecutive empty answer
                            // (emptyCount 2) goes on to error parsing.
                            if (emptyCount <= 1)
                            {
                                emptyCount++;
                                result.State = ResultState.agentEmpty;
                                return result;
                            }
                        }
                        else
                        {
                            // Any non-empty answer resets the counter, so the tolerance applies
                            // only to consecutive empty answers.
                            emptyCount = 0;
                        }

                        // The shared parser returns an object array of the possibly updated Result
                        // and message builder, which both replace the local values.
                        var input = PScriptFuncs.getErrorMsg(resultPS, result, oldMessage);

                        result = (Result)input[0];
                        oldMessage = (StringBuilder)input[1];

                        // Only an answer the parser left in state Ok is interpreted; otherwise the
                        // requirements check explains the failure.
                        if (result.State == ResultState.Ok)
                        {
                            try
                            {
                                //convert api result to simple powershell object. This should always be possible if ps1 is done correctly
                                var apiResult = PowerShellAPI.convertJSONToSimpleObject(resultPS);

                                if (result.State == ResultState.Ok)
                                {
                                    //no result can be found
                                    if (apiResult == null)
                                    {
                                        // A script answer that cannot be converted is treated like
                                        // missing data: exPSError plus the requirements check,
                                        // which also triggers the retry in getAlerts.
                                        result.State = ResultState.Error;
                                        result.addValue("exPSError", new ResultValue(ResultState.Error));
                                        oldMessage.AppendLine("--No information via powershell available!!");

                                        var input2 = checkRequirements(link, guid, server, username, password, result, oldMessage);

                                        result = (Result)input2[0];
                                        oldMessage = (StringBuilder)input2[1];

                                    }
                                    else //P309 powershell result successful. let's do something with it =)
                                    {
                                        oldMessage.AppendLine("Check on " + name);

                                        //P592 - Because the remote API is preventing direct access to the powershell array we reparse the result into a newtonsoft json object again

                                        JObject res1 = JObject.Parse(apiResult.extraData.ToJsonString());


                                        // Version info is host-only: the first element of the
                                        // version array supplies esx and vcenter, and vcenter is
                                        // added only when not empty.
                                        if (isHost)
                                        {
                                            try
                                            {
                                                JObject versionObject = (JObject)((JArray)res1["version"])[0];

                                                ResultValue hostInfo = new ResultValue();
                                                string esxv = ((JValue)versionObject["esx"]).Value.ToString();
                                                string vcenterv = ((JValue)versionObject["vcenter"]).Value.ToString();

                                                hostInfo.addValue("esx", esxv);

                                                if (!(string.IsNullOrEmpty(vcenterv)))
                                                {
                                                    hostInfo.addValue("vcenter", vcenterv);
                                                }

                                                // Version data is optional; any failure reading it
                                                // is swallowed so the alarm check still continues.
                                                result.addValue("versionInfo", hostInfo);
                                            }
                                            catch (Exception)
                                            {

                                            }
                                        }


                                        // A missing triggeredAlarms key gives null here; the
                                        // validity check then returns true and the loop below
                                        // throws into the processing-error branch.
                                        JArray alerts = (JArray)res1["triggeredAlarms"];

                                        // A single placeholder alarm with empty name and status is
                                        // treated as no data, not as zero alarms, and leads to
                                        // exPSError and the requirements check.
                                        if (!ifAtLeastOneValidObject(alerts))
                                        {
                                            result.State = ResultState.Error;
                                            result.addValue("exPSError", new ResultValue(ResultState.Error));
                                            oldMessage.AppendLine("--No information via powershell available!!");
                                            var input3 = checkRequirements(link, guid, server, username, password, result, oldMessage);

                                            result = (Result)input3[0];
                                            oldMessage = (StringBuilder)input3[1];

                                        }
                                        else
                                        {

                                            // Becomes true when at least one alarm is reported;
                                            // otherwise a noAlerts value with state Ok is added.
                                            bool alertFound = false;

                                            foreach (JToken alertGeneric in alerts)
                                            {
                                                JObject alert = (JObject)alertGeneric;

                                                string triggeredName = ((JValue)alert["name"]).Value.ToString();

                                                // Each alarm must have name, ack, OverallStatus,
                                                // description, time and source; a missing key or
                                                // unparsable value throws and the whole answer
                                                // becomes psProcessErr.
                                                bool ackValue = bool.Parse(((JValue)alert["ack"]).Value.ToString());

                                                string sensorState = ((JValue)alert["OverallStatus"]).Value.ToString();

                                                string description = ((JValue)alert["description"]).Value.ToString();

                                                // The time is parsed with the invariant culture but
                                                // printed below with the current culture.
                                                DateTime timeT = DateTime.Parse(((JValue)alert["time"]).Value.ToString(),
                                                                        CultureInfo.InvariantCulture);

                                                string triggeredSource = ((JValue)alert["source"]).Value.ToString();

                                                // An alarm is reported only if no ignore entry
                                                // matches, it is not acknowledged, and its status
                                                // reaches the report level; e.g. an unacknowledged
                                                // red alarm not on the ignore list is always
                                                // reported.
                                                if (!alertIgnoredDueSource(triggeredName, triggeredSource, sensorState, ignoredNameSources) && !ackValue && isStateReallyAnError(sensorState, reportLevel))
                                                {
                                                    oldMessage.AppendLine("Found alert: " + triggeredName);
                                                    oldMessage.AppendLine("---Source: " + triggeredSource);
                                                    oldMessage.AppendLine("---OverallStatus: " + sensorState);
                                                    oldMessage.AppendLine("---Description: " + description);
                                                    oldMessage.AppendLine("---Occured at: " + timeT.ToString());
                                                    alertFound = true;
                                                    // One reported alarm is enough to set the overall
                                                    // state to Error; unreported alarms never lower it.
                                                    result.State = ResultState.Error;
                                                    ResultValue alertInfo = new ResultValue(ResultState.Error);
                                                    alertInfo.addValue("name", triggeredName);
                                                    alertInfo.addValue("source", triggeredSource);
                                                    alertInfo.addValue("overallStatus", sensorState);
                                                    alertInfo.addValue("description", description);
                                                    alertInfo.addValue("time", timeT.ToString());
                                                    // Each reported alarm is added under the same key
                                                    // "alerts", with its details stored as sub-values.
                                                    result.addValue("alerts", alertInfo);
                                                }
                                            }

                                            if (!alertFound)
                                            {
                                                oldMessage.AppendLine("No triggered alerts found!");
                                                result.addValue("noAlerts", new ResultValue(ResultState.Ok));
                                            }


                                        }


                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // Processing failures add psProcessErr rather than exPSError, so
                                // by themselves they do not trigger the retry in getAlerts.
                                log4.Error("VmWare Snapshot Overview  powershell handle api results", ex);
                                //VmWareError info
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.Error;
                                result.addValue("psProcessErr", new ResultValue(ResultState.Error));




                                var input2 = checkRequirements(link, guid, server, username, password, result, oldMessage);

                                result = (Result)input2[0];
                                oldMessage = (StringBuilder)input2[1];
                            }
                        }
                        else
                        {
                            // The parser marked the answer as not Ok; only the requirements check
                            // is added, with no extra value from here.
                            var input2 = checkRequirements(link, guid, server, username, password, result, oldMessage);

                            result = (Result)input2[0];
                            oldMessage = (StringBuilder)input2[1];
                        }
                    }
                }


                else
                {
                    // Reached when the enqueue call returns a state other than Cancelled or
                    // Queued.
                    result.State = ResultState.Error;
                    result.addValue("exPSError", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("--No information via powershell available!!");

                    var input3 = checkRequirements(link, guid, server, username, password, result, oldMessage);

                    result = (Result)input3[0];
                    oldMessage = (StringBuilder)input3[1];
                }
            }
            catch (Exception ex)
            {
                log4.Error("VmWareSnapshotHealth in powerShell funcs", ex);
                result.State = ResultState.Error;
                result.addValue("exPSError", new ResultValue(ResultState.Error));
                oldMessage.AppendLine("--No information via powershell available!!");

                var input3 = checkRequirements(link, guid, server, username, password, result, oldMessage);

                result = (Result)input3[0];
                oldMessage = (StringBuilder)input3[1];
            }

            // Returns the Result while the message text stays in the oldMessage field for
            // getAlerts to attach.
            return result;
        }

        /// <summary>
        /// Tests the requirements for the PowerCLI. If there are problems, parsse the errors into the Message
        /// </summary>
        /// <param name="link"></param>
        /// <param name="agentGuid"></param>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="result"></param>
        /// <param name="oldMessage"></param>
        /// <returns></returns>
        private object[] checkRequirements(IContainerLink link, string agentGuid, string server, string username, string password, Result result, StringBuilder oldMessage)
        {
            // Returns the Result and message builder as an object array, the same shape as the
            // shared error parser, so callers unpack both the same way.
            var returnRes = new Object[2];

            // Runs a separate requirements test against the server with the plain password.
            RequirementsResult currentReqResult = PSRequirements.testForVMwareRequirements(link, agentGuid, server, username, password);
            ResultValue errors = new ResultValue();

            //Requirement switch if the test was fullfilled or not
            if (!currentReqResult.Fullfilled)
            {
                // Only a failed test sets Error; each flagged problem adds its own sub-value and
                // message line, and several can apply at once.
                result.State = ResultState.Error;

                //add hint str for requirement test error
                oldMessage.AppendLine();
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");

                // In the failed branch the script-policy problem is stored as scriptExecErr,
                // whereas the informational branch below uses scriPolErr.
                if (currentReqResult.ScriptExecutionErr)
                {
                    errors.addValue("scriptExecErr", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }

                if (currentReqResult.CredentialErr)
                {
                    errors.addValue("credErr", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                }

                if (currentReqResult.RemoteHostNotAvailable)
                {
                    errors.addValue("hostNotAvail", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine(
                        "--ERROR: An connection to the remote system was not possible! This can be a temporarly issue, but if this problem persists, please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");
                }

                if (currentReqResult.AddInsNotLoadedOrFound)
                {
                    errors.addValue("modNotAvail", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("--ERROR: The powercli commands were not available! Please make sure that this sensor is created on an system with powercli installed. Please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");
                }

                if (currentReqResult.UnknownError)
                {
                    errors.addValue("unknown", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an system with powercli installed. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }

                // All flagged problems go under one reqTestInfo value.
                result.addValue("reqTestInfo", errors);
            }
            //P208 Even if the foundation is ok, there may be something important about running scrips...
            else if (currentReqResult.ScriptExecutionErr)
            {
                //add hint str for requirement test error
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");

                // A passed test that still flags the execution policy adds only a warning and
                // leaves the result state unchanged.
                errors.addValue("scriPolErr", new ResultValue(ResultState.Warning));
                oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");

                result.addValue("reqTestInfo", errors);
            }
            returnRes[0] = result;

            returnRes[1] = oldMessage;

            return returnRes;
        }

        /// <summary>
        /// Checks if there are really alerts in the powerShell Answer
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>
        private bool ifAtLeastOneValidObject(JArray arr)
        {
            // Defaults to true: an empty array, several elements, or any exception while
            // inspecting all count as valid.
            bool validAnswer = true;
            try
            {
                //prevent one entry from being counted because it is empty, but validated as an object
                if (arr.Count == 1)
                {
                    // Only a single-element array is inspected, because an empty answer can arrive
                    // as one element with empty fields.
                    JObject alert = (JObject)arr[0];

                    string triggeredName = ((JValue)alert["name"]).Value.ToString();

                    string sensorState = ((JValue)alert["OverallStatus"]).Value.ToString();

                    // Both name and status must be empty to mark the answer invalid; one filled
                    // field keeps it valid.
                    if (string.IsNullOrEmpty(triggeredName) && string.IsNullOrEmpty(sensorState))
                    {
                        validAnswer = false;
                    }
                }
            }
            catch (Exception)
            {

            }
            return validAnswer;
        }


        /// <summary>
        /// Directs the retrieval of the available Hosts or VMs
        /// </summary>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="isHost"></param>
        /// <param name="guid"></param>
        /// <param name="link"></param>
        /// <returns></returns>
        public Dictionary<string, string> getRemoteHostAndVm(string server, string username, string password, bool isHost, string guid, IContainerLink link)
        {
            // Selects the host or VM list script; both return a name-to-status map and throw on
            // failure.
            if (isHost)
                return getAvailableHosts(server, username, password, guid, link);
            else
                return getAvailableVMs(server, username, password, guid, link);
        }

        /// <summary>
        /// Gets the availbale hsots
        /// </summary>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="guid"></param>
        /// <param name="link"></param>
        /// <returns></returns>
        public Dictionary<string, string> getAvailableHosts(string server, string username, string password, string guid, IContainerLink link)
        {
            // Maps each host name to its overall status.
            var returnDict = new Dictionary<string, string>();

            try
            {
                Dictionary<string, object> scritptParameter = new Dictionary<string, object>();    // create dict of parameters
                // Unlike getDataFromScript, the credentials go to this script as parameters, with
                // the password encrypted.
                scritptParameter.Add("server", server);
                scritptParameter.Add("username", username);
                scritptParameter.Add("password", PowerShellAPI.Encrypt(password));

                //load ps1 from assembly
                byte[] bytes = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.VmWareAlertOverviewAgent.VmWareHostHealth_getList.ps1"));

                //P592- DirectPowershell
                PSResult psResult = new PSResult();

                // Runs the script directly instead of queuing it; the call returns with the
                // finished state.
                psResult = link.DirectPowerShell(guid, bytes, scritptParameter, psResult);

                // Any state other than Done is logged with the script output and turned into an
                // exception.
                if (psResult.CurrentState != QueueStatus.Done)
                {
                    log4.Error("VmWareAlert getRemoteData failed PSResult, " + psResult.Result);
                    throw new Exception("Could not read information from powershell");
                }

                Result result = new Result("", -1, "");
                StringBuilder errorMessage = new StringBuilder();

                //Check for general error
                var input = PScriptFuncs.getErrorMsg(psResult.Result, result, errorMessage);

                result = (Result)input[0];
                // The parser's builder replaces the oldMessage field, so calling this method
                // overwrites the message of any check in progress on this instance.
                oldMessage = (StringBuilder)input[1];

                // Any text the error parser produced becomes the exception message, so a reported
                // script error is never returned as an empty list.
                if (oldMessage.ToString() != string.Empty)
                {
                    throw new Exception(oldMessage.ToString());
                }

                //convert api result to simple powershell object. This should always be possible if ps1 is done correctly
                var apiResult = PowerShellAPI.convertJSONToSimpleObject(psResult.Result);

                // If the answer cannot be converted, no exception is raised and an empty
                // dictionary is returned.
                if (apiResult != null)
                {
                    JArray hosts = (JArray)JObject.Parse(apiResult.extraData.ToJsonString())["Hosts"];

                    // An empty Hosts array throws, so a successful call always returns at least
                    // one host.
                    if (hosts.Count == 0)
                        throw new Exception("No Hosts found!");

                    foreach (JToken hostGeneric in hosts)
                    {
                        JObject host = (JObject)hostGeneric;

                        string hostName = ((JValue)host["Name"]).Value.ToString();

                        string sensorState = ((JValue)host["OverallStatus"]).Value.ToString();

                        // A duplicate host name makes Add throw, which ends in the catch below and
                        // is rethrown.
                        returnDict.Add(hostName, sensorState);
                    }
                }
                
            }
            catch (Exception ex)
            {
                log4.Error("VmWareAlert in powerShell funcs --list", ex);
                // Logs and rethrows, so callers see the original exception type and message.
                throw ex;
            }

            return returnDict;
        }

        /// <summary>
        /// Gets the available VMs
        /// </summary>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="guid"></param>
        /// <param name="link"></param>
        /// <returns></returns>
        public Dictionary<string, string> getAvailableVMs(string server, string username, string password, string guid, IContainerLink link)
        {
            // Maps each VM name to its power state rather than an overall status.
            var returnDict = new Dictionary<string, string>();

            try
            {
                Dictionary<string, object> scritptParameter = new Dictionary<string, object>();    // create dict of parameters
                scritptParameter.Add("server", server);
                scritptParameter.Add("username", username);
                scritptParameter.Add("password", PowerShellAPI.Encrypt(password));

                //load ps1 from assembly
                byte[] bytes = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.VmWareAlertOverviewAgent.VmWareVMHealth_getList.ps1"));

                PSResult psResult = new PSResult();

                // Direct execution, as in getAvailableHosts; the same Done check, error parsing
                // and field overwrite follow.
                psResult = link.DirectPowerShell(guid, bytes, scritptParameter, psResult);

                if (psResult.CurrentState != QueueStatus.Done)
                {
                    log4.Error("VmWareAlertHealth getRemoteData failed PSResult, " + psResult.Result);
                    throw new Exception("Could not read information from powershell");
                }

                Result result = new Result("", -1, "");
                StringBuilder errorMessage = new StringBuilder();

                //Check for general error
                var input = PScriptFuncs.getErrorMsg(psResult.Result, result, errorMessage);

                result = (Result)input[0];
                oldMessage = (StringBuilder)input[1];

                if (oldMessage.ToString() != string.Empty)
                {
                    throw new Exception(oldMessage.ToString());
                }

                //convert api result to simple powershell object. This should always be possible if ps1 is done correctly
                var apiResult = PowerShellAPI.convertJSONToSimpleObject(psResult.Result);

                if (apiResult != null)
                {
                    // VMs are read from the vmInfo array; an empty array throws "No VMs found!".
                    JArray vmInfo = (JArray)JObject.Parse(apiResult.extraData.ToJsonString())["vmInfo"];

                    if (vmInfo.Count == 0)
                        throw new Exception("No VMs found!");

                    foreach (JToken vmInfoGeneric in vmInfo)
                    {
                        JObject vmInfotInfo = (JObject)vmInfoGeneric;

                        string vmName = ((JValue)vmInfotInfo["Name"]).Value.ToString();

                        string powerState = ((JValue)vmInfotInfo["PowerState"]).Value.ToString();

                        // A duplicate VM name makes Add throw, which is caught below like any
                        // other failure.
                        returnDict.Add(vmName, powerState);
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("VmWareAlertHealth in powerShell funcs --list", ex);
                // Unlike getAvailableHosts, every failure is replaced by one generic exception, so
                // the details are found only in the log.
                throw new Exception("--No information via powershell available!!");
            }

            return returnDict;
        }


        /// <summary>
        /// Tests if a sensorstate is an error, depending on the threshold
        /// </summary>
        /// <param name="sensorState"></param>
        /// <param name="reportLevel"></param>
        /// <returns></returns>
        private bool isStateReallyAnError(string sensorState, string reportLevel)
        {
            // Compared in lower case, so "Red" and "RED" count as red; reportLevel is compared as
            // given, case included.
            switch (sensorState.ToLower())
            {
                case "green":
                    return false;

                case "yellow":
                    // Yellow counts only when reportLevel is exactly "yellow"; with reportLevel
                    // "red", a "Yellow" alarm breaks out and returns false.
                    if (reportLevel == "yellow")
                        return true;

                    // The break leads to the return false after the switch; no other case reaches
                    // it.
                    break;

                case "red":
                    return true;

                case "":
                    return true;

                case "grey":
                    return true;

                case "unknown":
                    return true;

                default:
                    // Red, grey, unknown, empty and any unlisted status all count as errors; only
                    // green, and yellow below the report level, do not.
                    return true;
            }

            return false;
        }

    }

    /// <summary>
    /// Alerts object
    /// </summary>
    public class Alerts
    {
        /// <summary>
        /// Fields start as empty strings, so an unset state is compared against string.Empty in
        /// alertIgnoredDueSource and produces the two-part string in getCheckedString.
        /// </summary>
        private string currentName = string.Empty;
        private string currentSource = string.Empty;
        private string currentState = string.Empty;

        public string CurrentName
        {
            get { return currentName; }
            set { currentName = value; }
        }

        public string CurrentSource
        {
            get { return currentSource; }
            set { currentSource = value; }
        }

        public string CurrentState
        {
            get { return currentState; }
            set { currentState = value; }
        }

        /// <summary>
        /// returns the checked string depening on state information
        /// </summary>
        /// <returns></returns>
        public string getCheckedString()
        {
            // The returned string is regex-escaped and anchored by alertIgnoredDueSource, so any
            // characters in it are matched literally.
            string returnStr = string.Empty;

            // The state part is appended only when set, giving "name/source" or
            // "name/source/state"; when filtering alarms this string must equal the alarm's
            // whole string.
            if (currentState == string.Empty)
            {
                returnStr = currentName + "/" + currentSource;
            }
            else
            {
                returnStr = currentName + "/" + currentSource + "/" + currentState;
            }
                

            return returnStr;
        }
    }
}
