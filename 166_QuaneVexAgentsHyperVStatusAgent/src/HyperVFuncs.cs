/*
 * Checks the health of a Hyper-V host and its virtual machines and reports it as a Result that
 * carries a readable text message and structured values. getHyperVHealthV2 drives one pass. It
 * parses the caller's option strings, reads host-wide performance counters and picks the WMI
 * virtualization namespace. It then lists the VM configuration files, reads each VM's state from
 * Msvm_ComputerSystem, adds detail from GetSummaryInformation, checks the Hyper-V services and
 * samples a list of counters into the measurement values. The chosen namespace, the new-namespace
 * flag, the per-VM dictionary and the counter list are instance fields shared by these methods, so
 * the namespace must be detected before any WMI query and vmInformation must be filled before the
 * summary call updates it. Most steps catch their own exceptions, so a failing source usually
 * leaves its values out or marks the result as Error instead of ending the run.
 */
using log4net;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml;

namespace QuaneVex.Agents.HyperVStatusAgent
{
    public class HyperVFuncs
    {
        /// <summary>
        /// Returns the operating system description and reads it through OSInformation only while
        /// the cached field is still empty. If the lookup throws, the error is logged and a fixed
        /// fallback text is stored instead, so a failed lookup is not retried on later reads.
        /// </summary>
        public string OsInfo
        {
            get
            {
                if (osInfo == string.Empty)
                {
                    try
                    {
                        var info = new OSInformation();
                        osInfo = info.getOSVersionString(false);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Hyper V OS Dectection failed", ex);
                        osInfo = "Unbekannte Windows-Version".ToString();
                    }
                }

                return osInfo;
            }
        }

        /// <summary>
        /// WMI namespace path templates for the older and the v2 virtualization providers. {0} is
        /// replaced by the host name, so "." gives the local machine's namespace.
        /// getManagementNamespaceWithHost chooses between them.
        /// </summary>
        private string VIRTUA_SCOP = "\\\\{0}\\root\\virtualization";
        private string VIRTUSA_SCOP_V2 = "\\\\{0}\\root\\virtualization\\v2";
        private readonly string HELP_URL = "http://www.eventid.net/display.asp?eventid={0}&source={1}";
        /// <summary>
        /// Separator between entries in the raw option strings for offline VMs and error levels,
        /// used by getOfflineVMs and getErrorLevels.
        /// </summary>
        private const string SPLIT_STRING = "|,|";
        private string osInfo = string.Empty;
        /// <summary>
        /// Counter specifications in the form "category||counter" or "category||counter||instance".
        /// initCounters fills the list on the first readPerformanceCounters call, and it is kept
        /// for the life of this instance.
        /// </summary>
        private List<string> counters = new List<string>();
        /// <summary>
        /// Per-VM state gathered during one health run. Because this is a struct, a copy taken out
        /// of vmInformation must be written back with the indexer for changes to stick. That is why
        /// both the VM loop and getSummaryInformationForVMs end with an assignment back into the
        /// dictionary.
        /// </summary>
        private struct VM_Element
        {
            public string id;
            public EnabledState enabledState;
            public HealthState health;
            /// <summary>
            /// Raw OperationalStatus values from WMI. Only the first entry is evaluated, and a
            /// value of 10 or 5 there marks the VM as in error.
            /// </summary>
            public ushort[] operationalArray;
            public string name;
            public int processorLoad;
            public int memoryUsage;
            /// <summary>
            /// Holds the summary's MemoryAvailable value, which is read as a percentage of free
            /// memory. The VM loop starts it at 100, and the RAM check treats 100 as not supported.
            /// </summary>
            public int freeMemory;
            public ushort applicationHealth;
            /// <summary>
            /// A replicationMode of 3 or 4 makes the run skip the VM, and a replicationState of 8
            /// marks it as in error. Both stay 0 on the older namespace, because those codes are
            /// never requested there.
            /// </summary>
            public ushort replicationMode;
            public ushort replicationState;
            /// <summary>
            /// Objects from the StatusDescriptions property. Only the first one is shown, and null
            /// means the property could not be read.
            /// </summary>
            public object[] statusDesc;
        }

        /// <summary>
        /// VM data keyed by the Msvm_ComputerSystem Name value. It is replaced with an empty
        /// dictionary at the start of each VM scan, then filled by the VM loop and updated by
        /// getSummaryInformationForVMs.
        /// </summary>
        private Dictionary<string, VM_Element> vmInformation = new Dictionary<string, VM_Element>();
        /// <summary>
        /// Set to true only when getManagementNamespaceWithHost picks the v2 namespace. It enables
        /// the extra summary codes and the application-health and replication checks; when it is
        /// false, those values are reported as N/A.
        /// </summary>
        private bool usesNewNameSpaceStuff = false;

        /// <summary>
        /// Cached WMI namespace path. It stays empty until getManagementNamespaceWithHost succeeds,
        /// and after that it is reused for every later query on this instance.
        /// </summary>
        private string managementNamespace = string.Empty;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(HyperVStatusAgent));

        public HyperVFuncs()
        {
        }

        /// <summary>
        /// Runs one full health check and returns the same Result object it was given, with State,
        /// values and Message filled in. offlineVMsRaw and errorLevelsRaw are "|,|"-separated
        /// lists, selectedVMsRaw is parsed by OCCRemoteListParser, ramUsage is the highest allowed
        /// RAM usage in percent, and useDynamic turns the RAM check on. The text report builds up
        /// in sb and is copied to result.Message only at the end.
        /// </summary>
        public Result getHyperVHealthV2(bool useDynamic, string offlineVMsRaw, string selectedVMsRaw, int ramUsage, string errorLevelsRaw, Result result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Hyper-V Health Overview");
            sb.AppendLine("-------------------------------------");

            List<string> offlineVMs = new List<string>();
            List<string> posVMs = new List<string>();
            List<string> errorLevels = new List<string>();
            // The measurement values must exist before readPerformanceCounters writes counter
            // samples into them. A non-null object supplied by the caller is kept and added to.
            if (result.MeasurementValues == null)
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);

            try
            {
                // An empty string leaves the list empty. A null value passes this test and then
                // throws inside getOfflineVMs; the exception is caught here and the list also
                // stays empty.
                if (offlineVMsRaw != string.Empty)
                {
                    offlineVMs = getOfflineVMs(offlineVMsRaw);
                }
            }
            catch (Exception ex)
            {
                log4.Error("Hyper V try getting offline VM List", ex);
            }

            try
            {
                // If parsing fails the list stays empty, and an empty list later means every VM is
                // checked rather than none.
                posVMs = OCCRemoteListParser.parseRemoteList(selectedVMsRaw);
            }
            catch (Exception)
            {
            }

            try
            {
                // Without configured levels, Disabled and Offline states count as errors and
                // Paused does not. isStateInError maps each EnabledState to one of these level
                // names.
                if (!string.IsNullOrEmpty(errorLevelsRaw))
                {
                    errorLevels = getErrorLevels(errorLevelsRaw);
                }
                else
                {
                    errorLevels = new List<string>() { "Disabled", "Offline" };
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Besides logging, this call detects and caches managementNamespace and
                // usesNewNameSpaceStuff for the local host ("."). The message string is built
                // before Debug is called, so detection runs at any log level. It must run before
                // the scope is created below.
                log4.Debug("Hyper V namespace detected: " + getManagementNamespaceWithHost("."));
            }
            catch (Exception ex)
            {
                log4.Error("Hyper V namespace detection failed", ex);
            }

            try
            {
                // Host-wide health from the Hyper-V performance counters. This summary and the
                // processor ratio check below share one try block, so a missing counter category
                // skips both and only logs the error. healthSummary is added only when the
                // category has a Health Critical counter.
                var pcick = new PerformanceCounterCategory("Hyper-V Virtual Machine Health Summary");
                foreach (PerformanceCounter counter in pcick.GetCounters())
                {
                    if (counter.CounterName.Equals("Health Critical"))
                    {
                        ResultValue healthState = null;
                        // Any value of 1 or more counts as critical; 0 is reported as OK. A critical
                        // summary sets Error, which also skips the detailed checks further down.
                        if (counter.NextValue() >= 1)
                        {
                            result.State = ResultState.Error;
                            healthState = new ResultValue(ResultState.Error);
                            sb.AppendLine("---Hyper V Health Summary is Critical (performance counter health critical occured!!)");
                        }
                        else
                        {
                            healthState = new ResultValue(ResultState.OK);
                            sb.AppendLine("---Hyper V Health Summary is OK");
                        }

                        result.addValue("healthSummary", healthState);
                    }
                }

                // Reads the numbers of logical and virtual processors. A counter missing from the
                // category leaves its count at 0.
                var pc_hypervisor = new PerformanceCounterCategory("Hyper-V Hypervisor");
                int logProc = 0;
                int virtProc = 0;

                foreach (PerformanceCounter counter in pc_hypervisor.GetCounters())
                {
                    if (counter.CounterName.Equals("Logical Processors"))
                        logProc = (int)counter.NextValue();
                    if (counter.CounterName.Equals("Virtual Processors"))
                        virtProc = (int)counter.NextValue();
                }

                // Uses integer division. With 4 logical processors, 40 virtual gives 40 / 8 = 5 >
                // 4 and a warning, while 39 gives 4 and no warning. The warning is added as a
                // procInfo value but does not change result.State.
                if ((virtProc / 8) > logProc)
                {
                    sb.AppendLine("--INFO: Ratio between logical and virtual processors is greater than 1:8, Logical "
                        + logProc.ToString() + " , Virtual: " + virtProc.ToString() + "! MS does not support higher ratios");

                    var procInfo = new ResultValue(ResultState.Warning);
                    procInfo.addValue("logical", logProc);
                    procInfo.addValue("virtual", virtProc);

                    result.addValue("procInfo", procInfo);
                }
            }
            catch (Exception ex)
            {
                log4.Error("Hyper V performance counter overall", ex);
            }

            ManagementScope scope = null;
            ObjectQuery queryVMInstances = null;
            ManagementObjectCollection vmCollection = null;

            try
            {
                // If constructing the scope throws, the run is marked Error with connErr. The
                // State test below then skips every WMI, service and counter check.
                scope = new ManagementScope(managementNamespace);
            }
            catch (Exception ex)
            {
                log4.Error("Hyper V namespace", ex);
                result.State = ResultState.Error;
                sb.AppendLine("--Error: Could not connect to Hyper-V API!");
                result.addValue("connErr", new ResultValue(ResultState.Error));
            }

            // The detailed checks run only while State is still OK. An Error from the health
            // summary or the scope step, or any other State the result already had on entry,
            // leaves only the text gathered so far. Inside this block, later failures set Error
            // but do not stop the remaining sections.
            if (result.State == ResultState.OK)
            {
                // Dictionary Id:Path
                Dictionary<string, string> vmsXmlPath = new Dictionary<string, string>();
                // Maps "<id>||<name>" to each VM's configuration file so the power-on and
                // power-off times can be read later. The key must match element.id + "||" +
                // element.name built from Msvm_ComputerSystem, or the times are reported as not
                // available. Failures here are only logged at debug level and leave the map partly
                // or fully empty.
                try
                {
                    ObjectQuery xmlPathOfVMs;
                    // The v2 namespace gives the file location as ConfigurationDataRoot plus
                    // ConfigurationFile and identifies the VM by VirtualSystemIdentifier. The
                    // older one builds "<ExternalDataRoot>\Virtual Machines\<SystemName>.xml".
                    if (managementNamespace.Contains("v2"))
                    {
                        xmlPathOfVMs = new ObjectQuery("SELECT * FROM Msvm_VirtualSystemSettingData");
                        using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(scope, xmlPathOfVMs))
                        {
                            ManagementObjectCollection xmlPathOfVMsObj = objSearcher.Get();
                            log4.Debug("Config Files count: " + xmlPathOfVMsObj.Count);
                            foreach (ManagementObject mo in xmlPathOfVMsObj)
                            {
                                // An object with a missing property makes ToString throw. That
                                // object is skipped here and the loop goes on with the next one.
                                try
                                {
                                    string id = mo["VirtualSystemIdentifier"].ToString();
                                    string name = mo["ElementName"].ToString();
                                    string path = Path.Combine(mo["ConfigurationDataRoot"].ToString(), mo["ConfigurationFile"].ToString());

                                    // When several settings objects share the same id and name,
                                    // only the first path found is kept.
                                    if (!vmsXmlPath.ContainsKey((id + "||" + name)))
                                    {
                                        vmsXmlPath.Add(id + "||" + name, path);
                                        log4.Debug("File " + path + " added");
                                    }
                                }
                                catch (Exception)
                                {
                                    log4.Debug("Empty, taking next one");
                                }
                            }
                        }
                    }
                    else
                    {
                        xmlPathOfVMs = new ObjectQuery("SELECT * FROM Msvm_VirtualSystemGlobalSettingData");
                        using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(scope, xmlPathOfVMs))
                        {
                            // Unlike the v2 branch, this loop has no per-object catch. One object
                            // with a missing property ends the loop, and the paths already added
                            // are kept.
                            foreach (ManagementObject mo in objSearcher.Get())
                            {
                                string elName = mo["SystemName"].ToString();
                                string name = mo["ElementName"].ToString();
                                string path = Path.Combine(mo["ExternalDataRoot"].ToString(), "Virtual Machines\\"
                                    + elName + ".xml");

                                if (!vmsXmlPath.ContainsKey((elName + "||" + name)))
                                {
                                    vmsXmlPath.Add(elName + "||" + name, path);
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    log4.Debug("Not critical: Hyper-V WMI Data", exc);
                }

                try
                {
                    // Every Msvm_ComputerSystem instance is returned, the host included. The loop
                    // below tells the host apart from the VMs by its description text.
                    queryVMInstances = new ObjectQuery("SELECT * FROM Msvm_ComputerSystem");
                    ManagementObjectSearcher vmSearcher = new ManagementObjectSearcher(scope, queryVMInstances);
                    vmCollection = vmSearcher.Get();

                    sb.AppendLine();

                    try
                    {
                        // Reset so that VMs from an earlier run on the same instance are not
                        // reported again.
                        vmInformation = new Dictionary<string, VM_Element>();

                        sb.AppendLine("Host and VM Overview");
                        sb.AppendLine("---------------------------------");

                        //first get the host system
                        foreach (ManagementObject instance in vmCollection)
                        {
                            string instanceName = instance.GetPropertyValue("Name").ToString();
                            string description = instance.GetPropertyValue("Description").ToString();
                            string name = instance.GetPropertyValue("ElementName").ToString();

                            // Here the offline list is matched against the WMI Name value; in the
                            // evaluation loop further down it is matched against the display name
                            // (ElementName). An entry matching either one excludes the VM. A
                            // non-empty selection list is matched against the display name only,
                            // and an empty one selects every instance.
                            if (!offlineVMs.Contains(instanceName))
                            {
                                log4.Debug("posCount: " + posVMs.Count);
                                if (posVMs.Count <= 0 || posVMs.Contains(name))
                                {
                                    // The numeric WMI values are cast directly to the enums. An
                                    // EnabledState with no named member still passes and falls to
                                    // the default branch of isStateInError.
                                    EnabledState enabledState = (EnabledState)int.Parse(instance.GetPropertyValue("EnabledState").ToString());
                                    HealthState healthState = (HealthState)int.Parse(instance.GetPropertyValue("HealthState").ToString());

                                    //instance of host system
                                    if (description.Contains("Microsoft-Hostsystem") || description.Contains("Microsoft Hosting Computer System"))
                                    {
                                        sb.AppendLine("--Check on HostSystem: " + name);

                                        // The host's value keeps Warning as its own state; the OK
                                        // or Error verdicts go into its enableState and health
                                        // entries. Any error also sets result.State to Error. The
                                        // host is not counted among the VMs.
                                        ResultValue enabledValue = new ResultValue(ResultState.Warning);
                                        enabledValue.addValue("name", name);

                                        if (isStateInError(enabledState, errorLevels))
                                        {
                                            result.State = ResultState.Error;
                                            sb.AppendLine("----ERROR: EnableState is " + enabledState.ToString());
                                            enabledValue.addValue("enableState", ResultState.Error);
                                        }
                                        else
                                        {
                                            sb.AppendLine("----OK: EnableState is " + enabledState.ToString());
                                            enabledValue.addValue("enableState", ResultState.OK);
                                        }

                                        enabledValue.addValue("enableStateStr", enabledState.ToString());

                                        // For the host, any health other than OK is an error,
                                        // regardless of the configured error levels.
                                        if (healthState != HealthState.OK)
                                        {
                                            result.State = ResultState.Error;
                                            sb.AppendLine("-----ERROR: Health is " + healthState.ToString());
                                            enabledValue.addValue("health", ResultState.Error);
                                        }
                                        else
                                        {
                                            sb.AppendLine("-----OK: Health is " + healthState.ToString());
                                            enabledValue.addValue("health", ResultState.OK);
                                        }

                                        enabledValue.addValue("healthStr", healthState.ToString());
                                        result.addValue("hostInfo", enabledValue);
                                        sb.AppendLine();
                                    }
                                    else
                                    {
                                        //all other vms
                                        //read effective state information
                                        VM_Element element = new VM_Element();
                                        // Stays at 100 (not supported) unless the summary provides a value.
                                        element.freeMemory = 100;
                                        // The status descriptions and the operational status can
                                        // each fail to read. A failure of the first only leaves
                                        // statusDesc null. A failure of the second skips the Add
                                        // below, but the element is still stored by the indexer
                                        // assignment after this block.
                                        try
                                        {
                                            element.statusDesc = null;
                                            try
                                            {
                                                element.statusDesc = (object[])instance.GetPropertyValue("StatusDescriptions");
                                            }
                                            catch (Exception ex)
                                            {
                                                log4.Error("Hyper V StatusDescription", ex);
                                            }

                                            ushort[] operationalArray = (UInt16[])instance.GetPropertyValue("OperationalStatus");
                                            element.operationalArray = operationalArray;

                                            if (!vmInformation.ContainsKey(instanceName))
                                            {
                                                vmInformation.Add(instanceName, element);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            log4.Error("Hyper V reading state Information failed", ex);
                                        }

                                        element.name = name;
                                        element.id = instanceName;
                                        element.enabledState = enabledState;
                                        element.health = healthState;

                                        // Written back because VM_Element is a struct: the copy
                                        // added inside the try does not see the name, id and
                                        // states set afterwards.
                                        vmInformation[instanceName] = element;
                                    }
                                }
                            }
                        }

                        try
                        {
                            // Must run after the loop above has filled vmInformation, since it
                            // only updates VMs already present there. If it throws, VMs not yet
                            // updated keep their defaults: enabled VMs are reported with RAM as
                            // not supported, and application health and replication state read 0.
                            getSummaryInformationForVMs();
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Hyper V reading SummaryInformation for Virtual machines failed", ex);
                        }

                        List<ResultValue> vmItmList = new List<ResultValue>();
                        ResultValue vmItm = null;

                        int badVMCount = 0;   // nicht gut/schlecht
                        // badVMCount counts VMs with at least one failed check, and totalVMCount
                        // counts every VM reported. The difference becomes goodVMCnt.
                        int totalVMCount = 0;

                        foreach (VM_Element element in vmInformation.Values)
                        {
                            // Set by any failed check below, so a VM with several failures is
                            // counted only once in badVMCount.
                            bool vmInError = false;

                            if (!offlineVMs.Contains(element.name))
                            {
                                if (usesNewNameSpaceStuff)
                                {
                                    //replication state
                                    try
                                    {
                                        // On the v2 namespace only, VMs whose replication mode is
                                        // 3 or 4 are skipped entirely. They produce no text and no
                                        // item, and they are not counted in the totals.
                                        if (element.replicationMode == 3 || element.replicationMode == 4)
                                            continue;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                sb.AppendLine();

                                sb.AppendLine("--Check on VM " + element.name);

                                // Like the host value, each VM value keeps Warning as its own
                                // state. The per-check entries carry OK or Error, and the overall
                                // verdict comes from badVMCount further down.
                                vmItm = new ResultValue(ResultState.Warning);
                                vmItm.addValue("name", element.name);

                                // With the default levels, a Paused VM passes while a Disabled one
                                // sets Error and marks the VM as bad.
                                if (isStateInError(element.enabledState, errorLevels))
                                {
                                    result.State = ResultState.Error;
                                    sb.AppendLine("----ERROR: EnabledState is " + element.enabledState);
                                    vmItm.addValue("enableState", ResultState.Error);
                                    vmInError = true;
                                }
                                else
                                {
                                    sb.AppendLine("----OK: EnabledState is " + element.enabledState);
                                    vmItm.addValue("enableState", ResultState.OK);
                                }

                                vmItm.addValue("enableStateStr", element.enabledState.ToString());

                                if (element.health != HealthState.OK)
                                {
                                    result.State = ResultState.Error;
                                    sb.AppendLine("----ERROR: Health is " + element.health);
                                    vmItm.addValue("health", ResultState.Error);
                                    vmInError = true;
                                }
                                else
                                {
                                    sb.AppendLine("----OK: Health is " + element.health);
                                    vmItm.addValue("health", ResultState.OK);
                                }

                                vmItm.addValue("healthStr", element.health.ToString());

                                //operational state
                                if (element.operationalArray.Length > 0)
                                {
                                    // Only the first operational status counts. A value of 10 or 5
                                    // is an error, and the number is also cast to OperationalState
                                    // for the text.
                                    ushort operationalState = element.operationalArray[0];
                                    if (operationalState == 10 || operationalState == 5)
                                    {
                                        result.State = ResultState.Error;
                                        sb.AppendLine("----ERROR: Operational State is " + (OperationalState)operationalState);
                                        vmItm.addValue("operState", ResultState.Error);
                                        vmInError = true;
                                    }
                                    else
                                    {
                                        sb.AppendLine("----OK: Operational State " + (OperationalState)operationalState);
                                        vmItm.addValue("operState", ResultState.OK);
                                    }

                                    // Any failure reading the first description, including an
                                    // empty array, falls back to the same N/A text as a missing
                                    // one.
                                    try
                                    {
                                        if (element.statusDesc != null)
                                        {
                                            sb.AppendLine("---------Status Description: " + element.statusDesc[0].ToString());
                                            vmItm.addValue("operStateStr", element.statusDesc[0].ToString());
                                        }
                                        else
                                        {
                                            sb.AppendLine("---------Status Description: QuaneVex could not read operational state description");
                                            vmItm.addValue("operStateStr", "N/A");
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        sb.AppendLine("---------Status Description: QuaneVex could not read operational state description");
                                        vmItm.addValue("operStateStr", "N/A");
                                    }

                                    // Application health and replication are checked only on the
                                    // v2 namespace, where getSummaryInformationForVMs requests
                                    // them. Otherwise both are reported as N/A with Warning.
                                    if (usesNewNameSpaceStuff)
                                    {
                                        // An application health of 2 is OK and 32782 is an error.
                                        // Any other number, including the 0 left when the value
                                        // was never read, is reported as not available with
                                        // Warning.
                                        try
                                        {
                                            //app state
                                            if (element.applicationHealth == 2)
                                            {
                                                sb.AppendLine("----OK: The VM applications health status is OK");
                                                vmItm.addValue("vmAppState", ResultState.OK);
                                                vmItm.addValue("vmAppStateStr", ((OperationalState)element.applicationHealth).ToString());
                                            }
                                            else if (element.applicationHealth == 32782)
                                            {
                                                result.State = ResultState.Error;
                                                sb.AppendLine("----ERROR: The VM applications health status is Critical");
                                                vmItm.addValue("vmAppState", ResultState.Error);
                                                vmItm.addValue("vmAppStateStr", ((OperationalState)element.applicationHealth).ToString());
                                                vmInError = true;
                                            }
                                            else
                                            {
                                                sb.AppendLine("----Information: The VM applications health status is not available");
                                                vmItm.addValue("vmAppState", ResultState.Warning);
                                                vmItm.addValue("vmAppStateStr", "N/A");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            vmItm.addValue("vmAppState", ResultState.Warning);
                                            vmItm.addValue("vmAppStateStr", "N/A");
                                            log4.Error("Failed reading app health status alt", ex);
                                        }

                                        try
                                        {
                                            //replication state
                                            log4.Debug("vm: " + element.name + " repmode: " + element.replicationMode + " repState: " + element.replicationState);
                                            // Only replication state 8 is an error. Every other
                                            // value, including 0 when nothing was read, is
                                            // reported as information with Warning and its
                                            // ReplicationState name.
                                            if (element.replicationState == 8)
                                            {
                                                result.State = ResultState.Error;
                                                sb.AppendLine("----ERROR: The VM replication status is Critical");
                                                vmItm.addValue("vmRepState", ResultState.Error);
                                                vmInError = true;
                                            }
                                            else
                                            {
                                                sb.AppendLine("----INFO: The VM replication status is " + ((ReplicationState)element.replicationState));
                                                vmItm.addValue("vmRepState", ResultState.Warning);
                                            }

                                            vmItm.addValue("vmRepStateStr", ((ReplicationState)element.replicationState).ToString());
                                        }
                                        catch (Exception ex)
                                        {
                                            vmItm.addValue("vmRepState", ResultState.Warning);
                                            vmItm.addValue("vmRepStateStr", "N/A");
                                            log4.Error("Failed reading rep health status alt", ex);
                                        }
                                    }
                                    else
                                    {
                                        vmItm.addValue("vmRepState", ResultState.Warning);
                                        vmItm.addValue("vmRepStateStr", "N/A");
                                        vmItm.addValue("vmAppState", ResultState.Warning);
                                        vmItm.addValue("vmAppStateStr", "N/A");
                                    }
                                }
                                else
                                {
                                    // A VM with no operational status at all gets the operational,
                                    // replication and application entries reported as N/A with
                                    // Warning.
                                    vmItm.addValue("operState", ResultState.Warning);
                                    vmItm.addValue("operStateStr", "N/A");
                                    vmItm.addValue("vmRepState", ResultState.Warning);
                                    vmItm.addValue("vmRepStateStr", "N/A");
                                    vmItm.addValue("vmAppState", ResultState.Warning);
                                    vmItm.addValue("vmAppStateStr", "N/A");
                                }

                                //ram usage
                                if (useDynamic)
                                {
                                    // RAM is evaluated only for running VMs when useDynamic is
                                    // set. A VM in any other state gets Warning and an empty
                                    // percentage, without the not-supported marker.
                                    if (element.enabledState == EnabledState.ENABLED)
                                    {
                                        log4.Debug("Output for vm.freeMemory: " + element.freeMemory);
                                        // freeMemory holds the "MemoryAvailable" summary value and
                                        // is treated as a percentage. For example, 30 gives a
                                        // usage of 70, which is an error when ramUsage is 60 and
                                        // OK when it is 80. Only values below 100 are evaluated; 100
                                        // or more, including the default 100 when nothing was read,
                                        // is reported as unsupported ("ramNotSupp" = "-1").
                                        if (element.freeMemory < 100)
                                        {
                                            if ((100 - element.freeMemory) > ramUsage)
                                            {
                                                result.State = ResultState.Error;
                                                vmItm.addValue("ramState", ResultState.Error);
                                                vmInError = true;
                                                sb.AppendLine("----ERROR: RAM Usage is " + (100 - element.freeMemory) + " %");
                                            }
                                            else
                                            {
                                                vmItm.addValue("ramState", ResultState.OK);
                                                sb.AppendLine("----OK: RAM Usage is " + (100 - element.freeMemory) + " %");
                                            }

                                            vmItm.addValue("ramPerc", (100 - element.freeMemory));
                                        }
                                        else
                                        {
                                            vmItm.addValue("ramState", ResultState.Warning);
                                            vmItm.addValue("ramPerc", "");
                                            vmItm.addValue("ramNotSupp", "-1");
                                        }
                                    }
                                    else
                                    {
                                        vmItm.addValue("ramState", ResultState.Warning);
                                        vmItm.addValue("ramPerc", "");
                                    }
                                }
                                else
                                {
                                    // With useDynamic off, every VM is reported as RAM not
                                    // supported.
                                    vmItm.addValue("ramState", ResultState.Warning);
                                    vmItm.addValue("ramPerc", "");
                                    vmItm.addValue("ramNotSupp", "-1");
                                }


                                //last time off/on
                                try
                                {
                                    // Power times come from the VM's configuration file found
                                    // earlier. An empty map, a missing key or a file that gives no
                                    // times all produce the same not-available text. Exceptions
                                    // here are only logged at debug level and leave powerOn and
                                    // powerOff unset for that VM.
                                    if (vmsXmlPath.Count > 0)
                                    {
                                        if (vmsXmlPath.ContainsKey(element.id + "||" + element.name))
                                        {
                                            string path = vmsXmlPath[element.id + "||" + element.name];
                                            VMOnlineData vmInfo = extractOnlineDataFromXML(path);

                                            // extractOnlineDataFromXML leaves a time at
                                            // DateTime.MinValue when it cannot be read. One real
                                            // value is enough to print both, so the other may
                                            // appear as MinValue.
                                            if (vmInfo.LastPoweredOff != DateTime.MinValue
                                                || vmInfo.LastPoweredOn != DateTime.MinValue)
                                            {
                                                sb.AppendLine("----INFO: Last powered on time is " + vmInfo.LastPoweredOn);
                                                sb.AppendLine("----INFO: Last powered off time is " + vmInfo.LastPoweredOff);
                                                vmItm.addValue("powerOn", vmInfo.LastPoweredOn.ToString());
                                                vmItm.addValue("powerOff", vmInfo.LastPoweredOff.ToString());
                                            }
                                            else
                                            {
                                                sb.AppendLine("----INFO: Last powered on time is not available");
                                                sb.AppendLine("----INFO: Last powered off time is not available");
                                                vmItm.addValue("powerOn", "N/A");
                                                vmItm.addValue("powerOff", "N/A");
                                            }

                                        }
                                        else
                                        {
                                            sb.AppendLine("----INFO: Last powered on time is not available");
                                            sb.AppendLine("----INFO: Last powered off time is not available");
                                            vmItm.addValue("powerOn", "N/A");
                                            vmItm.addValue("powerOff", "N/A");
                                        }
                                    }
                                    else
                                    {
                                        sb.AppendLine("----INFO: Last powered on time is not available");
                                        sb.AppendLine("----INFO: Last powered off time is not available");
                                        vmItm.addValue("powerOn", "N/A");
                                        vmItm.addValue("powerOff", "N/A");
                                    }
                                }
                                catch (Exception exc)
                                {
                                    log4.Debug("Hyper-V xml Data", exc);
                                }

                                sb.AppendLine("");

                                if (vmInError)
                                {
                                    badVMCount++;
                                }

                                totalVMCount++;

                                vmItmList.Add(vmItm);
                            }
                        }

                        ResultValue vmItems = null;
                        // The VM list is OK only when no VM failed a check. A run with no VMs at
                        // all is also OK, with all counts at 0.
                        if (badVMCount == 0)
                            vmItems = new ResultValue(ResultState.OK);
                        else
                            vmItems = new ResultValue(ResultState.Error);

                        // This call must follow the assignment above, because the local function
                        // uses the captured vmItems variable.
                        vmItmList.ForEach(addItmToVMItems);

                        void addItmToVMItems(ResultValue item)
                        {
                            vmItems.addValue("items", item);
                        }

                        vmItems.addValue("badVMCnt", badVMCount);
                        vmItems.addValue("goodVMCnt", (totalVMCount - badVMCount));
                        vmItems.addValue("totalVMCnt", totalVMCount);

                        result.addValue("vmInfo", vmItems);
                    }
                    catch (Exception exc)
                    {
                        log4.Error("Hyper V vm logic", exc);
                        sb.AppendLine("--Error: Could not request neccessary Hyper-V data from the API");
                        result.State = ResultState.Error;
                        result.addValue("unknownWMIErr", new ResultValue(ResultState.Error));
                    }
                }
                catch (Exception exw)
                {
                    log4.Error("Hyper V query reading information", exw);
                    sb.AppendLine("--Error: Could not request neccessary Hyper-V data from the API");
                    result.State = ResultState.Error;
                    result.addValue("unknownWMIErr", new ResultValue(ResultState.Error));
                }

                /*Services*/
                #region Check on Services
                try
                {
                    sb.AppendLine("");
                    sb.AppendLine("Service Overview");
                    sb.AppendLine("-------------------------------------");

                    List<ResultValue> svcItmLst = new List<ResultValue>();
                    ResultValue svcItm = null;

                    int badServiceCnt = 0;
                    int startups = 0;
                    // Only services whose display name contains "Hyper-V" and for which
                    // isAutomatic returns true are checked, and any such service not Running is an
                    // error. startCnt counts the running ones: with 5 automatic services of which
                    // 1 is stopped, startCnt is 4 and svcInfo is Error.
                    foreach (ServiceController serviceController in ServiceController.GetServices())
                    {
                        if (serviceController.DisplayName.Contains("Hyper-V"))
                        {
                            ServiceControllerEx svcCtrlEx = new ServiceControllerEx(serviceController.ServiceName);

                            if (svcCtrlEx.isAutomatic())
                            {
                                if (serviceController.Status != ServiceControllerStatus.Running)
                                {
                                    result.State = ResultState.Error;
                                    svcItm = new ResultValue(ResultState.Error);
                                    badServiceCnt += 1;
                                    sb.AppendLine("---ERROR: Service " + serviceController.DisplayName + " state is " + serviceController.Status);
                                }
                                else
                                {
                                    svcItm = new ResultValue(ResultState.OK);
                                    sb.AppendLine("---OK: Service " + serviceController.DisplayName + " state is " + serviceController.Status);
                                    startups += 1;
                                }

                                svcItm.addValue("svcName", serviceController.ServiceName);
                                svcItm.addValue("dispName", serviceController.DisplayName);
                                svcItm.addValue("svcState", serviceController.Status.ToString());

                                svcItmLst.Add(svcItm);
                            }
                        }
                    }

                    ResultValue svcItems = null;

                    if (badServiceCnt == 0)
                        svcItems = new ResultValue(ResultState.OK);
                    else
                        svcItems = new ResultValue(ResultState.Error);


                    // As with the VM items, the list is added through a local function that
                    // captures svcItems, so this call must come after svcItems is assigned.
                    svcItmLst.ForEach(addItmToSvcItems);

                    void addItmToSvcItems(ResultValue item)
                    {
                        svcItems.addValue("items", item);
                    }

                    svcItems.addValue("startCnt", startups);

                    result.addValue("svcInfo", svcItems);
                }
                catch (Exception exs)
                {
                    log4.Error("Hyper V service status", exs);
                    sb.AppendLine("Could not read status of Hyper-V services");
                    result.State = ResultState.Error;
                    result.addValue("unknownSvcError", new ResultValue(ResultState.Error));
                }
                #endregion

                // Any exception escaping the counter sampling is ignored here. The single-counter
                // reads and the network estimate already catch and log their own errors.
                try
                {
                    this.readPerformanceCounters(result);
                }
                catch (Exception)
                {
                }
            }

            // The message is set on every path, so callers always receive the text built so far,
            // even after an early Error.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Decides whether an EnabledState is an error using the configured level names. Disabled
        /// and EnabledButOffline need "Disabled", Paused and Pausing need "Paused", and the running
        /// and transitional states never count. Unknown or any unnamed value needs "Offline". Level
        /// names must match exactly, including case.
        /// </summary>
        private bool isStateInError(EnabledState state, List<string> errorLevels)
        {
            bool result = false;
            switch (state)
            {
                case EnabledState.DISABLED:
                case EnabledState.ENABLED_BUT_OFFLINE:
                    if (errorLevels.Contains("Disabled"))
                        result = true;
                    break;
                case EnabledState.PAUSED:
                case EnabledState.PAUSING:
                    if (errorLevels.Contains("Paused"))
                        result = true;
                    break;
                case EnabledState.ENABLED:
                case EnabledState.STARTING:
                case EnabledState.SNAPSHOTTING:
                case EnabledState.SAVING:
                case EnabledState.RESUMING:
                    result = false;
                    break;
                case EnabledState.UNKNOWN:
                default:
                    if (errorLevels.Contains("Offline"))
                        result = true;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Picks and caches the WMI virtualization namespace for a host. The OS version string is
        /// compared with two exact server names that use the older namespace; every other version
        /// gets v2 and turns on usesNewNameSpaceStuff. If this throws, the older namespace is
        /// tried, and a generic exception is raised only if that also throws. Once set, the cached
        /// path is returned for every later call whatever host is passed.
        /// </summary>
        public string getManagementNamespaceWithHost(string host)
        {
            if (managementNamespace == string.Empty)
            {
                try
                {
                    OSInformation osInfo = new OSInformation();
                    log4.Debug("osinfo: " + osInfo.getOSVersionString(false));
                    if (osInfo.getOSVersionString(false) == "Windows Server 2008 R2"
                        || osInfo.getOSVersionString(false) == "Windows Server 2008")
                    {
                        log4.Debug("entered old namespace");
                        new ManagementScope(string.Format(VIRTUA_SCOP, host));
                        managementNamespace = string.Format(VIRTUA_SCOP, host);
                    }
                    else
                    {
                        // If constructing the scope throws, the v2 path is not stored and the
                        // catch below falls back to the older namespace.
                        new ManagementScope(string.Format(VIRTUSA_SCOP_V2, host));
                        managementNamespace = string.Format(VIRTUSA_SCOP_V2, host);
                        usesNewNameSpaceStuff = true;
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        new ManagementScope(string.Format(VIRTUA_SCOP, host));
                        managementNamespace = string.Format(VIRTUA_SCOP, host);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Hyper V WMI Detection", ex);
                        throw new Exception("No Hyper V WMI provider found!");
                    }
                }
            }

            return managementNamespace;
        }

        /// <summary>
        /// Splits the offline VM list on "|,|" and drops empty entries: "vm1|,|vm2" gives two names
        /// and "|,|vm1" gives one. A string without the separator becomes a single entry as it is,
        /// and entries are not trimmed.
        /// </summary>
        private List<string> getOfflineVMs(string hostRaw)
        {
            string[] hostRawList;
            if (hostRaw.Contains(SPLIT_STRING))
            {
                hostRawList = hostRaw.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                hostRawList = new string[] { hostRaw };
            }

            return new List<string>(hostRawList);
        }

        /// <summary>
        /// Same splitting as getOfflineVMs, applied to the error level names that isStateInError
        /// looks for, such as "Disabled|,|Paused".
        /// </summary>
        private List<string> getErrorLevels(string errorsRaw)
        {
            string[] errorRawList;
            if (errorsRaw.Contains(SPLIT_STRING))
            {
                errorRawList = errorsRaw.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                errorRawList = new string[] { errorsRaw };
            }

            return new List<string>(errorRawList);
        }

        /// <summary>
        /// Calls GetSummaryInformation on the virtual system management service and copies memory,
        /// processor, application health and replication values into the VM_Element entries already
        /// in vmInformation, matched by the summary's Name. Summaries for VMs not in the dictionary
        /// are ignored. Any uncaught failure is logged and rethrown as a generic exception. Entries
        /// updated before the failure keep their new values, because each one is written back as
        /// soon as it is processed.
        /// </summary>
        private void getSummaryInformationForVMs()
        {
            ManagementObject service = null;
            try
            {
                log4.Debug("ManagementScop in SummaryFuncs: " + managementNamespace);
                service = Utility.GetServiceObject(new ManagementScope(managementNamespace),
                    "Msvm_VirtualSystemManagementService");

                ManagementBaseObject inParams = service.GetMethodParameters("GetSummaryInformation");
                inParams["SettingData"] = null;

                uint[] requestedInformation = new uint[0];
                // The requested codes decide which summary properties are read below. The v1 list
                // leaves out the replication and application health codes, so those fields stay 0
                // on that namespace.
                if (usesNewNameSpaceStuff)
                {
                    //0 name / 1 elementname / 100 enabled state / 101 processorLoad/ 103 memusage / 109 healthstate
                    //112 memory available / 114 replication mode / 115 replication state / 120 application health
                    requestedInformation = new uint[] { 0, 1, 100, 101, 103, 109, 112, 114, 115, 120 };
                }
                else
                {
                    //furhter properties are not at all available when can not use v2 namespace
                    //that mean replication state when using v1 is not possible to get

                    //0 name / 1 elementname / 100 enabled state / 101 processorLoad/ 103 memusage / 109 healthstate  
                    //112 memory available
                    requestedInformation = new uint[] { 0, 1, 100, 101, 103, 109, 112 };
                }

                inParams["RequestedInformation"] = requestedInformation;
                ManagementBaseObject outParams = service.InvokeMethod("GetSummaryInformation",
                    inParams, null);

                // A non-zero return value updates nothing and raises no exception, so every VM
                // keeps the defaults set in the VM loop.
                if ((uint)outParams["ReturnValue"] == 0)
                {
                    foreach (ManagementBaseObject summary in (ManagementBaseObject[])outParams["SummaryInformation"])
                    {
                        string vmName = string.Empty;
                        string elementname = string.Empty;
                        string enabledState = string.Empty;
                        string processorLoad = string.Empty;
                        string memoryUsage = string.Empty;
                        string operationalState = string.Empty;
                        string memoryAvailable = string.Empty;
                        string replicationMode = string.Empty;
                        string replicationState = string.Empty;
                        string applicationHealth = string.Empty;

                        // Only requested properties are read. The optional ones sit in their own
                        // try blocks, so a missing one leaves its string empty and the matching
                        // field unchanged.
                        foreach (uint item in requestedInformation)
                        {
                            switch (item)
                            {
                                // Name, ElementName, EnabledState and HealthState have no local
                                // catch. If one is missing, ToString throws and the outer catch
                                // ends the method.
                                case 0:
                                    vmName = summary["Name"].ToString();
                                    break;
                                case 1:
                                    elementname = summary["ElementName"].ToString();
                                    break;
                                case 100:
                                    enabledState = summary["EnabledState"].ToString();
                                    break;
                                case 101:
                                    try
                                    {
                                        processorLoad = summary["ProcessorLoad"].ToString();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    break;
                                case 103:
                                    try
                                    {
                                        memoryUsage = summary["MemoryUsage"].ToString();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    break;
                                case 109:
                                    operationalState = summary["HealthState"].ToString();
                                    break;
                                case 112:
                                    try
                                    {
                                        memoryAvailable = summary["MemoryAvailable"].ToString();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    break;
                                case 114:
                                    try
                                    {
                                        replicationMode = summary["ReplicationMode"].ToString();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    break;
                                case 115:
                                    try
                                    {
                                        replicationState = summary["ReplicationState"].ToString();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    break;
                                case 120:
                                    try
                                    {
                                        applicationHealth = summary["ApplicationHealth"].ToString();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }

                        if (vmInformation.ContainsKey(vmName))
                        {
                            // The struct is copied out, changed, and written back at the end;
                            // changing the copy alone would not update the dictionary.
                            VM_Element element = vmInformation[vmName];
                            // memoryUsage, freeMemory and processorLoad use int.Parse with no
                            // local catch, so a value that does not parse ends the method. The
                            // three ushort values below are parsed in their own try blocks and
                            // only log on failure.
                            if (memoryUsage != string.Empty)
                                element.memoryUsage = int.Parse(memoryUsage);

                            if (memoryAvailable != string.Empty)
                            {
                                log4.Debug("Raw-Value memoryAvailable: " + memoryAvailable);
                                element.freeMemory = int.Parse(memoryAvailable);
                            }

                            if (processorLoad != string.Empty)
                                element.processorLoad = int.Parse(processorLoad);

                            try
                            {
                                if (applicationHealth != string.Empty)
                                    element.applicationHealth = ushort.Parse(applicationHealth);
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Application health parsing failed", ex);
                            }

                            try
                            {
                                if (replicationMode != string.Empty)
                                    element.replicationMode = ushort.Parse(replicationMode);
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Replication mode parsing failed", ex);
                            }

                            try
                            {
                                if (replicationState != string.Empty)
                                    element.replicationState = ushort.Parse(replicationState);
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Replication state parsing failed", ex);
                            }

                            vmInformation[vmName] = element;
                        }
                    }
                }

                inParams.Dispose();
                outParams.Dispose();
                service.Dispose();
            }
            catch (Exception ex)
            {
                log4.Error("Hyper V ram Info", ex);
                throw new Exception("Could not read ram information for virtual machines");
            }
        }

        /// <summary>
        /// Lists every Msvm_ComputerSystem instance, host entry included, with its display name and
        /// EnabledState. host is used only when no namespace has been cached yet. Any failure,
        /// including namespace detection, is logged and rethrown as a generic exception, so the
        /// caller gets either the full list or nothing.
        /// </summary>
        public List<VM_Element_EX> getVirtualMachines(string host)
        {
            List<VM_Element_EX> vmList = new List<VM_Element_EX>();

            try
            {
                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                ManagementScope scope = new ManagementScope(getManagementNamespaceWithHost(host));
                ObjectQuery queryVMInstances = new ObjectQuery("SELECT * FROM Msvm_ComputerSystem");
                ManagementObjectSearcher vmSearcher = new ManagementObjectSearcher(scope, queryVMInstances);

                foreach (ManagementObject vmInstance in vmSearcher.Get())
                {
                    // A non-numeric EnabledState makes int.Parse throw and ends the listing
                    // through the catch below.
                    EnabledState enabledState = (EnabledState)int.Parse(vmInstance.GetPropertyValue("EnabledState").ToString());
                    string name = vmInstance.GetPropertyValue("ElementName").ToString();
                    VM_Element_EX element = new VM_Element_EX();

                    element.EnabledState = enabledState;
                    element.Name = name;
                    vmList.Add(element);
                }
            }
            catch (Exception ex)
            {
                log4.Error("Hyper V getVirtualMachines", ex);
                throw new Exception("Could not read virtual machines from host");
            }

            return vmList;
        }

        /// <summary>
        /// Samples every configured counter specification into result.MeasurementValues, then
        /// estimates the network bandwidth in use. Each sample waits one second between two reads.
        /// With all categories present and no storage device instances, the default list therefore
        /// takes five seconds, plus one more for the network estimate.
        /// </summary>
        private void readPerformanceCounters(Result result)
        {
            // The list is filled only once per instance, and later calls reuse it.
            if (counters.Count == 0)
                initCounters();

            foreach (string counterInfo in counters)
            {
                log4.Debug("Enter performance counter: " + counterInfo);
                readSinglePerformanceCounter(counterInfo, result);
            }

            PerformanceCounter netCounter = null;
            PerformanceCounter bytesCtr = null;

            try
            {
                if (PerformanceCounterCategory.Exists("Network Interface"))
                {
                    // Network interface bandwidth
                    PerformanceCounterCategory nicCounterCategory = new PerformanceCounterCategory("Network Interface");
                    if (nicCounterCategory.CounterExists("Current Bandwidth")
                        && nicCounterCategory.CounterExists("Bytes Total/sec"))
                    {
                        // Estimate bandwidth on the first network interface instance
                        string nicInstance = nicCounterCategory.GetInstanceNames()[0];
                        netCounter = new PerformanceCounter("Network Interface", "Current Bandwidth", nicInstance);
                        bytesCtr = new PerformanceCounter("Network Interface", "Bytes Total/sec", nicInstance);
                        // Rate counters need two samples, so both counters are read once and read
                        // again after a one-second pause. The first readings are thrown away.
                        float nicSpeed = netCounter.NextValue();
                        bytesCtr.NextValue();
                        System.Threading.Thread.Sleep(1000);
                        nicSpeed = netCounter.NextValue();

                        // The bandwidth is in bits per second, so the bytes are multiplied by 8:
                        // 1,000,000 bytes/s on a reported bandwidth of 100,000,000 gives
                        // 1,000,000 * 8 * 100 / 100,000,000 = 8. A bandwidth of 0 would divide by
                        // zero and produce an infinity or NaN rather than an exception.
                        double nicReal = (bytesCtr.NextValue() * 8f * 100f) / nicSpeed;
                        nicReal = Math.Round(nicReal, 0);

                        result.MeasurementValues.setValue("Bandwidth used %", nicReal);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Hyper V Network  counter", ex);
            }
            finally
            {
                // Counters are closed whether the estimate succeeded or not. A failure to close is
                // only logged at debug level.
                try
                {
                    if (netCounter != null)
                    {
                        netCounter.Close();
                        netCounter = null;
                    }

                    if (bytesCtr != null)
                    {
                        bytesCtr.Close();
                        bytesCtr = null;
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("Could not close performance counters", ex);
                }
            }
        }

        /// <summary>
        /// Reads one "category||counter[||instance]" specification, and nothing if the category
        /// does not exist. With no instance the counter is read directly. "*" reads every instance,
        /// but only when there are fewer than five: 3 instances give three values, 5 or more give
        /// none. Values are stored under the untrimmed counter text, plus "||" and the instance
        /// name when one was given.
        /// </summary>
        private void readSinglePerformanceCounter(string counterInfo, Result result)
        {
            PerformanceCounter hyperVCounter = null;
            try
            {
                // A specification without "||" makes vals[1] throw. The general handler below
                // catches this and logs it as a failed counter.
                string[] vals = counterInfo.Split(new string[] { "||" }, StringSplitOptions.None);
                if (PerformanceCounterCategory.Exists(vals[0]))
                {
                    string counterName = vals[1].Trim();
                    string instanceName = string.Empty;
                    if (vals.Length == 3)
                        instanceName = vals[2].Trim();

                    var allCtr = new List<PerformanceCounter>();

                    if (string.IsNullOrEmpty(instanceName))
                    {
                        hyperVCounter = new PerformanceCounter(vals[0], counterName);
                        allCtr.Add(hyperVCounter);
                    }
                    else if (instanceName == "*")
                    {
                        var perfCategory = new PerformanceCounterCategory(vals[0]);
                        // limit to five
                        if (perfCategory.GetInstanceNames().Length < 5)
                        {
                            foreach (string instName in perfCategory.GetInstanceNames())
                            {
                                hyperVCounter = new PerformanceCounter(vals[0], counterName, instName);
                                allCtr.Add(hyperVCounter);
                            }
                        }
                    }
                    else
                    {
                        hyperVCounter = new PerformanceCounter(vals[0], counterName, instanceName);
                        allCtr.Add(hyperVCounter);
                    }

                    foreach (PerformanceCounter ctr in allCtr)
                    {
                        // Counters that need two readings can return 0 on the first read, so the
                        // counter is read again after one second and only the second reading is
                        // stored.
                        double value = ctr.NextValue();
                        Thread.Sleep(1000);
                        value = ctr.NextValue();

                        if (instanceName != string.Empty)
                        {
                            result.MeasurementValues.setValue(vals[1] + "||" + ctr.InstanceName, value);
                        }
                        else
                        {
                            result.MeasurementValues.setValue(vals[1], value);
                        }
                    }
                }
            }
            catch (InvalidOperationException)
            {
                try
                {
                    if (hyperVCounter != null)
                    {
                        hyperVCounter.Close();
                        hyperVCounter = null;
                    }
                }
                catch (Exception exc)
                {
                    log4.Debug("Could not close performance counter", exc);
                }
                log4.Error("Not critical: Could not read Hyper V performance counter " + counterInfo);
            }
            catch (Exception ex)
            {
                try
                {
                    if (hyperVCounter != null)
                    {
                        hyperVCounter.Close();
                        hyperVCounter = null;
                    }
                }
                catch (Exception exc)
                {
                    log4.Debug("Could not close performance counter", exc);
                }
                log4.Error("Not critical: Hyper V performance counter failed " + counterInfo, ex);
            }
        }

        /// <summary>
        /// Reads the last power-off and power-on times from a VM configuration XML file. The
        /// returned VMOnlineData keeps its times unset when the file is missing or anything fails
        /// to read or parse. Failures are only logged at debug level.
        /// </summary>
        private VMOnlineData extractOnlineDataFromXML(string xmlPath)
        {
            VMOnlineData result = new VMOnlineData();

            try
            {
                string contentRaw = string.Empty;
                if (File.Exists(xmlPath))
                {
                    // FileShare.ReadWrite lets the file be opened even while another process holds
                    // it open for writing.
                    using (StreamReader reader = new StreamReader(File.Open(xmlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        contentRaw = reader.ReadToEnd();

                    }

                    XmlDocument document = new XmlDocument();
                    document.LoadXml(contentRaw);

                    // Both elements are looked up under configuration/properties. If an element is
                    // missing, the lookup or the InnerText access throws and the parse ends,
                    // possibly after the power-off time was already set.
                    XmlElement powerOff = document["configuration"]["properties"]["last_powered_off_time"];
                    XmlElement powerOn = document["configuration"]["properties"]["last_powered_on_time"];

                    // The stored numbers count 100-nanosecond ticks from the start of 1601, the
                    // same unit as DateTime ticks, so they are added to that base directly. For
                    // example, 864,000,000,000 ticks adds exactly one day.
                    result.LastPoweredOff = new DateTime(1601, 1, 1).AddTicks(Int64.Parse(powerOff.InnerText));
                    result.LastPoweredOn = new DateTime(1601, 1, 1).AddTicks(Int64.Parse(powerOn.InnerText));
                }
            }
            catch (Exception)
            {
                log4.Debug("Hyper-V parse XML Data: Could not parse " + xmlPath);
            }

            return result;
        }

        /// <summary>
        /// Default counter specifications in the "category||counter[||instance]" form: the
        /// hypervisor page total, four logical-processor run-time percentages for the _Total
        /// instance, and the storage device error count for each instance when there are fewer than
        /// five.
        /// </summary>
        private void initCounters()
        {
            counters.Add("Hyper-V Hypervisor||Total Pages");
            counters.Add("Hyper-V Hypervisor Logical Processor||% Guest Run Time||_Total");
            counters.Add("Hyper-V Hypervisor Logical Processor||% Hypervisor Run Time||_Total");
            counters.Add("Hyper-V Hypervisor Logical Processor||% Idle Run Time||_Total");
            counters.Add("Hyper-V Hypervisor Logical Processor||% Total Run Time||_Total");


            counters.Add("Hyper-V Virtual Storage Device||Error Count||*");
        }
    }
}
