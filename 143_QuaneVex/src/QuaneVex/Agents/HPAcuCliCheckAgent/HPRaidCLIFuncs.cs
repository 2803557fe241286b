/*
 * Checks the health of HP array controllers by running the array command-line tool and turning its
 * text report into a Result with states for each controller, array and drive.
 * getHPRaidHealthViaCLI drives the flow: detectCLI picks the executable into usedCLIPath,
 * startUtility runs it and returns its standard output, removeDataFromCLIOutput strips
 * mirror-group sections, checkOutput parses the lines into an HPArrayInformation tree, and
 * analyzeResult walks that tree. Later stages run only while result.State is still Ok, so the
 * first failure stops the rest. Every stage appends report lines to the shared oldMessage builder,
 * which becomes result.Message at the end. analyzeResult and its two drive helpers share the drive
 * lists and success counters kept as fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.HPAcuCliCheckAgent
{
    /// <summary>
    /// File contains all functions needed to check an HP RAID via Acu-Cli
    /// </summary>
    public class HPRaidCLIFuncs
    {
        /// <summary>
        /// Default tool locations probed by detectCLI when nothing exists under the given path. The
        /// Path.Combine variants resolve under whatever Program Files folder the running process
        /// sees, while each _ALT literal names one fixed folder regardless of how ProgramFiles
        /// resolves.
        /// </summary>
        private readonly string DEFAULT_PATH_TOOL_ACU =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"Compaq\Hpacucli\Bin\hpacucli.exe");

        private readonly string DEFAULT_PATH_TOOL_ACU_ALT = @"C:\Program Files (x86)\Compaq\Hpacucli\Bin\hpacucli.exe";

        /// <summary>
        /// Same folder as the hpacucli default, but for the hpssacli executable.
        /// </summary>
        private readonly string DEFAULT_PATH_TOOL_SSA =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Compaq\\Hpacucli\\Bin\\hpssacli.exe");

        private readonly string DEFAULT_PATH_TOOL_SSA_ALT =
            @"C:\Program Files (x86)\Compaq\Hpacucli\Bin\hpssacli.exe";

        private readonly string DEFAULT_PATH_TOOL_SSAV2 = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Compaq\\Hpacucli\\Bin\\ssacli.exe");

        private readonly string DEFAULT_PATH_TOOL_SSAV2_ALT = @"C:\Program Files (x86)\Compaq\Hpacucli\Bin\ssacli.exe";

        /// <summary>
        /// The newest tool lives in its own directory tree rather than under the Compaq\Hpacucli
        /// folder used by the older tools.
        /// </summary>
        private readonly string DEFAULT_PATH_TOOL_SSAV3 = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Smart Storage Administrator\\ssacli\\bin\\ssacli.exe");

        /// <summary>
        /// Where ProgramFiles resolves to C:\Program Files, this equals DEFAULT_PATH_TOOL_SSAV3. It
        /// differs when ProgramFiles resolves elsewhere, for example to the x86 folder in a 32-bit
        /// process on 64-bit Windows.
        /// </summary>
        private readonly string DEFAULT_PATH_TOOL_SSAV3_ALT =
            @"c:\Program Files\Smart Storage Administrator\ssacli\bin\ssacli.exe";

        /// <summary>
        /// Passed unchanged to whichever tool detectCLI chose. checkOutput relies on the line
        /// layout of this command's report: controller headers with "in Slot", and "Array:",
        /// "Logical Drive:" and "physicaldrive" blocks.
        /// </summary>
        private const string CLI_ARGS = "ctrl all show config detail";

        /// <summary>
        /// Held by analyzeResult only while it walks the controllers. The summary building after
        /// that and all other methods run outside it.
        /// </summary>
        private readonly object controllerLock = new object();
        /// <summary>
        /// Executable chosen by detectCLI and run by startUtility. It stays empty until detectCLI
        /// finds a tool, and it keeps its value across later calls on the same instance.
        /// </summary>
        private string usedCLIPath = string.Empty;
        /// <summary>
        /// Counts of passing physical and logical drives. The add*DeviceToResult helpers raise
        /// them, analyzeResult resets them at its start, and it compares them with the sizes of
        /// phyObjList and logObjList to build the drive summaries.
        /// </summary>
        private int succPhyCnt;
        private int succLogCnt;

        /// <summary>
        /// The logger is registered under the HPAcuCliCheckAgent type, so these entries appear
        /// under that agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4 =
            log4net.LogManager.GetLogger(typeof(HPAcuCliCheckAgent));

        /// <summary>
        /// Report text gathered across all stages of one check. It is replaced at the start of
        /// getHPRaidHealthViaCLI, so its content always belongs to the current run.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Holds one ResultValue for each physical drive, whether the drive sits directly on a
        /// controller or inside an array. analyzeResult turns it into the "physDrv" summary, and
        /// logObjList likewise becomes "logDrv".
        /// </summary>
        private List<ResultValue> phyObjList = new List<ResultValue>();
        private List<ResultValue> logObjList = new List<ResultValue>();


        /// <summary>
        /// This functions starts the acu-cli to get a huge string containing all information.
        /// After the string is recevied it is parsed into an object an afterwards analyzed for problems.
        /// </summary>
        public Result getHPRaidHealthViaCLI(string path, bool ignoreNotConfigured, bool ignoreOnBoard,
            bool ignoreBattery,
            Result result)
        {
            // A fresh builder drops the previous run's report, because the same instance is reused
            // for later checks.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("HP Raid Overview (CLI)");
            oldMessage.AppendLine("------------------------------------------------------");
            try
            {
                // detectCLI sets usedCLIPath, or marks the result Critical with "noCLI" when no
                // tool exists. A null path throws inside it when EndsWith is called and lands in
                // the catch below.
                result = detectCLI(path, result);
            }
            catch (Exception e)
            {
                log4.Error("HP Raid CLI funcs, init", e);
                result.State = ResultState.Critical;
                oldMessage.AppendLine("--Could not initialize HP Raid CLI check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // The check proper runs only if the state is still Ok, which also requires the caller
            // to pass in a result whose State is Ok. Any other incoming state skips straight to
            // setting the message.
            if (result.State == ResultState.Ok)
            {
                var cliRes = string.Empty;
                try
                {
                    // An empty string stands both for a tool that printed nothing and for a
                    // failure to start it, since startUtility returns string.Empty on exceptions.
                    cliRes = startUtility();

                    // The four checks are independent ifs, not else-ifs, so one output can add
                    // several error keys. An empty output matches none of the text checks that
                    // follow.
                    if (cliRes.Equals(string.Empty))
                    {
                        oldMessage.AppendLine(
                            "--CLI Result was empty.. Please check if you have sufficent rights to start the CLI.");
                        result.addValue("cliEmptyErr", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }

                    // This match is case-sensitive. The two checks below lower-case the output
                    // first.
                    if (cliRes.Contains("Another instance of ACU is already running"))
                    {
                        oldMessage.AppendLine("--Another instance of ACU is already running (possibly a service)");
                        result.addValue("cliAnInst", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }

                    // The full raw output is stored under "msg" so the tool's own text reaches the
                    // result, not just the report.
                    if (cliRes.ToLower().Contains("cache status problem detected"))
                    {
                        oldMessage.AppendLine(
                            "--A cache status error was detected, no information could be gathered. Detailed output: " +
                            Environment.NewLine + cliRes);
                        var itemValue = new ResultValue(ResultState.Critical);
                        itemValue.addValue("msg", cliRes);
                        result.addValue("cliCachErr", itemValue);
                        result.State = ResultState.Critical;
                    }

                    if (cliRes.ToLower().Contains("no controllers detected"))
                    {
                        oldMessage.AppendLine(
                            "--No controllers detected , no information could be gathered. Detailed output: " +
                            Environment.NewLine + cliRes);
                        var itemValue = new ResultValue(ResultState.Critical);
                        itemValue.addValue("msg", cliRes);
                        result.addValue("cliCtrlErr", itemValue);
                        result.State = ResultState.Critical;
                    }
                }
                catch (Exception e)
                {
                    log4.Error("HP Raid CLI funcs, CLI", e);
                    result.State = ResultState.Critical;
                    oldMessage.AppendLine("--Could not initialize HP Raid CLI check");
                    result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                }

                // Reached only when the tool ran without throwing and none of the text checks
                // above fired.
                if (result.State == ResultState.Ok)
                {
                    try
                    {
                        // When the text contains no mirror group, removeDataFromCLIOutput returns
                        // it unchanged.
                        cliRes = removeDataFromCLIOutput(cliRes);
                        // checkOutput returns null on any parse failure it catches, and that is
                        // reported as "unknownErr" rather than thrown.
                        var data = checkOutput(cliRes);
                        if (data == null)
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--Could not execute HP Raid CLI check");
                            result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                        }
                        else
                        {
                            // Parsing can succeed with no controller at all: no line held "in
                            // Slot" with a non-physicaldrive line after it. That case is reported
                            // exactly like the tool's own "no controllers detected" message.
                            if (data.Controller.Count == 0)
                            {
                                oldMessage.AppendLine("--No controllers detected , no information could be gathered. Detailed output: " +
                                                      Environment.NewLine + cliRes);
                                var itemValue = new ResultValue(ResultState.Critical);
                                itemValue.addValue("msg", cliRes);
                                result.addValue("cliCtrlErr", itemValue);
                                result.State = ResultState.Critical;
                            }
                            else
                            {
                                try
                                {
                                    // analyzeResult can throw, for instance if a field it trims
                                    // was never parsed and is null. Such output is reported as
                                    // incompatible, and the raw text goes to the debug log.
                                    result = analyzeResult(data, ignoreNotConfigured, ignoreOnBoard, ignoreBattery,
                                        result);
                                }
                                catch (Exception e)
                                {
                                    oldMessage.AppendLine(
                                        "--CLI-Output not compatible with agent. Please send the QuaneVex Logs to the QuaneVex Support.");
                                    log4.Debug("Plain CLI Output: " + Environment.NewLine + cliRes, e);
                                    var itemValue = new ResultValue(ResultState.Critical);
                                    result.addValue("cliOutErr", itemValue);
                                    result.State = ResultState.Critical;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Error("HP Raid CLI funcs, parse CLI", e);
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--Could not execute HP Raid CLI check");
                        result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    }
                }
            }

            // The message is set on every path, including early failures, so the report lines
            // gathered so far are always returned.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Each pass finds the first "Mirror Group" and cuts from there up to whichever comes first
        /// after it: the next "Drive Type:" or the next blank line, meaning two Environment.NewLine
        /// sequences. The end marker itself stays in the text, and passes repeat until no "Mirror
        /// Group" remains.
        /// </summary>
        private string removeDataFromCLIOutput(string cliRes)
        {
            /*
             * This CLI has a am issue, the acu-cli output is **stupid** to parse
             * Therefore we do it in a ugly way, by simply removing the 
             * Mirror Groups, which are not important for us. 
             *
             * Thus we are first stripping the Mirror Groups (if avail) and only
             * afterwards will parse the stuff into an object.
             */
            try
            {
                // If the text has no "Mirror Group" at all, posStart is -1, and IndexOf with a
                // negative start index throws ArgumentOutOfRangeException. The catch then returns
                // the text unchanged, which is why the do-while needs no prior check.
                do
                {
                    int posStart = cliRes.IndexOf("Mirror Group");
                    int nextAfterMirrorGroup = cliRes.IndexOf("Drive Type:", posStart);
                    int emptyLineAfterLogical =
                        cliRes.IndexOf(Environment.NewLine + Environment.NewLine, posStart);

                    // A missing "Drive Type:" gives -1, which is always the smaller value and so
                    // is chosen; a missing blank line sends control to the else branch. Either way
                    // Remove gets a negative count and throws. The catch then returns the text
                    // with the removals of earlier passes kept, since cliRes is reassigned after
                    // each pass.
                    if (nextAfterMirrorGroup < emptyLineAfterLogical)
                    {
                        // Example: in "Mirror Group 0:\r\n  x\r\nDrive Type: Data\r\n\r\n", "Drive
                        // Type:" comes before the blank line. The cut runs from "M" up to "D",
                        // leaving "Drive Type: Data" and the blank line in place.
                        cliRes = cliRes.Remove(posStart, nextAfterMirrorGroup - posStart);
                    }
                    else
                    {
                        cliRes = cliRes.Remove(posStart, emptyLineAfterLogical - posStart);
                    }
                } while (cliRes.Contains("Mirror Group"));
            }
            catch (Exception ex)
            {
                //Maybe no mirror group existing?
            }

            return cliRes;
        }

        /// <summary>
        /// Walks each parsed controller, records a ResultValue for it and hands each drive and
        /// array to the helpers. It then builds four summaries, "ctrlInfo", "arrInfo", "physDrv"
        /// and "logDrv", each Ok only when its success count equals its item count. A failing item
        /// also sets result.State to Critical directly. The drive lists and counters are cleared
        /// first so a reused instance does not mix results from separate runs.
        /// </summary>
        private Result analyzeResult(HPArrayInformation data, bool ignoreNotConfigured, bool ignoreOnBoard,
            bool ignoreBattery, Result result)
        {
            phyObjList.Clear();
            succPhyCnt = 0;
            logObjList.Clear();
            succLogCnt = 0;

            var succCtrlCnt = 0;
            var arrInfLst = new List<ResultValue>();
            var succArrayCounter = 0;

            var ctrlInfLst = new List<ResultValue>();
            lock (controllerLock)
            {
                foreach (var ctrl in data.Controller)
                {
                    // Onboard controllers are recognised only by "e200i" or "p410i" in the
                    // lower-cased name. A skipped controller contributes nothing, including its
                    // arrays and drives.
                    if ((ctrl.Name.ToLower().Contains("e200i") || ctrl.Name.ToLower().Contains("p410i")) &&
                        ignoreOnBoard)
                    {
                        log4.Debug("Skipped onboard");
                        continue;
                    }

                    var ctrlInfItem = new ResultValue(ResultState.Info);
                    var hasError = false;
                    oldMessage.AppendLine("Controller " + ctrl.Name + " on Slot " + ctrl.Slot + "(Bus: " + ctrl.Bus +
                                          ")");
                    // Status is trimmed and compared case-sensitively with "OK", so any other
                    // text, including "ok", makes the controller Critical. A null Status throws
                    // here and aborts the whole analysis; getHPRaidHealthViaCLI catches that and
                    // reports incompatible output.
                    if (ctrl.Status.Trim() != "OK")
                    {
                        ctrlInfItem.addValue("ctrlState", ResultState.Critical);
                        oldMessage.AppendLine("--ERROR: Controller state is " + ctrl.Status);
                        result.State = ResultState.Critical;
                        hasError = true;
                    }
                    else
                    {
                        ctrlInfItem.addValue("ctrlState", ResultState.Ok);
                        oldMessage.AppendLine("--OK: Controller state is " + ctrl.Status);
                    }

                    ctrlInfItem.addValue("ctrlStateStr", ctrl.Status);

                    // The cache and battery blocks run only when a value was parsed. A controller
                    // whose output had no such line gets no cacheState or batState key at all.
                    if (!string.IsNullOrEmpty(ctrl.CacheStatus))
                    {
                        if (ctrl.CacheStatus.Trim() != "OK")
                        {
                            // ignoreNotConfigured turns any non-OK cache state into Info, not only
                            // a not-configured one, and the controller still counts as successful.
                            if (ignoreNotConfigured == false)
                            {
                                ctrlInfItem.addValue("cacheState", ResultState.Critical);
                                oldMessage.AppendLine("--ERROR: Cache state is " + ctrl.CacheStatus);
                                result.State = ResultState.Critical;
                                hasError = true;
                            }
                            else
                            {
                                ctrlInfItem.addValue("cacheState", ResultState.Info);
                                oldMessage.AppendLine("--INFO: Cache state is " + ctrl.CacheStatus);
                            }
                        }
                        else
                        {
                            ctrlInfItem.addValue("cacheState", ResultState.Ok);
                            oldMessage.AppendLine("--OK: Cache state is " + ctrl.CacheStatus);
                        }

                        ctrlInfItem.addValue("cacheStateStr", ctrl.CacheStatus);
                    }

                    if (ctrl.BatteryStatus != null && ctrl.BatteryStatus.Trim() != string.Empty)
                    {
                        if (ctrl.BatteryStatus.Trim() != "OK")
                        {
                            // ignoreBattery likewise turns any non-OK battery state into Info
                            // without failing the controller.
                            if (ignoreBattery == false)
                            {
                                ctrlInfItem.addValue("batState", ResultState.Critical);
                                oldMessage.AppendLine("--ERROR: Battery state is " + ctrl.BatteryStatus);
                                result.State = ResultState.Critical;
                                hasError = true;
                            }
                            else
                            {
                                ctrlInfItem.addValue("batState", ResultState.Info);
                                oldMessage.AppendLine("--INFO: Battery state is " + ctrl.BatteryStatus);
                            }
                        }
                        else
                        {
                            ctrlInfItem.addValue("batState", ResultState.Ok);
                            oldMessage.AppendLine("--OK: Battery state is " + ctrl.BatteryStatus);
                        }

                        ctrlInfItem.addValue("batStateStr", ctrl.BatteryStatus);
                    }

                    ctrlInfItem.addValue("name", ctrl.Name);
                    ctrlInfItem.addValue("slot", ctrl.Slot);
                    ctrlInfItem.addValue("bus", ctrl.Bus);

                    // hasError gathers the controller, cache and battery checks. Only a controller
                    // that failed none of them counts toward succCtrlCnt.
                    if (hasError)
                    {
                        ctrlInfItem.addValue("overallState", ResultState.Critical);
                    }
                    else
                    {
                        ctrlInfItem.addValue("overallState", ResultState.Ok);
                        succCtrlCnt++;
                    }


                    ctrlInfLst.Add(ctrlInfItem);
                    oldMessage.AppendLine();

                    // Drives attached directly to the controller are handled without a try here.
                    // An exception from one of them ends analyzeResult, and getHPRaidHealthViaCLI
                    // then reports the output as incompatible.
                    foreach (var logDrive in ctrl.LogicalDevices)
                    {
                        result = addLogicalDeviceToResult(logDrive, result);
                    }

                    foreach (var phyDrive in ctrl.PhysicalDevices)
                    {
                        result = addPhysicalDeviceToResult(phyDrive, result);
                    }

                    // Each array has its own try. If one throws, for example on Trim of a null
                    // ArrayState, it is logged and left out of both arrInfLst and
                    // succArrayCounter, so it does not change the array summary; the remaining
                    // arrays still run.
                    foreach (var arr in ctrl.Arrays)
                    {
                        try
                        {
                            var arrInfItem = new ResultValue(ResultState.Info);
                            var hasError_arr = false;
                            oldMessage.AppendLine("---Array " + arr.Name + " , Interface type: " + arr.InterfaceType);
                            if (arr.ArrayState.Trim() != "OK")
                            {
                                arrInfItem.addValue("arrState", ResultState.Critical);
                                result.State = ResultState.Critical;
                                hasError_arr = true;
                                oldMessage.AppendLine("-----ERROR: Array state is " + arr.ArrayState);
                            }
                            else
                            {
                                arrInfItem.addValue("arrState", ResultState.Ok);
                                oldMessage.AppendLine("-----OK: Array state is " + arr.ArrayState);
                            }

                            arrInfItem.addValue("arrStateStr", arr.ArrayState);

                            // A missing MultiDomain value is recorded as Info and does not affect
                            // hasError_arr.
                            if (!string.IsNullOrEmpty(arr.MultiDomainState))
                            {
                                if (arr.MultiDomainState.Trim() != "OK")
                                {
                                    hasError_arr = true;
                                    arrInfItem.addValue("muDomState", ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    oldMessage.AppendLine("-----ERROR: MultiDomain is " + arr.MultiDomainState);
                                }
                                else
                                {
                                    arrInfItem.addValue("muDomState", ResultState.Ok);
                                    oldMessage.AppendLine("-----OK: MultiDomain is " + arr.MultiDomainState);
                                }

                                arrInfItem.addValue("muDomStateStr", arr.MultiDomainState);
                            }
                            else
                            {
                                arrInfItem.addValue("muDomState", ResultState.Info);
                            }

                            arrInfItem.addValue("ifType", arr.InterfaceType);
                            arrInfItem.addValue("name", arr.Name);
                            arrInfItem.addValue("phyCnt", arr.PhyDrives.Count);
                            arrInfItem.addValue("logCnt", arr.LogDrives.Count);
                            oldMessage.AppendLine("-----Physical Drive Count: " + arr.PhyDrives.Count);
                            oldMessage.AppendLine("-----Logical Drive Count: " + arr.LogDrives.Count);


                            // An exception while adding drives stops the remaining drives of that
                            // kind in this array, but the array itself is still counted.
                            // addLogicalDeviceToResult handles only ArgumentNullException itself,
                            // so other exceptions land in this catch.
                            try
                            {
                                foreach (var logDrive in arr.LogDrives)
                                {
                                    result = addLogicalDeviceToResult(logDrive, result);
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("HPAcuCliCheckAgent analyzeResult|foreach|Logical", ex);
                            }

                            try
                            {
                                foreach (var physDrive in arr.PhyDrives)
                                {
                                    result = addPhysicalDeviceToResult(physDrive, result);
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("HPAcuCliCheckAgent analyzeResult|foreach|Physical", ex);
                            }

                            // Only the array state and its MultiDomain state decide success here.
                            // Failing drives inside the array affect the drive summaries, not the
                            // array count.
                            if (!hasError_arr)
                            {
                                succArrayCounter++;
                            }

                            arrInfLst.Add(arrInfItem);
                        }
                        catch (Exception ex)
                        {
                            log4.Error("HPAcuCliCheckAgent analyzeResult|foreach|Array", ex);
                        }
                    }
                }
            }

            ResultValue cntrOVValue = null;
            // ctrlInfo is added only when at least one controller was kept, so skipping onboard
            // controllers on a host that has only those leaves it out. This summary does not set
            // result.State, because each failing controller already did.
            if (ctrlInfLst.Count > 0)
            {
                if (succCtrlCnt != ctrlInfLst.Count)
                {
                    cntrOVValue = new ResultValue(ResultState.Critical);
                }
                else
                {
                    cntrOVValue = new ResultValue(ResultState.Ok);
                }

                cntrOVValue.addValue("succCnt", succCtrlCnt);
                ctrlInfLst.ForEach(items => { cntrOVValue.addValue("items", items); });
                result.addValue("ctrlInfo", cntrOVValue);
            }

            ResultValue arrOVVal = null;
            // Example: three arrays parsed with two passing gives succArrayCounter 2 against a
            // count of 3, so arrInfo and the result become Critical. With no arrays both numbers
            // are 0 and the summary is Ok. arrInfo, physDrv and logDrv are added even when empty.
            if (succArrayCounter != arrInfLst.Count)
            {
                result.State = ResultState.Critical;
                arrOVVal = new ResultValue(ResultState.Critical);
            }
            else
            {
                arrOVVal = new ResultValue(ResultState.Ok);
            }

            arrOVVal.addValue("succCnt", succArrayCounter);
            arrInfLst.ForEach(item => { arrOVVal.addValue("items", item); });
            result.addValue("arrInfo", arrOVVal);

            ResultValue phyOVVal = null;
            // physDrv covers drives both directly on controllers and inside arrays, because both
            // paths go through addPhysicalDeviceToResult.
            if (succPhyCnt != phyObjList.Count)
            {
                result.State = ResultState.Critical;
                phyOVVal = new ResultValue(ResultState.Critical);
            }
            else
            {
                phyOVVal = new ResultValue(ResultState.Ok);
            }

            phyOVVal.addValue("succCnt", succPhyCnt);
            phyObjList.ForEach(item => { phyOVVal.addValue("items", item); });
            result.addValue("physDrv", phyOVVal);

            ResultValue logOVVal = null;
            if (succLogCnt != logObjList.Count)
            {
                result.State = ResultState.Critical;
                logOVVal = new ResultValue(ResultState.Critical);
            }
            else
            {
                logOVVal = new ResultValue(ResultState.Ok);
            }

            logOVVal.addValue("succCnt", succLogCnt);
            logObjList.ForEach(item => { logOVVal.addValue("items", item); });
            result.addValue("logDrv", logOVVal);
            return result;
        }

        /// <summary>
        /// Adds information about a logical device to the result
        /// </summary>
        /// <param name="logDrvInfo">The HPRaidLogicalDriveInformation (LogicaDriveInformation)</param>
        /// <param name="result">The result object.</param>
        /// <returns>The result object, maybe with more informations.</returns>
        private Result addLogicalDeviceToResult(LogicaDriveInformation logDrvInfo, Result result)
        {
            // A logical drive fails when any of four checks fails. These are: Status not exactly
            // "OK"; a non-empty MultiDomain state other than "OK"; a non-empty parity state other
            // than "Initialization Completed"; or UnrecoverableErrors set. A failing drive sets
            // result.State to Critical, a passing one raises succLogCnt, and both are appended to
            // logObjList.
            try
            {
                var logDrvInfItem = new ResultValue(ResultState.Info);
                bool hasError = false;
                oldMessage.AppendLine("-------Logical Drive Name: " + logDrvInfo.Diskname);
                logDrvInfItem.addValue("name", logDrvInfo.Diskname);
                // Unlike the controller and array checks, this comparison is not trimmed.
                // checkOutput trims the parsed values before storing them. A null Status fails the
                // check and prints an empty state.
                if (logDrvInfo.Status != "OK")
                {
                    logDrvInfItem.addValue("logState", ResultState.Critical);
                    hasError = true;
                    oldMessage.AppendLine("----------ERROR: Drive Status is " + logDrvInfo.Status);
                }
                else
                {
                    logDrvInfItem.addValue("logState", ResultState.Ok);
                    oldMessage.AppendLine("----------OK: Drive Status is " + logDrvInfo.Status);
                }

                logDrvInfItem.addValue("logStateStr", logDrvInfo.Status);

                // A missing MultiDomain value is recorded as Info and does not fail the drive.
                if (!string.IsNullOrEmpty(logDrvInfo.MultiDomainState))
                {
                    if (logDrvInfo.MultiDomainState != "OK")
                    {
                        logDrvInfItem.addValue("muDomState", ResultState.Critical);
                        hasError = true;
                        oldMessage.AppendLine("----------ERROR: MultiDomain state is " +
                                              logDrvInfo.MultiDomainState);
                    }
                    else
                    {
                        logDrvInfItem.addValue("muDomState", ResultState.Ok);
                        oldMessage.AppendLine("----------OK: MultiDomain state is " + logDrvInfo.MultiDomainState);
                    }

                    logDrvInfItem.addValue("muDomStateStr", logDrvInfo.MultiDomainState);
                }
                else
                {
                    logDrvInfItem.addValue("muDomState", ResultState.Info);
                }

                // Only the exact text "Initialization Completed", after trimming, passes. A
                // missing value is recorded as Info and does not fail the drive.
                if (!string.IsNullOrEmpty(logDrvInfo.ParityInitalization))
                {
                    if (logDrvInfo.ParityInitalization.Trim() != "Initialization Completed")
                    {
                        logDrvInfItem.addValue("pariState", ResultState.Critical);
                        hasError = true;
                        oldMessage.AppendLine("----------ERROR: Parity Initialization state is " +
                                              logDrvInfo.ParityInitalization);
                    }
                    else
                    {
                        logDrvInfItem.addValue("pariState", ResultState.Ok);
                        oldMessage.AppendLine("----------OK: Parity Initialization state is " +
                                              logDrvInfo.ParityInitalization);
                    }

                    logDrvInfItem.addValue("pariStateStr", logDrvInfo.ParityInitalization);
                }
                else
                {
                    logDrvInfItem.addValue("pariState", ResultState.Info);
                }


                // The flag comes from checkOutput, which passes the "Unrecoverable Media Errors"
                // value to ld.setUnrecoverableErrors. UnrecoverableState is written in every case,
                // unlike the optional keys above.
                if (logDrvInfo.UnrecoverableErrors)
                {
                    logDrvInfItem.addValue("UnrecoverableState", ResultState.Critical);
                    oldMessage.AppendLine("----------ERROR: Unrecoverable Media Errors detected ");
                    hasError = true;
                }
                else
                {
                    logDrvInfItem.addValue("UnrecoverableState", ResultState.Ok);
                    oldMessage.AppendLine("----------OK: No unrecoverable Media Errors detected ");
                }

                if (hasError)
                {
                    result.State = ResultState.Critical;
                }
                else
                {
                    succLogCnt++;
                }

                logObjList.Add(logDrvInfItem);
                oldMessage.AppendLine();
            }
            catch (System.ArgumentNullException ex)
            {
                log4.Debug("Iteration error in logical drives ", ex);
            }

            return result;
        }

        /// <summary>
        /// Adds information about a physical device to the result
        /// </summary>
        /// <param name="phyInfo">The HpRaidPhyDevInformation (PhysicalDriveInformation)</param>
        /// <param name="result">The result object.</param>
        /// <returns>The result object, maybe with more informations.</returns>
        private Result addPhysicalDeviceToResult(PhysicalDriveInformation phyInfo, Result result)
        {
            // A physical drive passes only when Status equals "OK" exactly, untrimmed. The initial
            // Info item is always replaced by an Ok or Critical one. Position is the text
            // assembled by checkOutput. There is no try here, so exceptions go to analyzeResult.
            var phyInfItem = new ResultValue(ResultState.Info);
            oldMessage.AppendLine("-------Physical Drive " + phyInfo.Position);
            if (phyInfo.Status != "OK")
            {
                phyInfItem = new ResultValue(ResultState.Critical);
                result.State = ResultState.Critical;
                oldMessage.AppendLine("----------ERROR: Drive Status is " + phyInfo.Status);
            }
            else
            {
                succPhyCnt++;
                phyInfItem = new ResultValue(ResultState.Ok);
                oldMessage.AppendLine("----------OK: Drive Status is " + phyInfo.Status);
            }

            phyInfItem.addValue("stateStr", phyInfo.Status);
            phyInfItem.addValue("pos", phyInfo.Position);
            phyInfItem.addValue("serial", phyInfo.Serial);
            oldMessage.AppendLine("----------Serial: " + phyInfo.Serial);
            phyObjList.Add(phyInfItem);
            oldMessage.AppendLine();
            return result;
        }

        /// <summary>
        /// This functions converts an string output of the Acu-Cli into objects to work with the informations.
        /// </summary>
        /// <param name="output">Acu Cli output</param>
        /// <returns>The object containing the Acu-Cli output informations </returns>
        private HPArrayInformation checkOutput(string output)
        {
            // Parses the report line by line. The outer foreach visits every line, and i is kept
            // equal to the index of cliLine, since each branch and the fall-through add 1; block
            // readers can therefore look ahead with cliOutput[i + rowCounter]. Lines read by a
            // block reader are not skipped, so any later line matching a header keyword starts its
            // own entry. Arrays attach to the last controller seen, and drives attach to that
            // controller's last array, or to the controller itself when it has no arrays yet. Any
            // caught error returns null for the whole parse.
            var arrayInformation = new HPArrayInformation();
            arrayInformation.Controller = new List<ControllerInformation>();
            List<string> cliOutput;

            // batteryline is the text that ends a controller block. "SATA NCQ Supported" is used
            // when the output contains it; otherwise "Battery Status" if present, else
            // "Battery/Capacitor Status".
            var batteryline = "SATA NCQ Supported";
            int i;
            try
            {
                // Removing "\r" before splitting on "\n" handles both CRLF and LF output. A null
                // output throws here and returns null.
                cliOutput = new List<string>(output.Replace("\r", string.Empty).Split('\n'));
                if (!output.Contains(batteryline))
                {
                    if (output.Contains("Battery Status"))
                        batteryline = "Battery Status";
                    else
                        batteryline = "Battery/Capacitor Status";
                }
            }
            catch (Exception e)
            {
                log4.Error("HPAcuCliCheckAgent checkOutput|1", e);
                return null;
            }

            i = 0;
            foreach (var cliLine in cliOutput)
            {
                try
                {
                    var nextElementForParsing = string.Empty;
                    try
                    {
                        // The look-ahead fails on the last line. The empty catch then leaves
                        // nextElementForParsing empty, which never contains "physicaldrive".
                        nextElementForParsing = cliOutput[i + 1];
                    }
                    catch (Exception e)
                    {
                    }

                    // A line with "in Slot" starts a controller only if the next line is not a
                    // physicaldrive line. Name is the text before "in Slot": "Smart Array P410i in
                    // Slot 0" gives "Smart Array P410i".
                    if (cliLine.Contains("in Slot") && !nextElementForParsing.Contains("physicaldrive"))
                    {
                        var controller = new ControllerInformation();
                        controller.Name = cliLine.Substring(0, cliLine.IndexOf("in Slot")).Trim();
                        var itemLine = cliLine;

                        var rowCounter = 0;
                        // The block is read from the header line onward until a line containing
                        // batteryline. That line ends the block and is not itself parsed, so when
                        // the terminator is one of the battery texts, that line's value is not
                        // stored. If the terminator never appears, reading past the end throws and
                        // the break keeps what was gathered.
                        while (!itemLine.Contains(batteryline))
                        {
                            if (itemLine.Contains(":"))
                            {
                                // Only the text between the first and second colon is kept:
                                // "Serial Number: AB:12" yields "AB". The tests are substring
                                // matches and later lines overwrite earlier ones, so any line
                                // mentioning "Bus" or "Slot" with a colon sets Bus or Slot.
                                var parts = itemLine.Split(':');
                                if (itemLine.Contains("Bus"))
                                {
                                    controller.Bus = parts[1].Trim();
                                }

                                if (itemLine.Contains("Slot"))
                                {
                                    controller.Slot = parts[1].Trim();
                                }

                                if (itemLine.Contains("Serial Number"))
                                {
                                    controller.Serial = parts[1].Trim();
                                }

                                if (itemLine.Contains("Controller Status"))
                                {
                                    controller.Status = parts[1].Trim();
                                }

                                // Lines that also mention "Details" are excluded, so only the
                                // plain cache status line is stored.
                                if (itemLine.Contains("Cache Status") && !itemLine.Contains("Details"))
                                {
                                    controller.CacheStatus = parts[1].Trim();
                                }

                                if (itemLine.Contains("Battery Status") || itemLine.Contains("Battery/Capacitor Status"))
                                {
                                    controller.BatteryStatus = parts[1].Trim();
                                }
                            }

                            rowCounter++;
                            try
                            {
                                itemLine = cliOutput[i + rowCounter];
                            }
                            catch (Exception e)
                            {
                                break;
                            }
                        }

                        arrayInformation.Controller.Add(controller);
                        i++;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    log4.Error("HPAcuCliCheckAgent checkOutput|foreach|Controller", e);
                    log4.Error(output);
                    return null;
                }

                try
                {
                    if (cliLine.Contains("Array:"))
                    {
                        var array = new ArrayInformation();
                        // The name is everything after the first colon, trimmed: "Array: A" gives
                        // "A".
                        array.Name = cliLine.Substring(cliLine.IndexOf(":") + 1,
                            cliLine.Length - (cliLine.IndexOf(":") + 1)).Trim();
                        var itemLine = cliLine;

                        var rowCounter = 0;
                        // The array block ends at the first blank or whitespace-only line. The
                        // look-ahead has no try here, so an array block that runs to the end of
                        // the output throws and the whole parse returns null.
                        while (itemLine.Trim() != string.Empty)
                        {
                            if (itemLine.Contains(":"))
                            {
                                var parts = itemLine.Split(':');
                                if (itemLine.Contains("Interface Type"))
                                {
                                    array.InterfaceType = parts[1].Trim();
                                }

                                // Any line with "Status" but not "MultiDomain" overwrites
                                // ArrayState, so the last such line in the block wins.
                                if (itemLine.Contains("Status") && !itemLine.Contains("MultiDomain"))
                                {
                                    array.ArrayState = parts[1].Trim();
                                }

                                if (itemLine.Contains("MultiDomain Status"))
                                {
                                    array.MultiDomainState = parts[1].Trim();
                                }
                            }

                            rowCounter++;

                            itemLine = cliOutput[i + rowCounter];
                        }

                        // An "Array:" line before any controller makes this index -1. The indexer
                        // then throws and the parse returns null; the drive branches below behave
                        // the same way.
                        var latestCtrl = arrayInformation.Controller.Count - 1;
                        arrayInformation.Controller[latestCtrl].Arrays.Add(array);
                        i++;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    log4.Error("HPAcuCliCheckAgent checkOutput|foreach|Array", e);
                    log4.Error(output);
                    return null;
                }

                try
                {
                    if (cliLine.Contains("Logical Drive:"))
                    {
                        var ld = new LogicaDriveInformation();
                        var itemLine = cliLine;

                        var rowCounter = 0;
                        var foundSerial = false;
                        // String.Contains(string.Empty) is true for any string, so this loop runs
                        // until foundSerial is set. That happens on a "Mount Points", "LU Cache
                        // State:", "LD Acceleration Method:" or "Logical Drive Label:" line, which
                        // is parsed before the loop ends. Running off the end of the output is
                        // handled by the break below.
                        while (!foundSerial || !itemLine.Contains(string.Empty))
                        {
                            if (itemLine.Contains(":"))
                            {
                                var parts = itemLine.Split(':');


                                // Status lines for MultiDomain and parity initialization are
                                // excluded. Any other line containing "Status" overwrites
                                // ld.Status.
                                if (itemLine.Contains("Status") && !itemLine.Contains("MultiDomain") &&
                                    !itemLine.Contains("Parity Initialization"))
                                {
                                    ld.Status = parts[1].Trim();
                                }

                                if (itemLine.Contains("MultiDomain Status"))
                                {
                                    ld.MultiDomainState = parts[1].Trim();
                                }

                                if (itemLine.Contains("Unrecoverable Media Errors"))
                                {
                                    ld.setUnrecoverableErrors(parts[1].Trim());
                                }

                                if (itemLine.Contains("Disk Name"))
                                {
                                    ld.Diskname = parts[1].Trim();
                                }

                                if (itemLine.Contains("Parity Initialization Status:"))
                                {
                                    ld.ParityInitalization = parts[1].Trim();
                                }

                                if (itemLine.Contains("Mount Points"))
                                {
                                    ld.MountPoints = parts[1].Trim();
                                    foundSerial = true;
                                }

                                if (itemLine.Contains("LU Cache State:"))
                                {
                                    foundSerial = true;
                                }

                                if (itemLine.Contains("LD Acceleration Method:"))
                                {
                                    foundSerial = true;
                                }

                                // Disk Name is stored unconditionally, while Unique Identifier and
                                // Logical Drive Label fill Diskname only if it is still empty. A
                                // later "Disk Name" line therefore replaces a fallback taken
                                // earlier, but a fallback never replaces a Disk Name.
                                if (itemLine.Contains("Unique Identifier:") && string.IsNullOrEmpty(ld.Diskname))
                                {
                                    log4.Debug("Using Fallbackname (unique)");
                                    ld.Diskname = parts[1].Trim();
                                }

                                if (itemLine.Contains("Logical Drive Label:"))
                                {
                                    if (string.IsNullOrEmpty(ld.Diskname))
                                    {
                                        ld.Diskname = parts[1].Trim();
                                    }

                                    foundSerial = true;
                                }
                            }

                            rowCounter++;
                            try
                            {
                                itemLine = cliOutput[i + rowCounter];
                            }
                            catch (Exception)
                            {
                                break;
                            }
                        }

                        // Example: with two controllers, the second having arrays A and B, a
                        // logical drive goes into B's LogDrives. If the second controller had no
                        // arrays yet, the drive goes into its LogicalDevices; latestArray is -1
                        // then but is not used.
                        var latestCtrl = arrayInformation.Controller.Count - 1;
                        var latestArray = arrayInformation.Controller[latestCtrl].Arrays.Count - 1;

                        if (arrayInformation.Controller[latestCtrl].Arrays.Count != 0)
                        {
                            arrayInformation.Controller[latestCtrl].Arrays[latestArray].LogDrives.Add(ld);
                        }
                        else
                        {
                            arrayInformation.Controller[latestCtrl].LogicalDevices.Add(ld);
                        }

                        i++;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    log4.Error("HPAcuCliCheckAgent checkOutput|foreach|Logical Disk", e);
                    log4.Error(output);
                    return null;
                }

                try
                {
                    // The match is case-sensitive. Header lines containing lower-case "port" or
                    // "bay" are excluded, while the capitalised "Port:" and "Bay:" lines inside
                    // the block feed Position.
                    if (cliLine.Trim().Contains("physicaldrive") && !cliLine.Contains("port") &&
                        !cliLine.Contains("bay"))
                    {
                        var phy = new PhysicalDriveInformation();
                        var itemLine = cliLine;

                        var rowCounter = 0;
                        var foundSerial = false;
                        // As with logical drives, only foundSerial ends this loop; it is set by a
                        // "Serial Number" or "Shingled Magnetic Recording Support" line. The
                        // look-ahead has no try, so a drive block at the end of the output without
                        // either line throws and the parse returns null.
                        while (!foundSerial || !itemLine.Contains(string.Empty))
                        {
                            if (itemLine.Contains(":"))
                            {
                                var parts = itemLine.Split(':');

                                // Position is built by appending labelled parts in line order, and
                                // string concatenation treats a null Position as empty. Lines
                                // "Port: 1I", "Box: 1", "Bay: 2" give "Port: 1I Box: 1 Bay: 2 ". A
                                // line holding "Port:" is not read as Box, and one holding "Box"
                                // is not read as Bay.
                                if (itemLine.Contains("Port:") && !itemLine.Contains("Box:"))
                                {
                                    phy.Position += "Port: " + parts[1].Trim() + " ";
                                }

                                if (itemLine.Contains("Box:") && !itemLine.Contains("Port:"))
                                {
                                    phy.Position += "Box: " + parts[1].Trim() + " ";
                                }

                                if (itemLine.Contains("Bay:") && !itemLine.Contains("Box"))
                                {
                                    phy.Position += "Bay: " + parts[1].Trim() + " ";
                                }

                                if (itemLine.Contains("SCSI Bus:"))
                                {
                                    phy.Position += "SCSI BUS: " + parts[1].Trim() + " ";
                                }

                                if (itemLine.Contains("SCSI ID:"))
                                {
                                    phy.Position += "SCSI ID: " + parts[1].Trim() + " ";
                                }


                                // Lines about "Drive Authentication" are excluded. Any other line
                                // containing "Status" overwrites phy.Status.
                                if (itemLine.Contains("Status") && !itemLine.Contains("Drive Authentication"))
                                {
                                    phy.Status = parts[1].Trim();
                                }

                                if (itemLine.Contains("Serial Number"))
                                {
                                    phy.Serial = parts[1].Trim();
                                    foundSerial = true;
                                }

                                if (itemLine.Contains("Shingled Magnetic Recording Support"))
                                {
                                    foundSerial = true;
                                }
                            }

                            rowCounter++;

                            itemLine = cliOutput[i + rowCounter];
                        }

                        var latestCtrl = arrayInformation.Controller.Count - 1;
                        var latestArray = arrayInformation.Controller[latestCtrl].Arrays.Count - 1;

                        if (arrayInformation.Controller[latestCtrl].Arrays.Count != 0)
                        {
                            arrayInformation.Controller[latestCtrl].Arrays[latestArray].PhyDrives.Add(phy);
                        }
                        else
                        {
                            arrayInformation.Controller[latestCtrl].PhysicalDevices.Add(phy);
                        }

                        i++;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    log4.Error("HPAcuCliCheckAgent checkOutput|foreach|Physical Drive", e);
                    log4.Error("Error line: " + cliLine);
                    log4.Error("Raw Output: " + Environment.NewLine + output);
                    return null;
                }

                // A line that starts no block only advances i, keeping it aligned with the foreach
                // position.
                i++;
            }

            return arrayInformation;
        }

        /// <summary>
        /// Starts the Acu-Cli(Hp Raid Tool) the find information about the controllers
        /// </summary>
        private string startUtility()
        {
            // Runs usedCLIPath with CLI_ARGS without a shell or window and returns all of its
            // standard output; standard error is not captured. Any exception while starting or
            // reading is logged and yields string.Empty, which the caller reports as an empty
            // result.
            var result = string.Empty;
            Process process = null;
            try
            {
                process = new Process();
                var startInfo = new ProcessStartInfo(usedCLIPath, CLI_ARGS);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                process.StartInfo = startInfo;
                process.Start();
                // Output is read to the end before WaitForExit runs in the finally. The child
                // therefore cannot stall on a full output pipe while this side waits for it to
                // exit.
                result = process.StandardOutput.ReadToEnd();

                return result;
            }
            catch (Exception e)
            {
                log4.Error("HPAcuCliCheckAgent startUtility", e);
                return string.Empty;
            }
            finally
            {
                // On both the success and failure paths, the finally waits for the process to exit
                // and then releases its handle.
                if (process != null)
                {
                    process.WaitForExit();
                    process.Close();
                }
            }
            
        }

        /// <summary>
        /// Chooses the executable for startUtility and stores it in usedCLIPath. Tools under the
        /// given path are tried first, and only if none of them exist are the built-in defaults
        /// probed. If nothing is found, the result becomes Critical with "noCLI". Otherwise the
        /// result comes back unchanged, so success shows only in usedCLIPath.
        /// </summary>
        public Result detectCLI(string path, Result result)
        {
            // A path not ending in a known tool name is treated as a folder and gets
            // "hpacucli.exe" appended with no separator, so it must end with a directory
            // separator: "C:\Tools\" becomes "C:\Tools\hpacucli.exe". The hpssacli and ssacli
            // alternatives come from replacing that name, so they differ from path only when it
            // contains "hpacucli.exe".
            if (!path.EndsWith("hpacucli.exe") && !path.EndsWith("hpssacli.exe") && !path.EndsWith("ssacli.exe"))
            {
                path += "hpacucli.exe";
            }

            if (!File.Exists(path) && !File.Exists(path.Replace("hpacucli.exe", "hpssacli.exe")) &&
                !File.Exists(path.Replace("hpacucli.exe", "ssacli.exe")))
            {
                if (!File.Exists(DEFAULT_PATH_TOOL_ACU) && !File.Exists(DEFAULT_PATH_TOOL_SSA) &&
                    !File.Exists(DEFAULT_PATH_TOOL_ACU_ALT) && !File.Exists(DEFAULT_PATH_TOOL_SSA_ALT) &&
                    !File.Exists(DEFAULT_PATH_TOOL_SSAV2) && !File.Exists(DEFAULT_PATH_TOOL_SSAV2_ALT) &&
                    !File.Exists(DEFAULT_PATH_TOOL_SSAV3) && !File.Exists(DEFAULT_PATH_TOOL_SSAV3_ALT))
                {
                    oldMessage.AppendLine(
                        "---HP Array Configuration Utitlity (hpacucli or hpssacli) could not be found at the given path (and autodetected). Please check your path information!");
                    result.addValue("noCLI", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
                else
                {
                    // Each existing default is assigned in turn, so the last one in this order
                    // that exists wins. For example, with both DEFAULT_PATH_TOOL_ACU and
                    // DEFAULT_PATH_TOOL_SSAV3 present, the SSAV3 path is used.
                    if (File.Exists(DEFAULT_PATH_TOOL_ACU))
                        usedCLIPath = DEFAULT_PATH_TOOL_ACU;
                    if (File.Exists(DEFAULT_PATH_TOOL_ACU_ALT))
                        usedCLIPath = DEFAULT_PATH_TOOL_ACU_ALT;
                    if (File.Exists(DEFAULT_PATH_TOOL_SSA))
                        usedCLIPath = DEFAULT_PATH_TOOL_SSA;
                    if (File.Exists(DEFAULT_PATH_TOOL_SSA_ALT))
                        usedCLIPath = DEFAULT_PATH_TOOL_SSA_ALT;
                    if (File.Exists(DEFAULT_PATH_TOOL_SSAV2))
                        usedCLIPath = DEFAULT_PATH_TOOL_SSAV2;
                    if (File.Exists(DEFAULT_PATH_TOOL_SSAV2_ALT))
                        usedCLIPath = DEFAULT_PATH_TOOL_SSAV2_ALT;
                    if (File.Exists(DEFAULT_PATH_TOOL_SSAV3))
                        usedCLIPath = DEFAULT_PATH_TOOL_SSAV3;
                    if (File.Exists(DEFAULT_PATH_TOOL_SSAV3_ALT))
                        usedCLIPath = DEFAULT_PATH_TOOL_SSAV3_ALT;
                }

                return result;
            }
            else if (File.Exists(path))
            {
                usedCLIPath = path;
            }
            else if (File.Exists(path.Replace("hpacucli.exe", "hpssacli.exe")))
            {
                usedCLIPath = path.Replace("hpacucli.exe", "hpssacli.exe");
            }
            else
            {
                usedCLIPath = path.Replace("hpacucli.exe", "ssacli.exe");
            }

            return result;
        }
    }
}
