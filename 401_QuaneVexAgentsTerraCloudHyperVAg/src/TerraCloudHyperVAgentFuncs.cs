/*
 * Finds the backup product's data directory in the registry, then builds a report on services,
 * backup plans and virtual machines. Plan files and per-VM status files are JSON read with
 * Newtonsoft.Json. Each VM is attached to every plan whose assignment list contains the id taken
 * from its status file name, and each attached VM is graded by its status text and the age of its
 * last backup. The text report ends up in result.Message, and structured values go under keys such
 * as svcInfo, jobList, notInstalled, noPlans and unknownErr. Plans must be loaded before the
 * status files, because a VM is linked to plans only at the moment it is read.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text;

namespace QuaneVex.Agents.TerraCloudHyperVAgent
{
    /// <summary>
    /// Holds one backup plan: its name, the VM ids assigned to it, and the VMs that
    /// getTerraHyperVInfo attaches later through Vms.
    /// </summary>
    class TerraHypervPlans
    {
        /// <summary>
        /// Uses the agent's type for the logger, so messages go to the same logger as the agent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraCloudHyperVAgent));

        private string name = String.Empty;
        /// <summary>
        /// Ids are kept exactly as split, with no trimming, so "a, b" stores " b" and will not
        /// match a VM id "b".
        /// </summary>
        private List<string> backupAssignments = new List<string>();
        private List<TerraHypervVM> vms = new List<TerraHypervVM>();

        public string Name { get => name; }
        public List<TerraHypervVM> Vms
        {
            get
            {
                return vms;
            }
            set
            {
                vms = value;
            }
        }

        /// <summary>
        /// Splits ids on commas and keeps empty entries, so "a,,b" gives "a", "" and "b". A null
        /// ids throws on Contains; the catch logs it and the assignment list stays empty, so no VM
        /// matches this plan.
        /// </summary>
        public TerraHypervPlans(string name, string ids)
        {
            this.name = name;
            try
            {
                if (ids.Contains(",")) { backupAssignments = new List<string>(ids.Split(new string[] { "," }, StringSplitOptions.None)); }
                else { backupAssignments = new List<string>() { ids }; }
            }
            catch (Exception ex)
            {
                log4.Error("Terra HyperV plan construct", ex);
            }
        }

        /// <summary>
        /// Uses the default ordinal string equality, so the match is exact and case-sensitive.
        /// </summary>
        public bool isVMAssignedToThisPlan(string id)
        {
           return backupAssignments.Contains(id);
        }
    }

    /// <summary>
    /// Holds one VM read from a status file; Id can be set only through setIDFromLogFileName.
    /// </summary>
    class TerraHypervVM
    {
        private string vmName = string.Empty;
        private string state = string.Empty;
        private string id = string.Empty;
        /// <summary>
        /// Stays at MinValue until the caller assigns the parsed backup time.
        /// </summary>
        private DateTime lastBackup = DateTime.MinValue;        

        public string VmName
        {
            get { return vmName; }
            set { vmName = value; }
        }
        public string State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }
        public string Id { get => id;}
        public DateTime LastBackup
        {
            get
            {
                return lastBackup;
            }
            set
            {
                lastBackup = value;
            }
        }

        /// <summary>
        /// The id is the second dot-separated part of the name, e.g. "x.abc.status.cfg" gives
        /// "abc". The caller passes the file name only, and a name without a dot throws.
        /// </summary>
        public void setIDFromLogFileName(string logName) 
        {
            string[] names = logName.Split(new string[] { "." }, StringSplitOptions.None);
            // Empty parts are kept, so "x..status.cfg" yields an empty id.
            id = names[1];
        }
    }



    /// <summary>
    /// Has no instance state: both methods work only on locals, the registry constant and the
    /// Result passed in.
    /// </summary>
    class TerraHyperVFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraCloudHyperVAgent));
        /// <summary>
        /// A subkey under HKEY_LOCAL_MACHINE whose ClientDataDir value is the root for the
        /// Data\Hyper-V and Data\Backup Plans directories.
        /// </summary>
        private const string EVAULT_REG = @"SOFTWARE\EVault\InfoStage\Hyper-V Agent Management";
                
        /// <summary>
        /// Mutates and returns the Result it is given. State is only ever set to Critical here, so
        /// the incoming state is kept unless a check fails. Message is always replaced at the end
        /// by the text report, on the error path too, so the caller sees the report as built up to
        /// the failure.
        /// </summary>
        public Result getTerraHyperVInfo(double maxDaysWithoutABackup, Result result) 
        {
            StringBuilder overallInfoLog = new StringBuilder();
            overallInfoLog.AppendLine("Cloud Backup Hyper-V Overview");
            overallInfoLog.AppendLine("------------------------------------");

            string logPath = string.Empty;    
            try
            {
                logPath = getlogPath();

                // Without a data directory nothing else is checked: only notInstalled and the
                // header lines are reported.
                if (string.IsNullOrEmpty(logPath))
                {
                    overallInfoLog.AppendLine("---Product not found/installed!");
                    result.State = ResultState.Critical;
                    result.addValue("notInstalled", new ResultValue(ResultState.Critical)); //Send to engine for HTML view   
                }
                else
                {
                    overallInfoLog.AppendLine();
                    //Check 1: Confirm that all EVault services are running
                    List<ServiceController> svcs = QuaneVex.Agents.Helpers.ServiceInfo.Services.getAutomaticServices(new List<string>(new string[] {"EVault" }), false);

                    List<ResultValue> svcInfoResVal = new List<ResultValue>();
                    // Counts the running services and is compared with the total below to choose
                    // the state of the svcInfo summary.
                    int svcOK = 0;
                    foreach (ServiceController svc in svcs)
                    {
                        ResultValue svcInfoVal = null;

                        // Any status other than Running, such as Stopped, Paused or StartPending,
                        // marks both this service and the whole result Critical.
                        if (svc.Status != ServiceControllerStatus.Running)
                        {
                            overallInfoLog.AppendLine("---ERROR: " + svc.DisplayName + " has a bad state: " + svc.Status.ToString());
                            result.State = ResultState.Critical;
                            svcInfoVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            svcOK++;
                            overallInfoLog.AppendLine("---OK: " + svc.DisplayName + " is running");
                            svcInfoVal = new ResultValue(ResultState.Success);
                        }

                        svcInfoVal.addValue("svcName", svc.ServiceName);
                        svcInfoVal.addValue("dispName", svc.DisplayName);
                        svcInfoVal.addValue("svcState", svc.Status.ToString());
                        svcInfoResVal.Add(svcInfoVal);
                    }

                    // When the helper returns no services, svcInfo is not added and the service
                    // check does not affect the state.
                    if (svcInfoResVal.Count > 0)
                    {
                        ResultValue svcOVVal = null;
                        // For example, with 3 services of which 2 are running, the summary is
                        // Critical with startCnt 2.
                        if (svcOK != svcInfoResVal.Count)
                        {
                            result.State = ResultState.Critical;
                            svcOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            svcOVVal = new ResultValue(ResultState.Success);
                        }
                        svcOVVal.addValue("startCnt", svcOK);
                        svcInfoResVal.ForEach(item => { svcOVVal.addValue("items", item); });
                        result.addValue("svcInfo", svcOVVal); //Send to engine for HTML view     
                    }

                    //Check 2: Get last status
                    List<TerraHypervPlans> plansList = new List<TerraHypervPlans>();
                    //Data directory where HyperV information is stored
                    string hyperVDataDir = Path.Combine(logPath, @"Data\Hyper-V");
                    //Location, where all active plans are saved
                    string plansDir = Path.Combine(logPath, @"Data\Backup Plans");

                    //First get all plans to checkup on which VM has to be handled by which plan
                    if (Directory.Exists(plansDir))
                    {
                        DirectoryInfo plansInfo = new DirectoryInfo(plansDir);
                        FileInfo[] planConfs = plansInfo.GetFiles("*backup.cfg");

                        foreach (FileInfo planConf in planConfs)
                        {
                            string readText = string.Empty;
                            // FileShare.ReadWrite lets the file be read while another process
                            // still has it open for writing.
                            using (StreamReader srStatus = new StreamReader(File.Open(planConf.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                            {
                                readText = srStatus.ReadToEnd();
                            }

                            // Empty files are skipped. Malformed JSON, or a missing key, throws:
                            // the cast of a null token and then .Value raises
                            // NullReferenceException. Either way the outer catch ends the whole
                            // check with unknownErr.
                            if (!string.IsNullOrEmpty(readText))
                            {
                                JObject planOverview = JObject.Parse(readText);
                                string planName = ((JValue)planOverview["BackupPlanName"]).Value.ToString();
                                // The JObject indexer looks up the literal property name, so the
                                // dot is part of the key and is not treated as a path.
                                string assignedIDs = ((JValue)planOverview["HyperV.BackupAssignments"]).Value.ToString();

                                TerraHypervPlans terraHypPlan = new TerraHypervPlans(planName, assignedIDs);
                                plansList.Add(terraHypPlan);
                            }
                        }

                        //Get VM information
                        if (Directory.Exists(hyperVDataDir))
                        {
                            DirectoryInfo logInfo = new DirectoryInfo(hyperVDataDir);
                            // statusLog.Name is the bare file name, which is the form
                            // setIDFromLogFileName expects.
                            FileInfo[] statusLogs = logInfo.GetFiles("*.status.cfg");

                            foreach (FileInfo statusLog in statusLogs)
                            {
                                string readText = string.Empty;
                                using (StreamReader srStatus = new StreamReader(File.Open(statusLog.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                                {
                                    readText = srStatus.ReadToEnd();
                                }

                                if (!string.IsNullOrEmpty(readText))
                                {
                                    JObject hyperVOverview = JObject.Parse(readText);
                                    string vmName = "-SE-noName-";
                                    // Missing keys throw here, as explained for the plan files.
                                    // The name falls back to VirtualMachineName, then
                                    // FriendlyName, then the placeholder.
                                    try
                                    {
                                        vmName = ((JValue)hyperVOverview["VirtualMachineName"]).Value.ToString();
                                    }
                                    catch(Exception)
                                    {
                                        log4.Debug("Could not find \"VirtualMachineName\", using \"FriendlyName\" instead");
                                        try
                                        {
                                            vmName = ((JValue)hyperVOverview["FriendlyName"]).Value.ToString();
                                        }
                                        catch(Exception)
                                        {
                                            log4.Debug("Could not read name - using -SE-noName- as fallback. Please ask customer for file " + statusLog.FullName + " in " + statusLog.DirectoryName);
                                        }
                                    }
                                    // State and LastBackupTime have no fallback, so if either is
                                    // missing or unparsable, the outer catch aborts the whole
                                    // check.
                                    string state = ((JValue)hyperVOverview["State"]).Value.ToString();
                                    // DateTime.Parse uses the current culture. The Kind it returns
                                    // depends on the text: a string with a zone or offset becomes
                                    // Local, and a string without one is Unspecified.
                                    DateTime lastBackup = DateTime.Parse(((JValue)hyperVOverview["LastBackupTime"]).Value.ToString());

                                    TerraHypervVM tHVM = new TerraHypervVM();
                                    tHVM.setIDFromLogFileName(statusLog.Name);
                                    tHVM.State = state;
                                    tHVM.VmName = vmName;
                                    tHVM.LastBackup = lastBackup;

                                    // A VM listed in no plan is never reported; a VM listed in
                                    // several plans is reported once per plan.
                                    foreach (TerraHypervPlans item in plansList)
                                    {
                                        if (item.isVMAssignedToThisPlan(tHVM.Id))
                                        {
                                            item.Vms.Add(tHVM);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Reached when the plans directory is missing, has no matching files, or has
                    // only empty ones.
                    if (plansList.Count == 0)
                    {
                        overallInfoLog.AppendLine("---No plans found!");
                        result.State = ResultState.Critical;
                        result.addValue("noPlans", new ResultValue(ResultState.Critical)); //Send to engine for HTML view   
                    }
                    else
                    {
                        StringBuilder plansVmLog = new StringBuilder();
                        List<ResultValue> jobResVals = new List<ResultValue>();
                        int vmSucc = 0;
                        foreach (TerraHypervPlans plan in plansList)
                        {
                            foreach (TerraHypervVM vm in plan.Vms)
                            {
                                // The item itself stays Skipped; its vmState and lastRunState
                                // sub-values carry the real grades.
                                ResultValue jobVal = new ResultValue(ResultState.Skipped);
                                jobVal.addValue("plan", plan.Name);
                                jobVal.addValue("vmName", vm.VmName);
                                // ToLocalTime treats an Unspecified time as UTC and leaves a Local
                                // time unchanged.
                                jobVal.addValue("lastRunStr", vm.LastBackup.ToLocalTime().ToString());
                                jobVal.addValue("vmStateStr", vm.State);

                                plansVmLog.AppendLine("----Check on vm " + vm.VmName + " ( from " + plan.Name + " )");

                                bool alertFound = false;
                                // Only the exact, case-sensitive texts "Completed" and
                                // "InProgress" count as healthy.
                                if (vm.State != "Completed" && vm.State != "InProgress")
                                {
                                    result.State = ResultState.Critical;
                                    jobVal.addValue("vmState", ResultState.Critical);
                                    plansVmLog.AppendLine("--------ERROR: Status is " + vm.State);
                                    alertFound = true;
                                }
                                else
                                {
                                    jobVal.addValue("vmState", ResultState.Success);
                                    plansVmLog.AppendLine("--------OK: Status is " + vm.State);
                                }
                                plansVmLog.AppendLine("-------------------Last run was on " + vm.LastBackup.ToLocalTime().ToString());
                                plansVmLog.AppendLine("VM: " + vm.VmName + " ( from " + plan.Name + " ) Last status: " + vm.State);

                                // The age in days is rounded to one decimal and then compared
                                // strictly. With a limit of 8, an age of 8.04 rounds to 8.0 and
                                // passes, while 8.2 fails.
                                if (Math.Round((DateTime.Now - vm.LastBackup).TotalDays, 1) > maxDaysWithoutABackup)
                                {
                                    plansVmLog.AppendLine("------ERROR: Last backup is older than " + maxDaysWithoutABackup.ToString() + " days, was on " + vm.LastBackup.ToLocalTime().ToString());
                                    jobVal.addValue("lastRunState", ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    alertFound = true;
                                }
                                else
                                {
                                    // vmSucc counts only VMs that pass the age test. A VM with a
                                    // failed status but a recent backup still counts here,
                                    // although the result is already Critical from the status
                                    // test.
                                    vmSucc++;
                                    jobVal.addValue("lastRunState", ResultState.Success);
                                    plansVmLog.AppendLine("------INFO: Last backup was on " + vm.LastBackup.ToLocalTime().ToString());
                                }

                                if (!alertFound) { svcOK++;}
                                jobResVals.Add(jobVal);
                            }
                            
                        }
                        // Stays zero when plans exist but no status file matched them, and then
                        // jobList is not added.
                        if (jobResVals.Count > 0)
                        {
                            ResultValue vmOVVal = null;
                            if (vmSucc != jobResVals.Count)
                            {
                                result.State = ResultState.Critical;
                                vmOVVal = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                vmOVVal = new ResultValue(ResultState.Success);
                            }
                            vmOVVal.addValue("succCnt", vmSucc);
                            jobResVals.ForEach(item => { vmOVVal.addValue("items", item); });
                            result.addValue("jobList", vmOVVal); //Send to engine for HTML view   
                        }
                        
                        overallInfoLog.AppendLine();
                        overallInfoLog.AppendLine();
                        overallInfoLog.AppendLine("Plan/VM Overview");
                        overallInfoLog.AppendLine("------------------------------------");
                        // The plan and VM lines go after the service lines, so the report reads
                        // services first.
                        overallInfoLog.AppendLine(plansVmLog.ToString());
                    }
                }
            }
            catch(Exception ex)
            {
                log4.Error("Terra Cloud HyperV unknownError", ex);
                result.Message = "Unknown error occured while executing the Terra Cloud Hyper-V check!";
                result.State = ResultState.Critical;

                result.addValue("unknownErr", new ResultValue(ResultState.Critical)); //Send to engine for HTML view  
            }
            // Overwrites any Message set in the catch above.
            result.Message = overallInfoLog.ToString();
            return result;
        }

        /// <summary>
        /// Returns the ClientDataDir registry value, or an empty string when the key or value is
        /// missing or reading fails; the agent also uses this to decide whether to offer a
        /// configuration.
        /// </summary>
        public string getlogPath()
        {
            string logPath = String.Empty;

            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(EVAULT_REG);
                if (key != null)
                {
                    // A missing value gives the "" default; a value of another type is turned into
                    // text by ToString.
                    logPath = key.GetValue("ClientDataDir", "").ToString();
                }
            }
            catch (Exception ex)
            {
                log4.Error("Terra Cloud HyperV unknownError", ex);
            }
            finally
            {
                // Closing has its own try, so a failure here, including the call on a null key
                // when the subkey was absent, does not escape and the path is still returned.
                try
                {
                    key.Close(); key = null;
                }
                catch (Exception) { }
            }

            return logPath;
        }
    }
}
