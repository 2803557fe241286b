/*
 * Implements a CPU load check: execute reads the agent's parameters and hands them to a CPUFuncs
 * instance that lives as long as the agent. On the first run CPUFuncs only starts a 2.5 second
 * timer whose handler, getCPUValues, adds each sample's total and per-core usage to shared running
 * sums. Each later run stops the timer, divides the sums by the sample count, compares the
 * averages to the thresholds, lists up to three top processes, resets the sums and restarts the
 * timer. Every run also reads the processor queue length and privileged time counters. A database
 * flag records that the start-up result was already reported.
 */
using QuaneVex.Agents.Helpers;
using System;
using System.Collections.Generic;
using System.Text;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System.Diagnostics;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers.Windows;
using System.Timers;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers.Windows.ProcessInfo;
using System.Threading;
using QuaneVex.Agents.Helpers.Windows.Server;
using Newtonsoft.Json.Linq;


namespace QuaneVex.Agents.CPUAgent
{
    [Agent("CPUAgent", "B78B0E5E-FC89-435a-95B2-AD23A20F0E38", false,
        Author = "John Doe",
        Version = "1.0.0.367",
        CreateDate = "14.08.2008",
        Category = "Operating System")]
    public class CPUAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(CPUAgent));

        /// <summary>
        /// Held for the agent's lifetime because its timer and running sums must survive from one
        /// execute call to the next; a new CPUFuncs would start measuring over.
        /// </summary>
        private CPUFuncs func = new CPUFuncs();

        public CPUAgent()
        {
            // Builds the string "2001" and parses it, so UniqueNumber is 2001.
            string name = 2.ToString() + "001";
            this.UniqueNumber = Int32.Parse(name);
        }

        #region "overrides"
        /// <summary>
        /// Main entry of our win32 cpu agent function.  
        /// </summary>
        public override Result execute()
        {

            // Starts from a result named "main"; the paths below fill this object, or the one
            // CPUFuncs returns in its place, and return it.
            Result result = new Result("main", 101, Guid);

            // Without a maxCpuUsage parameter the check is reported NotSupported, and nothing is
            // measured or started.
            if (no_arguments())
            {
                result.State = ResultState.NotSupported;
                return result;
            }

            //default maximale prozessor usage
            int maxCPU = 90;

            ResultValue mainVal;
            try
            {
                bool coresEnabled = false;
                // TryParse always assigns its out argument, so the default of 90 is replaced: a
                // numeric text such as "85" gives 85 and a non-numeric one gives 0.
                Int32.TryParse(Parameter["maxCpuUsage"], out maxCPU);
                result.MeasurementValues = new MeasurementValues(maxCPU, MeasurementUnit.Percent);

                //Abfrage der Angabe nach übermäßigem Core Verbrauch
                if (!isParameterEmpty("cpuCoresEnabled"))
                {
                    // Per-core checking stays off unless cpuCoresEnabled parses as true.
                    bool.TryParse(Parameter["cpuCoresEnabled"], out coresEnabled);
                }
                // maximale verwendung von cpu cores lesen, wenn vorhanden

                int maxCoreUsage = -1;
                // maxCoreUsage stays -1 when the parameter is absent, which CPUFuncs reads as
                // using maxCPU for the cores; a present but non-numeric value becomes 0 through
                // TryParse.
                if (!isParameterEmpty("maxCoreUsage"))
                {
                    Int32.TryParse(Parameter["maxCoreUsage"], out maxCoreUsage);
                }

                


                bool alreadyRan = false;
                try
                {
                    // The flag is keyed by this agent's Guid plus "ran"; any read failure is
                    // swallowed and treated as not yet run.
                    if (readDbColumn(Guid + "ran") == "Yes")
                    {
                        log4.Debug("found: already ran!");
                        alreadyRan = true;
                    }
                }
                catch (Exception)
                { }

                bool disableProcessView = false;

                try
                {
                    // disableProcessView keeps CPUFuncs from starting and reading the per-process
                    // monitor.
                    if (!isParameterEmpty("disableProcessView"))
                    {
                        bool.TryParse(Parameter["disableProcessView"], out disableProcessView);
                    }
                }
                catch (Exception )
                {
                   
                }

                try
                {
                    // On hosts with the AD domain service or terminal services feature the process
                    // view is forced off whatever the parameter says; a failed feature query
                    // leaves the parameter's value in place.
                    if (QuaneVex.Agents.Helpers.Windows.Server.ServerFeatures.HasServerFeatureById((uint)ServerFeaturesIds.ADDomainService) || QuaneVex.Agents.Helpers.Windows.Server.ServerFeatures.HasServerFeatureById((uint)ServerFeaturesIds.TerminalServices))
                    {
                        disableProcessView = true;
                    }
                }
                catch (Exception)
                {
                }

                // CPUFuncs adds its values to the result passed in and returns that same object.
                result = func.getCPUHealth(maxCPU, coresEnabled, maxCoreUsage, result, base.Interval, alreadyRan, disableProcessView);

                try
                {                  
                    
                    // Only the start-up run adds a "monstarted" value; when the JSON holds one,
                    // the flag is saved so later start-ups report NotSupported instead of
                    // announcing the start again. Any exception from the lookup is swallowed and
                    // nothing is saved.
                    if ((JObject)result.toJson()["data"]["monstarted"][0] != null)
                    {
                        saveInDB(Guid + "ran", "Yes");
                        log4.Debug("saved: already ran!");
                    }
                }
                catch (Exception)
                {
                    
                }
            }
            catch (Exception e)
            {
                // Reached by errors thrown outside the inner try blocks here; errors CPUFuncs
                // catches itself don't arrive here.
                log4.Error("CPU main", e);
                result.State = ResultState.Error;
                result.Message = "--Error: An unknown error occured during the initialisation of our cpu usage check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // The summary mirrors the final overall state, after every error path has had its
            // chance to set it.
            mainVal = new ResultValue(result.State);

            result.addValue("summary", mainVal);

            log4.Debug("CPU json: " + result.ToString());
            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Only maxCpuUsage is required; every other parameter has a default above.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("maxCpuUsage"))
            {
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Offers one checked configuration, CPU load with a 90 percent threshold, plus
        /// disableProcessView set to true on the same server roles for which execute forces it.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> confs = new List<AgentConfiguration>();

            AgentConfiguration config = new AgentConfiguration(AgentType, "CPU Load", 2);

            try
            {
                if (QuaneVex.Agents.Helpers.Windows.Server.ServerFeatures.HasServerFeatureById((uint)ServerFeaturesIds.ADDomainService) || QuaneVex.Agents.Helpers.Windows.Server.ServerFeatures.HasServerFeatureById((uint)ServerFeaturesIds.TerminalServices))
                {
                    config.addSetting("disableProcessView", "true");
                }
            }
            catch (Exception)
            {
            }
            
            config.addSetting("maxCpuUsage", "90");
            config.isChecked = true;
            confs.Add(config);

            return confs;
        }
    }

    /// <summary>
    /// Cpu Agent helper functions
    /// </summary>
    public class CPUFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(CPUAgent));

        /// <summary>
        /// Per-core running sums of clamped usage, one slot per processor; created by the first
        /// sample and divided by cpuChecks when reported.
        /// </summary>
        double[] cores;
        bool checkCores;
        /// <summary>
        /// Created on the first getCPUHealth call and never recreated; whether it is null is what
        /// tells a start-up run from a reporting run.
        /// </summary>
        System.Timers.Timer cpuTimer;
        /// <summary>
        /// Running sum of the total usage samples since the last report, each capped at 100; it is
        /// not an average until divided by cpuChecks.
        /// </summary>
        double avgUsage;
        /// <summary>
        /// Number of samples added to avgUsage and cores; the first, initializing call of
        /// getCPUValues isn't counted.
        /// </summary>
        int cpuChecks;
        /// <summary>
        /// Created by the first sample and updated by each later one.
        /// </summary>
        CPUData cpuData;
        /// <summary>
        /// Samples whose raw total usage exceeded maxCPUGlob since the last report.
        /// </summary>
        int spikeCount;

        /// <summary>
        /// Returns the health state of the cpu usages, compared to maxCPU
        /// </summary>
        /// <param name="maxCPU">Maximal tolerated cpu usage</param>
        /// <param name="interval"></param>
        /// <returns></returns>
        public Result getCPUHealth(int maxCPU, bool coresEnabled, Result result, int interval, bool alreadyRan, bool disableProcessView)
        {
            // Same check with a fixed per-core threshold of 90.
            return getCPUHealth(maxCPU, coresEnabled, 90, result, interval,alreadyRan, disableProcessView);
        }

        /// <summary>
        /// Returns the health state of the cpu usages, compared to maxCPU
        /// </summary>
        /// <param name="maxCPU">Maximal tolerated cpu usage</param>
        /// <param name="maxCoreUsage">Maximal tolerated cpu usage per core</param>
        /// <param name="interval"></param>
        /// <returns></returns>
        public Result getCPUHealth(int maxCPU, bool coresEnabled, int maxCoreUsage, Result result, int interval, bool alreadyRan,  bool disableProcessView)
        {
            checkCores = coresEnabled;
            StringBuilder info = new StringBuilder();
            // Copied to a field because getCPUValues, run by the timer, counts spikes against it.
            this.maxCPUGlob = maxCPU;

            try
            {
                #region "Prepare objects for measuring"

                // execute already sets measurement values; they are only created here when a
                // caller left them out.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(maxCPU, MeasurementUnit.Percent);
                }

                // First call: nothing has been sampled yet, so the timer is started and only a
                // start-up result is returned; averages are reported from the next call on.
                if (cpuTimer == null)
                {

                    // Samples every 2500 ms; System.Timers.Timer raises Elapsed on a thread-pool
                    // thread, so the sums below are written from another thread.
                    cpuTimer = new System.Timers.Timer(2500);

                    //Initialize timer.
                    cpuTimer.Elapsed += delegate(Object sender, ElapsedEventArgs e)
                    {
                        getCPUValues();
                    };
                    try
                    {

                        cpuTimer.Start();

                        // The process monitor is started once here and read on later calls through
                        // getProcessList.
                        if (!disableProcessView)
                            ProcessManager.Instance.startMonitor();
                        // Start-up is announced with a "monstarted" value only when execute hasn't
                        // recorded it before; otherwise the start-up result is NotSupported.
                        if (!alreadyRan)
                        {
                            log4.Debug("send monitoring started!");
                            info.AppendLine("Monitoring  started");
                            result.addValue("monstarted", new ResultValue(ResultState.Ok));
                        }
                        else
                        {
                            result.State = ResultState.NotSupported;
                            log4.Debug("send param missing because already ran!");
                        }
                        
                    }
                    catch (Exception e)
                    {
                        log4.Debug("CPUFunctions getResult", e);
                        result.State = ResultState.Error;
                        info.AppendLine("Could not start cpu measurement");
                        result.addValue("startfailed", new ResultValue(ResultState.Error));
                    }
                }
                else
                {
                    // Stopping the timer keeps getCPUValues from changing the sums while they are
                    // read and reset below.
                    cpuTimer.Stop();

                    // With no counted sample since the last report, two samples are taken 2
                    // seconds apart: if cpuData didn't exist the first only creates it and the
                    // second counts, giving cpuChecks 1; otherwise both count, giving 2.
                    if (cpuChecks == 0)
                    {
                        getCPUValues();

                        Thread.Sleep(2000);

                        getCPUValues();

                    }
                    // Average of the samples, e.g. a sum of 450 over 5 checks gives 90.0, rounded
                    // to one decimal.
                    double cpuTotalCheck = (double)avgUsage / cpuChecks;
                    cpuTotalCheck = Math.Round(cpuTotalCheck, 1);

                    result.MeasurementValues.setValue("CPU Usage", cpuTotalCheck);

                    ResultValue cpuTable = null;
                    // With maxCPU 90 an average of exactly 90.0 already counts as an error, since
                    // the comparison is <=.
                    if (cpuTotalCheck > 100) cpuTotalCheck = 100;
                    //Check if load is greater than max usage
                    if (maxCPU <= cpuTotalCheck)
                    {
                        info.AppendLine("CPU Usage was more than " + maxCPU + "% for the time of " + interval + " minutes. Avg. CPU usage: " + cpuTotalCheck + "%");
                        result.State = ResultState.Error;

                        cpuTable = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        info.AppendLine("CPU usage ok. Avg. CPU usage: " + cpuTotalCheck + "%");
                        cpuTable = new ResultValue(ResultState.Ok);
                    }

                    cpuTable.addValue("cpuinfo", "CPU Total");
                    cpuTable.addValue("load", cpuTotalCheck.ToString());




                    result.addValue("cpuTable", cpuTable);


                    // Per-core results are only built when requested and once cores exists, that
                    // is after the first sample.
                    if (checkCores)
                    {
                        int counter = 1;

                        if (cores != null)
                        {

                            List<ResultValue> coreDetailValues = new List<ResultValue>();

                            int coreErrCnt = 0;

                            
                            int mxcore = maxCPU;
                           

                            // -1 means no per-core threshold was given, so the cores share maxCPU.
                            if (maxCoreUsage != -1)
                            {
                                mxcore = maxCoreUsage;
                            }
                            foreach (double core in cores)
                            {
                                // Convert to float for simple, more intuitive division
                                float coreFloat = (float)core;

                                // Each core's sum is divided by the same cpuChecks as the total,
                                // e.g. 300 over 4 checks gives 75; with no checks the core is
                                // skipped.
                                if (cpuChecks > 0)
                                {
                                    // Feed the FULL average core usage over all checks
                                    result.MeasurementValues.setValue("Core " + counter, (double)(coreFloat
                                        / (float)cpuChecks));

                                    // On a single processor getCPUValues never adds to cores, so
                                    // only a note is written instead of a core row.
                                    if (SystemInfo.ProcessorCount > 1)
                                    {
                                        ResultValue value = null;
                                        
                                        
                                            // Divide the core usage sum
                                            // by the amount of cpu checks, i.e. to get the 
                                            // AVG value since we updated/checked for executions times
                                            double avgCoreCheck = Math.Round((double)(coreFloat / (float)cpuChecks), 2);

                                            // This actually shouldnt be possible, since the base value is max the value of 
                                            // overall cpu usage which is maxped at 100% AS WELL
                                            if (avgCoreCheck > 100)
                                            {
                                                avgCoreCheck = 100;
                                            }

                                            // A core at or above its threshold marks the whole
                                            // result as Error and is counted in coreErrCnt.
                                            if (avgCoreCheck >= mxcore)
                                            {
                                                info.AppendLine("Core " + counter + " was more than " + mxcore + "% for the time of " + interval + " minutes. Avg. Core " + counter + " usage: " + avgCoreCheck + "%");
                                                result.State = ResultState.Error;
                                                value = new ResultValue(ResultState.Error);

                                                coreErrCnt++;
                                            }
                                            else
                                            {
                                                value = new ResultValue(ResultState.Ok);
                                                info.AppendLine("Core " + counter + " usage ok. Avg. Core " + counter + " usage: " + avgCoreCheck + "%");
                                            }

                                            value.addValue("cpuinfo", "Core " + counter);
                                            value.addValue("load", avgCoreCheck.ToString());

                                            coreDetailValues.Add(value);
                                        
                                    }
                                    else
                                    {
                                        info.AppendLine("Only 1 Core found. Using normal measurement");
                                    }
                                }

                                counter++;
                            }
                            ResultValue coreVal = null;
                            // The core table is Error if any core failed and Ok otherwise,
                            // including when no core rows were added.
                            if (coreErrCnt > 0)
                            {
                                coreVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                coreVal = new ResultValue(ResultState.Ok);
                            }
                            coreVal.addValue("coreCnt", cores.Length);
                            coreVal.addValue("coreErrorCnt", coreErrCnt);
                            coreDetailValues.ForEach(delegate(ResultValue item)
                            {
                                coreVal.addValue("items", item);
                            });
                            result.addValue("coreTable", coreVal);

                        }

                        // Core sums are cleared for the next period, alongside the other running
                        // sums reset further down.
                        if (coresEnabled && cores != null)
                        {
                            for (int i = 0; i < cores.Length; i++)
                            {
                                cores[i] = 0;
                            }
                        }
                    }

                    if (!disableProcessView)
                    {
                        try
                        {
                            //Process hinzufügen
                            List<KeyValuePair<string, ProcessPerfData>> cntResults = ProcessManager.Instance.getProcessList(ProcessSort.CpuUsage);

                            // At most three entries are reported, in the order the
                            // CPU-usage-sorted list gives them.
                            if (cntResults.Count > 0)
                            {
                                info.AppendLine("");
                                info.AppendLine("Top Processes");
                                info.AppendLine("----------------------------");
                                int counter = 0;
                                foreach (KeyValuePair<string, ProcessPerfData> top in cntResults)
                                {
                                    if (counter == 3)
                                    {
                                        break;
                                    }
                                    counter++;

                                    // Empty when the process hosts no service or the WMI query
                                    // fails.
                                    string tmpSName = GetServiceNameByPID(top.Value.ID);
                                    info.AppendLine("--" + top.Key + ", Usage: " + top.Value.AvgCpuUsage + "%");
                                    ResultValue proc = new ResultValue(ResultState.Neutral);
                                    // Keeps only the text before the first '(', e.g. "name(12)"
                                    // becomes "name".
                                    proc.addValue("pKey", top.Key.Split('(')[0]);
                                    proc.addValue("pId", top.Value.ID);
                                    proc.addValue("pServ", tmpSName);
                                    proc.addValue("pVal", top.Value.AvgCpuUsage);
                                    result.addValue("procList", proc);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log4.Error("CPU funcs, print top procs", e);
                        }
                    }

                    // Reset values before starting 
                    try
                    {
                        // Spikes are reported before the reset, so each period's count is sent
                        // once.
                        ResultValue spCntVal = new ResultValue(ResultState.Neutral);
                        spCntVal.addValue("cnt", spikeCount);
                        result.addValue("spikeCount", spCntVal);
                    }
                    catch (Exception)
                    {

                    }

                    // Starts a new averaging period; the reset and the timer restart must come
                    // after every read of the sums above.
                    spikeCount = 0;
                    cpuChecks = 0;
                    avgUsage = 0;
                    procCheckCount.Clear();
                    //Start monitor
                    cpuTimer.Start();
                }

               
                #endregion
                #region "Measuring the processor queue length and prozessor Time"
                try
                {
                    // Runs on every call, start-up included, and blocks about two seconds in total
                    // for the two counters.
                    PerformanceCounter procQueueLength = new PerformanceCounter("System", "Processor Queue Length");
                    var value = procQueueLength.NextValue();
                    Thread.Sleep(1000);
                    // The reading taken one second later is the one stored.
                    value = procQueueLength.NextValue();

                    result.MeasurementValues.setValue("Queue (Processor)", value);

                    procQueueLength.Close();

                    PerformanceCounter privilegTime = new PerformanceCounter("Processor", "% Privileged Time", "_Total");
                    var value2 = privilegTime.NextValue();
                    System.Threading.Thread.Sleep(1000);
                    // % Privileged Time is a rate counter whose first NextValue has no earlier
                    // reading to compare with and returns 0, so the second reading is the one
                    // stored.
                    value2 = privilegTime.NextValue();

                    result.MeasurementValues.setValue("Privileged Time (Processor)", value2);

                    privilegTime.Close();
                }
                catch (InvalidOperationException e)
                {
                    // Raised when the counter category, counter or instance doesn't exist on this
                    // machine; measurement values set before the failure are kept.
                    log4.Error("Performance Counter Processor > % Privileged Time > _Total not available", e);
                }
                catch (Exception e)
                {
                    log4.Error("CPU Agent performance counter", e);
                }
                #endregion
            }
            catch (Exception e)
            {
                // Anything else thrown in the method marks the result Error, but the message built
                // so far is still returned.
                log4.Debug("CPUAgent, unknown error occured", e);
                info.AppendLine("--ERROR: An unknown error has occured during the execution of our cpu usage check!");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            // The message is the lines collected in info, in the order they were appended.
            result.Message = info.ToString();
            return result;
        }

        /// <summary>
        /// Looks up the Windows service hosted in a process through WMI's Win32_Service class; if
        /// several services share the process the last name read wins, and no match or any failure
        /// gives an empty string.
        /// </summary>
        private string GetServiceNameByPID(int pid)
        {
            string servicename = string.Empty;

            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new
                    System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE ProcessId =\"" + pid.ToString() + "\""))
                {
                    
                    foreach (System.Management.ManagementObject queryObj in searcher.Get())
                    {
                        
                        if (queryObj["Name"] != null)
                        {
                            servicename = queryObj["Name"].ToString();
                        }
                        // Each WMI object is disposed as soon as its name has been read.
                        queryObj.Dispose();
                    }
                }
            }
            catch
            {
                
            }
            return servicename;
        }

        /// <summary>
        /// -1 until the first getCPUHealth call, which sets it before starting the timer, so every
        /// sample compares against the caller's threshold.
        /// </summary>
        private int maxCPUGlob = -1;
        /// <summary>
        /// Cleared at each report, together with the other per-period values.
        /// </summary>
        private Dictionary<String, int> procCheckCount = new Dictionary<string, int>();

        /// <summary>
        /// Timer handler that takes one sample: the first call only creates cpuData and the core
        /// array, and each later call updates cpuData and adds its values to the sums getCPUHealth
        /// reads.
        /// </summary>
        private void getCPUValues()
        {
            try
            {
                if (cpuData == null)
                {
                    //Initialize Cpu variables on first aquisition
                    cpuData = new CPUData();
                    // One slot per processor; the loop below fills cores by position as it walks
                    // CoreUsage.
                    cores = new double[SystemInfo.ProcessorCount];
                }
                else
                {
                    cpuData.Update();
                    // Counts this sample in the divisor used for both the total and the per-core
                    // averages.
                    cpuChecks++;



                    //Calculate avarage over time

                    if (SystemInfo.ProcessorCount > 1)
                    {
                        int counter = 0;
                        //Get current range of core usage
                        foreach (double core in cpuData.CoreUsage)
                        {



                            //avarage core usage counter increment
                            if (core > 100)
                            {
                                // Values above 100 are clamped, so no reading adds more than 100
                                // to a core's sum.
                                cores[counter] += 100;
                            }
                            else
                            {
                                cores[counter] += core;
                            }

                            counter++;
                        }
                    }
                    // add and sum up the avg Usage of cores, later divided by amount of checks
                    if (cpuData.TotalUsage > 100)
                    {

                        // Clamped like the core values, e.g. a reading of 104 adds 100.
                        avgUsage += 100;
                    }
                    else
                    {
                        avgUsage += cpuData.TotalUsage;
                    }

                    // track spikes too.
                    if (cpuData.TotalUsage > maxCPUGlob)
                    {
                        // Spikes compare the raw, unclamped reading against maxCPUGlob, counting
                        // each sample above the threshold once.
                        spikeCount++;
                    }


                }
            }
            catch (Exception e)
            {
                // Errors are only logged; that sample's values are dropped but the timer keeps
                // firing.
                log4.Debug("CPUAgent, funcs in calc of cpu usage", e);
            }
        }
    }
}
