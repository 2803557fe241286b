/*
 * Runs an embedded PowerCLI script to list VMware snapshots, drops those excluded by VM name,
 * folder or age, and records each remaining snapshot as a failed value on the sensor result, with
 * a readable report. getSnapShotOverview resets the shared message buffer, fills the folder filter
 * field and calls getDataFromScript. If the serialized result then contains one of four error
 * keys, it kills the PowerCLI shell, waits 30 seconds and runs the script once more.
 * getDataFromScript and checkRequirements append to the oldMessage field, which ends up in
 * result.Message. getAvailableFolders and getAvailableVMs run separate list scripts directly and
 * throw on failure.
 */
extern alias pscriptagent60623;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using pscriptagent60623::QuaneVex.Agents.PScriptAgent;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace QuaneVex.Agents.VmWareSnapshotOverviewAgent
{
    class VmWareSnapshotFuncs
    {
        /// <summary>
        /// Report buffer shared by all methods of the instance. getSnapShotOverview recreates it at
        /// the start of a run and copies it into result.Message at the end. The other methods
        /// append to it, or replace it with the StringBuilder handed back by getErrorMsg or
        /// checkRequirements.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Counts consecutive runs whose script output was empty. While it is 0 or 1, an empty
        /// output is reported as Timeout and not parsed. Trace: the first empty run goes 0 to 1,
        /// the second goes 1 to 2, and the third (2 &lt;= 1 is false) falls through to parsing. Any
        /// non-empty output resets it to 0. It lives as long as the instance does.
        /// </summary>
        private int emptyCount = 0;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VmWareSnapshotOverviewAgent));
        /// <summary>
        /// Folder names whose VMs are skipped. getSnapShotOverview must fill it before
        /// getDataFromScript reads it. An empty filter string yields the one-element list [""],
        /// which matches every snapshot whose VM has no folder entry in vmInfo.
        /// </summary>
        List<string> foldersToBeIgnored = new List<string>();

        /// <summary>
        /// execute function of VmWareSnapshotOverviewAgent
        /// </summary>
        /// <param name="server">server url</param>
        /// <param name="username">username</param>
        /// <param name="password">password</param>
        /// <param name="guid">Agent / Sensor GUID</param>
        /// <param name="interval">current interval</param>
        /// <param name="link">IContainerLink ref</param>
        /// <param name="result">result ref</param>
        /// <returns></returns>
        public Result getSnapShotOverview(string server, string username, string password,
            string negativeList, int minutesSnapshotMayExist, string ignoredFolders, string guid, int interval,
            IContainerLink link, Result result)
        {
            // A fresh buffer drops the previous run's text, so the header below is the first
            // content of this run's message.
            oldMessage = new StringBuilder();

            // Default value ("fake", empty value) in case remote data is empty
            // or the agent crashed with an exception.
            if (result.MeasurementValues == null)
            {
                // Supplies a zero Number measurement so the result carries a value even when the
                // script yields nothing or an exception ends the run early.
                result.MeasurementValues = new MeasurementValues(0, MeasurementUnit.Number);
            }

            oldMessage.AppendLine("VmWare Snapshot Overview");
            oldMessage.AppendLine("--------------------------------------");

            bool doWork = true;

            #region ignoredFolders

            try
            {
                // Folders arrive as one string joined by the literal "|,|". For example
                // "Prod|,|Test" gives ["Prod","Test"], and text without the separator becomes a
                // single name. StringSplitOptions.None keeps empty pieces. If ignoredFolders is
                // null, Contains throws, the catch swallows it, and the list from the previous
                // call stays in place.
                if (ignoredFolders.Contains("|,|"))
                {
                    foldersToBeIgnored = new List<string>(ignoredFolders.Split(new string[] { "|,|" }, StringSplitOptions.None));
                }
                else
                {
                    foldersToBeIgnored = new List<string>() { ignoredFolders };
                }
            }
            catch (Exception ){ }

            #endregion

            #region request failure to run scritps
            try
            {
                // A disallowed script policy only adds a Warning value. The check still goes on to
                // run the script.
                if (!PSRequirements.AreScriptsAllowed())
                {
                    oldMessage.AppendLine("It is not allowed to execute scripts on this system, but this is required by our sensor and the PowerCLI");
                    result.addValue("scriPolErr", new ResultValue(ResultState.Warning));
                }
            }catch(Exception ex)
            {
                log4.Error("VmWare Snapshot scriptAll", ex);
            }
            

            #endregion 

            #region powershell execution


            // doWork and canContinue are both set to true and never changed, so this block runs on
            // every call.
            bool canContinue = true;
            if (doWork && canContinue)
            {
                result = getDataFromScript(server, username, password, negativeList, minutesSnapshotMayExist,
                    interval, guid, link, result);

                // The result is serialized for each test. A match of any of the four key names
                // anywhere in the JSON triggers exactly one retry.
                if (result.toJson().ToString().Contains("pConnErr") ||
                    result.toJson().ToString().Contains("hostNotFound") ||
                    result.toJson().ToString().Contains("timeOutScript") ||
                    result.toJson().ToString().Contains("exPSError"))
                {
                    var psinit = new PSInitArgs();
                    psinit.Servername = server;
                    psinit.Username = username;
                    psinit.Password = PowerShellAPI.Encrypt(password);
                    // The shell is killed for the same server and credentials the script used.
                    // Thread.Sleep then blocks this thread for 30000 ms before the script is
                    // enqueued again.
                    link.KillPowerShell(psinit, ShellType.PowerCLI);
                    Thread.Sleep(30000);
                    // The first attempt's values and text are cleared and the header is rebuilt,
                    // so only the retry is reported. The retry's result is returned even if it
                    // fails the same way.
                    result.Clear();
                    oldMessage = new StringBuilder();
                    oldMessage.AppendLine("VmWare Snapshot Overview");
                    oldMessage.AppendLine("--------------------------------------");
                    result = getDataFromScript(server, username, password, negativeList, minutesSnapshotMayExist,
                        interval, guid, link, result);
                }
                
            }
            #endregion

         

            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Enqueues the snapshot script, waits for it, checks its output for errors, then parses
        /// the JSON into result values. Every failure branch except the two early Timeout returns
        /// calls checkRequirements to append diagnostics. The Timeout returns are the Timedout
        /// queue state and the first two empty outputs in a row.
        /// </summary>
        private Result getDataFromScript(string server, string username, string password,
            string negativeList, int minutesSnapshotMayExist, int interval, string guid, IContainerLink link,
            Result result)
        {
            #region fill negativeList

            List<string> negativeSnapList = new List<string>();

            try
            {
                // A non-empty string without the separator becomes a single entry. Otherwise the
                // string is split and empty pieces are dropped, so "" gives an empty list and
                // "vm1|,|vm2" gives two names. A null string throws inside the try and leaves the
                // list empty.
                if (!negativeList.Contains("|,|") && negativeList != string.Empty)
                {
                    negativeSnapList = new List<string>() { negativeList };
                }else
                {
                    negativeSnapList = new List<string>(negativeList.Split(new string[] { "|,|" }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (Exception ){ }

            #endregion
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The script text comes from a manifest resource of this assembly and is handed to
                // the container link as bytes.
                byte[] content = StreamTools.convertStreamToByteArray(assembly.GetManifestResourceStream("QuaneVex.Agents.VmWareSnapshotOverviewAgent.VmWareSnapshotInfo.ps1"));

                // No script parameters are passed here. The connection details travel in psinit,
                // with the password encrypted by PowerShellAPI.Encrypt.
                Dictionary<string, object> data = new Dictionary<string, object>();
                var psinit = new PSInitArgs();
                psinit.Servername = server;
                psinit.Username = username;
                psinit.Password = PowerShellAPI.Encrypt(password);

                PSResult pSResult = new PSResult();
                pSResult.WaitEvent = new ManualResetEvent(false);
                pSResult.TimeoutInMinutes = 5;
                // The wait event and the 5-minute limit go with the request. The CurrentState of
                // the returned PSResult picks the branch below.
                pSResult = link.EnqueuePowerShell(guid, content, data, psinit, ShellType.PowerCLI, pSResult);

                // A Timedout state returns straight away without adding timeOutScript or
                // exPSError. That result does not trigger the retry in getSnapShotOverview.
                if (pSResult.CurrentState == QueueStatus.Timedout)
                {
                    result.State = ResultState.Timeout;
                    return result;
                }
                // Only Waiting leads to the wait. Any other state except Timedout reaches the
                // final else, which reports exPSError.
                if (pSResult.CurrentState == QueueStatus.Waiting)
                {
                    // WaitAny on the single event waits at most 1000*60*10 = 600000 ms, or 10
                    // minutes. On expiry the state is forced to Terminated, so the next check
                    // handles it as a script timeout.
                    if (System.Threading.WaitHandle.WaitAny(new WaitHandle[] { pSResult.WaitEvent }, 1000 * 60 * 10) == System.Threading.WaitHandle.WaitTimeout)
                    {
                        log4.Debug(" Timeout waitOne");
                        pSResult.CurrentState = QueueStatus.Terminated;
                    }
                    log4.Debug("VmWare QUEUE STATE: " + pSResult.CurrentState.ToString());
                    log4.Debug("VmWare Result: " + pSResult.Result);
                    if (pSResult.CurrentState == QueueStatus.Terminated)
                    {
                        result.State = ResultState.Failed;
                        oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                        // timeOutScript is one of the keys that makes getSnapShotOverview kill the
                        // shell and retry.
                        result.addValue("timeOutScript", new ResultValue(ResultState.Failed));
                    }
                    else
                    {
                        string data2 = pSResult.Result;

                        if (string.IsNullOrEmpty(data2))
                        {
                            if (emptyCount <= 1)
                            {
                                emptyCount++;
                                result.State = ResultState.Timeout;
                                return result;
                            }
                        }
                        else
                        {
                            emptyCount = 0;
                        }
                        // getErrorMsg inspects the raw output and returns the updated result and
                        // buffer in an object array. Parsing goes on only if the state is still Ok
                        // afterwards.
                        object[] erres = PScriptFuncs.getErrorMsg(data2, result, oldMessage);
                        result = (Result)erres[0];
                        this.oldMessage = (StringBuilder)erres[1];

                        if (result.State == ResultState.Ok)
                        {
                            try
                            {
                                SimplePSObject simpleobject = PowerShellAPI.convertJSONToSimpleObject(data2);

                                if (result.State == ResultState.Ok)
                                {
                                    // Output that does not convert to an object is reported with
                                    // exPSError, which also qualifies for the retry.
                                    if (simpleobject == null)
                                    {
                                        result.State = ResultState.Failed;
                                        result.addValue("exPSError", new ResultValue(ResultState.Failed));
                                        oldMessage.AppendLine("--No information via powershell available!!");
                                        object[] reqres = checkRequirements(link, guid, server, username, password, result, oldMessage);
                                        result = (Result)reqres[0];
                                        this.oldMessage = (StringBuilder)reqres[1];
                                    }
                                    else
                                    {
                                        #region datagathering
                                        // The script's extraData must hold a "snaps" array (vm,
                                        // name, created, sizeInMB) and a "vmInfo" array (name,
                                        // folder). A missing array or field throws and lands in
                                        // the catch below as psProcessErr.
                                        var jsonobject = JObject.Parse(simpleobject.extraData.ToJsonString());
                                        var jsnap = (JArray)jsonobject["snaps"];
                                        var jarrvm = (JArray)jsonobject["vmInfo"];
                                        int ignoredSnaps = 0;
                                        bool validSnapFound = false;
                                        foreach (var itemsnap in jsnap)
                                        {

                                            var snap = (JObject)itemsnap;

                                            string vm = ((JValue)snap["vm"]).Value.ToString();
                                            if (string.IsNullOrEmpty(vm))
                                            {
                                                log4.Error("VmWare Snapshot Ignored because vm is null: <" + vm + ">");
                                                ignoredSnaps++;
                                                continue;
                                            }
                                            // The negative list is an exact, case-sensitive match
                                            // on the VM name.
                                            if (negativeSnapList.Contains(vm))
                                            {
                                                log4.Error("VmWare Snapshot Ignored because vm is negativSnap: <" + vm + ">");
                                                ignoredSnaps++;
                                                continue;
                                            }

                                            string vmFolder = string.Empty;
                                            // Each snapshot scans the whole vmInfo array. The last
                                            // entry with a matching name sets the folder, and a VM
                                            // that is not listed keeps an empty folder.
                                            foreach (var itemVMs in jarrvm)
                                            {
                                                var item = (JObject)itemVMs;
                                                if (((JValue)item["name"]).Value.ToString() == vm)
                                                {
                                                    vmFolder = ((JValue)item["folder"]).Value.ToString();
                                                }
                                            }
                                            if (foldersToBeIgnored.Count > 0 && foldersToBeIgnored.Contains(vmFolder))
                                            {
                                                log4.Error("VmWare Snapshot Ignored because vmFolder is toBeIgnored: <" + vmFolder + ">");
                                                ignoredSnaps++;
                                                continue;
                                            }

                                            // The age filter ignores snapshots created after now
                                            // minus minutesSnapshotMayExist. Example: 1440 ignores
                                            // snapshots from the last 24 hours and reports older
                                            // ones. With 0, only future-dated snapshots are
                                            // ignored. A date that fails the month/day/year
                                            // 24-hour parse stays DateTime.MinValue, so it is
                                            // never ignored for age and is always reported.
                                            DateTime created = DateTime.MinValue;
                                            try
                                            {

                                                var culture = CultureInfo.InvariantCulture;
                                                string format = "MM/dd/yyyy HH:mm:ss";
                                                created = DateTime.ParseExact(((JValue)snap["created"]).Value.ToString(), format, culture);
                                            }
                                            catch (Exception)
                                            {
                                            }

                                            // no snapshot older a day or so should exist, since its a backup snap
                                            if (created > DateTime.Now.AddMinutes(-minutesSnapshotMayExist))
                                            {
                                                log4.Error(string.Format("VmWare Snapshot Ignored because create date is bigger then: {0} > {1}", created, DateTime.Now.AddMinutes(-minutesSnapshotMayExist)));
                                                ignoredSnaps++;
                                                continue;
                                            }


                                            // One reported snapshot turns the whole result Failed.
                                            // The state stays Failed for the rest of the loop.
                                            result.State = ResultState.Failed;

                                            string name = ((JValue)snap["name"]).Value.ToString();



                                            double sizeInMB = 0;
                                            try
                                            {                                                    
                                                // A decimal comma is turned into a dot before the
                                                // invariant parse, so "12,345" becomes 12.345.
                                                // Math.Round to 2 digits then gives 12.35 (banker's
                                                // rounding applies only to exact halves). Any parse
                                                // failure leaves the size at 0.
                                                string info = ((JValue)snap["sizeInMB"]).Value.ToString();
                                                //mitigate localization issues
                                                if (info.Contains(","))
                                                {
                                                    info = info.Replace(",", ".");
                                                }
                                                sizeInMB = double.Parse(info, CultureInfo.InvariantCulture);
                                                sizeInMB = Math.Round(sizeInMB, 2);

                                            }
                                            catch (Exception)
                                            {
                                                //ignores the case if there is no real value -> 0 is standard
                                            }



                                            // This flag is set only after every filter has passed.
                                            // It therefore decides whether "nosnaps" is added
                                            // below.
                                            validSnapFound = true;
                                            oldMessage.AppendLine("--Snapshot " + name + " on vm " + vm + " found");
                                            // created and sizeInMB are formatted with the current
                                            // culture, both here and in the result values. An
                                            // unparsed date shows as DateTime.MinValue.
                                            oldMessage.AppendLine("------Created: " + created.ToString());
                                            oldMessage.AppendLine("------Size: " + sizeInMB.ToString() + " MB");
                                            oldMessage.AppendLine("------Folder: " + vmFolder);
                                            oldMessage.AppendLine();

                                            // Every reported snapshot adds its own "snapsFound"
                                            // value carrying the name, creation time, size, folder
                                            // and VM.
                                            ResultValue rs = new ResultValue(ResultState.Failed);
                                            rs.addValue("name", name);
                                            rs.addValue("created", created.ToString());
                                            rs.addValue("sizeInMB", sizeInMB.ToString());
                                            rs.addValue("vmFolder", vmFolder);
                                            rs.addValue("vm", vm);

                                            result.addValue("snapsFound", rs);
                                        }
                                        
                                        // When nothing was reported, no snapshot has set the state
                                        // to Failed, so the state stays Ok and "nosnaps" is marked
                                        // Ok.
                                        if (!validSnapFound)
                                        {
                                            result.addValue("nosnaps", new ResultValue(ResultState.Ok));
                                            oldMessage.AppendLine("No snapshots found!");
                                        }
                                        // The count covers all four skip reasons: empty VM name,
                                        // negative list, ignored folder and age. For example,
                                        // three skipped snapshots add ignSnaps with ignored = 3
                                        // and a Warning state.
                                        if (ignoredSnaps > 0)
                                        {
                                            var valueOf = new ResultValue(ResultState.Warning);
                                            valueOf.addValue("ignored", ignoredSnaps);
                                            result.addValue("ignSnaps", valueOf);
                                            oldMessage.AppendLine(ignoredSnaps.ToString() + " snapshots were ignored due to your criteria");
                                        }
                                        #endregion
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception while reading the JSON ends here. Values already
                                // added for earlier snapshots stay on the result.
                                log4.Error("VmWare Snapshot Overview  powershell handle api results", ex);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.Failed;
                                result.addValue("psProcessErr", new ResultValue(ResultState.Failed));
                                object[] reqres = checkRequirements(link, guid, server, username, password, result, oldMessage);
                                result = (Result)reqres[0];
                                this.oldMessage = (StringBuilder)reqres[1];
                            }
                        }
                        else
                        {
                            // getErrorMsg left a non-Ok state, so only the requirement diagnostics
                            // are added here. No exPSError key is set on this path.
                            object[] reqres = checkRequirements(link, guid, server, username, password, result, oldMessage);
                            result = (Result)reqres[0];
                            this.oldMessage = (StringBuilder)reqres[1];
                        }
                    }
                }
                else
                {
                    // Reached for any queue state other than Waiting or Timedout.
                    result.State = ResultState.Failed;
                    result.addValue("exPSError", new ResultValue(ResultState.Failed));
                    oldMessage.AppendLine("--No information via powershell available!!");
                    object[] reqres = checkRequirements(link, guid, server, username, password, result, oldMessage);
                    result = (Result)reqres[0];
                    this.oldMessage = (StringBuilder)reqres[1];
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the parsing block, such as reading the resource or
                // enqueuing the script. They are reported with exPSError, which qualifies for the
                // retry.
                log4.Error("VmWareSnapshotHealth in powerShell funcs", ex);
                result.State = ResultState.Failed;
                result.addValue("exPSError", new ResultValue(ResultState.Failed));
                oldMessage.AppendLine("--No information via powershell available!!");
                object[] reqres = checkRequirements(link, guid, server, username, password, result, oldMessage);
                result = (Result)reqres[0];
                this.oldMessage = (StringBuilder)reqres[1];
            }
            
            return result;
        }

        /// <summary>
        /// Returns false only when the array has exactly one element and that element's vm is
        /// empty. Example: [{vm:""}] gives false, while [] or two elements give true. An exception
        /// leaves the result true.
        /// </summary>
        private bool ifAtLeastOneValidObject(JArray arr)
        {
            bool isValid = true;

            try
            {
                if(arr.Count == 1 && string.IsNullOrEmpty(((JValue)((JObject)arr[0])["vm"]).Value.ToString()))
                {
                    isValid = false;
                }
            }
            catch(Exception)
            {

            }

            return isValid;
        }
        /// <summary>
        /// Runs the folder-list script synchronously through DirectPowerShell and returns distinct
        /// folder names in first-seen order. The password is passed in data unencrypted. If the
        /// output does not convert to an object, the list comes back empty. A script error found by
        /// getErrorMsg is rethrown with its text, and any other failure is logged and replaced by a
        /// generic exception.
        /// </summary>
        public List<string> getAvailableFolders(string server, string username, string password, string guid, int interval, IContainerLink link)
        {
            List<string> folders = new List<string>();
            try
            {                
                Dictionary<string, object> data = new Dictionary<string, object>();
                data.Add("server", server);
                data.Add("username", username);
                data.Add("password", password);

                var assembly = Assembly.GetExecutingAssembly();
                byte[] content = StreamTools.convertStreamToByteArray(assembly.GetManifestResourceStream("QuaneVex.Agents.VmWareSnapshotOverviewAgent.VmWareSnapshotInfo_getList.ps1"));
                PSResult pSResult = new PSResult();
                pSResult = link.DirectPowerShell(guid, content, data, pSResult);

                if (pSResult.CurrentState != QueueStatus.Success)
                {
                    log4.Error("VmWareHostHealth getRemoteData failed PSResult, " + pSResult.Result);
                    throw new Exception("Could not read information from powershell");
                }

                // The Result is a throwaway. Only the text getErrorMsg writes matters, and any
                // non-empty text counts as a script error. The field oldMessage is overwritten
                // with it.
                Result result = new Result("", -1, "");
                StringBuilder oldMessage = new StringBuilder();
                object[] erres = PScriptFuncs.getErrorMsg(pSResult.Result, result, oldMessage);
                result = (Result)erres[0];
                this.oldMessage = (StringBuilder)erres[1];
                if (this.oldMessage.ToString() != string.Empty)
                {
                    throw new System.Reflection.CustomAttributeFormatException(this.oldMessage.ToString());
                }

                SimplePSObject simpleobject = PowerShellAPI.convertJSONToSimpleObject(pSResult.Result);
                if (simpleobject != null)
                {
                    var jsonobject = JObject.Parse(simpleobject.extraData.ToJsonString());
                    var jarrvm = (JArray)jsonobject["vmInfo"];

                    if (jarrvm.Count == 0)
                    {
                        throw new Exception("No VMs found!");
                    }

                    foreach (var item2 in jarrvm)
                    {
                        var item = (JObject)item2;

                        string fname = ((JValue)item["folder"]).Value.ToString();
                        if (!folders.Contains(fname))
                        {
                            folders.Add(fname);
                        }
                    }
                }
            }
            catch (System.Reflection.CustomAttributeFormatException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                log4.Error("VmWareSnapshotHealth in powerShell funcs --list, folder", ex);
                throw new Exception("--No information via powershell available!!");
            }
            return folders;
        }

        /// <summary>
        /// Check the module and shell requirements and return respective results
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
            // Runs the VMware requirement test and records its findings as a "reqTestInfo" value,
            // plus report lines. It returns [result, message], which every caller unpacks. Only an
            // unfulfilled test sets Failed. A fulfilled test leaves the caller's state, which is
            // not Ok on every call path here.
            object[] returnVal = new object[2];

            RequirementsResult rcResult = PSRequirements.testForVMwareRequirements(link, agentGuid, server, username, password);

            ResultValue rcRes = new ResultValue();
            // Several flags can be set at once. Each one adds its own sub-value and line.
            if (!rcResult.Fullfilled)
            {
                result.State = ResultState.Failed;
                oldMessage.AppendLine();
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");
                if (rcResult.ScriptExecutionErr)
                {
                    rcRes.addValue("scriptExecErr", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }
                if (rcResult.CredentialErr)
                {
                    rcRes.addValue("credErr", new ResultValue(ResultState.Failed));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                }
                if (rcResult.RemoteHostNotAvailable)
                {
                    rcRes.addValue("hostNotAvail", new ResultValue(ResultState.Failed));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! This can be a temporarly issue, but if this problem persists, please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");
                }
                if (rcResult.AddInsNotLoadedOrFound)
                {
                    rcRes.addValue("modNotAvail", new ResultValue(ResultState.Failed));
                    oldMessage.AppendLine("--ERROR: The powercli commands were not available! Please make sure that this sensor is created on an system with powercli installed. Please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");
                }
                if (rcResult.UnknownError)
                {
                    rcRes.addValue("unknown", new ResultValue(ResultState.Failed));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an system with powercli installed. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }
                result.addValue("reqTestInfo", rcRes);
            }
            else
            {
                // With a fulfilled test, reqTestInfo is still added: either a script-policy
                // warning or a Warning-state "successfull" entry with advice.
                if (rcResult.ScriptExecutionErr)
                {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    rcRes.addValue("scriPolErr", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                    result.addValue("reqTestInfo", rcRes);
                }
                else
                {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    rcRes.addValue("successfull", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                    oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other VMware related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                    oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                    result.addValue("reqTestInfo", rcRes);
                }
            }


            returnVal[0] = result;
            returnVal[1] = oldMessage;

            return returnVal;
        }

        /// <summary>
        /// Runs the VM-list script synchronously and maps each VM Name to its PowerState. The
        /// password is encrypted before it goes into data. When a name repeats, the first state is
        /// kept. Errors are handled as in getAvailableFolders: script errors rethrow their text,
        /// and other failures become a generic exception.
        /// </summary>
        public Dictionary<string, string> getAvailableVMs(string server, string username, string password, string guid, int interval, IContainerLink link)
        {
            Dictionary<string, string> folders = new Dictionary<string, string>();
            try
            {
                Dictionary<string, object> data = new Dictionary<string, object>();

                data.Add("server", server);
                data.Add("username", username);
                data.Add("password", PowerShellAPI.Encrypt(password));

                var assembly = Assembly.GetExecutingAssembly();
                byte[] content = StreamTools.convertStreamToByteArray(assembly.GetManifestResourceStream("QuaneVex.Agents.VmWareSnapshotOverviewAgent.VmWareVMHealth_getList.ps1"));
                PSResult pSResult = new PSResult();
                pSResult = link.DirectPowerShell(guid, content, data, pSResult);

                if (pSResult.CurrentState != QueueStatus.Success)
                {
                    log4.Error("VmWareSnapshotOverview getRemoteData failed PSResult, " + pSResult.Result);
                    throw new Exception("Could not read information from powershell");
                }

                Result result = new Result("", -1, "");
                StringBuilder oldMessage = new StringBuilder();
                object[] erres = PScriptFuncs.getErrorMsg(pSResult.Result, result, oldMessage);
                result = (Result)erres[0];
                this.oldMessage = (StringBuilder)erres[1];
                if (this.oldMessage.ToString() != string.Empty)
                {
                    throw new System.Reflection.CustomAttributeFormatException(this.oldMessage.ToString());
                }

                SimplePSObject simpleobject = PowerShellAPI.convertJSONToSimpleObject(pSResult.Result);
                if (simpleobject != null)
                {
                    var jsonobject = JObject.Parse(simpleobject.extraData.ToJsonString());
                    var jarrvm = (JArray)jsonobject["vmInfo"];

                    if (jarrvm.Count == 0)
                    {
                        throw new Exception("No VMs found!");
                    }

                    foreach (var item2 in jarrvm)
                    {
                        var item = (JObject)item2;

                        string fname = ((JValue)item["Name"]).Value.ToString();
                        string state = ((JValue)item["PowerState"]).Value.ToString();

                        try
                        {
                            if (!folders.ContainsKey(fname))
                            {
                                folders.Add(fname, state);
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            catch (System.Reflection.CustomAttributeFormatException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                log4.Error("VmWareSnapshotHealth in powerShell funcs --list", ex);
                throw new Exception("--No information via powershell available!!");
            }
            return folders;
        }
    }
}
