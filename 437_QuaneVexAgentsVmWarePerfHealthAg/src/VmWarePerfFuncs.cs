/*
 * Reads the average CPU or memory usage of a VMware host or VM by running an embedded PowerShell
 * script through the container link, and turns the JSON it returns into a Result with a state,
 * values and a text message. getPerfHealth writes the message header, calls getDataFromScript, and
 * if certain error keys show up it kills the shell, waits and runs the script once more.
 * getDataFromScript queues the script, waits for it, averages the probe values and checks them
 * against the limit. On failure it calls checkRequirements to append diagnostics. The oldMessage
 * field is the message builder these methods share, and getAvailableHosts and getAvailableVMs
 * build the name lists used to pick a target.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.PowerShell.API;
using QuaneVex.DataTypes.PowerShell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using QuaneVex.Agents.PScriptAgent;
namespace QuaneVex.Agents.VmWarePerfHealthAgent
{
    class VmWarePerfFuncs
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(VmWarePerfHealthAgent));
        /// <summary>
        /// Message text built up over one check; getPerfHealth replaces it at the start of each
        /// call and on retry, the helpers append to it, and the host and VM list methods overwrite
        /// it with their parsed error text.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        public VmWarePerfFuncs() { }


        /// <summary>
        /// Gets the actual CPU or RAM usages of the VMWare machine
        /// </summary>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="machine"></param>
        /// <param name="isHost"></param>
        /// <param name="type"></param>
        /// <param name="interval"></param>
        /// <param name="maxUsage"></param>
        /// <param name="guid"></param>
        /// <param name="link"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public Result getPerfHealth(string server, string username, string password, string machine, bool isHost, string type, int interval, int maxUsage, string guid, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {
            // Starts with a fresh builder so text from an earlier check on this instance does not
            // leak into this one's message.
            oldMessage = new StringBuilder();

            // The measurement holder is created only once per Result, using maxUsage as its limit
            // and percent as its unit; a Result passed back in keeps its existing one.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(maxUsage, MeasurementUnit.Percent);
            }
            // The header depends on type and isHost: "cpu" and "ram" get host or VM titles, and
            // any other type gets the generic PERF title.
            switch (type)
            {
                case "cpu":
                    if (isHost)
                        oldMessage.AppendLine("VmWare Host CPU Overview");
                    else
                        oldMessage.AppendLine("VmWare VM CPU Overview");
                    break;
                case "ram":
                    if (isHost)
                        oldMessage.AppendLine("VmWare Host RAM Overview");
                    else
                        oldMessage.AppendLine("VmWare VM RAM Overview");
                    break;
                default:
                    oldMessage.AppendLine("VmWare PERF Overview");
                    break;
            }
            oldMessage.AppendLine("--------------------------------------");

            bool scriptsAllowed = true;
            try
            {
                // A disallowed execution policy only adds an info line and the scriPolErr value;
                // the script is still run afterwards. Exceptions from the check are logged and
                // ignored.
                if (!PSRequirements.AreScriptsAllowed())
                {
                    oldMessage.AppendLine("It is not allowed to execute scripts on this system, but this is required by our sensor and the PowerCLI");
                    result.addValue("scriPolErr", new ResultValue(ResultState.Info));
                }
            }
            catch (Exception ex)
            {
                log4.Error("VmWare Perf scriptAll", ex);
            }
            bool extensionPowerCLiAvailable = true;
            if (scriptsAllowed && extensionPowerCLiAvailable)
            {
                result = getDataFromScript(server, username, password, machine, isHost, type, interval, maxUsage, guid, link, result);

                // The serialized Result is searched for any of these four key names as plain
                // substrings. A match on any one of them triggers a single retry; the second
                // outcome is kept as it is.
                if (result.toJson().ToString().Contains("pConnErr") || result.toJson().ToString().Contains("hostNotFound") || result.toJson().ToString().Contains("timeOutScript") || result.toJson().ToString().Contains("exPSError"))
                {
                    PSInitArgs initArgs = new PSInitArgs();
                    initArgs.Servername = server;
                    initArgs.Username = username;
                    initArgs.Password = PowerShellAPI.Encrypt(password);
                    // Kills the shell that was created for this server, user and shell type, so
                    // that the retry gets a new session instead of the failed one.
                    link.KillPowerShell(initArgs, ShellType.VmWarePERFHealth);
                    // Waits 30 seconds after the kill before retrying; this blocks the calling
                    // thread.
                    Thread.Sleep(30000);
                    // The first attempt's state and values are cleared, so only the retry's
                    // outcome is reported.
                    result.Clear();
                    oldMessage = new StringBuilder();
                    // The builder was replaced just above, so the same header is written again
                    // before the retry appends its own lines.
                    switch (type)
                    {
                        case "cpu":
                            if (isHost)
                                oldMessage.AppendLine("VmWare Host CPU Overview");
                            else
                                oldMessage.AppendLine("VmWare VM CPU Overview");
                            break;
                        case "ram":
                            if (isHost)
                                oldMessage.AppendLine("VmWare Host RAM Overview");
                            else
                                oldMessage.AppendLine("VmWare VM RAM Overview");
                            break;
                        default:
                            oldMessage.AppendLine("VmWare PERF Overview");
                            break;
                    }
                    oldMessage.AppendLine("--------------------------------------");
                    
                    result = getDataFromScript(server, username, password, machine, isHost, type, interval, maxUsage, guid, link, result);
                }
            }

            // The message is set only here, so early returns inside getDataFromScript still end up
            // with the header and any lines added so far.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Counts back-to-back empty script outputs. The first two are reported as a bare Error
        /// with no further checks (0→1, 1→2); from the third on, the empty output goes through
        /// error parsing. Any non-empty output resets the count to 0.
        /// </summary>
        private int emptyCount = 0;
        private Result getDataFromScript(string server, string username, string password, string machine, bool isHost, string type, int interval, int maxusage, string guid, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {
            try
            {
                // Picks the vSphere counter name for the script; any type other than "cpu" or
                // "ram" falls back to the CPU counter.
                string stat = "cpu.usage.average";
                switch (type)
                {
                    case "cpu":
                        stat = "cpu.usage.average";
                        break;
                    case "ram":
                        stat = "mem.usage.average";
                        break;
                }

                byte[] script = null;

                // The script is loaded from an embedded resource in this assembly, so the resource
                // name must match the name the .ps1 file is embedded under.
                script = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.VmWarePerfHealthAgent.VmWarePerfCount.ps1"));


                Dictionary<string, object> args = new Dictionary<string, object>();
                PSInitArgs init = new PSInitArgs();
                init.Servername = server;
                init.Username = username;
                // The password is encrypted before it is handed to the link together with the
                // server and user that identify the shell session.
                init.Password = PowerShellAPI.Encrypt(password);

                args.Add("interval", interval);
                // isHost is passed to the script as the integer 1 or 0, not as a boolean.
                if (isHost) args.Add("isHost", 1);
                else args.Add("isHost", 0);
                args.Add("stat", stat);
                args.Add("name", machine);

                PSResult psResult = new PSResult();
                psResult.WaitEvent = new ManualResetEvent(false);
                psResult.TimeoutInMinutes = 5;
                // The queued call returns the PSResult that is used from here on. Its WaitEvent is
                // what the wait below blocks on.
                psResult = link.EnqueuePowerShell(guid, script, args, init, ShellType.VmWarePERFHealth, psResult);

                // A runtime error on enqueue returns Error straight away, with no message line and
                // no requirements test.
                if (psResult.CurrentState == QueueStatus.RuntimeError)
                {
                    result.State = ResultState.Error;
                    return result;
                }
                // Only an InProgress state is waited on. Any state other than RuntimeError or
                // InProgress goes to the final else branch, which reports no PowerShell
                // information.
                if (psResult.CurrentState == QueueStatus.InProgress)
                {
                    // Waits up to 10 × 60 × 1000 = 600000 ms (10 minutes) for the event. On
                    // timeout the state is forced to TimeoutError so the branch below handles it.
                    if (WaitHandle.WaitAny(new WaitHandle[] { psResult.WaitEvent }, 10 * 60 * 1000) == WaitHandle.WaitTimeout)
                    {
                        log4.Debug(" Timeout waitOne");
                        psResult.CurrentState = QueueStatus.TimeoutError;
                    }
                    log4.Debug("VmWare QUEUE STATE: " + psResult.CurrentState.ToString());
                    log4.Debug("VmWare Result: " + psResult.Result);
                    if (psResult.CurrentState == QueueStatus.TimeoutError)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                        // timeOutScript is one of the keys getPerfHealth looks for when deciding
                        // whether to retry.
                        result.addValue("timeOutScript", new ResultValue(ResultState.Critical));
                    }
                    else
                    {

                        string output = psResult.Result;
                        if (string.IsNullOrEmpty(output))
                        {
                            if (emptyCount <= 1)
                            {
                                emptyCount++;
                                result.State = ResultState.Error;
                                return result;
                            }
                        }
                        else
                            emptyCount = 0;

                        // The error parser returns an array of the updated Result and builder, and
                        // both are taken back. Data is parsed only if the state is still OK
                        // afterwards.
                        object[] handleError = PScriptFuncs.getErrorMsg(output, result, oldMessage);
                        result = (Result)handleError[0];
                        oldMessage = (StringBuilder)handleError[1];
                        if (result.State == ResultState.OK)
                        {
                            try
                            {
                                // A null object means the output could not be turned into a
                                // PowerShell object. That is reported as exPSError, which also
                                // triggers the retry, and is followed by the requirements test.
                                SimplePSObject psobject = PowerShellAPI.convertJSONToSimpleObject(output);

                                if (result.State == ResultState.OK)
                                {
                                    if (psobject == null)
                                    {
                                        result.State = ResultState.Critical;
                                        result.addValue("exPSError", new ResultValue(ResultState.Critical));
                                        oldMessage.AppendLine("--No information via powershell available!!");

                                        object[] checkreq = (checkRequirements(link, guid, server, username, password, result, oldMessage));
                                        result = (Result)checkreq[0];
                                        oldMessage = (StringBuilder)checkreq[1];
                                    }
                                    else
                                    {


                                        // extraData is serialized and parsed again to reach the
                                        // "statInfos" array. A missing key casts to null and is
                                        // swapped for an empty array on the next line, so that
                                        // case reaches the no-values branch.
                                        var statInfos = (JArray)JObject.Parse(psobject.extraData.ToJsonString())["statInfos"];
                                        if (statInfos == null) statInfos = new JArray();
                                        // An empty probe list is Critical. The value key is
                                        // noMemStat for "ram" and noCpuStat for "cpu" or any other
                                        // type.
                                        if (statInfos.Count == 0)
                                        {
                                            result.State = ResultState.Critical;
                                            switch (type)
                                            {
                                                case "cpu":
                                                    oldMessage.AppendLine("No values for cpu available!");
                                                    result.addValue("noCpuStat", new ResultValue(ResultState.Critical));
                                                    break;
                                                case "ram":
                                                    result.addValue("noMemStat", new ResultValue(ResultState.Critical));
                                                    oldMessage.AppendLine("No value for memory available!");
                                                    break;
                                                default:
                                                    oldMessage.AppendLine("No values for cpu available!");
                                                    result.addValue("noCpuStat", new ResultValue(ResultState.Critical));
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            double value = 0;
                                            string unit = string.Empty;
                                            // A lone probe with both probe and Unit empty is
                                            // treated as no data; see ifAtLeastOneValidObject.
                                            if (!ifAtLeastOneValidObject(statInfos))
                                            {
                                                result.State = ResultState.Critical;
                                                result.addValue("exPSError", new ResultValue(ResultState.Critical));
                                                oldMessage.AppendLine("--No information via powershell available!!");
                                            }
                                            else
                                            {
                                                // Each element must have "probe" and "Unit" values.
                                                // A missing one throws inside this try and lands in
                                                // the processing-error catch below.
                                                foreach (JObject current in statInfos)
                                                {
                                                    string valueString = ((JValue)current["probe"]).Value.ToString();
                                                    // double.Parse("0,12") yields 12 when the current
                                                    // culture treats the comma as a group separator, and
                                                    // 0.12 when the comma is the decimal mark. Only in
                                                    // the second case are dots turned into commas, so
                                                    // "23.5" becomes "23,5" and parses to 23.5.
                                                    if ((double.Parse("0,12")!=12)&&valueString.Contains("."))
                                                        valueString = valueString.Replace('.', ',');
                                                    double valueInfo = double.Parse(valueString);
                                                    // The unit is overwritten on each pass, so the
                                                    // reported unit is that of the last probe.
                                                    unit = ((JValue)current["Unit"]).Value.ToString();
                                                    value += valueInfo;

                                                }
                                                // The mean is rounded to one decimal. For example,
                                                // probes 10, 20.5 and 30 sum to 60.5, and 60.5 / 3 =
                                                // 20.166… rounds to 20.2.
                                                value = Math.Round(value / statInfos.Count, 1);
                                                ResultValue OK = null;
                                                // The comparison is strict: with maxusage 80, an
                                                // average of 80.0 is OK and 80.1 is Critical. The OK
                                                // branch does not set result.State, so it stays OK.
                                                if (value > maxusage)
                                                {
                                                    OK = new ResultValue(ResultState.Critical);
                                                    oldMessage.AppendLine("ERROR: Average usage is: " + value.ToString() + " " + unit);
                                                    result.State = ResultState.Critical;
                                                }
                                                else
                                                {
                                                    OK = new ResultValue(ResultState.OK);
                                                    oldMessage.AppendLine("OK: Average usage is: " + value.ToString() + " " + unit);
                                                }
                                                // The measurement name follows type, and unknown
                                                // types are recorded as CPU usage, the same as the
                                                // counter fallback above.
                                                switch (type)
                                                {
                                                    case "cpu":
                                                        result.MeasurementValues.setValue("CPU Usage", value);
                                                        break;
                                                    case "ram":
                                                        result.MeasurementValues.setValue("RAM Usage", value);
                                                        break;
                                                    default:
                                                        result.MeasurementValues.setValue("CPU Usage", value);
                                                        break;
                                                }

                                                // perfInfo carries the average and unit under the
                                                // same state that was used for the message line.
                                                OK.addValue("avgVal", value);
                                                OK.addValue("unit", unit);
                                                result.addValue("perfInfo", OK);

                                                // probeInfo records how many probes the average came
                                                // from; it is informational only.
                                                ResultValue probes = new ResultValue(ResultState.Info);
                                                probes.addValue("probes", statInfos.Count);
                                                result.addValue("probeInfo", probes);
                                                oldMessage.AppendLine();
                                                oldMessage.AppendLine("This value was generated from " + statInfos.Count.ToString() + " probes!");
                                            }
                                        }
                                    }
                                }


                            }
                            catch (Exception ex)
                            {
                                log4.Error("VmWare Snapshot Overview  powershell handle api results", ex);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.Critical;
                                result.addValue("psProcessErr", new ResultValue(ResultState.Critical));
                                object[] checkreq = (checkRequirements(link, guid, server, username, password, result, oldMessage));
                                result = (Result)checkreq[0];
                                oldMessage = (StringBuilder)checkreq[1];
                            }
                        }
                        else
                        {
                            object[] checkreq = (checkRequirements(link, guid, server, username, password, result, oldMessage));
                            result = (Result)checkreq[0];
                            oldMessage = (StringBuilder)checkreq[1];
                        }
                    }
                }
                else
                {
                    // Reached for any queue state other than RuntimeError or InProgress. It is
                    // reported like a missing object, with exPSError and the requirements test.
                    result.State = ResultState.Critical;
                    result.addValue("exPSError", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--No information via powershell available!!");
                    object[] checkreq = (checkRequirements(link, guid, server, username, password, result, oldMessage));
                    result = (Result)checkreq[0];
                    oldMessage = (StringBuilder)checkreq[1];
                }
            }
            catch (Exception ex)
            {
                log4.Error("VmWarePerfHealth in powerShell funcs", ex);
                result.State = ResultState.Critical;
                result.addValue("exPSError", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("--No information via powershell available!!");
                object[] checkreq = (checkRequirements(link, guid, server, username, password, result, oldMessage));
                result = (Result)checkreq[0];
                oldMessage = (StringBuilder)checkreq[1];
            }
            return result;
        }

        /// <summary>
        /// Runs the VMware requirements test and appends a diagnostics section. It returns an array
        /// of the Result and the builder, and callers take both back from it. The builder is the
        /// same instance that was passed in.
        /// </summary>
        private object[] checkRequirements(QuaneVex.Agent.ContainerLink.IContainerLink link, string agentGuid, string server, string username, string password, Result result, StringBuilder oldMessage)
        {
            object[] o = new object[2];
            RequirementsResult requirementsResult = PSRequirements.testForVMwareRequirements(link, agentGuid, server, username, password);
            // infoValue gathers one flag per detected problem. Several flags can be set together,
            // and it is stored once under reqTestInfo.
            ResultValue infoValue = new ResultValue();
            // When the test fails, the state is forced to Critical. Each failure flag adds its own
            // key and message line, and only the script-policy flag is Info.
            if (!requirementsResult.Fullfilled)
            {
                result.State = ResultState.Critical;

                oldMessage.AppendLine();
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");

                if (requirementsResult.ScriptExecutionErr)
                {
                    infoValue.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }
                if (requirementsResult.CredentialErr)
                {
                    infoValue.addValue("credErr", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                }
                if (requirementsResult.RemoteHostNotAvailable)
                {
                    infoValue.addValue("hostNotAvail", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! This can be a temporarly issue, but if this problem persists, please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");
                }
                if (requirementsResult.AddInsNotLoadedOrFound)
                {
                    infoValue.addValue("modNotAvail", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: The powercli commands were not available! Please make sure that this sensor is created on an system with powercli installed. Please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");
                }
                if (requirementsResult.UnknownError)
                {
                    infoValue.addValue("unknown", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an system with powercli installed. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }

                result.addValue("reqTestInfo", infoValue);

            }
            else
            {
                if (requirementsResult.ScriptExecutionErr)
                {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    infoValue.addValue("scriPolErr", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                    result.addValue("reqTestInfo", infoValue);
                }
                else
                {

                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    infoValue.addValue("successfull", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                    oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other VMware related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                    oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                    result.addValue("reqTestInfo", infoValue);
                }
            }
            o[0] = result;
            o[1] = oldMessage;
            return o;
        }

        /// <summary>
        /// Returns false only when the array has exactly one element and both its "probe" and
        /// "Unit" values are empty strings. Arrays of two or more elements, and any exception such
        /// as a missing key, leave the result true.
        /// </summary>
        private bool ifAtLeastOneValidObject(JArray arr)
        {
            bool result = true;
            try
            {
                // Only a single probe is inspected, because more than one element is accepted
                // without checking.
                if (arr.Count == 1)
                {
                    JObject current = (JObject)arr[0];
                    string valueString = ((JValue)current["probe"]).Value.ToString();
                    string unit = ((JValue)current["Unit"]).Value.ToString();
                    if (string.IsNullOrEmpty(valueString) && string.IsNullOrEmpty(unit))
                        result = false;
                }
            }
            catch (Exception)
            {

            }
            return result;
        }

        /// <summary>
        /// This function reads all available hosts or vms names for this server connection
        /// </summary>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public Dictionary<string, string> getRemoteItems(string server, string username, string password, bool isHost, string type, string guid, int interval, QuaneVex.Agent.ContainerLink.IContainerLink link)
        {
            if (isHost)
            {
                return getAvailableHosts(server, username, password, guid, link);
            }
            else
            {
                return getAvailableVMs(server, username, password, guid, interval, link);
            }
        }

        /// <summary>
        /// Returns host name mapped to overall status, as read by an embedded list script run
        /// directly through the link instead of the queue.
        /// </summary>
        public Dictionary<string, string> getAvailableHosts(string server, string username, string password, string guid, QuaneVex.Agent.ContainerLink.IContainerLink link)
        {
            Dictionary<string, string> hosts = new Dictionary<string, string>();
            try
            {
                Dictionary<string, object> args = new Dictionary<string, object>();
                args.Add("server", server);
                args.Add("username", username);
                // Credentials go to the script as arguments, with the password encrypted, and no
                // PSInitArgs is used here.
                args.Add("password", PowerShellAPI.Encrypt(password));

                byte[] script = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.VmWarePerfHealthAgent.VmWareHostHealth_getList.ps1"));
                PSResult psResult = new PSResult();
                psResult = link.DirectPowerShell(guid, script, args, psResult);


                // Anything other than Finished is logged and raised as a general exception, which
                // the catch below logs again and rethrows.
                if (psResult.CurrentState != QueueStatus.Finished)
                {
                    log4.Error("VmWarePerfHealth getRemoteData failed PSResult, " + psResult.Result);
                    throw new Exception("Could not read information from powershell");
                }
                // A throwaway Result is passed only to satisfy the error parser. Any text it
                // writes to the builder counts as an error.
                Result handleResult = new Result("", -1, "");
                StringBuilder builder = new StringBuilder();
                object[] OError = PScriptFuncs.getErrorMsg(psResult.Result, handleResult, builder);
                handleResult = (Result)OError[0];
                // This overwrites the shared message field with the parser's builder.
                oldMessage = (StringBuilder)OError[1];
                if (oldMessage.ToString() != String.Empty)
                {
                    // The parsed error text is thrown as a CustomAttributeFormatException. That
                    // type is rethrown by the first catch without logging, so the caller gets the
                    // script's own error text.
                    throw new CustomAttributeFormatException(oldMessage.ToString());
                }

                SimplePSObject psobject = PowerShellAPI.convertJSONToSimpleObject(psResult.Result);
                // A null parsed object is not an error here; the method then returns an empty
                // dictionary.
                if (psobject != null)
                {
                    var hostsArr = (JArray)JObject.Parse(psobject.extraData.ToJsonString())["Hosts"];
                    // A missing "Hosts" key gives a null array, so Count throws; this is logged
                    // and rethrown by the general catch.
                    if (hostsArr.Count == 0)
                    {
                        throw new Exception("No Hosts found!");
                    }

                    foreach (Newtonsoft.Json.Linq.JToken child in hostsArr)
                    {
                        JObject o = (JObject)child;

                        string hostTitle = ((JValue)o["Name"]).Value.ToString();
                        string hostStatus = ((JValue)o["OverallStatus"]).Value.ToString();
                        // Dictionary.Add throws on a duplicate host name, and the whole listing
                        // then fails through the general catch.
                        hosts.Add(hostTitle, hostStatus);
                    }
                }

            }
            catch (CustomAttributeFormatException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                log4.Error("VmWarePerfHealth in powerShell funcs --list", ex);
                throw ex;
            }
            return hosts;
        }

        /// <summary>
        /// Works like getAvailableHosts but runs the VM list script and maps each VM name to its
        /// PowerState, read from the "vmInfo" array.
        /// </summary>
        public Dictionary<string, string> getAvailableVMs(string server, string username, string password, string guid, int interval, QuaneVex.Agent.ContainerLink.IContainerLink link)
        {
            Dictionary<string, string> Vms = new Dictionary<string, string>();
            try
            {

                Dictionary<string, object> args = new Dictionary<string, object>();
                args.Add("server", server);
                args.Add("username", username);
                args.Add("password", PowerShellAPI.Encrypt(password));
                byte[] script = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.VmWarePerfHealthAgent.VmWareVMHealth_getList.ps1"));
                PSResult psResult = new PSResult();
                psResult = link.DirectPowerShell(guid, script, args, psResult);
                if (psResult.CurrentState != QueueStatus.Finished)
                {
                    log4.Error("VmWarePerfHealth getRemoteData failed PSResult, " + psResult.Result);
                    throw new Exception("Could not read information from powershell");
                }

                Result handleResult = new Result("", -1, "");
                StringBuilder builder = new StringBuilder();
                object[] OError = PScriptFuncs.getErrorMsg(psResult.Result, handleResult, builder);
                handleResult = (Result)OError[0];
                oldMessage = (StringBuilder)OError[1];
                // Here the parsed error text is thrown as a plain Exception. The catch below logs
                // it and then replaces it.
                if (oldMessage.ToString() != String.Empty)
                {
                    throw new Exception(oldMessage.ToString());
                }

                SimplePSObject psobject = PowerShellAPI.convertJSONToSimpleObject(psResult.Result);
                if (psobject != null)
                {
                    var vmsArr = (JArray)JObject.Parse(psobject.extraData.ToJsonString())["vmInfo"];
                    if (vmsArr.Count == 0)
                    {
                        throw new Exception("No VMs found!");
                    }

                    foreach (Newtonsoft.Json.Linq.JToken child in vmsArr)
                    {
                        JObject o = (JObject)child;

                        string vmTitle = ((JValue)o["Name"]).Value.ToString();
                        string vmStatus = ((JValue)o["PowerState"]).Value.ToString();
                        // A duplicate VM name makes Add throw, which fails the whole listing.
                        Vms.Add(vmTitle, vmStatus);
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("VmWarePerfHealth in powerShell funcs --list", ex);
                throw new Exception("--No information via powershell available!!");
            }
            return Vms;
        }
    }
}
