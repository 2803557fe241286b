/*
 * Runs embedded PowerShell scripts through the container link to report either one VM's overall
 * and power status or the list of VMs on a server. getVMHealth resets the shared oldMessage buffer
 * and calls getDataFromScript. If the result then holds a connection, not-found, timeout or
 * PowerShell error key, it kills the PowerCLI shell, waits, and runs the script once more.
 * getDataFromScript queues the script, waits for it, parses the JSON, and grades the status with
 * isStateReallyAnError. On failures it appends a diagnosis from checkRequirements. getAvailableVMs
 * runs a list script directly and turns every error into an exception. The buffer and the
 * empty-result counter are instance state shared by these calls.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.VmWareVMHealthAgent
{
    class VmWareVmHealthFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VmWareVMHealthAgent));

        /// <summary>
        /// Report text that grows as the check runs. getVMHealth resets it, getDataFromScript and
        /// checkRequirements append to it, and getAvailableVMs replaces it with the message that
        /// getErrorMsg returns.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Counts back-to-back empty script outputs across runs on this instance. It is reset to 0
        /// by any non-empty output.
        /// </summary>
        private int emptyCount = 0;

        #region getVMHealth

        /// <summary>
        /// Builds the result in the result object passed in and puts the text of oldMessage into
        /// result.Message at the end. At most two script runs happen per call.
        /// </summary>
        public Result getVMHealth(string server, string username, string password, string vm, bool ignorePowerDown, string reportlevel, string guid, int interval, IContainerLink link, Result result)
        {
            // Measurement values are filled in only when they are missing, so a caller's existing
            // values are kept.
            if(result.MeasurementValues == null) result.MeasurementValues = new MeasurementValues(MeasurementUnit.None);

            oldMessage = new StringBuilder();
            oldMessage.AppendLine("VmWare VM Overview");
            oldMessage.AppendLine("--------------------------------------");

            #region scriptallowed
            bool powerShellOk = true;
            try
            {
                // A disallowed execution policy only adds an information value and a line of text.
                // The script is still run afterwards.
                if(!PSRequirements.AreScriptsAllowed())
                {
                    oldMessage.AppendLine("It is not allowed to execute scripts on this system, but this is required by our sensor and the PowerCLI");
                    result.addValue("scriPolErr", new ResultValue(ResultState.Information));
                }
            }
            catch(Exception ex)
            {
                log4.Error("VmWare VM scriptAll",ex);
            }
            
            #endregion

            bool powerCLIisInstalled = true;
            if(powerShellOk & powerCLIisInstalled)
            {
                result = getDataFromScript(server, username, password, vm, ignorePowerDown, reportlevel, interval, guid, link, result);
                // The retry is chosen by searching the serialized result for these key names. Any
                // value key with one of these names triggers exactly one retry.
                if(result.toJson().ToString().Contains("pConnErr") || result.toJson().ToString().Contains("vmNotFound") ||result.toJson().ToString().Contains("timeOutScript") || result.toJson().ToString().Contains("exPSError"))
                {
                    PSInitArgs psInitArgs = new PSInitArgs();
                    psInitArgs.Servername = server;
                    psInitArgs.Username = username;
                    psInitArgs.Password = PowerShellAPI.Encrypt(password);

                    // Kills the PowerCLI shell for this server and these credentials, then waits
                    // 30 seconds before the second run.
                    link.KillPowerShell(psInitArgs, ShellType.PowerCLIShell);
                    System.Threading.Thread.Sleep(30000);

                    // Both the result and the message buffer are cleared before the retry, so the
                    // first run's values and text do not reach the final result. That includes the
                    // execution-policy note added above.
                    result.Clear();
                    oldMessage = new StringBuilder();
                    oldMessage.AppendLine("VmWare VM Overview");
                    oldMessage.AppendLine("--------------------------------------");

                    result = getDataFromScript(server, username, password, vm, ignorePowerDown, reportlevel, interval, guid, link, result);
                }
            }

            result.Message = oldMessage.ToString();

            return result;
        }

        #endregion

        private Result getDataFromScript(string server, string username, string password, string vm, bool ignorePowerDown, string reportlevel, int interval, string guid, IContainerLink link, Result result)
        {
            try
            {
                // The script comes from a resource embedded in this assembly under that exact
                // name. If the name does not match, the failure is handled by the outer catch
                // below.
                byte[] psScript = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.VmWareVMHealthAgent.VmWareVMHealth.ps1"));
                Dictionary<string, object> parameter = new Dictionary<string, object>();

                PSInitArgs psInitArgs = new PSInitArgs();
                psInitArgs.Servername = server;
                psInitArgs.Username = username;
                psInitArgs.Password = PowerShellAPI.Encrypt(password);

                // A value picked from the VM list has the form "name|-|id", e.g. "web|-|vm-42"
                // gives vmName "web" and Id "vm-42". A plain name is passed on its own.
                if(vm.Contains("|-|"))
                {
                    String[] splitter = vm.Split(new string[] { "|-|" }, StringSplitOptions.None);
                    vm = splitter[0];
                    string id = splitter[1];
                    // The values are wrapped in double quotes before they are handed to the
                    // script.
                    parameter.Add("vmName", "\"" + vm + "\"");
                    parameter.Add("Id", "\"" + id + "\"");
                }
                else {
                    parameter.Add("vmName", "\"" + vm + "\"");
                }
                               
                    PSResult psResult = new PSResult();
                    psResult.WaitEvent = new ManualResetEvent(false);
                    // The queue is given 5 minutes, while the wait below lasts up to 10 minutes.
                    psResult.TimeoutInMinutes = 5;
                    

                    psResult = link.EnqueuePowerShell(guid, psScript, parameter, psInitArgs, ShellType.PowerCLIShell, psResult);

                    // A script removed from the queue yields IsMissingInformation and no message
                    // lines.
                    if(psResult.CurrentState == QueueStatus.Removed)
                    {
                        result.State = ResultState.IsMissingInformation;
                        return result;
                    }

                    // Only the Enqueued state is waited on. Any other state returned by
                    // EnqueuePowerShell leaves the result as it is.
                    if(psResult.CurrentState == QueueStatus.Enqueued)
                    {
                        // WaitAny with a single handle returns WaitTimeout if the event is not set
                        // within 600,000 ms. The state is then forced to Timeout so the branch
                        // below handles it.
                        int waitHandle = WaitHandle.WaitAny(new WaitHandle[] { psResult.WaitEvent }, 10 * 60 * 1000);

                        if(waitHandle == WaitHandle.WaitTimeout)
                        {
                            log4.Debug(" Timeout waitOne");
                            psResult.CurrentState = QueueStatus.Timeout;
                        }

                        log4.Debug("VmWare QUEUE STATE: " + psResult.CurrentState.ToString());
                        log4.Debug("VmWare Result: " + psResult.Result);

                        if(psResult.CurrentState == QueueStatus.Timeout)
                        {
                            result.State = ResultState.ExecutionFailed;
                            oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                            result.addValue("timeOutScript", new ResultValue(ResultState.ExecutionFailed));
                        }
                        else
                        {
                            string psResultResult = psResult.Result;

                            // The first two empty outputs in a row are reported only as
                            // IsMissingInformation. Counter values 0 and 1 are each incremented
                            // and the method returns. On the third empty output emptyCount is 2,
                            // so the code moves on to error handling.
                            if(string.IsNullOrEmpty(psResultResult))
                            {
                                if(emptyCount <= 1)
                                {
                                    emptyCount++;
                                    result.State = ResultState.IsMissingInformation;
                                    return result;
                                }
                            }
                            else
                            {
                                emptyCount = 0;
                            }

                            // getErrorMsg returns a two-item array holding the updated result and
                            // the message builder. Both are unpacked before the state is checked.
                            var errMessages = PScriptFuncs.getErrorMsg(psResultResult, result, oldMessage);
                            result = (Result)errMessages[0];
                            oldMessage = (StringBuilder)errMessages[1];

                            // Parsing happens only when the state after getErrorMsg is
                            // ReturnedResults. Any other state goes straight to the requirement
                            // check below.
                            if(result.State == ResultState.ReturnedResults)
                            {
                                try
                                {
                                    SimplePSObject vmInfoObj = PowerShellAPI.convertJSONToSimpleObject(psResultResult);

                                    if(result.State == ResultState.ReturnedResults)
                                    {
                                        // If the JSON cannot be turned into an object, the check
                                        // is marked failed with "exPSError", which also triggers
                                        // the retry in getVMHealth.
                                        if(vmInfoObj == null)
                                        {
                                            result.State = ResultState.ExecutionFailed;
                                            result.addValue("exPSError", new ResultValue(ResultState.ExecutionFailed));
                                            oldMessage.AppendLine("--No information via powershell available!!");
                                            var check = checkRequirements(link, guid, server, username, password, result, oldMessage);
                                            result = (Result)check[0];
                                            oldMessage = (StringBuilder)check[1];
                                        }
                                        else
                                        {
                                            // Only the first entry of the "vmInfo" array is read.
                                            // A missing key or an empty array throws, and that
                                            // exception is handled by the catch below as
                                            // "psProcessErr".
                                            JArray vmInfoArr = (JArray)(JObject.Parse(vmInfoObj.extraData.ToJsonString())["vmInfo"]);
                                            JObject vmInfo = (JObject)vmInfoArr[0];

                                            string name = (((JValue)vmInfo["Name"]).Value).ToString();

                                            // An empty name means no data. Otherwise the VM is
                                            // matched by checking whether the requested name
                                            // contains the returned name as a substring, not by
                                            // equality. A mismatch adds "vmNotFound", which
                                            // triggers the retry.
                                            if(string.IsNullOrEmpty(name))
                                            {
                                                result.State = ResultState.ExecutionFailed;
                                                result.addValue("exPSError", new ResultValue(ResultState.ExecutionFailed));
                                                oldMessage.AppendLine("--No information via powershell available!!");
                                            }
                                            else if(!vm.Contains(name))
                                            {
                                                oldMessage.AppendLine("No information for the chosen vm " + vm + " found!");
                                                result.State = ResultState.ExecutionFailed;
                                                ResultValue thresholdErrResult = new ResultValue(ResultState.ExecutionFailed);
                                                thresholdErrResult.addValue("name", vm);
                                                result.addValue("vmNotFound", thresholdErrResult);
                                            }
                                            else
                                            {
                                                string overallStatus = (((JValue)vmInfo["OverallStatus"]).Value).ToString();
                                                string powerState = (((JValue)vmInfo["PowerState"]).Value).ToString();


                                                oldMessage.AppendLine("Name: " + name);
                                                bool overallStatusError = false;
                                                bool powerError = false;
                                                // The third argument is true, so "grey", "unknown"
                                                // and any other unlisted status also count as
                                                // errors.
                                                if(isStateReallyAnError(overallStatus, reportlevel, true))
                                                {
                                                    result.State = ResultState.ExecutionFailed;
                                                    overallStatusError = true;
                                                    oldMessage.AppendLine("ERROR: Overall status is " + overallStatus);
                                                }
                                                else {
                                                    oldMessage.AppendLine("OK: Overall status is " + overallStatus);
                                                }

                                                // When the power state is not ignored, only the
                                                // exact text "PoweredOn" passes. When it is ignored,
                                                // the state is reported only as INFO.
                                                if(!ignorePowerDown)
                                                {
                                                    if(powerState != "PoweredOn")
                                                    {
                                                        powerError = true;
                                                        result.State = ResultState.ExecutionFailed;
                                                        oldMessage.AppendLine("ERROR: Power status is " + powerState);
                                                    }
                                                    else
                                                    {
                                                        oldMessage.AppendLine("OK: Power status is " + powerState);
                                                    }
                                                }
                                                else
                                                {
                                                    oldMessage.AppendLine("INFO: Power status is " + powerState);
                                                }

                                                // Records the name, both statuses and a state for
                                                // each one. ovState and powState are failures only
                                                // for the checks that failed above, and summaryState
                                                // fails if either of them failed.
                                                ResultValue vmInfoResult = new ResultValue(ResultState.Information);
                                                vmInfoResult.addValue("name", name);
                                                vmInfoResult.addValue("overallStatus", overallStatus);
                                                if(overallStatusError) vmInfoResult.addValue("ovState", ResultState.ExecutionFailed);
                                                else vmInfoResult.addValue("ovState", ResultState.ReturnedResults);

                                                vmInfoResult.addValue("powerStatus", powerState);
                                                if(powerError) vmInfoResult.addValue("powState", ResultState.ExecutionFailed);
                                                else if(!ignorePowerDown) vmInfoResult.addValue("powState", ResultState.ReturnedResults);
                                                else vmInfoResult.addValue("powState", ResultState.Information.ToString());

                                                if(powerError || overallStatusError) vmInfoResult.addValue("summaryState", ResultState.ExecutionFailed);
                                                else vmInfoResult.addValue("summaryState", ResultState.ReturnedResults);

                                                result.addValue("vmInfo", vmInfoResult);
                                            }
                                        }

                                    }
                                    
                                }
                                catch(Exception ex)
                                {
                                    // Reached when reading or casting the JSON fields throws. The
                                    // result is marked with "psProcessErr", which is not one of
                                    // the retry keys.
                                    log4.Error("VmWare VMHealth Overview  powershell handle api results", ex);
                                    oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                    result.State = ResultState.ExecutionFailed;
                                    result.addValue("psProcessErr", new ResultValue(ResultState.ExecutionFailed));

                                    var check = checkRequirements(link, guid, server, username, password, result, oldMessage);
                                    result = (Result)check[0];
                                    oldMessage = (StringBuilder)check[1];
                                }
                            }
                            else
                            {
                                // Used when getErrorMsg left a state other than ReturnedResults:
                                // the requirement test then explains why.
                                var check = checkRequirements(link, guid, server, username, password, result, oldMessage);
                                result = (Result)check[0];
                                oldMessage = (StringBuilder)check[1];
                            }
                        }
                    }
                
            }
            catch(Exception ex)
            {
                // Catches failures while loading the resource, building parameters or queueing the
                // script. It adds "exPSError" so that getVMHealth retries.
                log4.Error("VmWareHealth in powerShell funcs", ex);
                result.State = ResultState.ExecutionFailed;
                result.addValue("exPSError", new ResultValue(ResultState.ExecutionFailed));
                oldMessage.AppendLine("--No information via powershell available!!");
                var check = checkRequirements(link, guid, server, username, password, result, oldMessage);
                result = (Result)check[0];
                oldMessage = (StringBuilder)check[1];
            }

            return result;
        }
        
        #region checkRequirements
        /// <summary>
        /// This method checks and set the result-state of the Client by given parameters
        /// </summary>
        private object[] checkRequirements(IContainerLink link, string agentGuid, string server, string username, string password, Result result, StringBuilder oldMessage)
        {
            // Runs the VMware requirement test and returns a two-item array of the result and the
            // message. Callers unpack both. It fails the result only when a requirement is not
            // met. Otherwise it leaves the state alone and just adds an explanation under
            // "reqTestInfo".
            object[] returner = new object[2];
            RequirementsResult reqResult = PSRequirements.testForVMwareRequirements(link, agentGuid, server, username, password);
            ResultValue errorResult = new ResultValue();
            // Every failed requirement flag adds its own value and line, so several can appear
            // together. The script policy is stored here as "scriptExecErr", not "scriPolErr".
            if(!reqResult.Fullfilled)
            {
                result.State = ResultState.ExecutionFailed;
                oldMessage.AppendLine();
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");
                if(reqResult.ScriptExecutionErr)
                {
                    errorResult.addValue("scriptExecErr", new ResultValue(ResultState.Information));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }
                if(reqResult.CredentialErr)
                {
                    errorResult.addValue("credErr", new ResultValue(ResultState.ExecutionFailed));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                }
                if(reqResult.RemoteHostNotAvailable)
                {
                    errorResult.addValue("hostNotAvail", new ResultValue(ResultState.ExecutionFailed));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! This can be a temporarly issue, but if this problem persists, please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");
                }
                if(reqResult.AddInsNotLoadedOrFound)
                {
                    errorResult.addValue("modNotAvail", new ResultValue(ResultState.ExecutionFailed));
                    oldMessage.AppendLine("--ERROR: The powercli commands were not available! Please make sure that this sensor is created on an system with powercli installed. Please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");
                }
                if(reqResult.UnknownError)
                {
                    errorResult.addValue("unknown", new ResultValue(ResultState.ExecutionFailed));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an system with powercli installed. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }
                result.addValue("reqTestInfo", errorResult);
            }
            else if(reqResult.ScriptExecutionErr)
            {
                // Requirements are met but scripts are disallowed, so only an information note is
                // added and the state is left unchanged.
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");
                errorResult.addValue("scriPolErr", new ResultValue(ResultState.Information));
                oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                result.addValue("reqTestInfo", errorResult);
            }
            else
            {
                // Every requirement passed, so the text lists possible reasons for the earlier
                // failure without changing the state.
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");
                errorResult.addValue("successfull", new ResultValue(ResultState.Information));
                oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other VMware related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                result.addValue("reqTestInfo", errorResult);
            }
            returner[0] = result;
            returner[1] = oldMessage;

            return returner;
        }
        #endregion

        #region getAvailableVMs
        /// <summary>
        /// Returns VM keys of the form "name|-|id" mapped to their power state, or throws. This
        /// code never returns an error value.
        /// </summary>
        public Dictionary<string, string> getAvailableVMs(string server, string username, string password, string guid, IContainerLink link)
        {
            Dictionary<string, string> availableVmList = new Dictionary<string, string>();

            try
            {
                var script = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.VmWareVMHealthAgent.VmWareVMHealth_getList.ps1"));
                var Parameter = new Dictionary<string, object>()
                {
                    {"server", server},
                    {"username", username},
                    {"password", PowerShellAPI.Encrypt(password)}
                };

                PSResult psResult = new PSResult();
                // The script runs directly, not through the queue, and anything other than
                // Completed is treated as a failure right away.
                psResult = link.DirectPowerShell(guid, script, Parameter, psResult);

                if(psResult.CurrentState != QueueStatus.Completed)
                {
                    log4.Error("VmWareVMHealth getRemoteData failed PSResult, " + psResult.Result);
                    throw new Exception("Could not read information from powershell");
                }
                Result results = new Result("", -1, "");
                StringBuilder sb = new StringBuilder();
                // Error text found by getErrorMsg lands in the shared oldMessage field. Any
                // non-empty text is thrown as a CustomAttributeFormatException, so the caller sees
                // that text.
                var errMessages = PScriptFuncs.getErrorMsg(psResult.Result, results, sb);
                results = (Result)errMessages[0];
                oldMessage = (StringBuilder)errMessages[1];

                if(oldMessage.ToString() != string.Empty)
                {
                    throw new CustomAttributeFormatException(oldMessage.ToString());
                }
                SimplePSObject psObj = PowerShellAPI.convertJSONToSimpleObject(psResult.Result);

                // If the output cannot be converted, no exception is raised and the dictionary
                // comes back empty.
                if(psObj != null)
                {
                    JArray vmInfoArr = (JArray)(JObject.Parse(psObj.extraData.ToJsonString())["vmInfo"]);

                    if(vmInfoArr.Count == 0)
                    {
                        throw new Exception("No VMs found!");
                    }

                    foreach(var item in vmInfoArr)
                    {
                        JObject vmInfo = (JObject)item;

                        string name = (((JValue)vmInfo["Name"]).Value).ToString();
                        string powerState = (((JValue)vmInfo["PowerState"]).Value).ToString();
                        string vmId = (((JValue)vmInfo["Id"]).Value).ToString();

                        // Dictionary.Add throws on a duplicate key, and that exception is turned
                        // into the generic error below.
                        availableVmList.Add(name + "|-|" + vmId, powerState);
                    }
                }
            }
            catch(CustomAttributeFormatException ex)
            {
                // Only this exception type keeps its message. Every other failure is swapped for
                // one fixed message after it is logged.
                throw ex;
            }
            catch(Exception ex)
            {
                log4.Error("VmWareVMHealth in powerShell funcs --list", ex);
                throw new Exception("--No information via powershell available!!");
            }
            return availableVmList;
        }

        #endregion

        #region isStateReallyAnError
        /// <summary>
        /// Maps a status colour to an error flag. "red" and the empty string are always errors, and
        /// "green" never is. "yellow" is an error only when reportLevel is exactly "yellow". Any
        /// other value depends on reportGreyError.
        /// </summary>
        private bool isStateReallyAnError(string sensorState, string reportLevel, bool reportGreyError)
        {
            // Only the status is lower-cased: "RED" matches "red", but reportLevel is still
            // compared as written.
            switch(sensorState.ToLower())
            {
                case "green":
                    return false;
                case "yellow":
                    // A yellow status with any other report level breaks out of the switch and
                    // ends up returning false.
                    if(reportLevel == "yellow")
                        return true;
                    break;
                case "red":
                    return true;
                case "":
                    return true;
                case "grey":
                case "unknown":
                default:
                    if(reportGreyError)
                        return true;
                    else
                        return false;
            }
            return false;
        }
        #endregion
    }
}
