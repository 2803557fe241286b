/*
 * Checks the usage and state of one VMware datastore by running an embedded PowerShell script
 * through the container link, and separately lists the datastores a server offers.
 * getDatastoreHealth resets the shared message buffer, ensures measurement values exist and calls
 * getDataFromScript. If the result holds one of several error keys, it kills the VMware shell,
 * waits 30 seconds and runs the script once more. getDataFromScript queues the script, waits for
 * it, checks for script errors, parses the JSON and compares the used percentage with maxUsage,
 * calling checkRequirements on failure paths. The oldMessage field is shared by these methods and
 * becomes result.Message at the end, while emptyCount carries over between runs on the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Agents.PScriptAgent;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;
using QuaneVex.PowerShell.API;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.Agents.Helpers.Windows;
using System.Threading;
using log4net;
namespace QuaneVex.Agents.VmWareDataStoreHealthAgent
{
    class DataStoreHealthFuncs
    {
        /// <summary>
        /// Message buffer shared by all methods here: getDataFromScript and checkRequirements
        /// append to it, and getDatastoreHealth copies it into result.Message. It is replaced, not
        /// appended to, whenever an error check or requirement check returns a builder.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VmWareDataStoreHealthAgent));
        
        /// <summary>
        /// Counts consecutive empty script outputs on this instance and is set back to 0 by any
        /// non-empty output. Because the agent keeps one instance in a field, the count survives
        /// from one execution to the next.
        /// </summary>
        private int emptyCount = 0;
        /// <summary>
        /// maxUsage is the highest allowed used percentage, and checkState makes a non-available
        /// datastore an error. The returned Result is the one passed in, or the one
        /// getDataFromScript hands back, with Message set from oldMessage.
        /// </summary>
        public Result getDatastoreHealth(string server, string user, string password,string dsName,int maxUsage,bool checkState,string guid,int interval, IContainerLink link,Result result)
        {
            //change it to stringbuilder so that it doesn't repeat on the second time
            oldMessage = new StringBuilder();
            //important use same mvalues as before
            if (result.MeasurementValues == null)
            {
                // Created only on the first run, with maxUsage as a double limit in percent (90
                // becomes 90.0). The "Free" value is set on it further down after a successful
                // evaluation.
                result.MeasurementValues = new MeasurementValues(Convert.ToDouble(maxUsage), QuaneVex.DataTypes.Enums.MeasurementUnit.Prozent);
            }
            oldMessage.AppendLine("VmWare Datastore Overview");
            oldMessage.AppendLine("--------------------------------------");
            //check requirements script allowed
            bool scriptsAllowed = true;
            // A disallowed execution policy only adds a warning value and a message line. An
            // exception from the policy check is logged, and in both cases the script still runs.
            try
            {
                if (!PSRequirements.AreScriptsAllowed())
                {
                    oldMessage.AppendLine("It is not allowed to execute scripts on this system, but this is required by our sensor and the PowerCLI");
                    result.addValue("scriPolErr", new ResultValue(ResultState.WARNING));
                }
            }
            catch(Exception ex)
            {
                log4.Error("VmWare  DataStore scriptAll", ex);
            }
            bool dllFound = true;
            if (scriptsAllowed && dllFound)
            {
                result = getDataFromScript(server, user, password,interval, dsName,maxUsage,checkState, guid,link, result);
                // The serialized result is searched for error keys, such as timeOutScript or
                // exPSError, that getDataFromScript adds on failure. A match leads to exactly one
                // retry, and whatever the second run produces is kept even if it fails again.
                if (result.toJson().ToString().Contains("pConnErr") || result.toJson().ToString().Contains("hostNotFound") || result.toJson().ToString().Contains("timeOutScript") || result.toJson().ToString().Contains("exPSError"))
                {
                    PSInitArgs killProc = new PSInitArgs();
                    killProc.Servername = server;
                    killProc.Username = user;
                    // The password is encrypted the same way as in the enqueue call, so the kill
                    // request carries the same server, user and password form.
                    killProc.Password = PowerShellAPI.Encrypt(password);
                    link.KillPowerShell(killProc, ShellType.VMWare);
                    //sleep a bit to simulate the restart
                    Thread.Sleep(30000);
                    //reset and restart
                    result.Clear();
                    // The message buffer is rebuilt with the header because result.Clear only
                    // resets the result. Without this, the second run's text would follow the
                    // first run's error lines.
                    oldMessage = new StringBuilder();
                    oldMessage.AppendLine("VmWare Datastore Overview");
                    oldMessage.AppendLine("--------------------------------------");
                    result = getDataFromScript(server, user, password,interval, dsName , maxUsage, checkState, guid, link, result);
                }
            }
            // The message includes any requirement-test section that checkRequirements appended
            // during the script run or the retry.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Loads the embedded script and passes the datastore name, plus an id when present, as
        /// quoted arguments. It queues the script with a 5-minute timeout and blocks on its wait
        /// event for up to 10 minutes, then evaluates the JSON output. Each failure path sets
        /// ERROR, adds a value key and appends a requirement-test section; exceptions anywhere end
        /// in the outer catch.
        /// </summary>
        private Result getDataFromScript(string server, string username, string password, int interval, string dsName, int maxUsage, bool checkState, string guid, IContainerLink link,Result result)
        {
            try
            {
                
                byte[] scriptToExecute = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.VmWareDataStoreHealthAgent.VmWareDatastoreHealth.ps1"));
                Dictionary<string, object> garg = new Dictionary<string, object>();
                PSInitArgs psarg = new PSInitArgs();
                psarg.Servername = server;
                psarg.Username = username;
                psarg.Password = PowerShellAPI.Encrypt(password);
                // A dsName picked from the list that getAvailableDatastores builds has the form
                // "name||id". For example, "store1||abc" gives dname "\"store1\"" and Id
                // "\"abc\"". dsName keeps only the name part, so the later comparison with the
                // returned Name uses the plain name.
                if (dsName.Contains("||"))
                {
                    // The Contains check guarantees at least two parts, so split[1] exists; any
                    // parts after a second "||" are ignored.
                    var split = dsName.Split(new string[] { "||" }, StringSplitOptions.None);
                    dsName = split[0];
                    var id = split[1];
                    garg.Add("dname","\"" + dsName + "\"" );
                    garg.Add("Id","\"" + id + "\"" );
                }
                else
                {
                    garg.Add("dname","\"" + dsName + "\"" );
                }
                PSResult pres = new PSResult();
                // The WaitAny call below blocks on this event; it starts unsignaled.
                pres.WaitEvent = new ManualResetEvent(false);
                pres.TimeoutInMinutes = 5;
                pres = link.EnqueuePowerShell(guid, scriptToExecute, garg, psarg, ShellType.VMWare, pres);

                                // An unknown queue entry returns NOT_INITIALIZED at once, without
                                // error keys, message lines or a requirement test.
                                if (pres.CurrentState == QueueStatus.NOT_FOUND)
                                {
                                    result.State = ResultState.NOT_INITIALIZED;
                                    return result;
                                }
                // Only WAITING leads to waiting for output. Any other state except NOT_FOUND goes
                // to the else branch further down and is reported as a PowerShell error.
                if (pres.CurrentState == QueueStatus.WAITING)
                {
                    try
                    {
                        // The logged number is EstimatedWaitingTime times 60, rounded to one
                        // decimal, so 0.5 logs 30. A failure while formatting it is ignored.
                        log4.Debug("Estimated waiting time in minutes is: " + Math.Round(pres.EstimatedWaitingTime * 60000 / 1000d, 1).ToString());
                    }
                    catch (Exception) { 
                    //could not set message of waiting time
                    }
                    // Waits at most 600000 ms (10 minutes), longer than the 5-minute script
                    // timeout set above. When the wait expires, the state is forced to
                    // TIMEOUTERROR so the timeout branch below handles it.
                    if (WaitHandle.WaitAny(new WaitHandle[] { pres.WaitEvent }, 600000) == WaitHandle.WaitTimeout)
                    {
                        //ons console application did not send a response on time! End: sensor
                        log4.Debug("Timeout waitOne");
                        pres.CurrentState = QueueStatus.TIMEOUTERROR;
                    }
                    log4.Debug("VmWare QUEUE STATE: " + pres.CurrentState.ToString());
                    log4.Debug("VmWare Result: " + pres.Result);
                    if (pres.CurrentState == QueueStatus.TIMEOUTERROR)
                    {
                        result.State = ResultState.ERROR;
                        oldMessage.AppendLine( "--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                        // timeOutScript is one of the keys getDatastoreHealth looks for before
                        // retrying.
                        result.addValue("timeOutScript", new ResultValue(ResultState.ERROR));
                    }
                    else
                    {
                        string psResult = pres.Result;

                        if (string.IsNullOrEmpty(psResult))
                        {
                            // The first empty output raises the count from 0 to 1, and the second
                            // from 1 to 2; both return NOT_INITIALIZED. From the third one on, the
                            // empty string goes to the error check, and the count stays at 2 until
                            // a non-empty output resets it.
                            if (emptyCount <= 1)
                            {
                                //sometimes the powercli provides a empty result that fucks up the calculraion. to prevent a sensor is triggert we try it several times.
                                //empty Ps Results
                                //ignore at most 2 times, if again then error
                                emptyCount++;
                                result.State = ResultState.NOT_INITIALIZED;
                                return result;
                            }

                        }
                        else
                        {
                            emptyCount = 0;
                        }
                        //checkForErrors:
                        object[] errChk = PScriptFuncs.getErrorMsg(psResult, result, oldMessage);
                        result = (Result)errChk[0];
                        oldMessage = ((StringBuilder)errChk[1]);
                        
                        // Any state other than OK after the error check skips parsing and runs the
                        // requirement test in the else branch.
                        if (result.State == ResultState.OK) //hasErrors ist hier Tabu
                        {
                            //only convert if no error was found

                            try
                            {

                                SimplePSObject convRes = PowerShellAPI.convertJSONToSimpleObject(psResult);


                                if (result.State == ResultState.OK) //hasErrors ist hier Tabu
                                {
                                    if (convRes == null)
                                    {
                                        result.State = ResultState.ERROR;
                                        result.addValue("exPSError", new ResultValue(ResultState.ERROR));
                                        oldMessage.AppendLine("--No information via powershell available!!");
                                        var rr3 = checkRequirements(link, guid, server, username, password, result, oldMessage);
                                        result = (Result)rr3[0];
                                        oldMessage = ((StringBuilder)rr3[1]);
                                    }
                                    else
                                    {
                                        //evaluate single part

                                        JObject powerCliResult = JObject.Parse(convRes.extraData.ToJsonString());
                                        JObject dataStore = null;
                                        try
                                        {
                                            // Only the first entry of the "datastore" array is
                                            // evaluated. A missing key, a non-array value or an
                                            // empty array throws here; the exception is swallowed
                                            // and dataStore stays null, which the next check turns
                                            // into exPSError.
                                            dataStore = (JObject)((JArray)powerCliResult["datastore"])[0];
                                        }
                                        catch (Exception) { 
                                        //possible an exception is thrown "firstchancedispatch exception" 
                                        }
                                        // If the entry has no Name key, the cast yields null and
                                        // reading Value throws. That exception lands in the catch
                                        // below as psProcessErr.
                                        string name = dataStore == null ? null : ((JValue)dataStore["Name"]).Value.ToString();
                                        if (string.IsNullOrEmpty(name) || dataStore == null)
                                        {
                                            result.State = ResultState.ERROR;
                                            result.addValue("exPSError", new ResultValue(ResultState.ERROR));
                                            oldMessage.AppendLine("--No information via powershell available!!");
                                            var rr3 = checkRequirements(link, guid, server, username, password, result, oldMessage);
                                            result = (Result)rr3[0];
                                            oldMessage = ((StringBuilder)rr3[1]);

                                        }
                                        else
                                        {
                                            // The comparison is exact and case-sensitive. A
                                            // different name adds dsNotFound with the returned
                                            // name and sets ERROR, without running a requirement
                                            // test.
                                            if (name != dsName)
                                            {
                                                ResultValue tmpRes = new ResultValue(ResultState.ERROR);
                                                tmpRes.addValue("name", name);
                                                result.addValue("dsNotFound", tmpRes);
                                                result.State = ResultState.ERROR;
                                            }
                                            else
                                            {
                                                // A missing field or text that does not parse as a
                                                // number throws, which the catch below reports as
                                                // psProcessErr.
                                                double freeMb = double.Parse(((JValue)dataStore["FreeSpaceMB"]).Value.ToString());
                                                double capacityMb = double.Parse(((JValue)dataStore["CapacityMB"]).Value.ToString());
                                                string dState = ((JValue)dataStore["State"]).Value.ToString();                               

                                                //calculate values  difference used-percentage

                                                double freeSpacePercent = Math.Round(100-((freeMb / capacityMb) * 100),1);

                                                bool isError=false;

                                                oldMessage.AppendLine("--Name: " + name);

                                                ResultValue dSVal = null;

                                                // The limit itself still passes: with maxUsage 90,
                                                // 90.0 is OK and 90.1 is ERROR.
                                                if (freeSpacePercent > maxUsage)
                                                {
                                                    dSVal = new ResultValue(ResultState.ERROR);
                                                    result.State = ResultState.ERROR;
                                                    isError = true;
                                                    oldMessage.AppendLine("--ERROR: Usage is " + freeSpacePercent.ToString() + " %");

                                                }
                                                else
                                                {
                                                    dSVal = new ResultValue(ResultState.OK);
                                                    oldMessage.AppendLine("--OK: Usage is " + freeSpacePercent.ToString() + " %");
                                                }

                                                dSVal.addValue("name", name);
                                                // percFree holds the same used percentage that the
                                                // message lines report.
                                                dSVal.addValue("percFree", freeSpacePercent);
                                                dSVal.addValue("capacityMB",capacityMb);
                                                dSVal.addValue("freeMB",freeMb);
                                                dSVal.addValue("dstate",dState);

                                                oldMessage.AppendLine("--Capacity is " + capacityMb.ToString() + " MB");
                                                oldMessage.AppendLine("--FreeSpace is " + freeMb.ToString() + " MB");
                                                
                                                //if checked state on available the error

                                                if (checkState)
                                                {
                                                    if (dState.ToLower() != "available")
                                                    {
                                                        result.State = ResultState.ERROR;
                                                        oldMessage.AppendLine("--ERROR: State is " + dState);
                                                        dSVal.addValue("dsStatus", ResultState.ERROR);
                                                        isError = true;
                                                    }
                                                    else
                                                    {
                                                        oldMessage.AppendLine("--OK: State is " + dState);
                                                        dSVal.addValue("dsStatus", ResultState.OK);
                                                    }
                                                }
                                                else
                                                {
                                                    dSVal.addValue("dsStatus" , ResultState.WARNING);
                                                    oldMessage.AppendLine("--State is " + dState);
                                                }




                                                // ovState is ERROR when either the usage check or
                                                // the state check failed.
                                                if (isError)
                                                {
                                                    dSVal.addValue("ovState", ResultState.ERROR);
                                                }
                                                else
                                                {
                                                    dSVal.addValue("ovState", ResultState.OK);
                                                }
                                                result.addValue("dInfo", dSVal);

                                                // The "Free" measurement receives the used
                                                // percentage computed above, compared against the
                                                // maxUsage limit set when the values were created.
                                                result.MeasurementValues.setValue("Free", freeSpacePercent);
                                            }
                                        }
                                    }
                                }

                            }
                            catch (Exception ex2)
                            {
                                // psProcessErr is not one of the keys that make getDatastoreHealth
                                // retry.
                                log4.Error("VmWare DataStore Health  powershell handle api results", ex2);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.ERROR;
                                result.addValue("psProcessErr", new ResultValue(ResultState.ERROR));
                                var rr = checkRequirements(link, guid, server, username, password, result, oldMessage);
                                result = (Result)rr[0];
                                oldMessage = ((StringBuilder)rr[1]);
                            }
                        }
                        else
                        {
                            // Reached when getErrorMsg left a non-OK state; the requirement test
                            // adds its section below the reported error text.
                            var rr2 = checkRequirements(link, guid, server, username, password, result, oldMessage);
                            result = (Result)rr2[0];
                            oldMessage = ((StringBuilder)rr2[1]);
                        }

                    }
                }
                else
                {
                    // Covers queue states other than NOT_FOUND and WAITING. exPSError causes the
                    // retry in getDatastoreHealth.
                    result.State = ResultState.ERROR;
                    result.addValue("exPSError", new ResultValue(ResultState.ERROR));
                    oldMessage.AppendLine("--No information via powershell available!!");
                    var rr3 = checkRequirements(link, guid, server, username, password, result, oldMessage);
                    result = (Result)rr3[0];
                    oldMessage = ((StringBuilder)rr3[1]);
                }
            }
            catch (Exception ex)
            {
                // For example, a missing embedded script or an exception from the link ends here.
                // The added exPSError key also makes getDatastoreHealth retry.
                log4.Error("VmWare DataStore Health in powerShell funcs", ex);
                result.State = ResultState.ERROR;
                result.addValue("exPSError", new ResultValue(ResultState.ERROR));
                oldMessage.AppendLine("--No information via powershell available!!");
                var rr3 = checkRequirements(link, guid, server, username, password, result, oldMessage);
                result = (Result)rr3[0];
                oldMessage = ((StringBuilder)rr3[1]);
            }
            return result;
        }

        /// <summary>
        /// Runs the VMware requirement test and appends a section to the message. It returns a pair
        /// of the same result and builder it was given, modified in place, and callers cast them
        /// back. State becomes ERROR only when the test is not fulfilled, and several flags can
        /// each add an entry to reqTestInfo.
        /// </summary>
        private object[] checkRequirements(IContainerLink link, string agentGuid, string server, string username, string password, Result result, StringBuilder oldMessage)
        {
            object[] ret = new object[2];

            RequirementsResult reqRes = PSRequirements.testForVMwareRequirements(link, agentGuid, server, username, password);
            // Collects one sub-value per reported problem and is added as reqTestInfo in every
            // branch.
            ResultValue tmpVal = new ResultValue();
            if (!reqRes.Fullfilled)
            {
                result.State = ResultState.ERROR;
                oldMessage.AppendLine();
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");

                if (reqRes.ScriptExecutionErr)
                {
                    tmpVal.addValue("scriptExecErr", new ResultValue(ResultState.WARNING));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");

                }

                if (reqRes.CredentialErr)
                {
                    tmpVal.addValue("credErr", new ResultValue(ResultState.ERROR));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                }
                if (reqRes.RemoteHostNotAvailable)
                {
                    tmpVal.addValue("hostNotAvail", new ResultValue(ResultState.ERROR));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! This can be a temporarly issue, but if this problem persists, please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");

                }
                if (reqRes.AddInsNotLoadedOrFound)
                {
                    tmpVal.addValue("modNotAvail", new ResultValue(ResultState.ERROR));
                    oldMessage.AppendLine("--ERROR: The powercli commands were not available! Please make sure that this sensor is created on an system with powercli installed. Please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");

                }
                if (reqRes.UnknownError)
                {
                    tmpVal.addValue("unknown", new ResultValue(ResultState.ERROR));

                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an system with powercli installed. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }

                result.addValue("reqTestInfo", tmpVal);
            }
            else if (reqRes.ScriptExecutionErr)
            {

                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");
                tmpVal.addValue("scriPolErr", new ResultValue(ResultState.WARNING));
                oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                result.addValue("reqTestInfo", tmpVal);
            }
            else
            {
                // When every check passed, a successfull entry with WARNING state is added and the
                // state is left unchanged.
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");
                tmpVal.addValue("successfull", new ResultValue(ResultState.WARNING));
                oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other VMware related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                result.addValue("reqTestInfo", tmpVal);
            }
            ret[0] = result;
            ret[1] = oldMessage;
            return ret;
        }

        /// <summary>
        /// Runs the listing script directly, without queueing or a wait event, and passes server,
        /// user and encrypted password as script arguments. It returns keys "name||id" mapped to
        /// the used percentage as text. Error text from the error check is rethrown as it is. Every
        /// other failure becomes an exception with the fixed message "--No information via
        /// powershell available!!".
        /// </summary>
        public Dictionary<string,string> getAvailableDatastores(string server,string username,string password,string guid, IContainerLink link)
        {

            Dictionary<string, string> res = new Dictionary<string, string>();

            try
            {
                Dictionary<string, object> garg = new Dictionary<string, object>();
                
                garg.Add("server", server);
                garg.Add("username", username);
                garg.Add("password", PowerShellAPI.Encrypt(password));
                
                byte[] scriptToExecute = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.VmWareDataStoreHealthAgent.VmWareDatastoreHealth_getList.ps1"));
                PSResult pres = new PSResult();
                pres = link.DirectPowerShell(guid, scriptToExecute, garg, pres);
                // Any state other than DONE is treated as a failure and turned into the generic
                // exception by the catch below.
                if (pres.CurrentState != QueueStatus.DONE)
                {
                    
                    log4.Error("VmWareHostHealth getRemoteData failed PSResult, " + pres.Result);
                    throw new Exception("Could not read information from powershell");
                }

                //evaluate messages in json
                Result result = new Result("", -1, "");
                StringBuilder errMessage = new StringBuilder();
                object[] errChk = PScriptFuncs.getErrorMsg(pres.Result, result, errMessage);
                result = (Result)errChk[0];
                // The returned builder replaces the oldMessage field. Any text in it means the
                // script reported an error, and that text is thrown in an exception type the catch
                // passes through unchanged.
                oldMessage = ((StringBuilder)errChk[1]);
                if (oldMessage.ToString() != string.Empty)
                {
                    throw new System.Reflection.CustomAttributeFormatException(oldMessage.ToString());
                }
                //handle json
                SimplePSObject convRes = PowerShellAPI.convertJSONToSimpleObject(pres.Result);
                // A null conversion returns an empty dictionary without any error.
                if (convRes != null)
                {
                    //evaluate single part
                    JArray dataStos = (JArray)(JObject.Parse(convRes.extraData.ToJsonString())["datastores"]);
                    // An empty array throws here. A missing "datastores" key makes dataStos null
                    // and fails on Count; both end as the generic exception.
                    if (dataStos.Count == 0)
                    {
                        throw new System.Exception("No datastores found!");
                    }
                    foreach (var item in dataStos)
                    {

                        JObject dstore = (JObject)item;
                        string name = ((JValue)dstore["Name"]).Value.ToString();
                        string id = ((JValue)dstore["Id"]).Value.ToString();
                        double freeMb = double.Parse(((JValue)dstore["FreeSpaceMB"]).Value.ToString());
                        double capacityMb = double.Parse(((JValue)dstore["CapacityMB"]).Value.ToString());
                        
                        // Same used-percentage formula as in getDataFromScript: 400 MB free of
                        // 1000 MB gives 60.0.
                        double freeSpacePercent = Math.Round(100 - ((freeMb / capacityMb) * 100), 1);

                        // When a name and id pair repeats, the first entry is kept.
                        if (!res.ContainsKey(name + "||" + id))
                        {
                            res.Add(name + "||" + id, freeSpacePercent.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if(ex is System.Reflection.CustomAttributeFormatException)
                {
                    // Rethrown so that the script's own error text, rather than the generic
                    // message, reaches getRemoteData.
                    throw ex;
                }
                log4.Error("VmWareDataStoreHealth in powerShell funcs --list", ex);
                throw new System.Exception("--No information via powershell available!!");
                
            }
            return res; 
        }
    }
}
