/*
 * Runs one performance check of a Sophos UTM over SSH and fills the caller's Result with
 * measurements, per-check states and a text report. getSophosUTMPerformanceAgent pings the host
 * and then calls initSSH. initSSH stores a connected, elevated shell in the ssh field and appends
 * any failure text to oldMessage, so it must run before any dashboard command. The dashboard
 * output is trimmed, rewritten and handed to AstaroHealthObject, and each figure is compared with
 * its limit: above a non-negative limit is CRITICAL, above a negative limit is only reported,
 * otherwise OKAY. At the end the session is closed and oldMessage is copied into Result.Message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using Newtonsoft.Json;
using QuaneVex.Agents.Helpers.SSHWrapper;

namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    /// <summary>
    /// Keeps the SSH session and the report text in instance fields, which each call to
    /// getSophosUTMPerformanceAgent rebuilds or clears.
    /// </summary>
    public class SophosUTMPerfFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so entries from this class appear under the
        /// agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SophosUTMPerformanceAgent));

        /// <summary>
        /// Set by initSSH and used for the dashboard and exit commands. It is disposed and set to
        /// null at the end of each check, and initSSH never sets it when the ping fails.
        /// </summary>
        private SSH ssh;
        /// <summary>
        /// Sent in the RAW shell that initSSH opens; its output holds the brace-delimited dashboard
        /// structure parsed below.
        /// </summary>
        private const string DASHBOARD_DATA = "get_dashboard_data";

        /// <summary>
        /// Report text that both methods append to; it becomes Result.Message at the end of the
        /// check.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Limits are compared with a strict greater-than, so a value equal to its limit is OKAY.
        /// For example, maxCpuUsage 90 with CPU 95 gives CRITICAL, while maxCpuUsage -1 with CPU 40
        /// gives INFO and state NONE. The passed Result is updated in place and returned, and this
        /// method only ever moves its State to CRITICAL, never back.
        /// </summary>
        public Result getSophosUTMPerformanceAgent(string ip, string username, string password, string suPW, string keyFile, int port, int maxDiskUsage, int maxCpuUsage, int maxRamUsage, int maxInterfaceUsage, int maxCompInterfaceUsage, Result result)
        {
            // Replaced on each call so that text from a previous run on the same instance does not
            // carry over.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Sopos UTM Performance Overview");
            oldMessage.AppendLine("----------------------------------------------------------");
            try
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);
                // When the ping fails, SSH is never attempted. The CRITICAL state also makes the
                // later state test skip all dashboard processing, and "pingFail" records the count
                // 3.
                if (!Network.pingDevice(ip, 3, 5000))
                {
                    oldMessage.AppendLine("Device seems to be offline ( ping failed " + 3 + " times )");
                    result.State = ResultState.CRITICAL;
                    ResultValue failValue = new ResultValue(ResultState.CRITICAL);
                    failValue.addValue("times", 3);
                    result.addValue("pingFail", failValue);
                }
                else
                {
                   // Returns the same result object; if login fails twice it carries CRITICAL and
                   // sshConErr, which skips the dashboard section.
                   result = initSSH(ip, username, password, suPW, keyFile, port, result);
                }
            }
            catch (Exception E)
            {
                // Reached only by errors outside initSSH, such as from pingDevice, because initSSH
                // catches its own exceptions.
                log4.Error("Sophos funcs, initialisation process", E);
                result.State = ResultState.CRITICAL;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
                oldMessage.AppendLine("An unknown error occured during the initialisation of our Sophos UTM check has failed");
            }
            // Dashboard processing runs only while nothing so far has changed the state, which
            // relies on the incoming Result being OKAY.
            if (result.State == ResultState.OKAY)
            {
                AstaroHealthObject healthObj = new AstaroHealthObject();
                string healthObjectString = string.Empty;
                try
                {
                    healthObjectString = ssh.runCommand(DASHBOARD_DATA, 15000);
                    // Output without a closing brace is treated as incomplete: the code waits 5 s
                    // and reruns the command, with the second argument raised from 15000 to 25000.
                    if(!healthObjectString.Contains("}"))
                    {
                        System.Threading.Thread.Sleep(5000);
                        healthObjectString = ssh.runCommand(DASHBOARD_DATA, 25000);
                    }
                    // Keeps the span from the first "{" to the last "}" inclusive, with a length
                    // of endIndex - startIndex + 1. For example, "ok {a} $" gives start 3, end 5,
                    // length 3 and "{a}". A missing "{" gives -1, Substring throws, and the catch
                    // below records unknownPerfErr.
                    int startIndex = healthObjectString.IndexOf("{");
                    int endIndex = healthObjectString.LastIndexOf("}");
                    healthObjectString = healthObjectString.Substring(startIndex, endIndex - (startIndex - 1));
                    string tmp = healthObjectString;
                    // Rewrites "=>" separators to ":" before the text is given to
                    // fillDashboardData.
                    tmp = tmp.Replace("=>", ":");
                    // Removes "#" followed by one digit, for each digit 0 to 9. Only those two
                    // characters go, so "#12" leaves "2".
                    for (int i = 0; i < 10; i++)
                    {
                        if (tmp.Contains('#' + i.ToString()))
                        {
                            tmp = tmp.Replace('#' + i.ToString(), "");
                        }
                    }
                    // Puts quotes around each bare undef so that it is read as a string value.
                    tmp = tmp.Replace("undef", "\"undef\"");
                    // Every value read below comes from healthObj after this call; if the call
                    // throws, no CPU, RAM, swap or disk value is recorded.
                    healthObj.fillDashboardData(tmp);
                    result.MeasurementValues.setValue("CPU Load", healthObj.SysInfo.CpuUsage);
                    ResultValue oValue = new ResultValue();
                    // Set by any CRITICAL check below and turned into the summaryState of
                    // "perfOv". Checks that end as INFO do not count.
                    bool oneOfThemIsCritical = false;
                    oValue.addValue("cpuStateStr", healthObj.SysInfo.CpuUsage);
                    if (healthObj.SysInfo.CpuUsage > maxCpuUsage)
                    {
                        // A negative limit turns alerting off: the reading is only reported, with
                        // state NONE. Any non-negative reading exceeds a negative limit, so this
                        // branch is the one taken when a check is disabled.
                        if (maxCpuUsage < 0)
                        {
                            oldMessage.AppendLine("----INFO: CPU Load is: " + healthObj.SysInfo.CpuUsage.ToString() + " %");
                            oValue.addValue("cpuState", ResultState.NONE);
                        }
                        else
                        {
                            result.State = ResultState.CRITICAL;
                            oldMessage.AppendLine("----ERROR: CPU Load is too high " + healthObj.SysInfo.CpuUsage.ToString() + " %");
                            oValue.addValue("cpuState", ResultState.CRITICAL);
                            oneOfThemIsCritical = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("----OK: CPU Load is " + healthObj.SysInfo.CpuUsage.ToString() + " %");
                        oValue.addValue("cpuState", ResultState.OKAY);
                    }
                    result.MeasurementValues.setValue("RAM usage", healthObj.SysInfo.RamUsage);
                    oValue.addValue("ramStateStr", healthObj.SysInfo.RamUsage);
                    if (healthObj.SysInfo.RamUsage > maxRamUsage)
                    {
                        if (maxRamUsage < 0)
                        {
                            oldMessage.AppendLine("----INFO: RAM usage is: " + healthObj.SysInfo.RamUsage.ToString() + " %");
                            oValue.addValue("ramState", ResultState.NONE);
                        }
                        else
                        {
                            result.State = ResultState.CRITICAL;
                            oneOfThemIsCritical = true;
                            oldMessage.AppendLine("----ERROR: RAM usage is too high: " + healthObj.SysInfo.RamUsage.ToString() + " %");
                            oValue.addValue("ramState", ResultState.CRITICAL);
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("----OK: RAM usage is " + healthObj.SysInfo.RamUsage.ToString() + " %");
                        oValue.addValue("ramState", ResultState.OKAY);
                    }

                    result.MeasurementValues.setValue("SWAP usage", healthObj.SysInfo.SwapUsage);
                    oValue.addValue("swapStateStr", healthObj.SysInfo.SwapUsage);
                    if (healthObj.SysInfo.SwapUsage > maxRamUsage)
                    {
                        if (maxRamUsage < 0)
                        {
                            oldMessage.AppendLine("----INFO: SWAP usage is: " + healthObj.SysInfo.SwapUsage.ToString() + " %");
                            oValue.addValue("swapState", ResultState.NONE);
                        }
                        else
                        {
                            result.State = ResultState.CRITICAL;
                            oneOfThemIsCritical = true;
                            oldMessage.AppendLine("----ERROR: SWAP usage is too high: " + healthObj.SysInfo.SwapUsage.ToString() + " %");
                            oValue.addValue("swapState", ResultState.CRITICAL);
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("----OK: SWAP usage is " + healthObj.SysInfo.SwapUsage.ToString() + " %");
                        oValue.addValue("swapState", ResultState.OKAY);
                    }
                    // The data and log disk percentages below both use the single maxDiskUsage
                    // limit.
                    result.MeasurementValues.setValue("Data Disk usage", healthObj.SysInfo.DataDiskUsage);
                    oValue.addValue("dDiskStateStr", healthObj.SysInfo.DataDiskUsage);
                    if (healthObj.SysInfo.DataDiskUsage > maxDiskUsage)
                    {
                        if (maxDiskUsage < 0)
                        {
                            oldMessage.AppendLine("----INFO: Data Disk usage is: " + healthObj.SysInfo.DataDiskUsage.ToString() + " %");
                            oValue.addValue("dDiskState", ResultState.NONE);
                        }
                        else
                        {
                            result.State = ResultState.CRITICAL;
                            oldMessage.AppendLine("----ERROR: Data Disk usage is too high: " + healthObj.SysInfo.DataDiskUsage.ToString() + " %");
                            oValue.addValue("dDiskState", ResultState.CRITICAL);
                            oneOfThemIsCritical = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("----OK: Data Disk usage is " + healthObj.SysInfo.DataDiskUsage.ToString() + " %");
                        oValue.addValue("dDiskState", ResultState.OKAY);
                    }
                    // The total is stored next to the percentage without being checked.
                    oValue.addValue("dDiskTotal", healthObj.SysInfo.DataDiskTotal);
                    result.MeasurementValues.setValue("Log Disk usage", healthObj.SysInfo.LogDiskUsage);
                    oValue.addValue("lDiskStateStr", healthObj.SysInfo.LogDiskUsage);
                    if (healthObj.SysInfo.LogDiskUsage > maxDiskUsage)
                    {
                        if (maxDiskUsage < 0)
                        {
                            oldMessage.AppendLine("----INFO: Log Disk usage is: " + healthObj.SysInfo.LogDiskUsage.ToString() + " %");
                            oValue.addValue("lDiskState", ResultState.NONE);
                        }
                        else
                        {
                            result.State = ResultState.CRITICAL;
                            oneOfThemIsCritical = true;
                            oldMessage.AppendLine("----ERROR: Log Disk usage is too high: " + healthObj.SysInfo.LogDiskUsage.ToString() + " %");
                            oValue.addValue("lDiskState", ResultState.CRITICAL);
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("----OK: Log Disk usage is " + healthObj.SysInfo.LogDiskUsage.ToString() + " %");
                        oValue.addValue("lDiskState", ResultState.OKAY);
                    }
                    oValue.addValue("lDiskTotal", healthObj.SysInfo.LogDiskTotal);
                    // summaryState is CRITICAL when any of the five checks above went CRITICAL,
                    // otherwise OKAY.
                    if (oneOfThemIsCritical)
                    {
                        oValue.addValue("summaryState", ResultState.CRITICAL);
                    }
                    else
                    {
                        oValue.addValue("summaryState", ResultState.OKAY);
                    }
                    // perfOv is added only when every step above succeeded; after a failure only
                    // unknownPerfErr is present.
                    result.addValue("perfOv", oValue);
                }
                catch (Exception E)
                {
                    log4.Debug("Sophos UTM Performance, cpu/ram/disk", E);
                    // At this point the logged text may already be the trimmed span, or empty if
                    // the command itself threw.
                    log4.Debug("RAW PERFORMANCE DASHBOARD DATA: " + healthObjectString.ToString());
                    result.State = ResultState.CRITICAL;
                    result.addValue("unknownPerfErr", new ResultValue(ResultState.CRITICAL));
                    oldMessage.AppendLine("An unknown error occured during the processing of the performance data!");
                }
                // Runs even when the block above failed, reading whatever healthObj holds. A null
                // UpdateInfo skips the whole interface report.
                try
                {
                    if (healthObj.UpdateInfo != null)
                    {
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Interface Overview");
                        oldMessage.AppendLine("-----------------------------------------------");
                        // The complete in/out usage is checked only when the installed version
                        // string starts with "9."; other versions go straight to the per-interface
                        // list.
                        if (healthObj.UpdateInfo.InstalledSysVersion.StartsWith("9."))
                        {
                            // Interface In/Out Traffic
                            result.MeasurementValues.setValue("Complete Bandwidth Usage IN", healthObj.CompleteInterfaceUsageIN);
                            result.MeasurementValues.setValue("Complete Bandwidth Usage OUT", healthObj.CompleteInterfaceUsageOUT);
                            ResultValue newOver = new ResultValue();
                            bool oneOfThemIsCritical = false;
                            log4.Debug("complete bandwidth in: " + healthObj.CompleteInterfaceUsageIN);
                            log4.Debug("complete bandwidth out: " + healthObj.CompleteInterfaceUsageOUT);
                            log4.Debug("max complete usage: " + maxCompInterfaceUsage);
                            // Applies the same threshold rule as the CPU check, using
                            // maxCompInterfaceUsage for both directions.
                            if (healthObj.CompleteInterfaceUsageIN > maxCompInterfaceUsage)
                            {
                                if (maxCompInterfaceUsage < 0)
                                {
                                    oldMessage.AppendLine("---INFO: Complete incoming bandwidth usage is " + healthObj.CompleteInterfaceUsageIN + "%");
                                    newOver.addValue("inState", ResultState.NONE);
                                }
                                else
                                {
                                    result.State = ResultState.CRITICAL;
                                    oldMessage.AppendLine("---ERROR: Complete incoming bandwidth usage is " + healthObj.CompleteInterfaceUsageIN + "%");
                                    newOver.addValue("inState", ResultState.CRITICAL);
                                    oneOfThemIsCritical = true;
                                }
                            }
                            else
                            {
                                oldMessage.AppendLine("---OK: Complete incoming bandwidth usage is " + healthObj.CompleteInterfaceUsageIN + "%");
                                newOver.addValue("inState", ResultState.OKAY);
                            }
                            // inUsage is the percentage compared above, while inUsageStr carries
                            // the separate current-traffic field.
                            newOver.addValue("inUsage", healthObj.CompleteInterfaceUsageIN);
                            newOver.addValue("inUsageStr", healthObj.CompleteInterfaceUsageIN_Current);
                            if (healthObj.CompleteInterfaceUsageOUT > maxCompInterfaceUsage)
                            {
                                if (maxCompInterfaceUsage < 0)
                                {
                                    oldMessage.AppendLine("---INFO: Complete outgoing bandwidth usage is " + healthObj.CompleteInterfaceUsageOUT + "%");
                                    newOver.addValue("outState", ResultState.NONE);
                                }
                                else
                                {
                                    result.State = ResultState.CRITICAL;
                                    oldMessage.AppendLine("---ERROR: Complete outgoing bandwidth usage is " + healthObj.CompleteInterfaceUsageOUT + "%");
                                    newOver.addValue("outState", ResultState.CRITICAL);
                                    oneOfThemIsCritical = true;
                                }
                            }
                            else
                            {
                                oldMessage.AppendLine("---OK: Complete outgoing bandwidth usage is " + healthObj.CompleteInterfaceUsageOUT + "%");
                                newOver.addValue("outState", ResultState.OKAY);
                            }
                            newOver.addValue("outUsage", healthObj.CompleteInterfaceUsageOUT);
                            newOver.addValue("outUsageStr", healthObj.CompleteInterfaceUsageOUT_Current);
                            if (oneOfThemIsCritical)
                            {
                                newOver.addValue("summaryState", ResultState.CRITICAL);
                            }
                            else
                            {
                                newOver.addValue("summaryState", ResultState.OKAY);
                            }
                            result.addValue("ifcOv", newOver);
                        }
                        // An empty interface list counts as a failure and records noIfcInfo with
                        // CRITICAL.
                        if(healthObj.Interfaces.Count == 0)
                        {
                            oldMessage.AppendLine("--No interface information available");
                            result.addValue("noIfcInfo", new ResultValue(ResultState.CRITICAL));
                            result.State = ResultState.CRITICAL;
                        }
                        else
                        {
                            List<ResultValue> ifcInfo = new List<ResultValue>();
                            // Counts listed interfaces where neither direction went CRITICAL;
                            // directions that end as INFO still count as successes.
                            int succCnt = 0;
                            foreach (AstaroInterface ifc in healthObj.Interfaces)
                            {
                                ResultValue resultValue = new ResultValue();
                                // An interface with -1 in either direction is skipped completely.
                                // It gets no entry and no measurement, and it is left out of
                                // ifcInfo.Count.
                                if (ifc.InPec != -1 && ifc.OutPerc != -1)
                                {
                                    resultValue.addValue("port", ifc.Port);
                                    resultValue.addValue("name", ifc.Name);
                                    oldMessage.AppendLine("---Check on " + ifc.Name + "\\" + ifc.Port);
                                    bool oneOfThemIsCritical = false;
                                    if (ifc.InPec > maxInterfaceUsage)
                                    {
                                        if (maxInterfaceUsage < 0)
                                        {
                                            oldMessage.AppendLine("------INFO: Incoming bandwidth usage is " + ifc.InPec + "%");
                                            resultValue.addValue("inState", ResultState.NONE);
                                        }
                                        else
                                        {
                                            result.State = ResultState.CRITICAL;
                                            oldMessage.AppendLine("------ERROR: Incoming bandwidth usage is " + ifc.InPec + "%");
                                            resultValue.addValue("inState", ResultState.CRITICAL);
                                            oneOfThemIsCritical = true;
                                        }
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("-----OK: Incoming bandwidth usage is " + ifc.InPec + "%");
                                        resultValue.addValue("inState", ResultState.OKAY);
                                    }
                                    resultValue.addValue("inUsage", ifc.InPec);
                                    if (ifc.OutPerc > maxInterfaceUsage)
                                    {
                                        if (maxInterfaceUsage < 0)
                                        {
                                            oldMessage.AppendLine("------INFO: Outgoing bandwidth usage is " + ifc.OutPerc + "%");
                                            resultValue.addValue("outState", ResultState.NONE);
                                        }
                                        else
                                        {
                                            result.State = ResultState.CRITICAL;
                                            oldMessage.AppendLine("------ERROR: Outgoing bandwidth usage is " + ifc.OutPerc + "%");
                                            resultValue.addValue("outState", ResultState.CRITICAL);
                                            oneOfThemIsCritical = true;
                                        }
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("-----OK: Outgoing bandwidth usage is " + ifc.OutPerc + "%");
                                        resultValue.addValue("outState", ResultState.OKAY);
                                    }
                                    resultValue.addValue("outUsage", ifc.OutPerc);
                                    resultValue.addValue("outUsageStr", ifc.CurrentOut);
                                    resultValue.addValue("inUsageStr", ifc.CurrentIn);
                                    if(!oneOfThemIsCritical)
                                    {
                                        succCnt++;
                                    }
                                    ifcInfo.Add(resultValue);
                                    // Measurement keys are built from the port, so port "eth0"
                                    // gives "eth0 In Usage"; two interfaces with the same port
                                    // write to the same keys.
                                    result.MeasurementValues.setValue(ifc.Port + " In Usage", ifc.InPec);
                                    result.MeasurementValues.setValue(ifc.Port + " Out Usage", ifc.OutPerc);
                                }
                            }
                            // When every interface was skipped, no ifcInfo value is added and the
                            // state is left unchanged.
                            if (ifcInfo.Count > 0)
                            {
                                ResultValue ifcOVVal = null;
                                // For example, three listed interfaces with one CRITICAL direction
                                // give succCnt 2, which differs from 3, so the overview is
                                // CRITICAL. The per-interface checks have already set result.State
                                // in that case.
                                if (succCnt != ifcInfo.Count)
                                {
                                    result.State = ResultState.CRITICAL;
                                    ifcOVVal  = new ResultValue(ResultState.CRITICAL);
                                }
                                else
                                {
                                    ifcOVVal = new ResultValue(ResultState.OKAY);
                                }
                                ifcOVVal.addValue("succCnt", succCnt);
                                // Each interface's ResultValue is added under the key "items",
                                // with one call per interface in list order.
                                ifcInfo.ForEach(item =>
                                {
                                    ifcOVVal.addValue("items", item);
                                });
                                result.addValue("ifcInfo", ifcOVVal);
                            }
                        }
                    }
                    try
                    {
                        // Sends exit three times to leave the shells entered by initSSH before
                        // disconnecting; the output is discarded and errors are only logged. An
                        // exception earlier in the interface section skips this step, but the
                        // session is still closed below.
                        string test = ssh.runCommand("exit", 1000) + ssh.runCommand("exit", 1000) + ssh.runCommand("exit", 1000);
                    }
                    catch (Exception E) { log4.Error("Astaro exit Exception", E); }                    
                }
                catch (Exception E)
                {
                    // Any failure while reading interface data marks the check CRITICAL and
                    // records unknownErr.
                    log4.Debug("Sophos UTM Performance, interface", E);
                    result.State = ResultState.CRITICAL;
                    result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
                    oldMessage.AppendLine("An unknown error occured during the processing of the interface data!");
                }
            }

            try
            {
                // Runs whatever happened above, including after a failed ping when ssh is null.
                // Errors from closing are swallowed so that the message is still set.
                if (ssh != null)
                {
                    ssh.DisconnectAndDispose();
                    ssh = null;
                }
            }
            catch (Exception E) { }

            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Opens the SSH session into the ssh field and moves it into the RAW command shell: su
        /// with suPW, then cc, then RAW. If the first attempt throws or its outputs show a failure,
        /// the session is disposed and, after 10 s, the whole sequence runs once more. Only a
        /// failure of that second attempt marks the result CRITICAL with sshConErr and a message.
        /// </summary>
        private Result initSSH(string ip, string username, string password, string suPW, string keyFile, int port, Result result)
        {
            // Becomes true when the first attempt throws or its outputs show a failure, which
            // triggers the second attempt.
            bool trySucc2 = false;
            try
            {
                ssh = new SSH(ip, username, password, keyFile, port, true, true);
                try
                {
                    // A failed connect is retried once after 10 s; a second failure throws to the
                    // outer catch.
                    ssh.connect();
                }
                catch (Exception e)
                {
                    System.Threading.Thread.Sleep(10000);
                    ssh.connect();
                }
                System.Threading.Thread.Sleep(5000);
                // The su password is sent as the next command line, and its output is checked
                // below for "incorrect password".
                string result2 = ssh.runCommand("su", 7000);
                string result3 = ssh.runCommand(suPW, 9000);
                string result4 = ssh.runCommand("cc", 7000);
                // cc is sent once more when its output is blank or lacks "MAIN"; RAW is resent in
                // the same way when its output lacks "Switched to RAW mode".
                if (string.IsNullOrEmpty(result4.Trim()) || !result4.Contains("MAIN"))
                {
                    result4 = ssh.runCommand("cc", 7000);
                }
                string result5 = ssh.runCommand("RAW", 7000);
                if (string.IsNullOrEmpty(result5.Trim()) || !result5.Contains("Switched to RAW mode"))
                {
                    result5 = ssh.runCommand("RAW", 7000);
                }
                // The attempt fails if cc is denied, RAW is unknown, the su password is rejected,
                // or RAW mode is still not confirmed after its retry.
                if (result4.Contains("Permission denied") || result5.Contains("command not found") || result3.Contains("incorrect password") || !result5.Contains("Switched to RAW mode"))
                {
                    trySucc2 = true;
                }
            }
            catch (Exception E)
            {
                // Covers any exception in the first attempt, including connect failing twice.
                trySucc2 = true;
            }
            if (trySucc2)
            {
                try
                {
                    // ssh is null here if the constructor threw, and the empty catch absorbs the
                    // resulting exception.
                    ssh.DisconnectAndDispose();
                    ssh = null;
                }
                catch (Exception E) { }
                try
                {
                    System.Threading.Thread.Sleep(10000);
                    // Repeats the first attempt's steps exactly; this time a failed output test is
                    // final.
                    ssh = new SSH(ip, username, password, keyFile, port, true, true);
                    try
                    {
                        ssh.connect();
                    }
                    catch (Exception e)
                    {
                        System.Threading.Thread.Sleep(10000);
                        ssh.connect();
                    }
                    System.Threading.Thread.Sleep(5000);
                    string result2 = ssh.runCommand("su", 7000);
                    string result3 = ssh.runCommand(suPW, 9000);
                    string result4 = ssh.runCommand("cc", 7000);
                    if (string.IsNullOrEmpty(result4.Trim()) || !result4.Contains("MAIN"))
                    {
                        result4 = ssh.runCommand("cc", 7000);
                    }
                    string result5 = ssh.runCommand("RAW", 7000);
                    if (string.IsNullOrEmpty(result5.Trim()) || !result5.Contains("Switched to RAW mode"))
                    {
                        result5 = ssh.runCommand("RAW", 7000);
                    }
                    if (result4.Contains("Permission denied") || result5.Contains("command not found") || result3.Contains("incorrect password") || !result5.Contains("Switched to RAW mode"))
                    {
                        result.State = ResultState.CRITICAL;
                        log4.Debug("Error while initialization: " + result4);
                        result.addValue("sshConErr", new ResultValue(ResultState.CRITICAL));
                        oldMessage.AppendLine("Connection via SSH was not possible! Please make sure all your entered data are correct (username, password)");
                    }
                }
                catch (Exception E2)
                {
                    // Any exception in the second attempt is logged and reported the same way as
                    // rejected credentials.
                    log4.Error("Sophos UTM funcs, initialisation process", E2);
                    result.State = ResultState.CRITICAL;
                    result.addValue("sshConErr", new ResultValue(ResultState.CRITICAL));
                    oldMessage.AppendLine("Connection via SSH was not possible! Please make sure all your entered data are correct (username, password)");
                }
            }
            return result;
        }
    }
}
