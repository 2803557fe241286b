/*
 * Runs a health check of an M1 installation and, optionally, a CG Pacs installation, filling a
 * caller-supplied Result with per-check values, an overall state and a text report.
 * getM1HealthInfo first uses the registry to check that M1 is installed and to resolve the program
 * directories. Only if the state is still Ok does it check Windows services, ping the Oracle
 * listener with tnsping, and run the M1 and CG command-line tools through executeM1Tool and
 * executeCGTool. Every failing check sets the overall state to Critical and nothing sets it back,
 * so a single failure decides the outcome. The instance keeps state between calls so that the
 * slower consistency validation runs at most once per day, and M1Result carries each tool's exit
 * code and output.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;

namespace QuaneVex.Agents.M1HealthAgent
{
    /// <summary>
    /// The consistency-check schedule depends on the same instance receiving successive calls, as
    /// it does through the agent's single funcs field.
    /// </summary>
    class M1Funcs
    {
        /// <summary>
        /// The logger is keyed by the agent type, so messages from here appear under the same
        /// logger name as those from M1HealthAgent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(M1HealthAgent));
        /// <summary>
        /// Set once the validation has run for the current day, and cleared again at the end of a
        /// call when lastCheck falls on a different day.
        /// </summary>
        private bool checkConsistencyToday = false;
        /// <summary>
        /// Time of the last validation run; MinValue means it has never run, which also keeps the
        /// daily reset at the end of getM1HealthInfo from firing.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;
        /// <summary>
        /// Number of further eligible calls to skip before the validation runs; starting at 1, the
        /// first eligible call decrements it to 0 and the second one runs the tool.
        /// </summary>
        private int delayConsistencyCheck = 1;
        /// <summary>
        /// Cached outcome of the last validation, reported on every later call until the next run
        /// replaces it; null until the first run.
        /// </summary>
        private M1Result lastConsistResult = null;
        
        /// <summary>
        /// Executes the M1 Health Monitor
        /// </summary>
        /// <param name="programDirM1">the program directory of the M1 installation</param>
        /// <param name="programDirCG">the program directory of the CG Pacs installation</param>
        /// <param name="checkCGPacs">indicates whether the CG Pacs component should be checked or not</param>
        /// <param name="result">the result object for QuaneVex</param>
        public Result getM1HealthInfo(string programDirM1, string programDirCG, bool checkCGPacs, Result result)
        {
            // Collects the human-readable report that ends up in result.Message; each check
            // appends its OK or ERROR lines here.
            StringBuilder sb = new StringBuilder();
            
            sb.AppendLine("M1 Health Overview");
            sb.AppendLine("-------------------------------------------");

            //initalise our result
            try
            {
                // A missing install key marks the result Critical, which later makes the whole
                // check block below be skipped.
                if (!isM1Installed())
                {
                    result.State = ResultState.Critical;
                    sb.AppendLine("--M1 is not installed!");
                    result.addValue("notInst", new ResultValue(ResultState.Critical));
                    
                }
                else
                {
                    // Created only on this branch; the listener latency written later relies on
                    // it, and that code is reached only when this branch ran and left the state
                    // Ok.
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.MilliSeconds);

                    // Only an empty string triggers the registry lookup; a null parameter goes
                    // straight to the existence check below and fails there.
                    if (programDirM1 == string.Empty)
                    {
                        programDirM1 = getM1Path();
                    }

                    // Reports Critical but carries on, so a CG Pacs path problem is still reported
                    // in the same run.
                    if (string.IsNullOrEmpty(programDirM1) || !Directory.Exists(programDirM1))
                    {
                        result.State = ResultState.Critical;
                        sb.AppendLine("--M1 program dir not found! Please enter the full path to the directory");
                        result.addValue("m1ProgNotFnd", new ResultValue(ResultState.Critical));
                    }

                    // The CG path is resolved even when checkCGPacs is false, but it is only
                    // validated when the check is enabled.
                    if (programDirCG == string.Empty)
                    {
                        programDirCG = getCGPacsPath();
                    }

                    if (checkCGPacs)
                    {
                        if (string.IsNullOrEmpty(programDirCG) || !Directory.Exists(programDirCG))
                        {
                            result.State = ResultState.Critical;
                            sb.AppendLine("--CG Pacs program dir not found! Please enter the full path to the directory");
                            result.addValue("cgProgNotFnd", new ResultValue(ResultState.Critical));
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Any exception while reading the registry or probing directories becomes a single
                // generic Critical entry.
                log4.Error("M1 init,funcs", e);
                result.State = ResultState.Critical;
                sb.AppendLine("--Unknown error occured during the initalisation of our M1 health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // All remaining checks run only if initialisation left the state Ok; otherwise the
            // report holds only the initialisation messages.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    //check M1's database services
                    List<ServiceController> serviceList = Helpers.ServiceInfo.Services.getAutomaticServices(new List<string>() { "M1DB", "OracleServiceM1DB" }, false);
                    
                    //check if CG Pacs should be included in the health monitor
                    if (checkCGPacs)
                    {
                        // These services are added by name without checking that they exist;
                        // reading Status on a service that is not installed throws, which lands in
                        // the outer catch and marks the whole run Critical.
                        serviceList.Add(new ServiceController("CG PACS Database Server"));
                        serviceList.Add(new ServiceController("CG PACS Document Server"));
                    }
                    
                    //check if the services are running
                    int successCount = 0;
                    List<ResultValue> cmVals = new List<ResultValue>();

                    // Each service gets its own ResultValue carrying its state, service name and
                    // display name, whether it passed or failed.
                    foreach (ServiceController sc in serviceList)
                    {
                        ResultValue svcRes = null;

                        // Any status other than Running, including StartPending or Paused, counts
                        // as a failure.
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            result.State = ResultState.Critical;
                            svcRes = new ResultValue(ResultState.Critical);
                            sb.AppendLine("--ERROR: " + sc.DisplayName + " state is " + sc.Status.ToString());
                        }
                        else
                        {
                            svcRes = new ResultValue(ResultState.Ok);
                            sb.AppendLine("--OK: " + sc.DisplayName + " state is running.");
                            successCount++;
                        }

                        svcRes.addValue("svcState", sc.Status.ToString());
                        svcRes.addValue("svcName", sc.ServiceName);
                        svcRes.addValue("dispName", sc.DisplayName);

                        cmVals.Add(svcRes);
                    }

                    //summarize the results
                    ResultValue svcOOVal = null;
                    // With an empty service list both counts are 0, so the summary is Ok. For
                    // example, 3 services with 2 running give succCnt 2 and a Critical summary.
                    if (successCount == cmVals.Count)
                    {
                        svcOOVal = new ResultValue(ResultState.Ok);
                    }
                    else
                    {
                        svcOOVal = new ResultValue(ResultState.Critical);
                    }

                    svcOOVal.addValue("succCnt", successCount);
                    // Each per-service value is added under the same key "items", after the
                    // success count.
                    cmVals.ForEach(delegate(ResultValue items) { svcOOVal.addValue("items", items); });

                    //add it to the result
                    result.addValue("svcInfo", svcOOVal);

                    if (cmVals.Count > 0)
                    {
                        //summarize the results
                        ResultValue svcOOval = null;
                        if (successCount == cmVals.Count)
                        {
                            svcOOval = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            svcOOval = new ResultValue(ResultState.Critical);
                        }

                        svcOOval.addValue("succCnt", successCount);
                        cmVals.ForEach(delegate(ResultValue items) { svcOOval.addValue("items", items); });
                    }

                    sb.AppendLine();

                    #region Listener

                    sb.AppendLine("M1 Database Information");
                    sb.AppendLine("--------------------------------------------------------------");

                    try
                    {
                        // -1 marks that no latency was parsed; only a parsed value is written to
                        // the measurement values below.
                        int miliseconds = -1;
                        string state = string.Empty;

                        Process pr = new Process();
                        // Runs tnsping against the m1db_tcp alias with output redirected so it can
                        // be parsed; no path is given, so the executable is found through the
                        // normal search.
                        ProcessStartInfo psi = new ProcessStartInfo("tnsping", "m1db_tcp");
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        psi.RedirectStandardOutput = true;
                        pr.StartInfo = psi;

                        pr.Start();
                        // Reads all output synchronously; this returns only once the process
                        // closes its output stream, and the call has no timeout.
                        string output = pr.StandardOutput.ReadToEnd();

                        log4.Error("TnsPing Output:" + output);

                        try
                        {
                            // If tnsping is still running after its output ended, it is killed;
                            // any error while doing so is ignored.
                            if (pr.HasExited == false)
                            {
                                pr.Kill();
                                pr.Close();
                                pr = null;
                            }
                        }
                        catch (Exception) { }

                        using (StringReader strReader = new StringReader(output))
                        {
                            string line = string.Empty;

                            while ((line = strReader.ReadLine()) != null)
                            {
                                // A success line must contain "OK", "ms" and a pair of
                                // parentheses, and a line containing ORA-01017 is accepted the
                                // same way; the first such line stops the scan.
                                if ((line.Contains("OK") && line.Contains("ms") && line.Contains("(") && line.Contains(")")) || line.Contains("ORA-01017"))
                                {
                                    log4.Error("line:" + line);
                                    // Takes the text between "(" and "ms" as the latency. For "OK
                                    // (20 msec)", "(" is at 3 and "ms" at 7, so Substring(4, 3)
                                    // gives "20 ", which is trimmed and parsed to 20, and the
                                    // state becomes "OK".
                                    string temp = line.Substring(line.IndexOf("(") + 1, (line.IndexOf("ms") - line.IndexOf("(")) - 1).Trim();
                                    miliseconds = int.Parse(temp);
                                    state = line.Substring(0, line.IndexOf("(")).Trim();
                   
                                    break;
                                }
                                else
                                {
                                    // Lines mentioning TNS are kept as the failure text; a later
                                    // TNS line replaces an earlier one, and a later success line
                                    // still wins.
                                    if (line.Contains("TNS"))
                                    {
                                        state = line;
                                        miliseconds = -1;
                                    }
                                }
                            }
                        }

                        // No line was recognised, so the raw tnsping output is stored with the
                        // error where it can be inspected.
                        if (state == string.Empty)
                        {
                            sb.AppendLine("--ERROR: No status information was available. Output of tnsping is : " + output);
                            result.State = ResultState.Critical;

                            ResultValue lsErr = new ResultValue(ResultState.Critical);
                            lsErr.addValue("res", output);

                            result.addValue("tnsErr", lsErr);
                        }
                        else
                        {
                            ResultValue lsInf = null;
                            // Only states containing OK or ORA-01017 count as success; a kept TNS
                            // line makes the listener Critical and is shown in the report.
                            if (state.Contains("OK") || state.Contains("ORA-01017"))
                            {
                                lsInf = new ResultValue(ResultState.Ok);
                                
                                sb.AppendLine("--OK: Oracle Listener status is OK, Latency is " + miliseconds.ToString() + " ms");
                                
                                lsInf.addValue("millisec", miliseconds);
                                lsInf.addValue("stateStr", "OK");
                            }
                            else
                            {
                                lsInf = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                                
                                sb.AppendLine("--ERROR: Oracle Listener status is BAD (" + state + ")");
                                
                                lsInf.addValue("stateStr", state);
                            }

                            result.addValue("tnsInfo", lsInf);
                        }

                        // Only a parsed latency is recorded, under the series name "Listener M1".
                        if (miliseconds != -1)
                        {
                            //add the connection time result
                            result.MeasurementValues.setValue("Listener M1", miliseconds);
                        }
                    }
                    catch (Exception e)
                    {
                        // Covers failure to start tnsping as well as parse errors such as a
                        // non-numeric latency; no output is attached in this case.
                        log4.Error("M1Funcs oracleListener", e);
                        sb.AppendLine("--ERROR: No status information was available.");
                        result.State = ResultState.Critical;

                        ResultValue lsErr = new ResultValue(ResultState.Critical);
                        result.addValue("tnsErr", lsErr);
                    }

                    #endregion


                    //check whether the M1-Tool can connect to the M1 Database
                    ResultValue m1Resval = new ResultValue(ResultState.Unknown);
                    
                    // Runs the M1 admin tool against the same m1db_tcp alias to query sessions;
                    // its exit code alone decides the outcome.
                    M1Result execOut = executeM1Tool(programDirM1, "/s:m1db_tcp /d:sessions");
                    // -1 is M1Result's default, so a missing tool, a start failure, an exception
                    // and a 25-second timeout all look the same here, as does a tool that itself
                    // exits with -1.
                    if (execOut.ReturnCode == -1)
                    {
                        sb.AppendLine("--ERROR: M1 DB online check not possible!");
                        result.State = ResultState.Critical;
                        result.addValue("m1DbChkErr", new ResultValue(ResultState.Critical));
                    }
                    else if (execOut.ReturnCode == 0)
                    {
                        // m1Resval keeps its Unknown state; each DB check's outcome is stored as a
                        // value inside it.
                        m1Resval.addValue("onState", ResultState.Ok);
                        sb.AppendLine("--OK: M1 DB online check was successfull!");
                    }
                    else
                    {
                        m1Resval.addValue("onState", ResultState.Critical);
                        m1Resval.addValue("onStateStr", execOut.Msg);
                        result.State = ResultState.Critical;

                        sb.AppendLine("--Error: M1 DB online check has failed!");
                        sb.AppendLine("----------Msg: " + execOut.Msg);
                    }
                    
                    log4.Debug("checked today: " + this.checkConsistencyToday.ToString());
                    log4.Debug("last check: " + this.lastCheck.ToString());
                    // Schedules the validation. With the delay at 1, call A only decrements it to
                    // 0; call B then runs the tool and sets the flag, and further calls skip this
                    // block until the daily reset.
                    if (!this.checkConsistencyToday)
                    {
                        log4.Debug("delay cnt: " + this.delayConsistencyCheck.ToString());
                        if (this.delayConsistencyCheck == 0)
                        {
                            log4.Debug("execute tool: ");
                            // This blocks for up to 25 seconds like the other tool calls; the
                            // result is cached so later calls can report it without running the
                            // tool again.
                            lastConsistResult = executeM1Tool(programDirM1, "/s:m1db_tcp /rm:validate");
                            // lastCheck is set even when the tool failed, so a failed validation
                            // is not retried until the day changes.
                            lastCheck = DateTime.Now;

                            this.checkConsistencyToday = true;
                            log4.Debug("last check: " + this.lastCheck.ToString());
                        }
                        else
                            this.delayConsistencyCheck--;
                    }
                    
                    // Null only before the first validation run, so the first calls after start
                    // report no consistency section.
                    if (lastConsistResult != null)
                    {
                        if (lastConsistResult.ReturnCode == -1)
                        {
                            sb.AppendLine("--ERROR: M1 DB Consisty online check not possible!");
                            result.State = ResultState.Critical;
                            result.addValue("m1ConChkErr", new ResultValue(ResultState.Critical));
                        }
                        else
                        {
                            if (lastConsistResult.ReturnCode == 0)
                            {
                                m1Resval.addValue("conState", ResultState.Ok);
                                sb.AppendLine("--OK: M1 DB Consisty check was successfull!");
                                sb.AppendLine("----------Last check: " + this.lastCheck.ToString());
                            }
                            else
                            {
                                m1Resval.addValue("conState", ResultState.Critical);
                                m1Resval.addValue("conStateStr", lastConsistResult.Msg);
                                result.State = ResultState.Critical;

                                sb.AppendLine("--Error: M1 DB consisty check has failed!");
                                sb.AppendLine("----------Last check: " + this.lastCheck.ToString());
                                sb.AppendLine("----------Msg: " + lastConsistResult.Msg);
                            }

                            // The time of the last run is attached whether the validation passed
                            // or failed, so a cached result can be told apart from a fresh one.
                            m1Resval.addValue("lastCheck", this.lastCheck.ToString());
                        }
                    }
                    
                    // Added on every run that gets this far, even when it holds no values because
                    // the session check returned -1.
                    result.addValue("m1DbInfo", m1Resval);

                    //check the CG Pacs Database if its online
                    if (checkCGPacs)
                    {
                        // The CG tool is given "localhost" as its argument, so the check targets a
                        // server on this machine.
                        execOut = executeCGTool(programDirCG, "localhost");
                        log4.Debug("Exit Code for CG Pacs: " + execOut.ReturnCode.ToString());
                        log4.Debug("Msg: " + execOut.Msg);
                        if (execOut.ReturnCode == -1)
                        {
                            sb.AppendLine("--ERROR: CG Pacs DB online check not possible!");
                            result.State = ResultState.Critical;
                            result.addValue("cgDbChkErr", new ResultValue(ResultState.Critical));
                        }
                        else
                        {
                            ResultValue cgResVal = new ResultValue(ResultState.Unknown);
                            // Success is judged by a marker in the tool's output rather than by
                            // its exit code, which is only logged.
                            if (execOut.Msg.Contains("ping db server returns: 0x0"))
                            {
                                cgResVal.addValue("onState", ResultState.Ok);
                                sb.AppendLine("--OK: CG Pacs DB online check was successfull!");
                            }
                            else
                            {
                                cgResVal.addValue("onState", ResultState.Critical);
                                cgResVal.addValue("onStateStr", execOut.Msg);
                                result.State = ResultState.Critical;

                                sb.AppendLine("--Error: CG Pacs DB online check has failed!");
                                sb.AppendLine("----------Msg: " + execOut.Msg);
                            }

                            result.addValue("cgDbInfo", cgResVal);
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any unexpected exception in the checks, including a missing service,
                    // collapses into one generic Critical entry; report lines written before it
                    // are kept.
                    log4.Error("M1 exec,funcs", e);
                    result.State = ResultState.Critical;
                    sb.AppendLine("--Unknown error occured during the execution of our M1 health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
            }
            
            // The schedule can reset only after a validation has run at least once, and this code
            // runs even when the checks above were skipped.
            if (this.lastCheck != DateTime.MinValue)
            {
                //reset check
                if (this.lastCheck.Day != DateTime.Now.Day)
                {
                    // Reached when the day-of-month number of lastCheck differs from today's; with
                    // the delay back at 1, the next call only decrements it and the call after
                    // that runs the validation.
                    log4.Debug("reset check: ");
                    this.checkConsistencyToday = false;
                    delayConsistencyCheck = 1;
                }
            }



            // The report is attached last, so it contains every line appended by the branches
            // above.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Executes the cg pacs server test tool
        /// </summary>
        private M1Result executeCGTool(string basePath, string cmd)
        {
            // Starts with ReturnCode -1 and an empty Msg, which is what callers see whenever the
            // tool cannot be run or times out.
            M1Result ret = new M1Result();

            try
            {
                log4.Debug("Path: " + basePath);
                // The test tool is expected in the admin folder below the CG program directory.
                string toolPath = Path.Combine(basePath, "admin\\srvtest.exe");
                                                	
                Process pr = new Process();
                ProcessStartInfo psi = new ProcessStartInfo(toolPath, cmd);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                pr.StartInfo = psi;

                pr.Start();

                // Output is read asynchronously before waiting, so a tool that fills the
                // redirected output pipe cannot block while this side waits for it to exit.
                Task<string> outputTask = pr.StandardOutput.ReadToEndAsync();

                // Waits up to 25 seconds. If the process is still running, it is killed,
                // ReturnCode stays -1, and Msg stays empty.
                if (!pr.WaitForExit(25000))
                {
                    pr.Kill();
                    pr.Close();
                    return ret;
                }

                // After the exit, the output task completes once the stream is closed, and its
                // text becomes Msg.
                string output = outputTask.Result;
                
                ret.ReturnCode = pr.ExitCode;
                ret.Msg = output;
                pr.Close();
            }
            catch (Exception e)
            {
                // Errors such as a missing executable are only logged, and the default -1 result
                // is returned.
                log4.Error("M1 execute Tool,", e);
            }

            return ret;

        }

        /// <summary>
        /// Executes a command on the m1 Tool
        /// </summary>
        private M1Result executeM1Tool(string basePath, string cmd)
        {
            M1Result ret = new M1Result();

            try
            {
                log4.Debug("Path M1: " + basePath);
                // The admin command-line tool is expected under bin\M1-Admin inside the M1 program
                // directory, and its own folder becomes the working directory.
                string toolPath = Path.Combine(basePath, "bin\\M1-Admin\\M1AdminCMD.exe");
                string workDir = Path.GetDirectoryName(toolPath);
                log4.Debug("Work Dir: " + workDir);

                Process pr = new Process();
                ProcessStartInfo psi = new ProcessStartInfo(toolPath, cmd);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.WorkingDirectory = workDir;
                pr.StartInfo = psi;


                pr.Start();

                // Read asynchronously before waiting, for the same pipe-filling reason as in
                // executeCGTool.
                Task<string> outputTask = pr.StandardOutput.ReadToEndAsync();

                // As with the CG tool, a process still running after 25 seconds is killed and
                // ReturnCode stays -1 with an empty Msg.
                if (!pr.WaitForExit(25000))
                {
                    pr.Kill();
                    pr.Close();
                    return ret;
                }

                string output = outputTask.Result;
                log4.Debug("m1 result " + output);
                ret.ReturnCode = pr.ExitCode;
                ret.Msg = output;
                pr.Close();
            }
            catch (Exception e)
            {
                // Failures are only logged, and the caller receives the default result with
                // ReturnCode -1.
                log4.Error("M1 execute Tool,", e);
            }

            return ret;

        }

        /// <summary>
        /// Gets the installation path of CG Pacs
        /// </summary>
        private string getCGPacsPath()
        {
            string res = string.Empty;
            RegistryKey key = null;

            try
            {
                // On a 64-bit system the key is read under Wow6432Node, the registry view used by
                // 32-bit applications.
                if (OSTools.getArchitecture() == 64)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\CG\\PACS");
                }
                else //32 bit
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CG\\PACS");
                }

                if (key != null)
                {
                    // Returns an empty string when the key or the InstallDir value is missing or
                    // any registry error occurs; the caller treats empty as not found.
                    res = key.GetValue("InstallDir", string.Empty).ToString();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        // The key is closed in finally, so it is released even when reading the
                        // value threw.
                        key.Close();
                        key = null;
                    }
                }
                catch (Exception) { }
            }

            return res;
        }

        /// <summary>
        /// Gets the installation path of M1
        /// </summary>
        private string getM1Path()
        {
            string res = string.Empty;
            RegistryKey key = null;

            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\CompuMed\\M1");
                }
                else //32 bit
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CompuMed\\M1");
                }

                if (key != null)
                {
                    // ProgramPathU9 is preferred when present; otherwise ProgramPath is read, and
                    // a missing value yields an empty string.
                    List<string> l = new List<string>(key.GetValueNames());
                    string pkey = "ProgramPathU9";
                    if (!l.Contains("ProgramPathU9"))
                    {
                        pkey = "ProgramPath";
                    }

                    res = key.GetValue(pkey, string.Empty).ToString();
                }                                   
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                        key = null;
                    }
                }
                catch (Exception) { }
            }

            return res;
        }

        /// <summary>
        /// Installation is judged only by whether the registry key exists; the agent also uses this
        /// to decide whether to offer a default configuration.
        /// </summary>
        public bool isM1Installed()
        {
            bool res = false;   
            RegistryKey key = null;

            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\CompuMed\\M1");
                }
                else //32 bit
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CompuMed\\M1");
                }

                if (key != null)
                {
                    res = true;  
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                        key = null;
                    }
                }
                catch (Exception) { }
            }

            return res;
        }



    }

    /// <summary>
    /// Holds one tool run's outcome; ReturnCode -1 and an empty Msg are the defaults left in place
    /// when the run fails to start, throws or times out.
    /// </summary>
    public class M1Result
    {
        private string msg = string.Empty;
        private int returnCode = -1;

        public M1Result() { }

        public string Msg
        {
            get { return msg; }
            set { msg = value; }
        }

        public int ReturnCode
        {
            get { return returnCode; }
            set { returnCode = value; }
        }




    }
}
