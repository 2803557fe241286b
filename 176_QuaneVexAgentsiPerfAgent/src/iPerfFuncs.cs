/*
 * Runs the iperf3 health check. It kills stale client processes for the target, confirms that
 * iPerf3.exe and cygwin1.dll sit next to the assembly, requests firewall rules and can start a
 * local iperf3 server. It then runs a short TCP client test and an optional UDP test, each writing
 * JSON to a per-agent log file that is read back and parsed. Busy or reset servers get a pause and
 * one rerun, and parse failures get one more rerun after 15 seconds. The TCP rates are compared
 * with the baseline loaded from SensorDB and with absolute limits, and the new reading is stored
 * as the next baseline.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using QuaneVex.Utilities.Firewall;

namespace QuaneVex.Agents.iPerfAgent
{
    public class iPerfFuncs
    {
        /// <summary>
        /// File name of the iperf3 executable, resolved beside the executing assembly both by
        /// checkRequirements and when launching it.
        /// </summary>
        private const string subPathiPerf = "iPerf3.exe";
        /// <summary>
        /// Baseline TCP reading; getiPerfHealth reloads it from SensorDB before comparing and then
        /// replaces it with the new reading.
        /// </summary>
        private iPerfData lastData;
        private iPerfUdpData lastUdpData;
        /// <summary>
        /// Folder for the per-agent JSON log files; it stays empty if the constructor's lookup
        /// throws.
        /// </summary>
        private string testResultLocation = string.Empty;
        /// <summary>
        /// Set at the start of each getiPerfHealth call; the save and load helpers do nothing while
        /// it is null.
        /// </summary>
        private SensorDB db;

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(iPerfAgent));

        #region constructor
        public iPerfFuncs()
        {
            // Failures creating the folder are swallowed, so a missing folder only surfaces later,
            // when a log file is read.
            try
            {
                testResultLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3\\iPerf");
                if (!Directory.Exists(testResultLocation))
                {
                    try
                    {
                        Directory.CreateDirectory(testResultLocation);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
        #endregion

        /// <summary>
        /// Fills in and returns the Result it was given: State, values, measurements and Message.
        /// Each later stage runs only while result.State is still Ok, so the first Critical stops
        /// further tests but the report text is still produced. minThroughGB and maxThroughGB are
        /// in the same 1024^3-scaled bits-per-second unit as iPerfData's Bandwith properties, and
        /// -1 turns either limit off.
        /// </summary>
        public Result getiPerfHealth(string host, int port, int maxPercVariance, double minThroughGB, double maxThroughGB, bool isServer, bool useUdpMode, string agentID, SensorDB db, Result result)
        {
            // The collected report text is copied into result.Message at the end, on every path
            // including the final catch.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("iPerf Overview");
            sb.AppendLine("--------------------------------------");

            try
            {
                this.db = db;

                var localProcs = Process.GetProcessesByName("iPerf3");
                // Ends iperf3 clients still running against this target, found by their command
                // line; for port 5201 the match text ends in "-p 5201". killRes counts every
                // match, including failed kills, and localProcs still lists the killed processes
                // for the server search below.
                int killRes = killAllHangingProcesses(localProcs, "-c " + host + " -p " + port);
                log4.Debug("Killed " + killRes+"procs");

                if (!checkRequirements())
                {
                    result.State = ResultState.Critical;
                    sb.AppendLine("--ERROR: Required CLI not found. Please make sure that iperf3.exe and its dependencies are available in the QuaneVex folder!");
                    result.addValue("reqErr", new ResultValue(ResultState.Critical));
                }
                else if (!isServer && Uri.CheckHostName(host) == UriHostNameType.Unknown)
                {
                    // Checked only for clients, because a server run replaces host with loopback;
                    // an empty or malformed name gives UriHostNameType.Unknown.
                    result.State = ResultState.Critical;
                    sb.AppendLine("--ERROR: The configured host is not a valid host name or address!");
                    result.addValue("hostErr", new ResultValue(ResultState.Critical));
                }
                else
                {
                    // MeasurementValues is created only on this branch, and every later setValue
                    // call depends on it.
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Custom);
                    //Create Process
                    string pathExe = Path.Combine(PathTools.getExecutingAssemblyPath(), subPathiPerf);
                    // Firewall rules are requested on every run before any traffic is sent;
                    // failures are only logged inside checkFirewallRules.
                    checkFirewallRules(useUdpMode, port);

                    if (isServer)
                    {
                        // In server mode the client test targets this machine, so the daemon
                        // started below answers it.
                        host = "127.0.0.1";
                        bool alreadyRunning = false;
                        foreach (var item in localProcs)
                        {
                            // An existing daemon on this port is recognised by its "-s -D -p
                            // <port>" arguments. If this run killed any stale client (killRes >
                            // 0), the daemon is killed and alreadyRunning stays false, so a new
                            // one starts; otherwise it is reused. Only the first match is handled.
                            if (getCommandLines(item.Id).Contains("-s -D -p " + port))
                            {
                                //Kill process to prevent dublettes
                                if (killRes > 0)
                                {
                                    item.Kill();
                                    break;
                                }
                                alreadyRunning = true;
                                break;
                            }
                        }
                        if (!alreadyRunning)
                        {
                            // The server log name is per agent (agentID + "srv.dat") and is
                            // removed before the start and again afterwards.
                            string logFN = Path.Combine(testResultLocation, agentID + "srv.dat");
                            deleteLogFile(logFN);
                            // startOnly is true because -D detaches the server; startUtility then
                            // returns without waiting unless the process has already exited.
                            startUtility(pathExe, "-s -D -p " + port, true);

                            string rawOut = string.Empty;
                            try
                            {
                                iPerfData.checkForErrors(rawOut);
                            }
                            catch (Exception iSrvE)
                            {
                                log4.Debug("iPerfSrv error", iSrvE);
                                result.State = ResultState.Critical;
                                var BdwErrVal = new ResultValue(ResultState.Critical);
                                BdwErrVal.addValue("msg", iSrvE.Message);
                                sb.AppendLine("--ERROR from iPerf server: " + iSrvE.Message);
                                result.addValue("iPerfSrvErr", BdwErrVal);
                            }

                            deleteLogFile(logFN);
                        }
                    }

                    iPerfData newData = null;
                    iPerfUdpData newUdpData = null;

                    // TCP stage; it is skipped when an earlier step already set another state.
                    if (result.State == ResultState.Ok)
                    {
                        //Create Process
                        string logFN = Path.Combine(testResultLocation, agentID + "tcp.dat");
                        deleteLogFile(logFN);
                        // -O 5 leaves the first five seconds out of the results, -t 2 sets a
                        // two-second test, -J writes JSON, and --logfile sends that JSON to the
                        // per-agent tcp.dat file.
                        string args = string.Format("-c {0} -p {1} -O 5 -t 2 -J --logfile \"{2}\"", host, port, logFN);
                        string rawOut = string.Empty;
                        try
                        {
                            startUtility(pathExe, args, false);
                            rawOut = FileTools.ReadAllText(logFN);
                        }
                        catch (Exception iE)
                        {
                            // A failed launch or read is handled like a busy server: setting the
                            // marker text that the check below looks for gives the test one rerun.
                            log4.Debug("Error executing iperf, try restart", iE);
                            rawOut = "try again later"; //Force restart
                        }

                        // Busy, reset or aborted connections get one rerun. In server mode the
                        // local daemon is restarted first. Then a random pause of 10000 to 39999
                        // ms, from a generator seeded with the current ticks, spreads out reruns
                        // from several agents.
                        if (rawOut.Contains("try again later") || rawOut.Contains("Connection reset by peer") || rawOut.Contains("Software caused connection abort"))
                        {
                            //Server busy restart server first
                            if (isServer)
                            {
                                log4.Debug("isServer do restart");
                                restartServer(pathExe, agentID, port);
                            }

                            System.Threading.Thread.Sleep(new Random((int)DateTime.Now.Ticks).Next(10000, 40000));
                            deleteLogFile(logFN);
                            startUtility(pathExe, args, false);

                            // An exception reading the log here is not caught locally and ends in
                            // the final catch as unknownErr.
                            rawOut = FileTools.ReadAllText(logFN);
                        }

                        // Any failure to build iPerfData, such as an iperf3 "error" member or a
                        // missing end section, gets one more run after 15 seconds. A second
                        // failure marks the result Critical with an iPerfErr value.
                        try
                        {
                            newData = new iPerfData(rawOut);
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("RawOutput: " + rawOut);
                            log4.Debug("Sleep and retry, client error", ex);
                            deleteLogFile(logFN);
                            System.Threading.Thread.Sleep(15000);
                            startUtility(pathExe, args, false);
                            rawOut = FileTools.ReadAllText(logFN);
                            try
                            {
                                newData = new iPerfData(rawOut);
                            }
                            catch (Exception ex2)
                            {
                                log4.Debug("RawOutput: " + rawOut);
                                log4.Debug("Second retry failed", ex);
                                result.State = ResultState.Critical;
                                var BdwErrVal = new ResultValue(ResultState.Critical);
                                BdwErrVal.addValue("msg", ex.Message);
                                sb.AppendLine("--ERROR from iPerf: " + ex2.Message);
                                result.addValue("iPerfErr", BdwErrVal);
                            }
                        }
                        // The TCP log is removed whether or not parsing succeeded.
                        deleteLogFile(logFN);
                        // UDP runs only after a successful TCP stage, against the same host and
                        // port.
                        if (useUdpMode && result.State == ResultState.Ok)
                        {
                            //Create Process
                            logFN = Path.Combine(testResultLocation, agentID + "udp.dat");
                            deleteLogFile(logFN);

                            // -u switches to UDP for a two-second run without an omit period, and
                            // the JSON goes to the per-agent udp.dat file.
                            args = string.Format("-c {0} -p {1} -t 2 -u -J --logfile \"{2}\"", host, port, logFN);

                            startUtility(pathExe, args, false);

                            rawOut = FileTools.ReadAllText(logFN);
                            // Only these two messages trigger the UDP rerun, which follows a
                            // random pause of 5000 to 29999 ms.
                            if (rawOut.Contains("the server is busy running a test. try again later") || rawOut.Contains("unable to receive control message: Connection reset by peer"))
                            {
                                System.Threading.Thread.Sleep(new Random((int)DateTime.Now.Ticks).Next(5000, 30000));
                                deleteLogFile(logFN);
                                startUtility(pathExe, args, false);

                                rawOut = FileTools.ReadAllText(logFN);
                            }
                            // As with TCP, a parse failure gets one rerun after 15 seconds. A
                            // second failure sets Critical and iPerfErr in both catches, but only
                            // a JsonReaderException also logs the raw output.
                            try
                            {
                                newUdpData = new iPerfUdpData(rawOut);
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("Sleep and retry, client error", ex);
                                System.Threading.Thread.Sleep(15000);
                                deleteLogFile(logFN);
                                startUtility(pathExe, args, false);
                                rawOut = FileTools.ReadAllText(logFN);
                                try
                                {
                                    newUdpData = new iPerfUdpData(rawOut);
                                }
                                catch (JsonReaderException jsonEx)
                                {
                                    result.State = ResultState.Critical;
                                    var BdwErrVal = new ResultValue(ResultState.Critical);
                                    BdwErrVal.addValue("msg", ex.Message);
                                    sb.AppendLine("--ERROR from iPerf: " + jsonEx.Message);
                                    result.addValue("iPerfErr", BdwErrVal);
                                    log4.Debug("JsonReaderException, could not handle response." + Environment.NewLine + " RAW: " + rawOut);
                                }
                                catch (Exception e2)
                                {
                                    result.State = ResultState.Critical;
                                    var BdwErrVal = new ResultValue(ResultState.Critical);
                                    BdwErrVal.addValue("msg", ex.Message);
                                    sb.AppendLine("--ERROR from iPerf: " + e2.Message);
                                    result.addValue("iPerfErr", BdwErrVal);
                                }
                            }
                            deleteLogFile(logFN);
                        }

                        // Reached only when every test parsed, so newData, and newUdpData in UDP
                        // mode, are non-null from here on.
                        if (result.State == ResultState.Ok)
                        {
                            // The baseline is null on the first run, or when reading or
                            // deserializing fails, because loadCurrentResult logs the error and
                            // returns null.
                            lastData = loadCurrentResult();
                            if (useUdpMode)
                            {
                                lastUdpData = loadCurrentUdpResult();
                            }

                            ResultValue newResults = new ResultValue(ResultState.Information);
                            bool isError = false;
                            // Without a baseline there is nothing to compare, so both states are
                            // Ok and only current values are reported; the absolute limits below
                            // are not reached on this path.
                            if (lastData == null)
                            {
                                newResults.addValue("sendState", ResultState.Ok);
                                newResults.addValue("recState", ResultState.Ok);
                                sb.AppendLine("--INFO: No change available yet!");
                                sb.AppendLine("----Current Bandwidth (Rcv): " + newData.BandwithReceiver + "Gbps");
                                sb.AppendLine("----Transfer (Rcv): " + newData.TransferReceiver + "Gbytes");
                                sb.AppendLine("");
                                sb.AppendLine("----Current Bandwidth (Send): " + newData.BandwithSender + "Gbps");
                                sb.AppendLine("----Transfer (Send): " + newData.TransferSender + "Gbytes");
                            }
                            else
                            {
                                // Change against the baseline in percent, rounded to one place;
                                // the absolute value in the divisor keeps the sign meaning up or
                                // down. Example: last 1.2, new 0.9 gives (0.9 - 1.2) / 1.2 * 100 =
                                // -25.0.
                                double sendPerc = Math.Round(((newData.BandwithSender - lastData.BandwithSender) / Math.Abs(lastData.BandwithSender)) * 100, 1);
                                double recPerc = Math.Round(((newData.BandwithReceiver - lastData.BandwithReceiver) / Math.Abs(lastData.BandwithReceiver)) * 100, 1);
                                // -1 reports the changes as Information only. Otherwise each
                                // direction is judged on its own: with a limit of 25, -25.0 passes
                                // and -30.0 is Critical, because the test is strictly greater
                                // than.
                                if (maxPercVariance != -1)
                                {
                                    //Bandwidth is individually here since send and receive might use different interfaces
                                    if (Math.Abs(recPerc) > maxPercVariance)
                                    {
                                        result.State = ResultState.Critical;
                                        isError = true;
                                        newResults.addValue("recState", ResultState.Critical);
                                        sb.AppendLine("--ERROR: Bandwidth (receiver) changed by " + recPerc + "%");
                                    }
                                    else
                                    {
                                        newResults.addValue("recState", ResultState.Ok);
                                        sb.AppendLine("--OK: Bandwidth (receiver) changed by " + recPerc + "%");
                                    }

                                    if (Math.Abs(sendPerc) > maxPercVariance)
                                    {
                                        result.State = ResultState.Critical;
                                        isError = true;
                                        newResults.addValue("sendState", ResultState.Critical);
                                        sb.AppendLine("--ERROR: Bandwidth (sender) changed by " + sendPerc);
                                    }
                                    else
                                    {
                                        newResults.addValue("sendState", ResultState.Ok);
                                        sb.AppendLine("--OK: Bandwidth (sender) changed by " + sendPerc);
                                    }
                                }
                                else
                                {
                                    newResults.addValue("recState", ResultState.Information);
                                    sb.AppendLine("--INFO: Bandwidth (receiver) changed by " + recPerc + "%");
                                    newResults.addValue("sendState", ResultState.Information);
                                    sb.AppendLine("--INFO: Bandwidth (sender) changed by " + sendPerc);
                                }

                                // Absolute limits apply only when a baseline exists, because this
                                // block is inside the comparison branch, and each limit is skipped
                                // at -1. Example: with minThroughGB 0.5, a receiver at 1500000000
                                // bits/s (scaled 1.397) passes, while 400000000 bits/s (scaled
                                // 0.3725) sets isRecError.
                                if (maxThroughGB != -1 || minThroughGB != -1)
                                {
                                    bool isSendError = false;
                                    bool isRecError = false;
                                    // This logs the raw bits-per-second field, not the scaled
                                    // value that the comparisons below use.
                                    log4.Debug("bandwith Sender: " + newData.bandwithSender);
                                    log4.Debug("tresh: " + minThroughGB + ", Tresh: " + maxThroughGB);
                                    if (minThroughGB != -1) {
                                        if ((double)newData.BandwithSender < minThroughGB)
                                        {
                                            log4.Debug("error through minsend");
                                            isSendError = true;
                                        }

                                        if ((double)newData.BandwithReceiver < minThroughGB)
                                        {
                                            log4.Debug("error through minrec");
                                            isRecError = true;
                                        }
                                    }

                                    if (maxThroughGB != -1)
                                    {
                                        if ((double)newData.BandwithSender > maxThroughGB)
                                        {
                                            log4.Debug("error through maxsend");
                                            isSendError = true;
                                        }

                                        if ((double)newData.BandwithReceiver > maxThroughGB)
                                        {
                                            log4.Debug("error through maxrec");
                                            isRecError = true;
                                        }
                                    }

                                    //Send
                                    sb.AppendLine("Send");
                                    sb.AppendLine("-----------------");
                                    // A breach in either direction makes the result and summary
                                    // Critical, but the remaining values are still added and this
                                    // reading is still saved.
                                    if (isSendError)
                                    {
                                        result.State = ResultState.Critical;
                                        isError = true;
                                        sb.AppendLine("----ERROR: Current: " + newData.BandwithSender + "Gbps");
                                        newResults.addValue("lBdwSendState", ResultState.Critical);
                                    }
                                    else
                                    {
                                        sb.AppendLine("----OK: Current: " + newData.BandwithSender + "Gbps");
                                        newResults.addValue("lBdwSendState", ResultState.Ok);
                                    }

                                    //Receive
                                    sb.AppendLine("Receive");
                                    sb.AppendLine("-----------------");
                                    if (isRecError)
                                    {
                                        result.State = ResultState.Critical;
                                        isError = true;
                                        sb.AppendLine("----ERROR: Current: " + newData.BandwithReceiver + "Gbps");
                                        newResults.addValue("lBdwrecState", ResultState.Critical);
                                    }
                                    else
                                    {
                                        sb.AppendLine("----OK: Current: " + newData.BandwithReceiver + "Gbps");
                                        newResults.addValue("lBdwrecState", ResultState.Ok);
                                    }

                                }
                                else
                                {
                                    // Without absolute limits the states are Information, and the
                                    // report lists current, last and transfer figures.
                                    newResults.addValue("lBdwrecState", ResultState.Information);
                                    newResults.addValue("lBdwSendState", ResultState.Information);

                                    sb.AppendLine("Send");
                                    sb.AppendLine("-----------------");
                                    sb.AppendLine("----Current: " + newData.BandwithSender + "Gbps");
                                    sb.AppendLine("----Last: " + lastData.BandwithSender + "Gbps");
                                    sb.AppendLine("----Transfer: " + newData.TransferSender + " Gbytes");

                                    sb.AppendLine("Receive");
                                    sb.AppendLine("-----------------");
                                    sb.AppendLine("----Current: " + newData.BandwithReceiver + "Gbps");
                                    sb.AppendLine("----Last: " + lastData.BandwithReceiver + "Gbps");
                                    sb.AppendLine("----Transfer: " + newData.TransferReceiver + " Gbytes");
                                }

                                // Baseline values and both change percentages go into the details;
                                // the percentages also become measurement series.
                                newResults.addValue("lTransfSend", lastData.TransferSender);
                                newResults.addValue("lTransfRec", lastData.TransferReceiver);
                                newResults.addValue("lBdwSend", lastData.BandwithSender);
                                newResults.addValue("lBdwRec", lastData.BandwithReceiver);
                                newResults.addValue("sendPerc", sendPerc);
                                newResults.addValue("recPerc", recPerc);
                                result.MeasurementValues.setValue("Receiver Change %", recPerc);
                                result.MeasurementValues.setValue("Sender Change %", sendPerc);
                            }


                            // Current values are added on every path, with or without a baseline.
                            newResults.addValue("transfSend", newData.TransferSender);
                            newResults.addValue("transfRec", newData.TransferReceiver);

                            newResults.addValue("bdwSend", newData.BandwithSender);
                            newResults.addValue("bdwRec", newData.BandwithReceiver);

                            // summaryState follows isError, which only the variance and
                            // absolute-limit checks set.
                            if (isError) newResults.addValue("summaryState", ResultState.Critical);
                            else newResults.addValue("summaryState", ResultState.Ok);

                            result.addValue("iPerfData", newResults);
                            // The new reading becomes the stored baseline even when it breached a
                            // limit, so the next run compares against it.
                            lastData = newData;
                            saveCurrentResult(newData);

                            // newUdpData is set here, because a failed UDP parse would have left
                            // the state Critical and skipped this block.
                            if (useUdpMode)
                            {
                                saveCurrentUdpResult(newUdpData);
                                result.MeasurementValues.setValue("Jitter ms", newUdpData.Jitter);
                                result.MeasurementValues.setValue("Paket Loss %", newUdpData.PaketLoss);
                                log4.Debug("use udp, jitter:" + newUdpData.Jitter);
                            }
                            result.MeasurementValues.setValue("Sender Bandwidth", newData.BandwithSender);
                            result.MeasurementValues.setValue("Receiver Bandwidth", newData.BandwithReceiver);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Anything not handled above, such as a log file that cannot be read after a
                // rerun, ends as Critical with unknownErr, and the report collected so far is
                // kept.
                log4.Debug("iPerfAgent, funcs ", ex);
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                sb.AppendLine("An unknown error occured during the executing of our iPerf check!");
            }

            result.Message = sb.ToString();
            return result;
        }

        #region Utilities

        /// <summary>
        /// Launches the executable with its own folder as the working directory. For a normal run
        /// (startOnly false), or when the started process has already exited, it waits up to 20
        /// seconds and kills the process if it is still running. Errors are only logged, so callers
        /// find out through the log file they read next.
        /// </summary>
        private void startUtility(string path, string args, bool startOnly)
        {
            Process p = null;
            try
            {
                p = new Process();

                ProcessStartInfo startInfo = new ProcessStartInfo(path, args);
                startInfo.WorkingDirectory = Path.GetDirectoryName(path);
                p.StartInfo = startInfo;
                p.Start();

                if (!startOnly || p.HasExited)
                {
                    p.WaitForExit(20000);

                    try
                    {
                        p.Refresh();
                        if (!p.HasExited) { p.Kill(); }
                    }
                    catch
                    {
                        log4.Debug("Killing of process failed");
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                log4.Error("iPerf startUtility with args " + args, ex);
                return;
            }
            finally
            {
                if (p != null)
                {
                    // Close releases this component's resources; a detached server keeps running.
                    p.Close();
                }
            }
        }

        /// <summary>
        /// Kills the first iperf3 process whose command line contains "-s -D -p &lt;port&gt;",
        /// clears the per-agent server log and starts a new detached server on the same port.
        /// </summary>
        private string restartServer(string pathExe, string agentID, int port)
        {
            string rawOut = string.Empty;
            var localProcs = Process.GetProcessesByName("iPerf3");
            log4.Debug("Found server processes: " + localProcs.Length);
            foreach (var item in localProcs)
            {
                if (getCommandLines(item.Id).Contains("-s -D -p " + port))
                {
                    log4.Debug("Killed proc " + item.Id);
                    item.Kill();
                    break;
                }
            }

            string logFN = Path.Combine(testResultLocation, agentID + "srv.dat");
            deleteLogFile(logFN);
            startUtility(pathExe, "-s -D -p " + port, true);
            log4.Debug("Restart finished");

            return rawOut;
        }

        private	string getCommandLines(int pid)
        {
            string cmdline = "";
            // WMI lookup of one process's command line. A process that has already ended yields no
            // rows and an empty string, and a null CommandLine adds nothing to the result.
            using (ManagementObjectSearcher commandLineSearcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
            {
                foreach (ManagementObject commandLine in commandLineSearcher.Get())
                {
                    cmdline += (string)commandLine["CommandLine"];
                    commandLine.Dispose();
                }
            }
            return cmdline;
        }

        /// <summary>
        /// Kills every listed process whose command line contains args and returns how many
        /// matched; the counter rises before Kill, so failed kills are counted too. An exception
        /// outside the per-process try, such as one from the WMI lookup, stops the scan and returns
        /// the count so far.
        /// </summary>
        private int killAllHangingProcesses(Process[] procs, string args)
        {
            int counter = 0;
            try
            {
                foreach (var item in procs)
                {
                    if (getCommandLines(item.Id).Contains(args))
                    {
                        try
                        {
                            counter++;
                            item.Kill();
                        }
                        catch (Exception)
                        {
                            log4.Debug("Process Killing " + item.Id + " failed!");
                        }
                    }
                }
            }
            catch (Exception) { }
            return counter;
        }

        /// <summary>
        /// Save the Data bytes, not Gbytes to prevent rounding errors.
        /// </summary>
        public void saveCurrentResult(iPerfData data)
        {
            try
            {
                // Stored under "iPerfData"; Json.NET writes the public raw fields along with the
                // scaled properties, and the raw bytes and bits per second are what
                // loadCurrentResult restores.
                var jsonRes = JsonConvert.SerializeObject(data);
                if (db != null) { db.saveInDB("iPerfData", jsonRes); }
            }
            catch (Exception ex)
            {
                log4.Debug("iPerf, saving result failed", ex);
            }
        }

        public iPerfUdpData loadCurrentUdpResult()
        {
            iPerfUdpData res = null;
            try
            {
                // Reads the UDP baseline stored under "iPerfUdpData"; any failure is logged and
                // gives null.
                if (db != null) { res = JsonConvert.DeserializeObject<iPerfUdpData>(db.readFromDB("iPerfUdpData")); }
            }
            catch (Exception ex)
            {
                log4.Debug("iPerf UDP, saving result failed", ex);
            }
            return res;
        }
        public void saveCurrentUdpResult(iPerfUdpData data)
        {
            try
            {
                // UDP figures are stored through the public Jitter and PaketLoss properties, which
                // deserialization sets again.
                var jsonRes = JsonConvert.SerializeObject(data);
                if (db != null) { db.saveInDB("iPerfUdpData", jsonRes); }
            }
            catch (Exception ex)
            {
                log4.Debug("iPerf UDP, saving result failed", ex);
            }
        }
        public iPerfData loadCurrentResult()
        {
            iPerfData res = null;
            try
            {
                // Counterpart of saveCurrentResult under the same key; gives null when db is unset
                // or the stored text cannot be read or deserialized.
                if (db != null) { res = JsonConvert.DeserializeObject<iPerfData>(db.readFromDB("iPerfData")); }
            }
            catch (Exception ex)
            {
                log4.Debug("iPerf, saving result failed", ex);
            }
            return res;
        }

        /// <summary>
        /// Make sure that iPerf CLI is in executing path
        /// </summary>
        public bool checkRequirements()
        {
            string execPath = PathTools.getExecutingAssemblyPath();
            string pathIperf = Path.Combine(execPath, subPathiPerf);
            string cygWin = Path.Combine(execPath, "cygwin1.dll");
            // Both the iperf3 executable and cygwin1.dll must be in the executing assembly's
            // folder.
            bool fileCheck = File.Exists(pathIperf) && File.Exists(cygWin);

            return fileCheck;
        }

        public void checkFirewallRules(bool checkUDP, int port)
        {
            try
            {
                // Adds one TCP rule for the port and, when UDP is tested, a UDP rule; any failure
                // is logged and the check goes on.
                FirewallManager.Instance.addRule("QuaneVex (iPerf-TCP)", "Rule for network monitoring probe in QuaneVex, iperf3", port, FirewallProtocolType.TCP);
                if (checkUDP)
                {
                    FirewallManager.Instance.addRule("QuaneVex (iPerf-UDP)", "Rule for network monitoring probe in QuaneVex, iperf3", port, FirewallProtocolType.UDP);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("iPerf, firewall rules failed", ex);
            }
        }

        private void deleteLogFile(string file)
        {
            try
            {
                // File.Delete does nothing for a missing file. On an exception it waits five
                // seconds and tries once more, and a second failure is ignored.
                File.Delete(file);
            }
            catch (Exception) { System.Threading.Thread.Sleep(5000); try { File.Delete(file); } catch (Exception) { } }
        }
        #endregion
    }
}
