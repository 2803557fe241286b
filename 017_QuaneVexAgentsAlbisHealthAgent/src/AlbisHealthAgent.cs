/*
 * Runs a health check of a locally installed product and returns it as one Result.
 * AlbisHealthAgent.execute reads monitor flags and a percent threshold from its parameters, passes
 * them to AlbisHealthFuncs.getAlbisHealth, and then appends a summary value that carries the final
 * state. getConfigurations offers a configuration only when the registry shows the product is
 * installed. getAlbisHealth first confirms the installation and finds the data drive in the
 * registry. It then checks CPU, RAM and disk space against the threshold, followed by fixed
 * services, name-matched automatic services and one process. Each area adds a ResultValue and
 * lines to a text report, and any failed check sets the shared result to error.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;

using log4net;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace QuaneVex.Agents.AlbisHealthAgent
{
    /// <summary>
    /// Agent entry point. All measuring is left to the single AlbisHealthFuncs instance, so this
    /// class only turns parameters into arguments and wraps the outcome.
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("AlbisHealthAgent", "F70F8541-3968-4CEB-9717-0E22C8645E7B", true, Author = "Alex Example", Version = "1.0.511.0", CreateDate = "25.04.2014", Category = "Operating System")]
    public class AlbisHealthAgent : GenericAgent
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AlbisHealthAgent));

        /// <summary>
        /// Shared by execute and getConfigurations; both rely on its isInstalled check.
        /// </summary>
        private readonly AlbisHealthFuncs funcs;

        public AlbisHealthAgent() : base()
        {
            funcs = new AlbisHealthFuncs();
        }

        /// <summary>
        /// Builds the base result, collects the parameters, and delegates every check to funcs. If
        /// anything throws before funcs returns, the original Result is kept and marked with an
        /// init error. A "summary" value is added in both cases.
        /// </summary>
        public override Result execute()
        {
            var Result = new Result("main", 100, this.Guid);
            try
            {
                // These defaults of true apply only while the matching parameter is empty.
                bool monitorPacs = true, monitorDMPAss = true, monitorCodebase = true;

                #region Collect Parameters

                if (!isParameterEmpty("monitorPacs"))
                {
                    // Boolean.TryParse sets its out value to false when parsing fails, so a value
                    // such as "yes" turns this monitor off rather than leaving it on.
                    Boolean.TryParse(Parameter["monitorPacs"], out monitorPacs);
                }

                if (!isParameterEmpty("monitorDMPAss"))
                {
                    Boolean.TryParse(Parameter["monitorDMPAss"], out monitorDMPAss);
                }

                // Any exception while reading this parameter is swallowed. In that case
                // monitorCodebase keeps whatever value it had, which is true unless TryParse
                // already ran.
                try
                {
                    if (!isParameterEmpty("monitorCodebase"))
                    {
                        Boolean.TryParse(Parameter["monitorCodebase"], out monitorCodebase);
                    }
                }
                catch (Exception) { }

                #endregion

                // The threshold is a percent used for CPU, RAM and both disk checks.
                // Int32.TryParse writes 0 on failure, so "abc" gives a threshold of 0. Any CPU
                // load above 0 is then an error, and free space below 100 % is also an error.
                int threshold = 90;
                try
                {
                    if (!isParameterEmpty("perfThreshold"))
                    {
                        Int32.TryParse(Parameter["perfThreshold"], out threshold);
                    }
                }
                catch (Exception) { }

                // The returned Result replaces the local one. If the call throws, this assignment
                // never happens and the catch below marks the unchanged base result.
                Result = funcs.getAlbisHealth(monitorPacs, monitorDMPAss, monitorCodebase, Interval, threshold, Result);

            } 
            catch (Exception ex)
            {
                // This path covers failures outside the per-area handlers inside getAlbisHealth,
                // which catch their own exceptions.
                log.Error("AlbisHealth, action", ex);
                Result.State = ResultState.error;
                Result.Message = "--ERROR: An unknown error has occured during the initialisation of our Albis health check!";
                Result.addValue("unknownInitErr", new ResultValue(ResultState.error));
            }

            // Added after both success and failure, so "summary" always mirrors the state the
            // result has at this point.
            var main = new QuaneVex.DataTypes.Agents.ResultValue(Result.State);
            Result.addValue("summary", main);

            // Dumps the whole result, including the multi-line report, at debug level.
            log.Debug("RAW RESULTÖ " + Environment.NewLine + Result);
            return Result;
        }

        /// <summary>
        /// Offers at most one configuration. It returns an empty list when the product is not
        /// installed or when the registry check throws.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<AgentConfiguration>();
            try
            {
                if (funcs.isInstalled())
                {
                    AgentConfiguration temp = new AgentConfiguration(this.AgentType, "Albis Health", 15);
                    // New configurations start with the PACS and process monitors off.
                    // monitorCodebase is not set here, so execute uses its default of true when
                    // that parameter is empty.
                    temp.addSetting("monitorPacs", "false");
                    temp.addSetting("monitorDMPAss", "false");
                    list.Add(temp);
                }
            }
            catch (Exception) { }

            return list;
        }
    }

    /// <summary>
    /// Holds all measurement logic. A single Result is threaded through getAlbisHealth: each check
    /// may downgrade its State to error, and each check appends ResultValues and report lines.
    /// </summary>
    class AlbisHealthFuncs
    {
        /// <summary>
        /// Logs under the agent's type, so messages from both classes share one logger name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(AlbisHealthAgent));

        /// <summary>
        /// Names of the Windows services checked directly. The first depends on monitorCodeBase;
        /// the two PACS ones depend on monitorCGPacs.
        /// </summary>
        private const String SVC_ALBIS = "CodeBaseServerAlbis";
        private const String SVC_CG_PACS_DB = "CG PACS Database Server";
        private const String SVC_CG_PACS_DOCUMENT = "CG PACS Document Server";

        /// <summary>
        /// Helpers from the CPU and RAM agents are reused here, and their results are read back
        /// through toJson.
        /// </summary>
        private CPUAgent.CPUFuncs cpuFuncs = new CPUAgent.CPUFuncs();
        private RAMAgent.RAMFunctions ramFuncs = new RAMAgent.RAMFunctions();

        /// <summary>
        /// Keeps the old signature working by applying the default threshold of 90.
        /// </summary>
        public Result getAlbisHealth(bool monitorCGPacs, bool monitorDMP, bool monitorCodeBase, int interval, Result result)
        {
            return getAlbisHealth(monitorCGPacs, monitorDMP, monitorCodeBase, interval, 90, result);
        }

        /// <summary>
        /// Runs in three stages: the install check, then CPU/RAM/disk, then services and process.
        /// The later stages run only if the result is still ok after the install check. Report
        /// lines are collected in sb and become result.Message at the end.
        /// </summary>
        public Result getAlbisHealth(bool monitorCGPacs, bool monitorDMP, bool monitorCodeBase, int interval, int threshold, Result result)
        {
            var sb = new StringBuilder();

            sb.AppendLine("ALBIS Health Overview");
            sb.AppendLine("--------------------------------------");

            // The setValue calls below need a MeasurementValues container. When none is present,
            // one is created in percent units.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.percent);
            }



            // The system partition check always uses drive C.
            string strSysPart = "C";
            // Stays empty unless the product is installed and the registry lookup returns a drive.
            // An empty value turns off the data-partition check.
            string dataPath = String.Empty;

            #region Check Installation

            try
            {
                // A missing installation sets the state to error. Because of the state gate below,
                // no other check runs.
                if (!isInstalled())
                {
                    sb.AppendLine("--Product is not installed! Please contact our support if the product is installed.");
                    result.State = ResultState.error;
                    result.addValue("notInstalled", new ResultValue(ResultState.error));
                }
                else
                {
                    dataPath = getDataInstallPath();
                }
            }
            catch (Exception ex)
            {
                log.Error("AlbisHealth, install and dataDir", ex);
                result.State = ResultState.error;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our Albis health check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
            }
            #endregion

            // This gate assumes the incoming state is ok. A caller that passes a result already in
            // another state gets only the report header.
            if (result.State == ResultState.ok)
            {
                // monitorV gathers all performance values under "perfInfo". chelper records
                // whether any CPU, RAM or disk check failed, so that ovState can summarise them.
                var monitorV = new ResultValue(ResultState.info);
                bool chelper = false;
                #region CPU/RAM
                try
                {
                    // A throwaway Result for the CPU helper. Only its JSON "data" and its State
                    // are read back.
                    Result cpu = new Result("1", 1, "");
                    cpu = cpuFuncs.getCPUHealth(threshold, false, cpu, interval, true, true);
                    var cjson = (JObject)cpu.toJson()["data"];
                    // A "monstarted" entry or the awaitingMeasureData state means no CPU sample
                    // exists yet. The check is then reported as info and no load value is
                    // recorded.
                    if ((JArray)cjson["monstarted"] != null || cpu.State == ResultState.awaitingMeasureData)
                    {
                        sb.AppendLine("--OK: CPU, Measurement started");


                        monitorV.addValue("monCpu", "started");
                        monitorV.addValue("cState", ResultState.info);
                    }
                    else
                    {


                        // Reads "load" from the first row of "cpuTable". A missing table or row
                        // throws, which sends control to the performance catch below and skips the
                        // remaining disk checks.
                        double cload = double.Parse((((JValue)((JObject)((JArray)cjson["cpuTable"])[0])["load"]).Value).ToString());
                        // Uses a strict comparison, so with threshold 90 a load of exactly 90 is
                        // ok and 90.5 is an error.
                        if (cload > threshold)
                        {
                            sb.AppendLine("--ERROR: CPU usage is too high, " + cload + "%");
                            monitorV.addValue("cState", ResultState.error);
                            result.State = ResultState.error;
                            chelper = true;
                        }
                        else
                        {
                            sb.AppendLine("--OK:    CPU usage is " + cload + "%");
                            monitorV.addValue("cState", ResultState.ok);
                        }
                        monitorV.addValue("cpuLoad", cload.ToString());

                        result.MeasurementValues.setValue("cpu", cload);
                    }

                    Result ram = new Result("1", 1, "");
                    // The format string is passed to the RAM helper as is.
                    ram = ramFuncs.getRAMResult("10|%", ram, true, true);

                    var rjson = (JObject)ram.toJson()["data"];

                    if ((JArray)rjson["monstarted"] != null || ram.State == ResultState.awaitingMeasureData)
                    {
                        sb.AppendLine("--OK: RAM, Measurement started");
                        monitorV.addValue("monRam", "started");
                        monitorV.addValue("rState", ResultState.info);
                    }
                    else
                    {

                        // The first "valuePerc" is inverted before comparing. For example, a
                        // reported 25 becomes 75, which is below 90 and so ok.
                        double rload = double.Parse((((JValue)((JObject)((JArray)rjson["ramInfo"])[0])["valuePerc"]).Value).ToString());
                        rload = 100 - rload;
                        // Unlike the CPU check, equality counts as an error here: a RAM value of
                        // exactly 90 with threshold 90 is reported as too high.
                        if (rload < threshold)
                        {
                            log.Debug("Usage: " + rload + "% < 90%");
                            sb.AppendLine("--OK:    RAM usage is " + rload + "%");
                            monitorV.addValue("rState", ResultState.ok);
                        }
                        else
                        {
                            sb.AppendLine("--ERROR: RAM usage is too high, " + rload + "%");
                            monitorV.addValue("rState", ResultState.error);
                            result.State = ResultState.error;
                            chelper = true;
                        }
                        monitorV.addValue("ramPerc", rload.ToString());
                        result.MeasurementValues.setValue("ram", rload);
                    }

                    DriveInfo cdrive = new DriveInfo(strSysPart);
                    // Free space as a percentage of total, rounded to one decimal. For example, 40
                    // GB free of 250 GB gives 16.0.
                    double cFree = Math.Round(((double)cdrive.AvailableFreeSpace / (double)cdrive.TotalSize) * 100, 1);

                    // Disk checks reuse the threshold as a free-space floor. A threshold of 90
                    // gives 10, so 9.9 % free is an error and 10.0 % is ok.
                    int threshHigh = 100 - threshold;

                    if (cFree < threshHigh)
                    {
                        sb.AppendLine("--ERROR: System dir (C) free space is getting low , " + cFree + " % ( " + Math.Round((double)(cdrive.AvailableFreeSpace / 1024 / 1024 / 1024), 1) + " / " + Math.Round((double)(cdrive.TotalSize / 1024 / 1024 / 1024), 1) + " GB)");
                        result.State = ResultState.error;
                        monitorV.addValue("sysState", ResultState.error);
                        chelper = true;
                    }
                    else
                    {
                        sb.AppendLine("--OK: System dir (C) free space is  " + cFree + " % ( " + Math.Round((double)(cdrive.AvailableFreeSpace / 1024 / 1024 / 1024), 1) + " / " + Math.Round((double)(cdrive.TotalSize / 1024 / 1024 / 1024), 1) + " GB)");
                        monitorV.addValue("sysState", ResultState.ok);
                    }
                    // These values are recorded in both branches, so the values exist in perfInfo
                    // whether the drive passed or failed.
                    monitorV.addValue("sysPerc", cFree);
                    monitorV.addValue("sysGbAvail", Math.Round((double)(cdrive.AvailableFreeSpace / 1024 / 1024 / 1024), 1).ToString());
                    monitorV.addValue("sysGbTot", Math.Round((double)(cdrive.TotalSize / 1024 / 1024 / 1024), 1).ToString());
                    // The system drive's free percent is stored under this key in the percent-unit
                    // measurements.
                    result.MeasurementValues.setValue("Systempartition", cFree);



                    // The data drive is checked only when both a drive letter was found and PACS
                    // monitoring is on. Otherwise dataState is just info.
                    if (dataPath != String.Empty && monitorCGPacs == true)
                    {
                        // dataPath is a bare letter such as "E", because getDataInstallPath strips
                        // the ":\" from the root.
                        DriveInfo drive = new DriveInfo(dataPath);
                        double free = Math.Round(((double)drive.AvailableFreeSpace / (double)drive.TotalSize) * 100, 1);

                        int threshHigh2 = 100 - threshold;

                        // Same floor as the system drive: free space below 100 minus threshold is
                        // an error.
                        if (free < threshHigh2)
                        {
                            sb.AppendLine("--ERROR: Data dir (" + dataPath + ") free space is getting low , " + free + " % ( " + Math.Round((double)(drive.AvailableFreeSpace / 1024 / 1024 / 1024), 1) + " / " + Math.Round((double)(drive.TotalSize / 1024 / 1024 / 1024), 1) + " GB)");
                            result.State = ResultState.error;
                            monitorV.addValue("dataState", ResultState.error);
                            chelper = true;
                        }
                        else
                        {

                            sb.AppendLine("--OK: System dir (" + dataPath + ") free space is  " + free + " % ( " + Math.Round((double)(drive.AvailableFreeSpace / 1024 / 1024 / 1024), 1) + " / " + Math.Round((double)(drive.TotalSize / 1024 / 1024 / 1024), 1) + " GB)");
                            monitorV.addValue("dataState", ResultState.ok);
                        }

                        monitorV.addValue("dataPerc", free);
                        monitorV.addValue("dataGbAvail", Math.Round((double)(drive.AvailableFreeSpace / 1024 / 1024 / 1024), 1).ToString());
                        monitorV.addValue("dataGbTot", Math.Round((double)(drive.TotalSize / 1024 / 1024 / 1024), 1).ToString());

                        // The data drive's free percent is stored under its own key, separate from
                        // the system partition.
                        result.MeasurementValues.setValue("Datenpartition", free);
                    }
                    else
                    {
                        // Marks the data check as skipped so that consumers still find a
                        // dataState.
                        monitorV.addValue("dataState", ResultState.info);
                    }

                    
                    

                    

                    // ovState is error if any one of the CPU, RAM, system disk or data disk checks
                    // failed.
                    if (chelper)
                    {

                        monitorV.addValue("ovState", ResultState.error);
                    }
                    else
                    {
                        monitorV.addValue("ovState", ResultState.ok);
                    }
                    // Added only when every step above completed. If any step throws, the catch
                    // adds "perfErr" instead and perfInfo is lost.
                    result.addValue("perfInfo", monitorV);
                }
                catch (Exception ex)
                {
                    // Any parse or drive failure in this stage ends here, and the result is set to
                    // error.
                    log.Error("AlbisHealth performance error", ex);
                    sb.AppendLine("--ERROR: No performance infos available!");
                    result.addValue("perfErr", new ResultValue(ResultState.error));
                    result.State = ResultState.error;
                }
                #endregion

                #region Services/Process
                try
                {
                    // The second stage runs even if the performance stage failed, because each
                    // stage has its own try.
                    sb.AppendLine();

                    sb.AppendLine("Service\\Process Overview");
                    sb.AppendLine("--------------------------------------");

                    // checkCount counts services found running, while rList holds one entry per
                    // service reported. The two are compared after all services are listed.
                    int checkCount = 0;
                    List<ResultValue> rList = new List<ResultValue>();

                    if (monitorCodeBase)
                    {
                        ResultValue svcV = null;
                        try
                        {
                            // ServiceController does not reject an unknown name on construction.
                            // Reading Status for a service that does not exist throws
                            // InvalidOperationException, which the catch below treats as not
                            // found.
                            using (ServiceController serviceController = new ServiceController(SVC_ALBIS))
                            {

                                var nam = Path.GetPathRoot(new ServiceControllerEx(serviceController.ServiceName).PathName);

                                if (serviceController.Status != ServiceControllerStatus.Running)
                                {
                                    sb.AppendLine("--ERROR: Service " + serviceController.DisplayName + " has a bad state: " + serviceController.Status.ToString());
                                    result.State = ResultState.error;
                                    svcV = new ResultValue(ResultState.error);
                                }
                                else
                                {
                                    sb.AppendLine("--OK: Service " + serviceController.DisplayName + " is running!");
                                    svcV = new ResultValue(ResultState.ok);
                                    checkCount++;
                                }

                                // The same three keys are written for every service entry, whether
                                // running or not.
                                svcV.addValue("dispName", serviceController.DisplayName);
                                svcV.addValue("svcName", serviceController.ServiceName);
                                svcV.addValue("svcState", serviceController.Status.ToString());

                            }
                        }
                        catch (Exception)
                        {
                            // A missing service gets an error entry that holds only the configured
                            // name.
                            sb.AppendLine("--ERROR: Service of ALBIS not found!");
                            result.State = ResultState.error;
                            svcV = new ResultValue(ResultState.error);
                            svcV.addValue("svcName", SVC_ALBIS);
                        }
                        // The entry is added in both the found and not-found cases. A missing
                        // service therefore leaves checkCount below rList.Count and fails the
                        // overview.
                        rList.Add(svcV);
                    }

                    // Checks the database and document services one after the other; a failure of
                    // one does not stop the check of the other.
                    if (monitorCGPacs)
                    {
                        ResultValue svcV = null;
                        try
                        {
                            using (ServiceController serviceController = new ServiceController(SVC_CG_PACS_DB))
                            {
                                if (serviceController.Status != ServiceControllerStatus.Running)
                                {
                                    sb.AppendLine("--ERROR: Service " + serviceController.DisplayName + " has a bad state, " + serviceController.Status.ToString());
                                    result.State = ResultState.error;
                                    svcV = new ResultValue(ResultState.error);
                                }
                                else
                                {
                                    sb.AppendLine("--OK:    Service " + serviceController.DisplayName + " is running!");
                                    svcV = new ResultValue(ResultState.ok);
                                    checkCount++;
                                }

                                svcV.addValue("dispName", serviceController.DisplayName);
                                svcV.addValue("svcName", serviceController.ServiceName);
                                svcV.addValue("svcState", serviceController.Status.ToString());

                                rList.Add(svcV);
                            }
                        }
                        catch (Exception)
                        {
                            sb.AppendLine("--ERROR: One of the CG Pac services were not found!");
                            result.State = ResultState.error;
                            // "cgSVCnFound" marks that at least one of these services could not be
                            // queried.
                            result.addValue("cgSVCnFound", new ResultValue(ResultState.error));
                            svcV = new ResultValue(ResultState.error);
                            svcV.addValue("svcName", SVC_CG_PACS_DB);
                        }

                        ResultValue svcV2 = null;
                        try
                        {
                            using (ServiceController serviceController = new ServiceController(SVC_CG_PACS_DOCUMENT))
                            {
                                if (serviceController.Status != ServiceControllerStatus.Running)
                                {
                                    sb.AppendLine("--ERROR: Service " + serviceController.DisplayName + " has a bad state, " + serviceController.Status.ToString());
                                    result.State = ResultState.error;
                                    svcV2 = new ResultValue(ResultState.error);
                                }
                                else
                                {
                                    checkCount++;
                                    svcV2 = new ResultValue(ResultState.ok);
                                    sb.AppendLine("--OK:    Service " + serviceController.DisplayName + " is running!");
                                }
                                svcV2.addValue("dispName", serviceController.DisplayName);
                                svcV2.addValue("svcName", serviceController.ServiceName);
                                svcV2.addValue("svcState", serviceController.Status.ToString());
                                rList.Add(svcV2);
                            }
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine("--ERROR: One of the CG Pac services were not found! CG PACS Document Server");
                            log.Debug("Service CG PACS Document Server not found: " + ex.Message);
                            result.State = ResultState.error;
                            result.addValue("cgSVCnFound", new ResultValue(ResultState.error));

                        }

                    }

                    // Lists the automatic-start services from the helper. Only those whose name
                    // holds one of the listed markers are reported.
                    foreach (ServiceController serviceController in Helpers.ServiceInfo.Services.getAutomaticServices())
                    {

                        // String.Contains is ordinal and case-sensitive, and it matches anywhere
                        // in the service name, not only at the start.
                        if (serviceController.ServiceName.Contains("CGM_ALBIS_")
                            || serviceController.ServiceName.Contains("CGM_ePA_")
                            || serviceController.ServiceName.Contains("CGM_KIM_")
                            || serviceController.ServiceName.Contains("CGM-KIM")
                            || serviceController.ServiceName.Contains("CGM_IDP_"))
                        {
                            ResultValue svcV = null;
                            if (serviceController.Status != ServiceControllerStatus.Running)
                            {
                                sb.AppendLine("--ERROR: Service " + serviceController.DisplayName + " has a bad state, " + serviceController.Status.ToString());
                                result.State = ResultState.error;
                                svcV = new ResultValue(ResultState.error);
                            }
                            else
                            {
                                checkCount++;
                                svcV = new ResultValue(ResultState.ok);
                                sb.AppendLine("--OK:    Service " + serviceController.DisplayName + " is running!");
                            }
                            svcV.addValue("dispName", serviceController.DisplayName);
                            svcV.addValue("svcName", serviceController.ServiceName);
                            svcV.addValue("svcState", serviceController.Status.ToString());

                            rList.Add(svcV);
                        }

                        // Every enumerated controller is closed here, whether it matched or not,
                        // and any error while closing is ignored.
                        try
                        {
                            serviceController.Close();
                        }
                        catch (Exception)
                        {

                        }
                    }

                    ResultValue svcOVVal = null;

                    // Any listed service that is not running makes the counts differ. For example,
                    // three entries with two running gives 2 against 3, which is an error.
                    if (checkCount != rList.Count)
                    {
                        result.State = ResultState.error;
                        svcOVVal = new ResultValue(ResultState.error);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(ResultState.ok);
                    }

                    svcOVVal.addValue("startCnt", checkCount);
                    // Each service entry is attached under the repeated key "items" after
                    // "startCnt".
                    rList.ForEach(delegate (ResultValue item) { svcOVVal.addValue("items", item); });

                    result.addValue("svcInfo", svcOVVal);

                    // The process check runs only when enabled and stores its outcome under
                    // "procInfo".
                    if (monitorDMP)
                    {
                        try
                        {
                            ResultValue procV = null;
                            // GetProcessesByName expects the name without its extension. The
                            // second lookup with ".exe" is only a fallback when the first finds
                            // nothing.
                            Process[] derbyInstances = Process.GetProcessesByName("DerbyService");

                            if (derbyInstances.Length == 0)
                                derbyInstances = Process.GetProcessesByName("DerbyService.exe");

                            // No instance is an error; any count of one or more is reported as ok.
                            if (derbyInstances.Length == 0)
                            {
                                sb.AppendLine("--Error:    Derby-Server is running " + derbyInstances.Length + " times!!");
                                result.State = ResultState.error;
                                procV = new ResultValue(ResultState.error);
                            }
                            else
                            {
                                sb.AppendLine("--OK:       Derby-Server is running ( and only one process)");
                                procV = new ResultValue(ResultState.ok);
                            }

                            // The instance count is stored as text.
                            procV.addValue("count", derbyInstances.Length.ToString());
                            result.addValue("procInfo", procV);
                        }
                        catch (Exception)
                        {
                        }


                    }

                }
                catch (Exception ex)
                {
                    // Catches failures outside the per-service handlers, such as the
                    // automatic-service enumeration, and sets the result to error.
                    log.Error("AlbisHealth service/process error", ex);
                    sb.AppendLine("--ERROR: An unknown error occured during the execution of our Albis health check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.error));
                    result.State = ResultState.error;
                }
                #endregion
            }


            // The report replaces any earlier message, so the text built in sb is what callers
            // see.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Reports whether the product's registry key exists under HKLM. It checks the native path
        /// first and then the WOW6432Node path, and returns false on any exception.
        /// </summary>
        public bool isInstalled()
        {
            RegistryKey albis = null;

            bool retVal = false;

            try
            {
                albis = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CG\ALBIS\Albis on Windows");
                if (albis == null)
                {
                    albis = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\CG\ALBIS\Albis on Windows");

                    if (albis != null)
                    {
                        retVal = true;
                    }
                }
                else
                {
                    retVal = true;
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // The opened key is closed in finally so that the handle is released on every
                // path. Errors while closing are ignored.
                try
                {
                    if (albis != null)
                    {
                        albis.Close();
                        albis = null;
                    }
                }
                catch (Exception)
                { }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the drive letter of the PACS server as a bare letter, such as "E". It returns an
        /// empty string when the key is missing or any step throws.
        /// </summary>
        private String getDataInstallPath()
        {
            RegistryKey pacs = null;

            string idrive = "";
            try
            {
                // On 64-bit systems the WOW6432Node key is tried first and the native key second.
                // Other systems read only the native key.
                if (OSTools.getArchitecture() == 64)
                {
                    pacs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\CG\PACS");
                    if (pacs == null)
                    {
                        pacs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CG\PACS");
                    }

                    // The root of ServerPath is preferred. InstallPath is used only when that root
                    // comes back empty.
                    idrive = Path.GetPathRoot(pacs.GetValue("ServerPath", "").ToString());

                    if (idrive == string.Empty)
                        idrive = Path.GetPathRoot(pacs.GetValue("InstallPath", "D").ToString());

                    // Strips the root down to its letter, so "E:\" becomes "E", which DriveInfo
                    // accepts.
                    if (idrive.Contains(":\\"))
                    {
                        idrive = idrive.Replace(":\\", "");
                    }
                }
                else
                {
                    // If this key is missing, pacs is null, the next line throws, and the catch
                    // leaves idrive empty.
                    pacs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CG\PACS");

                    idrive = Path.GetPathRoot(pacs.GetValue("ServerPath", "").ToString());

                    if (idrive == string.Empty)
                        idrive = Path.GetPathRoot(pacs.GetValue("InstallPath", "D").ToString());

                    if (idrive.Contains(":\\"))
                    {
                        idrive = idrive.Replace(":\\", "");
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (pacs != null)
                    {
                        pacs.Close();
                        pacs = null;
                    }
                }
                catch (Exception)
                { }
            }

            // An empty result turns off the data-partition check in getAlbisHealth.
            return idrive;
        }

         
    }
}
