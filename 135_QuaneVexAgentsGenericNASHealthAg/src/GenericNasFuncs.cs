/*
 * Runs SNMP health checks against a NAS and fills a caller-supplied Result with a state, keyed
 * ResultValue entries, percentage measurements and a text report. getGenericNASHealthV3 reads
 * through QnapSNMP and the SystemHelper, DriveHelper and VolumeHelper objects.
 * getGenericNASHealthV2 queries OIDs itself, picks the legacy or extended MIB layout via
 * isSpecialMIB, and hands HDD, volume and LUN work to private helpers. All of them append to the
 * shared oldMessage builder, which each public check recreates first and copies into
 * result.Message last. Within these checks result.State is only ever moved to Critical. Two
 * further methods return name-to-state maps.
 */
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using Lextm.SharpSnmpLib;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
namespace QuaneVex.Agents.GenericNASHealthAgent
{
    /// <summary>
    /// Holds no SNMP connection between calls: each public method builds its own SNMP or QnapSNMP
    /// object from the ip, community and version it is given. The only instance state is the report
    /// builder, so two overlapping checks on one instance would write into the same text.
    /// </summary>
    public class GenericNasFuncs
    {
        /// <summary>
        /// Text report for the check in progress. getGenericNASHealthV2 and V3 replace it with a
        /// fresh builder before anything else. The private HDD, volume and LUN helpers append their
        /// sections to it, and the finished text becomes result.Message. A helper called outside
        /// such a check would add to whatever report was last built.
        /// </summary>
        private StringBuilder oldMessage;
        /*
           <summary>
            * New MIBs
            * This MIB's are for newer FW versions, at least since 4.3.6
           </summary>
            */

        //oids for new qnap mibs (after 4.3.6)
        private const String MODEL_NAME=".1.3.6.1.2.1.1.5";
        //Qnap specific data
        private const String ALTERNATE_MODEL_NAME = ".1.3.6.1.2.1.1.1.0";
        /// <summary>
        /// Read as a single value by getGenericNASHealthV2, by getVolumesFromSNMP and, for devices
        /// where IsQTS is false, by getDisksFromSNMP. The trimmed text is what isSpecialMIB parses
        /// as a version such as 4.3.6.
        /// </summary>
        private const String QNAP_FIRMWARE = ".1.3.6.1.2.1.47.1.1.1.1.9.1";
        /// <summary>
        /// Read together with QNAP_FIRMWARE in getGenericNASHealthV2. When both come back
        /// non-empty, they are reported as qnapName and qnapFirm in the nasInfo entry.
        /// </summary>
        private const String QNAP_DESCRIPTION = ".1.3.6.1.2.1.47.1.1.1.1.2.1";

        //hdd attributes for newer firmware versions 4.3.6, 4.2.0 (QTS 4.2.0 using the same MIBs als QTS 4.3.0)
        private const String HDD_TABLE = ".1.3.6.1.4.1.24681.1.2.11";
        /// <summary>
        /// Column numbers in the legacy HDD table walked from HDD_TABLE. Rows come back with
        /// zero-based columns, so getHDDStatusLegacy reads column N at index N-1: description at 1,
        /// temperature at 2, status at 3, capacity at 5 and SMART at 6.
        /// </summary>
        private const int HDD_DESC=2;
        private const int HDD_STATUS=4;
        private const int HDD_CAP=6;
        private const int HDD_SMART=7;
        private const int HDD_TEMP=3;

        //volume attributes for newer firmware versions 4.3.6,4.2.0
        private const String VOL_TABLE = ".1.3.6.1.4.1.24681.1.2.17";
        /// <summary>
        /// Column numbers in the legacy volume table walked from VOL_TABLE, read at index N-1 by
        /// getVolumeStatusLegacy and getVolumesFromSNMP: description at 1, total at 3, free at 4
        /// and status at 5.
        /// </summary>
        private const int VOL_STATUS=6;
        private const int VOL_FREE=5;
        private const int VOL_DESC=2;
        private const int VOL_TOTAL=4;

        //performance attributes for newer firmware versions 4.3.6,4.2.0 
        private const String CPU_USAGE = ".1.3.6.1.4.1.24681.1.2.1.0";
        /// <summary>
        /// RAM_FREE and RAM_TOTAL are read by getGenericNASHealthV2 as text. A trailing MB unit is
        /// cut off before parsing, so both figures are handled as megabytes.
        /// </summary>
        private const String RAM_FREE = ".1.3.6.1.4.1.24681.1.2.3.0";
        private const String RAM_TOTAL = ".1.3.6.1.4.1.24681.1.2.2.0";

        //new mibs 4.5.2
        //hdd attributes for newer firmware versions > 4.5.2 only *EX will work not 4.3.6 and 4.2.0
        private const String HDD_TABLE_EX = ".1.3.6.1.4.1.24681.1.4.1.1.1.1.5.2";   
        /// <summary>
        /// Columns of the extended HDD table under HDD_TABLE_EX. getHDDStatusNew reads them at
        /// index N-1 (id 1, summary 3, SMART 4, temperature 5, spare 6). It fetches capacity
        /// separately from the legacy HDD table rather than from HDD_TABLE_EX_CAP.
        /// </summary>
        private const int HDD_TABLE_EX_ID = 2;
        private const int HDD_TABLE_EX_SUMMARY = 4; 
        private const int HDD_TABLE_EX_SMART = 5;
        private const int HDD_TABLE_EX_TEMP = 6;
        private const int HDD_TABLE_EX_SPARE = 7;
        private const int HDD_TABLE_EX_CAP = 9;

        //volume attributes for newer firmware versions > 4.5.2 only *EX will work not 4.3.6 and 4.2.0
        private const String VOL_TABLE_EX = ".1.3.6.1.4.1.24681.1.4.1.1.1.2.3.2";
        /// <summary>
        /// Columns of the extended volume table. getVolumeStatusNew and getVolumesFromSNMP subtract
        /// one from VOL_TABLE_EX_INDEX and VOL_TABLE_EX_STATUS to read the row index and the
        /// status; names and sizes come from the per-index OIDs below.
        /// </summary>
        private const int VOL_TABLE_EX_INDEX=1;
        private const int VOL_TABLE_EX_ID = 2;
        private const int VOL_TABLE_EX_TOTAL = 3; 
        private const int VOL_TABLE_EX_FREE = 4;
        private const int VOL_TABLE_EX_STATUS = 5;
        private const int VOL_TABLE_EX_NAME = 8;
        /// <summary>
        /// Prefixes that take a volume row index appended as the last arc. VOL_EX_TOTAL and
        /// VOL_EX_FREE equal VOL_TABLE plus .1.4. and .1.5., matching VOL_TOTAL and VOL_FREE.
        /// Extended volumes therefore get their sizes from the legacy table's columns, while their
        /// names come from a separate branch.
        /// </summary>
        private const String VOL_EX_DESC = ".1.3.6.1.4.1.24681.1.3.17.1.2.";
        private const String VOL_EX_TOTAL = ".1.3.6.1.4.1.24681.1.2.17.1.4.";
        private const String VOL_EX_FREE = ".1.3.6.1.4.1.24681.1.2.17.1.5.";

        //performance attributes for newer firmware versions > 4.5.2
        private const String CPU_USAGE_EX = ".1.3.6.1.4.1.24681.1.3.1.0";
        private const String CPU_TABLE_EX = ".1.3.6.1.4.1.24681.1.4.1.1.1.1.4.3";
        private const int CPU_TABLE_EX_ID = 2; 
        private const int CPU_TABLE_EX_USAGE = 3;  
        private const String RAM_TOTAL_EX = ".1.3.6.1.4.1.24681.1.3.2.0";
        private const String RAM_FREE_EX = ".1.3.6.1.4.1.24681.1.3.3.0";

        // 4.5.2 LUN attributes 
        private const String LUN_TABLE = ".1.3.6.1.4.1.24681.1.4.1.1.2.1.10.2";          
        /// <summary>
        /// LUN table columns read by getLunStatus at index N-1. LUN_CAPACITY and LUN_USED_PERCENT
        /// feed the free-space calculation, and the id and name are reported in each lunInfo entry.
        /// </summary>
        private const int LUN_ID = 2;
        private const int LUN_CAPACITY = 3;
        private const int LUN_USED_PERCENT = 4;
        private const int LUN_STATE = 5;
        private const int LUN_NAME = 6;
        private const int LUN_BACKUP_STATE = 7;
        private const int LUN_IS_MAPPED = 8;



        /*
        * New MIBs 5.0.0
        */

        //from V5.0.0.1049 QNAP added more OIDs

        private const String MODELLNAME_QTS = ".1.3.6.1.4.1.55062.1.12.3.0";
        /// <summary>
        /// getGenericNASHealthV2 tries FIRMWARE_QTS and MODELLNAME_QTS after the older firmware and
        /// description values. Each successful read replaces the earlier value, and the model name
        /// is tried only if the firmware read succeeded. getDisksFromSNMP reads FIRMWARE_QTS only
        /// when the device reports IsQTS.
        /// </summary>
        private const String FIRMWARE_QTS = ".1.3.6.1.4.1.55062.1.12.6.0";
        private const String FIRMWARE_UPGRADE_QTS = ".1.3.6.1.4.1.55062.1.12.7.0";

        //HDD attributes in QTS MIB branch

        private const String HDD_TABLE_QTS = ".1.3.6.1.4.1.55062.1.10.2";  
        private const int HDD_TABLE_ID_QTS = 2; 
        private const int HDD_TABLE_MANUFACTURER_QTS = 3;
        private const int HDD_TABLE_MODEL_QTS = 4;
        private const int HDD_TABLE_SERIAL_QTS = 5;
        private const int HDD_TABLE_TYPE_QTS = 6;
        private const int HDD_TABLE_STATUS_QTS = 7;
        private const int HDD_TABLE_TEMP_QTS = 8;
        private const int HDD_TABLE_CAP_QTS = 9;

        //SMART attribute table in QTS MIB branch, currently not used
        private const String SMART_TABLE_QTS = ".1.3.6.1.4.1.55062.1.10.3"; 
        //Raid attributes in QTS MIB branch, currently not used
        private const String RAID_TABLE_QTS = ".1.3.6.1.4.1.55062.1.10.5";

        //Volume attributes in QTS MIB branch
        private const String VOLUME_TABLE_QTS = ".1.3.6.1.4.1.55062.1.10.9";  
        private const int VOL_TABLE_ID_QTS = 2; 
        private const int VOL_TABLE_CAP_QTS = 3;
        private const int VOL_TABLE_FREE_QTS = 4;
        private const int VOL_TABLE_STATUS_QTS = 5;
        private const int VOL_TABLE_SSDCACHE_QTS = 6;
        private const int VOL_TABLE_THIN_QTS = 7;
        private const int VOL_TABLE_NAME_QTS = 8;

        //LUN attributes in QTS MIB branch, currently not used
        private const String LUN_TABLE_QTS = ".1.3.6.1.4.1.55062.1.10.20"; 
        private const int LUN_TABLE_ID_QTS = 2;
        private const int LUN_TABLE_CAPACITY_QTS = 3;
        private const int LUN_TABLE_USED_PERCENT_QTS = 4;
        private const int LUN_TABLE_STATE_QTS = 5;
        private const int LUN_TABLE_NAME_QTS = 6;
        private const int LUN_TABLE_BACKUP_STATE_QTS = 7;
        private const int LUN_TABLE_IS_MAPPED_QTS = 8;  

        //System fan attributes in QTS MIB branch
        private const String FAN_COUNTER_QTS = ".1.3.6.1.4.1.55062.1.12.8";  
        private const String FAN_TABLE_QTS = ".1.3.6.1.4.1.55062.1.12.9";
        private const int FAN_TABLE_DESCR_QTS = 2;
        private const int FAN_TABLE_SPEED_QTS = 3;

        //System temperature attributes in QTS MIB branch
        private const String CPU_TEMPERATURE_QTS = ".1.3.6.1.4.1.55062.1.12.10";  
        private const String SYSTEM_TEMPERATURE_QTS = ".1.3.6.1.4.1.55062.1.12.11.0";

        //Environment attributes in QTS MIB branch
        private const String CPU_USAGE_QTS = ".1.3.6.1.4.1.55062.1.12.12.0";
        private const String MEM_TOTAL_QTS = ".1.3.6.1.4.1.55062.1.12.13.0";
        private const String MEM_FREE_QTS = ".1.3.6.1.4.1.55062.1.12.14.0";
        private const String MEM_AVAILABLE_QTS = ".1.3.6.1.4.1.55062.1.12.15.0";
        private const String MEM_USED_QTS = ".1.3.6.1.4.1.55062.1.12.16.0";
        private const String MEM_CACHE_QTS = ".1.3.6.1.4.1.55062.1.12.17.0";
        private const String MEM_BUFFER_QTS = ".1.3.6.1.4.1.55062.1.12.18.0";
        private const String POWER_STATE_QTS = ".1.3.6.1.4.1.55062.1.12.19.0";
        private const String UPS_STATE_QTS = ".1.3.6.1.4.1.55062.1.12.20.0";
        private const String UPTIME_QTS = ".1.3.6.1.4.1.55062.1.12.21.0";

        /// <summary>
        /// Logger registered under the GenericNASHealthAgent type, so entries from these checks
        /// appear under that agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(GenericNASHealthAgent));

        //Main check function

        /// <summary>
        /// Health check for Generic NAS, main function
        /// </summary>
        /// <param name="ip">Target IP</param>
        /// <param name="community"></param>
        /// <param name="snmpVersion">1 or 2</param>
        /// <param name="maxPercent">Min free space per volume in %</param>
        /// <param name="maxCPUUsage">Max CPU usage</param>
        /// <param name="maxRAMUsage">Max RAM usage</param>
        /// <param name="selectedVolumesRAW">Which volumes to check</param>
        /// <param name="ignoreVolumes">default false</param>
        /// <param name="smartNormalAsError">Treat SMART state "normal" as error</param>
        /// <param name="ignoreSMART"></param>
        /// <param name="alertMissingDrives">if set, vanished drives are reported as errors</param>
        /// <param name="mandatoryDrives">Takes precedence over alertMissingDrives, if drive vanished, no matter if in old or new department, creates error</param>
        /// <param name="ignoreUnknownState">Do not complain if volume with unknown state</param>
        /// <param name="maxLunLoadPerc">maxLunLoadPerc negative=disabled or XX% value. 
        ///                              Set -1 for disabling</param>
        /// <param name="result"></param>
        /// <returns></returns>
        public Result getGenericNASHealthV3(string ip, string community, int snmpVersion, int maxPercent, int maxCPUUsage, int maxRAMUsage, string selectedVolumesRAW,
      bool ignoreVolumes, bool ignoreSMART, bool smartNormalAsError, bool alertMissingDrives, string mandatoryDrives, bool ignoreUnknownState, int maxLunLoadPerc, Result result)
        {

            // Builds the report through the QnapSNMP wrapper in fixed sections: connectivity,
            // device info, CPU and RAM, drives, then volumes. Each section has its own try/catch,
            // so a failure in one marks the result Critical (or Unknown for performance) and the
            // later sections still run. The builder is reset first because every section below
            // appends to it.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Generic NAS Overview");
            oldMessage.AppendLine("----------------------------------------------");


            QnapSNMP qnap = null;
            try
            {
                // setValue is later called on MeasurementValues for CPU, RAM and every checked
                // volume, so it is created here in percent when the caller passed a Result without
                // one. An existing instance is kept along with its values.
                if (result.MeasurementValues == null)
                {    // Was not created yet
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);
                }
                // IP and Port handling is done inside QNAP-SNMP
                qnap = new QnapSNMP(ip, snmpVersion, community);
                // Initialize runs before Pingable and Available are read. Both flags are tested
                // separately, so an unreachable device can add both pingFail and snmpFail.
                qnap.Initialize();

                if (!qnap.Pingable)
                {
                    oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                    result.addValue("pingFail", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }

                if (!qnap.Available)
                {
                    oldMessage.AppendLine("Standard SNMP call did not work. Please make sure snmp is activated on the NAS,the snmp community and version is entered correctly and snmp packets (port 161) are not blocked by the firewall!");
                    result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }
            catch (Exception e)
            {
                // Any exception while constructing or initializing the wrapper, or while creating
                // MeasurementValues, ends here. It marks the result Critical, which also skips
                // every later section.
                log4.Error("GenericNAS Health, init funcs", e);
                result.State = ResultState.Critical;
                oldMessage.AppendLine("Could not initialize Generic NAS check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }


            // All device queries are gated on result.State still being OK after initialization.
            // The state comes from the Result the caller passed, so a Result that arrives in
            // another state gets only the header lines and no checks.
            if (result.State == ResultState.OK)
            {
                //access ok
                List<string> selectedVolumes = OCCRemoteListParser.parseRemoteList(selectedVolumesRAW);
                // Both raw strings go through OCCRemoteListParser. The volume list is later
                // searched for the literal markers ALL and NONE and for exact volume names. The
                // drive list is searched for exact drive descriptions. All of these lookups are
                // case-sensitive List.Contains calls, except the none test on drive entries.
                List<string> mandatoryDrivesList = OCCRemoteListParser.parseRemoteList(mandatoryDrives);

                //Wrapped qnap class into surrounding system class
                SystemHelper system = new SystemHelper(smartNormalAsError);
                // SystemHelper supplies the model, firmware, update flag, CPU and RAM figures from
                // the initialized wrapper. smartNormalAsError goes to its constructor, and the
                // drive readers below receive it again separately.
                system.Initialize(qnap);

                //first: analyze device model
                oldMessage.AppendLine("--Check on " + system.ModellDescription);
                oldMessage.AppendLine();

                //detailed list for debugging
                ResultValue deviceInfoVal = new ResultValue(ResultState.Unknown);
                deviceInfoVal.addValue("dev", system.ModellDescription);
                // Name and firmware are added to nasInfo only when both are present, so a device
                // answering only one of them shows just the generic dev description.
                if (!String.IsNullOrEmpty(system.ModellName) && !String.IsNullOrEmpty(system.Firmware))
                {
                    log4.Debug("QNAP Name: " + system.ModellName + ", Firmware: " + system.Firmware);
                    deviceInfoVal.addValue("qnapName", system.ModellName);
                    deviceInfoVal.addValue("qnapFirm", system.Firmware);
                }

                if (system.QtsUpdateAvailable)
                {
                    // qnapUpdate is added, as the string 1, only when an update is reported;
                    // absence of the key means no update was signalled.
                    deviceInfoVal.addValue("qnapUpdate", "1");
                    oldMessage.AppendLine("--Update available: " + system.QtsUpdateAvailablereRAW);
                }


                result.addValue("nasInfo", deviceInfoVal);

                // useSpecialMIB is computed from the firmware reported by SystemHelper. Together
                // with qnap.IsQTS, it decides which drive and volume reader is used below.
                bool useSpecialMIB = QNAPTools.isSpecialMIB(system.Firmware);
                oldMessage.AppendLine("Environment information");
                oldMessage.AppendLine("-----------------------------------");
                try
                {
                    // overallState collects CPU and RAM limit failures so perfInfo carries a
                    // single ovState at the end. It does not include the drive or volume sections.
                    bool overallState = false; //true==Error occured, false=no error occured

                    ResultValue perfInfoVal = new ResultValue(ResultState.Unknown);

                    perfInfoVal.addValue("cpuStateStr", system.CpuUsage);

                    // A value of -1 turns the CPU limit into information only: the reading is
                    // still recorded and cpuState becomes Unknown. Otherwise usage strictly above
                    // the limit is Critical; for example, 91 against 90 fails while 90 passes.
                    if (maxCPUUsage != -1)
                    {
                        if (system.CpuUsage > maxCPUUsage)
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR: CPU Usage was too high, " + system.CpuUsage.ToString() + " %");
                            perfInfoVal.addValue("cpuState", ResultState.Critical);
                            overallState = true;
                        }
                        else
                        {
                            oldMessage.AppendLine("--OK: CPU Usage was " + system.CpuUsage.ToString() + " %");
                            perfInfoVal.addValue("cpuState", ResultState.OK);
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("--INFORMATION: CPU Usage was " + system.CpuUsage.ToString() + " %");
                        perfInfoVal.addValue("cpuState", ResultState.Unknown);
                    }


                    //Use Measure values for measurement
                    double maxValue = maxCPUUsage > 0 ? maxCPUUsage : 90;
                    // The measurement maximum falls back to 90 when the limit is 0 or negative, so
                    // a disabled limit of -1 is still drawn against a 90 percent mark.
                    result.MeasurementValues.setValue("CPU usage", system.CpuUsage, maxValue);

                    // Same rule as for CPU, applied to the used-RAM percentage from SystemHelper:
                    // -1 only reports, and any other value fails when usage is strictly greater.
                    if (maxRAMUsage != -1)
                    {
                        if (system.RamUsagePerc > maxRAMUsage)
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR: RAM is too low, Usage " + system.RamUsagePerc.ToString() + " %");
                            perfInfoVal.addValue("ramState", ResultState.Critical);
                            overallState = true;
                        }
                        else
                        {
                            oldMessage.AppendLine("--OK: RAM Usage is " + system.RamUsagePerc.ToString() + " %");
                            perfInfoVal.addValue("ramState", ResultState.OK);
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("--INFORMATION: RAM Usage is " + system.RamUsagePerc.ToString() + " %");
                        perfInfoVal.addValue("ramState", ResultState.Unknown);
                    }

                    //Use Measure values for measurement

                    double maxRamUsageValue = maxRAMUsage > 0 ? maxRAMUsage : 90;
                    // As with CPU, the RAM measurement maximum is 90 unless a positive limit was
                    // given.
                    result.MeasurementValues.setValue("RAM usage", system.RamUsagePerc, maxRamUsageValue);

                    oldMessage.AppendLine("------ Free: " + system.RamFree.ToString() + " MB, Total: " + system.RamTotal.ToString() + " MB");

                    //detailed list for debugging
                    perfInfoVal.addValue("ramStateStr", system.RamUsagePerc);
                    // ramStateStr and ramUsagePerc both carry the usage percentage; the free
                    // percentage and the MB figures follow for the detailed view.
                    perfInfoVal.addValue("ramUsagePerc", system.RamUsagePerc);
                    perfInfoVal.addValue("ramFreePerc", system.RamFreePerc);
                    perfInfoVal.addValue("ramFree", system.RamFree);
                    perfInfoVal.addValue("ramTotal", system.RamTotal);

                    if (overallState)
                    {
                        perfInfoVal.addValue("ovState", ResultState.Critical);
                    }
                    else
                    {
                        perfInfoVal.addValue("ovState", ResultState.OK);
                    }


                    result.addValue("perfInfo", perfInfoVal);
                }
                catch (Exception e)
                {
                    // A performance failure is recorded only as noPerfInfo with Unknown and does
                    // not itself change result.State, so a device without CPU or RAM data can
                    // still pass. A Critical state already set by a CPU check before the exception
                    // stays.
                    log4.Error("GenericNAS perf table", e);
                    result.addValue("noPerfInfo", new ResultValue(ResultState.Unknown));
                    oldMessage.AppendLine("--Info: No performance information available");
                }


                oldMessage.AppendLine();
                oldMessage.AppendLine("HDD Information");
                oldMessage.AppendLine("-----------------------------------");
                try
                {
                    // DriveHelper returns DriveObject entries whatever MIB layout is read. The
                    // evaluation loop below therefore works only on IsOk, IsSpare, State,
                    // SmartStr, IsSmartOk, Temperature and Capacity, without knowing the source.
                    DriveHelper drives = new DriveHelper();
                    List<DriveObject> driveList = null;

                    bool ignoreUnknown = ignoreUnknownState;
                    //No else, we want to speicalMIB possible without QTS
                    bool alert = alertMissingDrives;
                    bool smart = smartNormalAsError;

                    try
                    {
                        // Reader selection: an extended-MIB firmware on a non-QTS device uses
                        // getHDDStatusNew, and any QTS device uses getHDDStatusQTS whatever its
                        // firmware. Everything else falls back to getHDDStatusLegacy. The same
                        // flags are passed to all three readers.
                        if (useSpecialMIB && !qnap.IsQTS)
                        {
                            driveList = drives.getHDDStatusNew(qnap, ignoreUnknown, alert, ignoreSMART, smart);
                        }
                        else if (qnap.IsQTS)
                        {
                            driveList = drives.getHDDStatusQTS(qnap, ignoreUnknown, alert, ignoreSMART, smart);
                        }
                        else
                        {
                            driveList = drives.getHDDStatusLegacy(qnap, ignoreUnknown, alert, ignoreSMART, smart);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed drive query is logged and reported as noHDDUnknErr with
                        // result.State Critical.
                        log4.Error("GenericNAS hdd table", e);
                        result.addValue("noHDDUnknErr", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--Error: No hdd information available");
                    }

                    // An empty drive list is a failure by itself. No drives found is Critical, and
                    // both the per-drive loop and the mandatory-drive check are skipped.
                    if (driveList.Count == 0)
                    {
                        oldMessage.AppendLine("--ERROR: No hard disks found!");
                        result.addValue("noHDDs", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                    else
                    {
                        List<ResultValue> hddItems = new List<ResultValue>(); //detailed list for later debug
                        int succ = 0; //counter for a value containing the static HDD failures
                        // foundMap holds each description returned by the device. After the loop
                        // it is searched for every mandatory drive, and names added there with
                        // false keep a mandatory entry from being reported twice.
                        Dictionary<String, bool> foundMap = new Dictionary<string, bool>();
                        List<string> foundList = new List<string>(); //for better error message
                        foreach (DriveObject item in driveList)
                        {
                            ResultValue hddInfo = new ResultValue(ResultState.Unknown);
                            bool error = false;
                            hddInfo.addValue("name", item.Description);
                            oldMessage.AppendLine("HDD: " + item.Description);

                            // Adding the same description twice makes Dictionary.Add throw. The
                            // exception is only logged, so a repeated drive name is still
                            // evaluated and counted like any other.
                            try
                            {
                                foundList.Add(item.Description);
                                foundMap.Add(item.Description, true);
                            }
                            catch (Exception e)
                            {
                                log4.Debug("Error adding drives! ", e);

                            }

                            //Added to avoid constant health changes
                            bool mandatory = false;
                            // A drive is mandatory when its description appears, exactly and with
                            // the same case, in the parsed mandatory list.
                            if (mandatoryDrivesList.Count > 0 && mandatoryDrivesList.Contains(item.Description))
                            {
                                mandatory = true;
                            }

                            // For a mandatory drive the raw state -5 is always Critical, even if
                            // the reader marked it as a spare or as OK. Every other drive goes
                            // through the IsOk and spare test below.
                            if (mandatory && item.State.Equals("-5"))
                            {
                                result.State = ResultState.Critical;
                                hddInfo.addValue("hddState", ResultState.Critical);
                                oldMessage.AppendLine("--ERROR: State is " + item.State);
                                error = true;
                            }
                            else
                            {
                                // A drive that is not OK is Critical only when it is not a spare,
                                // so a failing spare still counts as passed. For regular drives
                                // IsOk alone decides.
                                if (!item.IsOk && item.IsSpare == false)
                                {
                                    result.State = ResultState.Critical;
                                    hddInfo.addValue("hddState", ResultState.Critical);
                                    oldMessage.AppendLine("--ERROR: State is " + item.State);
                                    error = true;
                                }
                                else
                                {
                                    oldMessage.AppendLine("--OK: State is " + item.State);
                                    hddInfo.addValue("hddState", ResultState.OK);
                                }
                            }

                            //"spare" value
                            if (item.IsSpare == true)
                            {
                                // isSpare is added, with value 1, only for spares; its absence
                                // means a regular drive.
                                hddInfo.addValue("isSpare", 1);
                            }

                            //Handle unavailable SMART states { N / A }
                            if (!item.IgnoreSMART && !item.SmartStr.Equals("--"))
                            {
                                // SMART is judged only when the drive does not carry IgnoreSMART
                                // and SmartStr is not the placeholder --. IsSmartOk false is
                                // Critical and true is OK. When it has neither value, only a debug
                                // line is written and the drive gets no smartState entry.
                                if (item.IsSmartOk == false)
                                {
                                    result.State = ResultState.Critical;
                                    hddInfo.addValue("smartState", ResultState.Critical);
                                    hddInfo.addValue("smartStateStr", item.SmartStr);
                                    oldMessage.AppendLine("--ERROR: State is " + item.SmartStr);
                                    error = true;
                                }
                                else if (item.IsSmartOk == true)
                                {
                                    // SMART ok, we analyzed it via new drive object
                                    // Legacy snmp uses the error NormalAsError, if specified, drive is already critical
                                    oldMessage.AppendLine("--OK: State is " + item.SmartStr);
                                    hddInfo.addValue("smartState", ResultState.OK);
                                    hddInfo.addValue("smartStateStr", item.SmartStr);
                                }
                                else
                                {
                                    // error code or missing snmp data
                                    log4.Debug("No SMART-OK-FLAG available");
                                }
                               
                            }
                            else
                            {
                                //Smart ignore
                                oldMessage.AppendLine("--Info: State is " + item.SmartStr);
                                // Ignored or unavailable SMART is shown with state Unknown and the
                                // raw SmartStr, and it never fails the drive.
                                hddInfo.addValue("smartState", ResultState.Unknown);
                                hddInfo.addValue("smartStateStr", item.SmartStr);
                            }


                            hddInfo.addValue("hddTemp", item.Temperature);
                            hddInfo.addValue("hddStateStr", item.State);
                            // A negative Capacity is shown as N/A; zero and above are reported as
                            // the number.
                            if (item.Capacity >= 0)
                            {
                                hddInfo.addValue("cap", item.Capacity);
                            }
                            else
                            {
                                hddInfo.addValue("cap", "N/A");
                            }

                            // succ counts drives with no error from state or SMART. Comparing it
                            // with the item count below decides the hddInfo overview state.
                            if (error == false)
                            {
                                succ = succ + 1;
                            }

                            hddItems.Add(hddInfo);

                            oldMessage.AppendLine();
                        }

                        if (hddItems.Count > 0)
                        {
                            ResultValue hddOVVal = null;
                            // hddItems holds one entry per drive here. Any drive with an error
                            // makes the overview Critical and sets result.State again; for
                            // example, 4 drives with succ 3 give Critical with succCnt 3. All
                            // drive entries are added under the same items key.
                            if (succ != hddItems.Count)
                            {
                                result.State = ResultState.Critical;
                                hddOVVal = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                hddOVVal = new ResultValue(ResultState.OK);
                            }
                            hddOVVal.addValue("succCnt", succ);
                            hddItems.ForEach(item => hddOVVal.addValue("items", item));

                            result.addValue("hddInfo", hddOVVal);
                        }

                        // Mandatory drives that never appeared in foundMap are reported as
                        // vanishedDrive entries. An entry reading none, in any case, is skipped.
                        if (mandatoryDrivesList.Count > 0)
                        {
                            bool missingHeaderPrinted = false;
                            foreach (String driveStr in mandatoryDrivesList)
                            {
                                log4.Debug("check on" + driveStr);
                                if (!driveStr.ToLower().Equals("none"))
                                {
                                    // The Drives missing header is written once, before the first
                                    // missing name; each later missing drive adds only its own
                                    // line.
                                    if (!missingHeaderPrinted && !foundMap.ContainsKey(driveStr))
                                    {
                                        oldMessage.AppendLine("--ERROR: Drives missing: ");
                                        missingHeaderPrinted = true;
                                    }
                                    if (!foundMap.ContainsKey(driveStr))
                                    {
                                        // Adding the name with false marks it as handled, so a
                                        // name listed twice in the mandatory list produces one
                                        // vanishedDrive entry, not two.
                                        foundMap.Add(driveStr, false);
                                        oldMessage.AppendLine("----Drive " + driveStr + " is missing");
                                        ResultValue missingDrive = new ResultValue(ResultState.Critical);
                                        result.State = ResultState.Critical;
                                        missingDrive.addValue("misDesc", driveStr);
                                        result.addValue("vanishedDrive", missingDrive);
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // Catches anything thrown while evaluating drives and reports it as
                    // noHddUnknErr, with a lowercase d, unlike the noHDDUnknErr key used for a
                    // failed query.
                    log4.Error("GenericNAS HDD Number", e);
                    result.addValue("noHddUnknErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                    oldMessage.AppendLine("--Error: No hdd information available");
                }

                oldMessage.AppendLine();

                //Volume Checks
                //rest of overview table
                oldMessage.AppendLine("Volume Overview");
                oldMessage.AppendLine("----------------------------------------------");

                // ignoreVolumes skips the whole section and records ignVol as Unknown, so volume
                // problems cannot affect the state.
                if (!ignoreVolumes)
                {
                    try
                    {
                        //using extended OIDs
                        VolumeHelper volume = new VolumeHelper();
                        List<VolumeObject> volumeList = null;
                        int checkCount = 0;
                        try
                        {
                            // Only an extended-MIB firmware on a non-QTS device uses
                            // getVolumeStatusNew. QTS devices and all others go through
                            // getVolumeStatusLegacy.
                            if (useSpecialMIB && !qnap.IsQTS)
                            {
                                volumeList = volume.getVolumeStatusNew(qnap);
                            }
                            else if (qnap.IsQTS)
                            {
                                volumeList = volume.getVolumeStatusLegacy(qnap);
                            }
                            else
                            {
                                volumeList = volume.getVolumeStatusLegacy(qnap);
                            }
                        }
                        catch (Exception e)
                        {
                            log4.Error("GenericNAS vol table", e);
                            result.addValue("noHDDUnknErr", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--Error: No hdd information available");
                        }

                        // An empty volume list is Critical unless the selection contains NONE.
                        // With NONE and no volumes, the loop below simply runs zero times.
                        if (volumeList.Count == 0 && !selectedVolumes.Contains("NONE"))
                        {
                            oldMessage.AppendLine("--ERROR: No volumes found!");
                            result.addValue("noVols", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                        }
                        else
                        {
                            List<ResultValue> volItems = new List<ResultValue>(); //detailed list for later debug
                            int succ = 0; //counter for a value containing the static VOL failures

                            int notFoundCount = 0;

                            foreach (VolumeObject item in volumeList)
                            {
                                // Volumes not named in the selection are skipped unless it
                                // contains ALL. Because a name must match to get past here, an
                                // empty description reaches the later branches only when ALL is
                                // selected or the list holds an empty entry.
                                if (!selectedVolumes.Contains(item.Description) && !selectedVolumes.Contains("ALL"))
                                {
                                    log4.Debug("Ignored: " + item.Description + ", Reason: Not selected. ");
                                    continue;
                                }
                                else if (String.IsNullOrEmpty(item.Description)
                                     && String.IsNullOrEmpty(item.StateStr))
                                {
                                    // A row with neither a name nor a state adds no report line
                                    // and does not count toward checkCount.
                                    log4.Debug("Ignored: No description and no status available -> volume not existing ");
                                }
                                else if (item.StateStr.Contains("-SE- not available")
                                    && String.IsNullOrEmpty(item.Description))
                                {
                                    // A nameless volume whose state contains the -SE- not
                                    // available marker is dropped in the same way.
                                    log4.Debug("Ignored: State not available ");
                                }
                                else
                                {
                                    // Remaining nameless volumes get a NoNameVolume label, so the
                                    // report lines and the measurement key are not empty.
                                    if (String.IsNullOrEmpty(item.Description))
                                    {
                                        item.Description = "NoNameVolume " + notFoundCount.ToString();
                                    }

                                    ResultValue volInfo = new ResultValue(ResultState.Unknown);
                                    volInfo.addValue("name", item.Description);

                                    oldMessage.AppendLine("Volume: " + item.Description);
                                    bool error = false;
                                    checkCount = checkCount + 1;
                                    // A volume that is not OK is Critical, unless its state text
                                    // contains unknown in any case and ignoreUnknownState is set;
                                    // then it is Unknown and does not fail. OK volumes record
                                    // state OK together with the raw state text.
                                    if (!item.IsOk)
                                    {
                                        if (!selectedVolumes.Contains(item.Description) && !selectedVolumes.Contains("ALL"))
                                        {
                                            log4.Debug("Ignored: " + item.Description + ", Reason: Not selected. ");
                                            continue;
                                        }
                                        else
                                        {
                                            if (!item.IsOk)
                                            {
                                                if (item.StateStr.ToLower().Contains("unknown"))
                                                {
                                                    if (!ignoreUnknownState)
                                                    {
                                                        oldMessage.AppendLine("--ERROR: State is " + item.StateStr);
                                                        volInfo.addValue("volState", ResultState.Critical);
                                                        result.State = ResultState.Critical;
                                                        error = true;
                                                    }
                                                    else
                                                    {
                                                        oldMessage.AppendLine("--Information: State is " + item.StateStr);
                                                        volInfo.addValue("volState", ResultState.Unknown);
                                                    }
                                                }
                                                else
                                                {
                                                    oldMessage.AppendLine("--ERROR: State is " + item.StateStr);
                                                    volInfo.addValue("volState", ResultState.Critical);
                                                    result.State = ResultState.Critical;
                                                    error = true;
                                                }
                                            }

                                            volInfo.addValue("volStateStr", item.StateStr);
                                        }

                                    }
                                    else
                                    {
                                        volInfo.addValue("volStateStr", item.StateStr);
                                        volInfo.addValue("volState", ResultState.OK);
                                        oldMessage.AppendLine("--OK: State is " + item.StateStr);
                                    }

                                    //using extended OIDs
                                    if (!String.IsNullOrEmpty(item.FreeSpaceRaw))
                                    {
                                        // Free space is evaluated only when the raw free value is
                                        // present. The percentage is FreeSpacePerc from the
                                        // VolumeObject, and a volume fails when it is strictly
                                        // below maxPercent; for example, 9.5 against 10 fails and
                                        // 10 passes. The report shows the raw free and capacity
                                        // strings.
                                        double totalSpace = convertSNMPSpaceValToDouble(item.FreeSpace, false);

                                        //Use Measure values for measurement
                                        result.MeasurementValues.setValue(item.Description, item.FreeSpacePerc, maxPercent);

                                        //Check

                                        if (item.FreeSpacePerc < maxPercent)
                                        {
                                            oldMessage.AppendLine("--ERROR:  Free Space is too low, " + item.FreeSpacePerc.ToString() + " % ( " + item.FreeSpaceRaw + " of " + item.CapacityRaw + " )");
                                            volInfo.addValue("spaceState", ResultState.Critical);
                                            result.State = ResultState.Critical;
                                            error = true;
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("--OK: Free Space is " + item.FreeSpacePerc.ToString() + " % ( " + item.FreeSpaceRaw + " of " + item.CapacityRaw + " )");
                                            volInfo.addValue("spaceState", ResultState.OK);
                                        }

                                        volInfo.addValue("hasPerc", 1);
                                        volInfo.addValue("spacePerc", item.FreeSpacePerc);
                                        volInfo.addValue("spaceFree", item.FreeSpaceRaw);
                                        volInfo.addValue("volTotalWithUnit", item.CapacityRaw);


                                    }


                                    volItems.Add(volInfo);
                                    if (error == false)
                                    {
                                        succ = succ + 1;
                                    }
                                    oldMessage.AppendLine();
                                }

                            }

                            // checkCount counts volumes that reached evaluation. Zero checked
                            // volumes is Critical unless NONE is selected, which catches a
                            // selection that matched nothing.
                            if (checkCount == 0 && !selectedVolumes.Contains("NONE"))
                            {
                                oldMessage.AppendLine("--ERROR: No volumes checked!");
                                result.addValue("noVolsChecked", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }


                            // Same rule as for drives: one failed volume makes volInfo Critical,
                            // and succCnt gives how many volumes passed.
                            if (volItems.Count > 0)
                            {
                                ResultValue volOVVal = null;
                                if (succ != volItems.Count)
                                {
                                    result.State = ResultState.Critical;
                                    volOVVal = new ResultValue(ResultState.Critical);
                                }
                                else
                                {
                                    volOVVal = new ResultValue(ResultState.OK);
                                }

                                volOVVal.addValue("succCnt", succ);
                                volItems.ForEach(item => volOVVal.addValue("items", item));

                                result.addValue("volInfo", volOVVal);
                            }

                        }


                    }
                    catch (Exception e)
                    {
                        log4.Error("GenericNAS Volume Number", e);
                        result.addValue("noVolUnknErr", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--Error: No volume information available");
                    }
                }
                else
                {
                    // ignVol records that volumes were deliberately not checked.
                    result.addValue("ignVol", new ResultValue(ResultState.Unknown));
                    oldMessage.AppendLine("--Information: Check for volumes disabled");
                }
            }


            // The report is copied into result.Message on every path, including after a failed
            // initialization, when only the header and the error lines were written.
            result.Message = oldMessage.ToString();
            return result;
        }


        /// <summary>
        /// Health check for Generic NAS using direct SNMP queries
        /// </summary>
        /// <param name="alertMissingDrives">if set, vanished drives are reported as errors</param>
        /// <param name="mandatoryDrives">Takes precedence over alertMissingDrives, if drive vanished, no matter if in old or new department, creates error</param>
        public Result getGenericNASHealthV2(string ip, string community, int snmpVersion, int maxPercent, int maxCPUUsage, int maxRAMUsage, string selectedVolumesRAW,
                    bool ignoreVolumes, bool ignoreSMART, bool smartNormalAsError, bool alertMissingDrives, string mandatoryDrives, bool ignoreUnknownState, int maxLunLoadPerc, Result result)
        {

            // Builds the same report structure as getGenericNASHealthV3, but queries OIDs directly
            // through SNMP. Reachability probes are retried once after a 10 second pause. The MIB
            // layout is chosen from the firmware text, and the HDD, volume and LUN sections are
            // handled by private helpers that append to the same builder and return the same
            // Result.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Generic NAS Overview");
            oldMessage.AppendLine("----------------------------------------------");

            // targetIp, snmp and both lists are filled inside the init try. The later sections run
            // only if that block left the state OK.
            IPAddress targetIp = null;
            SNMP snmp = null;
            List<string> selectedVolumes = new List<string>();
            List<string> mandatoryDrivesList = new List<string>();

            try
            {
                // Timeout, RetryCount and RetryOnEmptyTableResult are set on the one SNMP object
                // shared by every later query in this check, including the private helpers.
                // getLunStatus later turns RetryOnEmptyTableResult off again.
                snmp = new SNMP(snmpVersion);
                snmp.Timeout = 50000;
                snmp.RetryCount = 3;
                snmp.RetryOnEmptyTableResult = true;

                // Created in percent when absent, because the volume helpers call setValue on it.
                if (result.MeasurementValues == null)
                {    // Was not created yet
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);
                }

                // Host name resolution and both list parses happen inside the try, so a failure
                // there ends in unknownInitErr and Critical rather than escaping the method.
                targetIp = SNMP.getIPFromHostName(ip);
                selectedVolumes = OCCRemoteListParser.parseRemoteList(selectedVolumesRAW);
                mandatoryDrivesList = OCCRemoteListParser.parseRemoteList(mandatoryDrives);
                // A device is declared offline only when isDeviceOnline fails twice, 10 seconds
                // apart; one failed probe followed by a success passes silently.
                if (!snmp.isDeviceOnline(targetIp))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(targetIp))
                    {
                        oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                // The SNMP probe is skipped once the ping step has failed, so an offline device
                // gets pingFail without snmpFail. Like the ping, it is retried once after 10
                // seconds.
                if (result.State == ResultState.OK && !snmp.isPossible(ip, community))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        oldMessage.AppendLine("Standard SNMP call did not work. Please make sure snmp is activated on the NAS,the snmp community and version is entered correctly and snmp packets (port 161) are not blocked by the firewall!");
                        result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("GenericNAS Health, init funcs", e);
                result.State = ResultState.Critical;
                oldMessage.AppendLine("Could not initialize Generic NAS check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // Everything below needs both probes to have passed. The outer catch turns any
            // exception not handled further in into unknownErr and Critical.
            if (result.State == ResultState.OK)
            {
                //access ok
                try
                {
                    string model = "Unknown Model";
                    try
                    {
                        // The model starts as Unknown Model. If the MODEL_NAME read throws,
                        // ALTERNATE_MODEL_NAME is tried, and if that throws too, the default
                        // stays.
                        model = snmp.getSNMPValue(targetIp, MODEL_NAME, community);
                    }
                    catch
                    {
                        try
                        {
                            model = snmp.getSNMPValue(targetIp, ALTERNATE_MODEL_NAME, community);
                        }
                        catch
                        {
                            log4.Debug("[NOT CRITICAL] GenericNAS SNMP model, will use default value.");
                        }
                    }
                    
                    //Qnap is dangerous, try to determine firmware by own, and if not possible use default values
                    String modelName = string.Empty;
                    // modelName and firmware stay empty unless read. Empty values keep them out of
                    // nasInfo and make isSpecialMIB return false, which sends drives and volumes
                    // down the legacy path.
                    String firmware = string.Empty;
                    bool useSpecialMIB = false;
                    try
                    {

                        // The surrounding catch is empty, so a failure of either read leaves
                        // useSpecialMIB false and smartNormalAsError unchanged, with no log line.
                        // If the description succeeds but the firmware read fails, modelName is
                        // set while firmware stays empty.
                        modelName = snmp.getSNMPValue(targetIp, QNAP_DESCRIPTION, community);
                        firmware = snmp.getSNMPValue(targetIp, QNAP_FIRMWARE, community).Trim();
                        //Other OIDs for QTS
                        try
                        {
                            log4.Debug("Just checking for the new QTS OIDs");
                            // The QTS values are optional. A successful read overwrites the older
                            // value, the model name is read only after the firmware succeeds, and
                            // a failure only logs at debug level.
                            firmware = snmp.getSNMPValue(targetIp, FIRMWARE_QTS, community).Trim();
                            modelName = snmp.getSNMPValue(targetIp, MODELLNAME_QTS, community).Trim();
                        }
                        catch
                        {
                            log4.Debug("Nope, no QTS OIDs available");
                        }
                        //SMART state "normal" counts as error on version 4.2.0
                        List<string> specialDevices = new List<string>();
                        specialDevices.Add("4.2.0");

                        // useSpecialMIB comes from this class's own isSpecialMIB, not from
                        // QNAPTools.isSpecialMIB as in the V3 check.
                        useSpecialMIB = isSpecialMIB(firmware);
                        if (specialDevices.Contains(firmware))
                        {
                            smartNormalAsError = true;
                        }
                    }
                    catch
                    {

                    }

                    // A model text that contains NoSuchInstance or NoSuchObject is treated as
                    // missing, and the alternate OID is read instead. If that read throws, the
                    // error is logged and the earlier text stays as the model.
                    if (model.Contains("NoSuchInstance") || model.Contains("NoSuchObject"))
                    {
                        try
                        {
                            model = snmp.getSNMPValue(targetIp, ALTERNATE_MODEL_NAME, community);
                        }
                        catch (Exception e)
                        {
                            log4.Error("GenericNAS SNMP model", e);
                        }
                    }                    
                    oldMessage.AppendLine("--Check on " + model);
                    oldMessage.AppendLine();

                    //detailed list for debugging
                    ResultValue deviceInfoVal = new ResultValue(ResultState.Unknown);
                    deviceInfoVal.addValue("dev", model);
                    // As in V3, qnapName and qnapFirm are added only when both are non-empty.
                    if (!String.IsNullOrEmpty(modelName) && !String.IsNullOrEmpty(firmware))
                    {
                        deviceInfoVal.addValue("qnapName", modelName);
                        deviceInfoVal.addValue("qnapFirm", firmware);
                    }
                    
                    result.addValue("nasInfo", deviceInfoVal);

                    try
                    {
                        // The environment section is skipped entirely, with no perfInfo entry,
                        // when both limits are -1. Unlike V3, a disabled limit here means the
                        // value is not even read.
                        if (maxCPUUsage != -1 || maxRAMUsage != -1)
                        {
                            oldMessage.AppendLine("");
                            oldMessage.AppendLine("Environment information");
                            oldMessage.AppendLine("-----------------------------------");
                            string usageRaw = string.Empty;

                            bool overallState = false; //true==Error occured, false=no error occured

                            ResultValue perfInfoVal = new ResultValue(ResultState.Unknown);

                            if (maxCPUUsage != -1)
                            {
                                try
                                {
                                    // CPU is read from CPU_USAGE, and only the text before a %
                                    // sign is kept, so 12 % becomes 12. A value that fails to
                                    // parse stays 0 and is compared like a real reading.
                                    usageRaw = snmp.getSNMPValue(targetIp, CPU_USAGE, community);
                                    if (usageRaw.Contains("%"))
                                    {
                                        usageRaw = usageRaw.Substring(0, usageRaw.IndexOf("%")).Trim();
                                    }
                                    double nasUsage = 0;
                                    try
                                    {
                                        nasUsage = DoubleParser.parseDouble(usageRaw);
                                        nasUsage = Math.Round(nasUsage, 1);
                                    }
                                    catch (Exception e)
                                    {
                                        log4.Debug("Could not parse nasUsage! (Raw value: " + usageRaw + ")", e);
                                    }

                                    // cpuStateStr holds the reading rounded to one decimal place,
                                    // for example 37.46 becomes 37.5. Usage strictly above the
                                    // limit is Critical.
                                    perfInfoVal.addValue("cpuStateStr", nasUsage);

                                    if (nasUsage > maxCPUUsage)
                                    {
                                        result.State = ResultState.Critical;
                                        oldMessage.AppendLine("--ERROR: CPU Usage was too high, " + nasUsage.ToString() + " %");
                                        perfInfoVal.addValue("cpuState", ResultState.Critical);
                                        overallState = true;
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("--OK: CPU Usage was " + nasUsage.ToString() + " %");
                                        perfInfoVal.addValue("cpuState", ResultState.OK);
                                    }

                                }
                                catch (Exception)
                                {
                                    // A failed CPU read only sets cpuState to Unknown and affects
                                    // neither overallState nor result.State.
                                    log4.Debug("Tried to read CPU, but doens't work");
                                    perfInfoVal.addValue("cpuState", ResultState.Unknown);
                                }
                            }
                            else
                            {
                                perfInfoVal.addValue("cpuState", ResultState.Unknown);
                            }

                            if (maxRAMUsage != -1)
                            {
                                try
                                {
                                    // Free and total RAM are read from separate OIDs, each cut at
                                    // an MB suffix and rounded to one decimal place. A parse
                                    // failure leaves that figure at 0 and is only logged.
                                    usageRaw = snmp.getSNMPValue(targetIp, RAM_FREE, community);

                                    if (usageRaw.Contains("MB"))
                                    {
                                        usageRaw = usageRaw.Substring(0, usageRaw.IndexOf("MB")).Trim();
                                    }
                                    double ramFree = 0;
                                    try
                                    {
                                        ramFree = DoubleParser.parseDouble(usageRaw);
                                        ramFree = Math.Round(ramFree, 1);
                                    }
                                    catch (Exception e)
                                    {
                                        log4.Debug("Could not parse freeMemory! (Raw value: " + usageRaw + ")", e);
                                    }

                                    usageRaw = snmp.getSNMPValue(targetIp, RAM_TOTAL, community);
                                    if (usageRaw.Contains("MB"))
                                    {
                                        usageRaw = usageRaw.Substring(0, usageRaw.IndexOf("MB")).Trim();
                                    }
                                    double ramTotal = 0;
                                    try
                                    {
                                        ramTotal = DoubleParser.parseDouble(usageRaw);
                                        ramTotal = Math.Round(ramTotal, 1);
                                    }
                                    catch (Exception e)
                                    {
                                        log4.Debug("Could not parse totalMemory! (Raw value: " + usageRaw + ")", e);
                                    }

                                    // Usage is 100 minus the free share, each rounded to one
                                    // decimal place. Example: 512 free of 2048 total gives 25.0
                                    // free and 75.0 used, which passes a limit of 80. A total of 0
                                    // gives a non-finite percentage from the double division
                                    // rather than an exception.
                                    double ramFreeCalc = (ramFree / ramTotal) * 100;
                                    ramFreeCalc = Math.Round(ramFreeCalc, 1);

                                    double ramStateCalc = 100 - ramFreeCalc;
                                    ramStateCalc = Math.Round(ramStateCalc, 1);

                                    // Used RAM strictly above maxRAMUsage is Critical. The report
                                    // then adds the parsed MB figures on one line.
                                    if (ramStateCalc > maxRAMUsage)
                                    {
                                        result.State = ResultState.Critical;
                                        oldMessage.AppendLine("--ERROR: RAM is too low, Usage " + ramStateCalc.ToString() + " %");
                                        perfInfoVal.addValue("ramState", ResultState.Critical);
                                        overallState = true;
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("--OK: RAM Usage is " + ramStateCalc.ToString() + " %");
                                        perfInfoVal.addValue("ramState", ResultState.OK);
                                    }

                                    oldMessage.AppendLine("------ Free: " + ramFree.ToString() + " MB, Total: " + ramTotal.ToString() + " MB");

                                    //detailed list for debugging
                                    perfInfoVal.addValue("ramStateStr", ramStateCalc);
                                    perfInfoVal.addValue("ramUsagePerc", ramStateCalc);
                                    perfInfoVal.addValue("ramFreePerc", ramFreeCalc);
                                    perfInfoVal.addValue("ramFree", ramFree);
                                    perfInfoVal.addValue("ramTotal", ramTotal);

                                }
                                catch (Exception)
                                {
                                    // As for CPU, an exception while reading RAM leaves only
                                    // ramState as Unknown, and the detailed RAM fields are not
                                    // added.
                                    log4.Debug("Tried to read RAM, but doens't work");
                                    perfInfoVal.addValue("ramState", ResultState.Unknown);
                                }

                            }
                            else
                            {
                                perfInfoVal.addValue("ramState", ResultState.Unknown);

                            }

                            // ovState is Critical when either CPU or RAM exceeded its limit;
                            // failed reads do not count.
                            if (overallState)
                            {
                                perfInfoVal.addValue("ovState", ResultState.Critical);
                            }
                            else
                            {
                                perfInfoVal.addValue("ovState", ResultState.OK);
                            }

                            result.addValue("perfInfo", perfInfoVal);

                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions outside the per-value handlers end here with noPerfInfo as
                        // Unknown; result.State is left as it is.
                        log4.Error("GenericNAS perf table", e);
                        result.addValue("noPerfInfo", new ResultValue(ResultState.Unknown));
                        oldMessage.AppendLine("--Info: No performance information available");
                    }

                    try
                    {
                        // The HDD helper follows the firmware choice. Only the legacy helper
                        // receives alertMissingDrives and smartNormalAsError; getHDDStatusNew
                        // judges SMART from numeric codes.
                        if (useSpecialMIB)
                        {
                            result = getHDDStatusNew(snmp, targetIp, community, mandatoryDrivesList, ignoreUnknownState, ignoreSMART, result);
                        }
                        else
                        {
                            result = getHDDStatusLegacy(snmp, targetIp, community, mandatoryDrivesList, ignoreUnknownState, alertMissingDrives, ignoreSMART, smartNormalAsError, result);
                        }

                    }
                    catch (Exception e)
                    {
                        // The HDD helpers have no catch of their own, so a failed walk or an
                        // unparsable number in a row ends here as noHDDUnknErr and Critical.
                        // Report lines already written for earlier drives stay in the text.
                        log4.Error("GenericNAS hdd table", e);
                        result.addValue("noHDDUnknErr", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--Error: No hdd information available");
                    }

                    //Volume Checks
                    //rest of overview table
                    log4.Debug("Starting analyzing volumes");
                    log4.Debug("Special MIB: " + useSpecialMIB);
                    log4.Debug("SelectedVolumesRAW: " + selectedVolumesRAW);
                    // The volume section runs unless ignoreVolumes is set and the raw selection
                    // also contains NONE; with ignoreVolumes alone, volumes are still checked.
                    // Both volume helpers catch their own errors, so the LUN step below still
                    // runs.
                    if (!ignoreVolumes || !selectedVolumesRAW.Contains("NONE"))
                    {
                        if (useSpecialMIB)
                        {
                            //using extended OIDs
                            result = getVolumeStatusNew(snmp, targetIp, community, selectedVolumes, ignoreUnknownState, maxPercent, result);
                        }
                        else
                        {
                            //using old OIDs
                            result = getVolumeStatusLegacy(snmp, targetIp, community, selectedVolumes, ignoreUnknownState, maxPercent, result);
                        }
                    }

                    // maxLunLoadPerc below 0 disables the LUN section. A value of 0 collects LUN
                    // data without judging it, and positive values set the used-percentage limit
                    // in getLunStatus.
                    if (maxLunLoadPerc >= 0)
                    {
                        result = getLunStatus(snmp, targetIp, community, maxLunLoadPerc, result);
                    }
                    else
                    {
                        log4.Debug("LUN check disabled with maxLunLoadPerc < 0");
                    }
                }
                catch (Exception e)
                {
                    // Reached for exceptions outside the guarded sections, for example from the
                    // model or nasInfo steps. It marks the check Critical with unknownErr.
                    log4.Error("GenericNAS funcs, unknown error", e);
                    oldMessage.AppendLine("An unknown error occured during the execution of our NAS health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }

            result.Message = oldMessage.ToString();
            return result;
        }

        //HDD check with the extended OIDs (4.5.2)
        private Result getHDDStatusNew(SNMP snmp, IPAddress targetIp, string community, List<string> mandatoryDrivesList, bool ignoreUnknownState, bool ignoreSMART, Result result)

        {
            // Evaluates drives from the extended HDD table and adds hddInfo and any vanishedDrive
            // entries to result. It has no try/catch, so parse errors and SNMP failures propagate
            // to getGenericNASHealthV2. It is called only when isSpecialMIB accepted the firmware.
            oldMessage.AppendLine("");
            oldMessage.AppendLine("HDD Information");
            oldMessage.AppendLine("-----------------------------------");

            int hddCount = 0;
            Variable[,] snmpTable = null;
            //4.5.2-Support
            //using extended OIDs
            snmpTable = snmp.getSnmpTableViaWalk(targetIp, HDD_TABLE_EX, community, 1, 9);

            // GetLength(0) is the number of rows, one per drive. An empty table is walked once
            // more after 25 seconds before it is reported as no hard disks.
            hddCount = snmpTable.GetLength(0);

            if (hddCount == 0)
            {
                Thread.Sleep(25000);
                snmpTable = snmp.getSnmpTableViaWalk(targetIp, HDD_TABLE_EX, community, 1, 9);

                hddCount = snmpTable.GetLength(0);
            }
            log4.Debug("new hdd status");
            if (hddCount == 0)
            {
                oldMessage.AppendLine("--ERROR: No hard disks found!");
                result.addValue("noHDDs", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            else
            {

                List<ResultValue> hddItems = new List<ResultValue>(); //detailed list for later debug
                int succ = 0; //counter for a value containing the static HDD failures
                // As in V3, foundMap lists the ids seen so that missing mandatory drives can be
                // detected. Ids are built as HDD plus the table id, so mandatory entries must use
                // that form, for example HDD1.
                Dictionary<String, bool> foundMap = new Dictionary<string, bool>();
                List<string> foundList = new List<string>(); //for better error message

                log4.Debug("mandatorydrivelist output");
                foreach (string str in mandatoryDrivesList)
                {
                    log4.Debug("hdd str is " + str);
                }

                for (int i = 0; i < hddCount; i++)
                {
                    ResultValue hddInfo = new ResultValue(ResultState.Unknown);
                    bool error = false;

                    // Columns are zero-based: index 1 is the id, 3 the summary text, 4 the SMART
                    // code, 5 the temperature and 6 the spare flag. SMART, spare and temperature
                    // go through Int32.Parse, so a non-numeric cell throws out of the helper.
                    String id = "HDD" + snmpTable[i, 1].Data.ToString();
                    string status = snmpTable[i, 3].Data.ToString();
                    Int32 smart = Int32.Parse(snmpTable[i, 4].Data.ToString());
                    Int32 spareStatus = Int32.Parse(snmpTable[i, 6].Data.ToString());
                    int tempStatus = Int32.Parse(snmpTable[i, 5].Data.ToString());

                    double cap = -1;
                    try
                    {
                        // Capacity is fetched per drive from HDD_TABLE plus .1.6. and the drive
                        // id, which is the legacy HDD_CAP column, and converted to GB; for
                        // example, 3.64 TB becomes 3727.36. Any failure is swallowed, cap stays -1
                        // and is reported as N/A.
                        string capStatusRaw = snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.24681.1.2.11.1.6." + snmpTable[i, 1].Data.ToString(), community);
                        cap = convertSNMPSpaceValToDouble(capStatusRaw, true);
                    }
                    catch (Exception)
                    {

                    }

                    // A repeated id makes Dictionary.Add throw; the exception is only logged and
                    // the drive is still evaluated.
                    try
                    {
                        foundList.Add(id);
                        foundMap.Add(id, true);
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Error adding drives! ", e);
                    }
                    hddInfo.addValue("name", id);
                    oldMessage.AppendLine("HDD: " + id);
                    // A drive whose summary is not "Good" is only an error when it is not a spare
                    // (spare flag 0). The report line and hddState both carry the verdict.
                    if (status != "Good" && spareStatus == 0)
                    {
                        result.State = ResultState.Critical;
                        hddInfo.addValue("hddState", ResultState.Critical);
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR: State is " + status);
                        error = true;

                    }
                    else
                    {
                        hddInfo.addValue("hddState", ResultState.OK);
                        oldMessage.AppendLine("--OK: State is " + status);
                    }
                    hddInfo.addValue("hddStateStr", status);

                    // isSpare is recorded only for spare flag 1. Any spare flag other than 0 also
                    // exempts a drive that is not Good from the state error above.
                    if (spareStatus == 1)
                    {
                        hddInfo.addValue("isSpare", 1);
                    }

                    // SMART codes: 0 is good, 1 warning, 2 abnormal, -1 error. Every other value
                    // counts as unknown, and ignoreUnknownState decides whether unknown is
                    // critical. With ignoreSMART every code but good is only reported.
                    switch (smart)
                    {
                        // This guarded case comes first, so with ignoreSMART every non-zero code,
                        // including warning and error, becomes an Unknown info line. Code 0 skips
                        // it and reaches the normal good case.
                        case int code when ignoreSMART && code != 0:
                            // Maps the code to the same words the cases below use, so the text
                            // stays the same whether SMART is ignored or not.
                            string smartText = code == 2 ? "Abnormal" : code == 1 ? "Warning" : code == -1 ? "Error" : "Unknown";
                            oldMessage.AppendLine("--INFO: SMART state is " + smartText);
                            hddInfo.addValue("smartState", ResultState.Unknown);
                            hddInfo.addValue("smartStateStr", smartText);
                            break;
                        case 2://abnormal
                            oldMessage.AppendLine("--ERROR: SMART state is Abnormal");
                            hddInfo.addValue("smartState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            hddInfo.addValue("smartStateStr", "Abnormal");
                            error = true;
                            break;
                        case 1://warning
                            oldMessage.AppendLine("--ERROR: SMART state is Warning");
                            hddInfo.addValue("smartState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            hddInfo.addValue("smartStateStr", "Warning");
                            error = true;
                            break;
                        case 0://ok
                            oldMessage.AppendLine("--OK: SMART state is GOOD");
                            hddInfo.addValue("smartState", ResultState.OK);
                            hddInfo.addValue("smartStateStr", "Good");
                            break;
                        case -1://error
                            oldMessage.AppendLine("--ERROR: SMART state is Error");
                            hddInfo.addValue("smartState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            hddInfo.addValue("smartStateStr", "Error");
                            error = true;
                            break;
                        default:
                            // Both branches record smartStateStr as Unknown; only the branch
                            // without ignoreUnknownState sets error and counts the drive as
                            // failed.
                            if (ignoreUnknownState)
                            {
                                oldMessage.AppendLine("--INFO: SMART state is Unknown");
                                hddInfo.addValue("smartState", ResultState.Unknown);
                            }
                            else
                            {
                                oldMessage.AppendLine("--ERROR: SMART state is Unknown");
                                hddInfo.addValue("smartState", ResultState.Critical);
                                result.State = ResultState.Critical;
                                error = true;
                            }
                            hddInfo.addValue("smartStateStr", "Unknown");
                            break;
                    }

                    // Temperature is recorded as the parsed integer, with no limit check.
                    hddInfo.addValue("hddTemp", tempStatus);

                    if (cap >= 0)
                    {
                        hddInfo.addValue("cap", cap);
                    }
                    else
                    {
                        hddInfo.addValue("cap", "N/A");
                    }

                    if (error == false)
                    {
                        succ = succ + 1;
                    }

                    hddItems.Add(hddInfo);

                    oldMessage.AppendLine();
                }

                // Every row adds exactly one entry, so hddItems.Count equals hddCount, and the
                // overview is OK only when succ matches it.
                if (hddItems.Count > 0)
                {
                    ResultValue hddOVVal = null;
                    if (succ != hddItems.Count)
                    {
                        result.State = ResultState.Critical;
                        hddOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        hddOVVal = new ResultValue(ResultState.OK);
                    }

                    hddOVVal.addValue("succCnt", succ);
                    hddItems.ForEach(item => hddOVVal.addValue("items", item));

                    result.addValue("hddInfo", hddOVVal);
                }

                // Missing mandatory drives are checked against the HDD-prefixed ids. An entry
                // reading none, in any case, is skipped, the header is written once, and a name
                // listed twice is reported once because it is added to foundMap with false.
                if (mandatoryDrivesList.Count > 0)
                {
                    bool missingHeaderPrinted = false;
                    foreach (String driveStr in mandatoryDrivesList)
                    {
                        log4.Debug("is drive " + driveStr + " missing?");
                        if (!driveStr.ToLower().Equals("none"))
                        {
                            if (!missingHeaderPrinted && !foundMap.ContainsKey(driveStr))
                            {
                                oldMessage.AppendLine("--ERROR: Drives missing: ");
                                missingHeaderPrinted = true;
                            }
                            if (!foundMap.ContainsKey(driveStr))
                            {
                                foundMap.Add(driveStr, false);
                                oldMessage.AppendLine("----Drive " + driveStr + " is missing");
                                ResultValue missingDrive = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                                missingDrive.addValue("misDesc", driveStr);
                                result.addValue("vanishedDrive", missingDrive);
                            }
                        }
                    }
                }
            }

            return result;
        }

        public Dictionary<String, String> getVolumesFromSNMP(String ip, String community, int snmpVersion)
        {
            // Returns a map from volume name to state text. The firmware decides the table:
            // extended devices get names by a per-row lookup, and legacy devices take the name
            // column directly. Any exception, including from the firmware read or from a repeated
            // name in Dictionary.Add, is logged, and the entries gathered so far are returned,
            // possibly none.
            Dictionary<String, String> drives = new Dictionary<string, string>();
            try
            {
                SNMP snmp = new SNMP(snmpVersion);
                IPAddress targetIp = SNMP.getIPFromHostName(ip);


                Variable[,] snmpTable = null;

                //Checking Firmware disk model
                string firmware = string.Empty;
                // Only QNAP_FIRMWARE is read here, not FIRMWARE_QTS; if this read fails, nothing
                // is listed.
                firmware = snmp.getSNMPValue(targetIp, QNAP_FIRMWARE, community).Trim();
                bool useSpecialMIB = isSpecialMIB(firmware);

                if (useSpecialMIB)
                {
                    snmpTable = snmp.getSnmpTableViaWalk(targetIp, VOL_TABLE_EX, community, 1, 8);

                    for (int i = 0, end = snmpTable.GetLength(0); i < end; i++)
                    {
                        // Column 0 holds the row index used to build the VOL_EX_DESC name OID, and
                        // column 4 holds the status, matching VOL_TABLE_EX_INDEX and
                        // VOL_TABLE_EX_STATUS minus one.
                        String id = snmpTable[i, 0].Data.ToString();
                        String status = snmpTable[i, 4].Data.ToString();
                        String nameStr = snmp.getSNMPValue(targetIp, VOL_EX_DESC + id, community);
                        drives.Add(nameStr, status);
                    }
                }
                else
                {
                    snmpTable = snmp.getSnmpTableViaWalk(targetIp, VOL_TABLE, community, 1, 6);

                    for (int i = 0, end = snmpTable.GetLength(0); i < end; i++)
                    {
                        // Legacy rows give the name at index 1 and the status at index 5, the
                        // VOL_DESC and VOL_STATUS columns.
                        String id = snmpTable[i, 1].Data.ToString();
                        String status = snmpTable[i, 5].Data.ToString();
                        drives.Add(id, status);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("QNAP getVolumes ", e);
            }
            return drives;
        }

        /// <summary>
        /// Classic function to collect data from 4.2.0, 4.3.6
        /// </summary>
        private Result getHDDStatusLegacy(SNMP snmp, IPAddress targetIp, string community, List<string> mandatoryDrivesList,
            bool ignoreUnknownState, bool alertMissingDrives, bool ignoreSMART, bool smartNormalAsError, Result result)
        {

            // Evaluates drives from the legacy HDD table, where the state is a numeric code and
            // SMART is text. Like getHDDStatusNew, it has no catch around the walk or Int32.Parse,
            // so failures surface in getGenericNASHealthV2 as noHDDUnknErr. It is used whenever
            // isSpecialMIB rejects the firmware, including when the firmware could not be read.
            oldMessage.AppendLine("");
            oldMessage.AppendLine("HDD Information");
            oldMessage.AppendLine("-----------------------------------");
            var snmpTable = snmp.getSnmpTableViaWalk(targetIp, HDD_TABLE, community, 1, 7);
            int hddCount = snmpTable.GetLength(0);


            // An empty first walk is retried once after 25 seconds, as in the extended helper.
            if (hddCount == 0)
            {
                Thread.Sleep(25000);
                snmpTable = snmp.getSnmpTableViaWalk(targetIp, HDD_TABLE, community, 1, 7);
                hddCount = snmpTable.GetLength(0);
            }

            if (hddCount == 0)
            {
                oldMessage.AppendLine("--ERROR: No hard disks found!");
                result.addValue("noHDDs", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            else
            {
                List<ResultValue> hddItems = new List<ResultValue>(); //detailed list for later debug
                int succ = 0; //counter for a value containing the static HDD failures
                Dictionary<String, bool> foundMap = new Dictionary<string, bool>();
                List<string> foundList = new List<string>(); //for better error message
                for (int i = 0; i < hddCount; i++)
                {

                    String id = snmpTable[i, 1].Data.ToString();
                    // The state column must parse as an integer. The capacity column is converted
                    // from a GB or TB string, giving -1 for anything else; for example, 931.51 GB
                    // becomes 931.51 and 1.82 TB becomes 1863.68.
                    int status = Int32.Parse(snmpTable[i, 3].Data.ToString());
                    string capStr = snmpTable[i, 5].Data.ToString();
                    double cap = convertSNMPSpaceValToDouble(capStr, true);
                    String temp = "N/A";

                    // Temperature defaults to N/A, and any exception while reading it is
                    // swallowed.
                    try
                    {
                        temp = snmpTable[i, 2].Data.ToString();
                    }
                    catch (Exception)
                    {
                    }

                    bool error = false;

                    try
                    {
                        foundList.Add(id);
                        foundMap.Add(id, true);
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Error adding drives! ", e);
                    }
                    ResultValue hddInfo = new ResultValue(ResultState.Unknown);
                    hddInfo.addValue("name", id);

                    oldMessage.AppendLine("HDD: " + id);
                    // isMissing marks a drive with state -5 that is tolerated. It makes the SMART
                    // step record Unknown instead of reading the SMART column.
                    bool isMissing = false;
                    log4.Debug("mandatorydrivelist output");
                    foreach (string str in mandatoryDrivesList)
                    {
                        log4.Debug("hdd str is " + str);
                    }

                    // Numeric state codes: 0 is Ready and OK, -9 (read/write errors) and -6
                    // (invalid) are always Critical, -5 is not available, and -4, -7, -8 and every
                    // other code are treated as unknown.
                    switch (status)
                    {
                        case 0:
                            oldMessage.AppendLine("--OK: State is Ready");
                            hddInfo.addValue("hddStateStr", "Ready");
                            hddInfo.addValue("hddState", ResultState.OK);
                            break;
                        case -9:
                            oldMessage.AppendLine("--ERROR: State is read/write errors");
                            hddInfo.addValue("hddStateStr", "Read/Write errors");
                            hddInfo.addValue("hddState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            error = true;
                            break;
                        case -6:
                            oldMessage.AppendLine("--ERROR: State is invalid");
                            hddInfo.addValue("hddStateStr", "Invalid");
                            hddInfo.addValue("hddState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            error = true;
                            break;
                        case -5:
                            // A not-available drive is Critical when alertMissingDrives is set or
                            // its exact id is mandatory. Otherwise it is only information, and its
                            // SMART value is not judged.
                            if (alertMissingDrives || mandatoryDrivesList.Contains(id))
                            {
                                oldMessage.AppendLine("--ERROR: State is not available");
                                hddInfo.addValue("hddState", ResultState.Critical);
                                result.State = ResultState.Critical;
                                error = true;
                            }
                            else
                            {
                                oldMessage.AppendLine("--Information: State is not available");
                                hddInfo.addValue("hddState", ResultState.Unknown);
                                isMissing = true;
                            }
                            hddInfo.addValue("hddStateStr", "Not available");
                            break;
                        case -4:
                        case -7:
                        case -8:
                        default:
                            hddInfo.addValue("hddStateStr", "Unknown");
                            // Unknown codes fail the drive unless ignoreUnknownState is set. In
                            // that case hddState is Unknown and succ still counts the drive.
                            if (!ignoreUnknownState)
                            {
                                oldMessage.AppendLine("--ERROR: State is in an unknown state");
                                hddInfo.addValue("hddState", ResultState.Critical);
                                result.State = ResultState.Critical;
                                error = true;
                            }
                            else
                            {
                                oldMessage.AppendLine("--Information: State is in an unknown state");
                                hddInfo.addValue("hddState", ResultState.Unknown);
                            }
                            break;
                    }


                    if (cap >= 0)
                    {
                        hddInfo.addValue("cap", cap);
                    }
                    else
                    {
                        hddInfo.addValue("cap", "N/A");
                    }

                    hddInfo.addValue("hddTemp", temp);



                    if (isMissing)
                    {
                        hddInfo.addValue("smartState", ResultState.Unknown);
                    }
                    else
                    {
                        try
                        {
                            // The SMART text comes from column 6 and is compared in lower case.
                            // good is OK, and normal is OK unless smartNormalAsError makes it
                            // Critical. Any other text is Critical unless ignoreSMART makes it an
                            // info line.
                            string smartStr = snmpTable[i, 6].Data.ToString();
                            bool isSmartDone = false;
                            switch (smartStr.ToLower())
                            {
                                case "good":
                                    oldMessage.AppendLine("--OK: SMART state is " + smartStr);
                                    hddInfo.addValue("smartState", ResultState.OK);
                                    isSmartDone = true;
                                    break;
                                case "normal":
                                    if (smartNormalAsError)
                                    {
                                        oldMessage.AppendLine("--ERROR: SMART state is " + smartStr);
                                        hddInfo.addValue("smartState", ResultState.Critical);
                                        result.State = ResultState.Critical;
                                        error = true;
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("--OK: SMART state is " + smartStr);
                                        hddInfo.addValue("smartState", ResultState.OK);
                                    }
                                    isSmartDone = true;
                                    break;
                                default:
                                    if (ignoreSMART)
                                    {
                                        oldMessage.AppendLine("--INFO: SMART state is " + smartStr);
                                        hddInfo.addValue("smartState", ResultState.Unknown);
                                        isSmartDone = true;
                                    }
                                    break;
                                    
                            }

                            // isSmartDone stays false only for unrecognized text without
                            // ignoreSMART, and that case is treated as a SMART error.
                            if (!isSmartDone)
                            {//SMART ERRORS
                                oldMessage.AppendLine("--ERROR: SMART state is " + smartStr);
                                hddInfo.addValue("smartState", ResultState.Critical);
                                result.State = ResultState.Critical;
                                error = true;
                            }

                            // smartStateStr keeps the device text in its original casing; it is
                            // absent when reading the column threw.
                            hddInfo.addValue("smartStateStr", smartStr);
                        }
                        catch (Exception)
                        {
                            // A SMART column that cannot be read leaves the drive at smartState
                            // Unknown without failing it.
                            hddInfo.addValue("smartState", ResultState.Unknown);
                        }
                    }

                    if (error == false)
                    {
                        succ = succ + 1;
                    }
                    hddItems.Add(hddInfo);

                    oldMessage.AppendLine();
                }
                if (hddItems.Count > 0)
                {
                    ResultValue hddOVVal = null;
                    if (succ != hddItems.Count)
                    {
                        result.State = ResultState.Critical;
                        hddOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        hddOVVal = new ResultValue(ResultState.OK);
                    }

                    hddOVVal.addValue("succCnt", succ);
                    hddItems.ForEach(item => hddOVVal.addValue("items", item));

                    result.addValue("hddInfo", hddOVVal);
                }

                // As in the other HDD checks, a missing mandatory drive adds a vanishedDrive
                // entry, writes a report line and makes the overall state critical.
                if (mandatoryDrivesList.Count > 0)
                {
                    // An entry reading none, in any case, is skipped. Adding the name with false
                    // keeps a duplicate mandatory entry from being reported twice.
                    foreach (String driveStr in mandatoryDrivesList)
                    {
                        if (!driveStr.ToLower().Equals("none") && !foundMap.ContainsKey(driveStr))
                        {
                            foundMap.Add(driveStr, false);
                            oldMessage.AppendLine("--ERROR: Drive " + driveStr + " is missing");
                            ResultValue missingDrive = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            missingDrive.addValue("misDesc", driveStr);
                            result.addValue("vanishedDrive", missingDrive);
                        }
                    }
                }
            }
            return result;
        }

        //Volume check with the old OIDs
        private Result getVolumeStatusLegacy(SNMP snmp, IPAddress targetIp, string community, List<string> selectedVolumes, bool ignoreUnknownState, int maxPercent, Result result)
        {

            // Evaluates volumes from the legacy volume table and adds volInfo, noVols or
            // noVolsChecked to result, plus one measurement per volume that has space data. Unlike
            // the HDD helpers, it catches its own exceptions and reports them as noVolUnknErr.
            try
            {

                var snmpTable = snmp.getSnmpTableViaWalk(targetIp, VOL_TABLE, community, 1, 6);
                int volCount = snmpTable.GetLength(0);

                // As with drives, an empty table gets a second walk after 25 seconds, so a device
                // without volumes adds that wait to the check.
                if (volCount == 0)
                {
                    Thread.Sleep(25000);
                    snmpTable = snmp.getSnmpTableViaWalk(targetIp, VOL_TABLE, community, 1, 6);
                    volCount = snmpTable.GetLength(0);
                }

                oldMessage.AppendLine("Volume Overview");
                oldMessage.AppendLine("----------------------------------------------");

                int checkCount = 0;

                // This test runs before the selection is applied, so a device returning no rows is
                // Critical even when NONE is selected.
                if (volCount == 0)
                {
                    oldMessage.AppendLine("--ERROR: No volumes found!");
                    result.addValue("noVols", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
                else
                {

                    List<ResultValue> volItems = new List<ResultValue>(); //detailed list for later debug
                    int succ = 0; //counter for a value containing the static VOL failures

                    for (int i = 0; i < volCount; i++)
                    {

                        String id = snmpTable[i, 1].Data.ToString();
                        String statusStr = snmpTable[i, 5].Data.ToString();

                        bool error = false;
                        // A row is checked only if its name is selected or ALL is present. A
                        // skipped row adds nothing, not even a report line.
                        if (!selectedVolumes.Contains(id) && !selectedVolumes.Contains("ALL")) 
                        {
                            log4.Debug("Ignored: " + id + ", Reason: Not selected. ");
                            continue;
                        }
                        else if (String.IsNullOrEmpty(id)       
                                 && String.IsNullOrEmpty(statusStr))
                        { 
                            // A row with neither a name nor a state is not counted and adds no
                            // entry.
                            log4.Debug("Ignored: No description and no status available -> volume not existing ");
                        }
                        else
                        {
                            // Fallbacks for partly filled rows: an empty name becomes NoNameVolume
                            // plus the row number, for example NoNameVolume2 for the third row. An
                            // empty state becomes the -SE- not available marker, which is then
                            // judged like any other state that is not Ready.
                            if (String.IsNullOrEmpty(id))
                            {
                                id = "NoNameVolume" + i.ToString();
                            }
                            if (String.IsNullOrEmpty(statusStr))
                            {
                                statusStr = "-SE- not available";
                            }

                            ResultValue volInfo = new ResultValue(ResultState.Unknown);
                            volInfo.addValue("name", id);

                            checkCount = checkCount + 1;
                            oldMessage.AppendLine("Volume: " + id);
                            // Only the exact texts Ready and Synchronizing count as OK. Other
                            // states are judged when the name contains raid in any case or the
                            // selection is non-empty. Text containing unknown fails unless
                            // ignoreUnknownState is set, and any other text fails.
                            if (!statusStr.Equals("Ready") && !statusStr.Equals("Synchronizing"))
                            {
                                if (id.ToLower().Contains("raid") || selectedVolumes.Count > 0) 
                                {
                                    if (statusStr.ToLower().Contains("unknown"))
                                    {

                                        if (!ignoreUnknownState)
                                        {
                                            oldMessage.AppendLine("--ERROR: State is " + statusStr);
                                            volInfo.addValue("volState", ResultState.Critical);
                                            result.State = ResultState.Critical;
                                            error = true;
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("--Information: State is " + statusStr);
                                            volInfo.addValue("volState", ResultState.Unknown);
                                        }

                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("--ERROR: State is " + statusStr);
                                        volInfo.addValue("volState", ResultState.Critical);
                                        result.State = ResultState.Critical;
                                        error = true;
                                    }
                                }
                                else
                                {
                                    volInfo.addValue("volState", ResultState.Unknown);
                                    oldMessage.AppendLine("--Info: State is " + statusStr);
                                }
                                volInfo.addValue("volStateStr", statusStr);
                            }
                            else
                            {
                                volInfo.addValue("volStateStr", statusStr);
                                volInfo.addValue("volState", ResultState.OK);
                                oldMessage.AppendLine("--OK: State is " + statusStr);
                            }

                            //Space
                            string freeSpaceGB = string.Empty;

                            // Free space is read from column 4. If it is absent, or reading it
                            // throws, the space check is skipped for this volume without failing
                            // it.
                            try
                            {
                                freeSpaceGB = snmpTable[i, 4].Data.ToString();
                            }
                            catch (Exception)
                            {
                                log4.Debug("No volume free/total data available");
                            }

                            if (!String.IsNullOrEmpty(freeSpaceGB))
                            {
                                string freeSpaceRaw = freeSpaceGB;
                                // Free and total are both converted to bytes (fromGB false), so
                                // mixed units compare correctly. Example: 200 GB free of 1 TB
                                // total gives 200 x 1024^3 / 1024^4 x 100 = 19.53125, rounded to
                                // 19.531, which fails a maxPercent of 20.
                                double freeSpace = convertSNMPSpaceValToDouble(freeSpaceGB, false);

                                string totalRaw = snmpTable[i, 3].Data.ToString();
                                string totalGB = totalRaw;

                                log4.Debug("Space: " + freeSpaceRaw + " of " + totalGB);

                                double totalSpace = convertSNMPSpaceValToDouble(totalRaw, false);

                                double freePerc = (freeSpace / totalSpace) * 100;
                                freePerc = Math.Round(freePerc, 3);

                                //Use Measure values for measurement
                                result.MeasurementValues.setValue(id, freePerc, maxPercent);

                                //Check

                                if (freePerc < maxPercent)
                                {
                                    oldMessage.AppendLine("--ERROR:  Free Space is too low, " + freePerc.ToString() + " % ( " + freeSpaceRaw + " of " + totalGB + " )");
                                    volInfo.addValue("spaceState", ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    error = true;
                                }
                                else
                                {
                                    oldMessage.AppendLine("--OK: Free Space is " + freePerc.ToString() + " % ( " + freeSpaceRaw + " of " + totalGB + " )");
                                    volInfo.addValue("spaceState", ResultState.OK);
                                }

                                volInfo.addValue("hasPerc", 1);
                                volInfo.addValue("spacePerc", freePerc);
                                volInfo.addValue("spaceFree", freeSpaceRaw);
                                volInfo.addValue("volTotalWithUnit", totalGB);
                            }

                            volItems.Add(volInfo);
                            if (error == false)
                            {
                                succ = succ + 1;
                            }
                            oldMessage.AppendLine();
                        }
                    }

                    // A selection that matched no row is Critical unless it contains NONE.
                    if (checkCount == 0 && !selectedVolumes.Contains("NONE"))
                    {
                        oldMessage.AppendLine("--ERROR: No volumes checked!");
                        result.addValue("noVolsChecked", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }

                    if (volItems.Count > 0)
                    {
                        ResultValue volOVVal = null;
                        if (succ != volItems.Count)
                        {
                            result.State = ResultState.Critical;
                            volOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            volOVVal = new ResultValue(ResultState.OK);
                        }

                        volOVVal.addValue("succCnt", succ);
                        volItems.ForEach(item => volOVVal.addValue("items", item));

                        result.addValue("volInfo", volOVVal);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception in this helper, for example a failed walk or an unparsable size,
                // ends the volume section with noVolUnknErr and Critical. Measurement values
                // already set for earlier volumes remain.
                log4.Error("GenericNAS Volume Number", e);
                result.addValue("noVolUnknErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                oldMessage.AppendLine("--Error: No volume information available");
            }

            return result;
        }

        //Handle both, TS-410 and the 4.5.2 similar but different MIBs
        private Result getVolumeStatusNew(SNMP snmp, IPAddress targetIp, string community, List<string> selectedVolumes, bool ignoreUnknownState, int maxPercent, Result result)
        {

            // Evaluates volumes from the extended volume table with the same selection, state and
            // free-space rules as getVolumeStatusLegacy. Each volume's name, free and total values
            // come from extra per-row GET requests keyed by the table's index column. It also
            // catches its own exceptions as noVolUnknErr.
            try
            {//using extended OIDs

                var snmpTable = snmp.getSnmpTableViaWalk(targetIp, VOL_TABLE_EX,
                    community, 1, 8);

                int volCount = snmpTable.GetLength(0);

                if (volCount == 0)
                {
                    Thread.Sleep(25000);
                    snmpTable = snmp.getSnmpTableViaWalk(targetIp, VOL_TABLE_EX, community, 1, 8);
                    volCount = snmpTable.GetLength(0);
                }

                oldMessage.AppendLine("Volume Overview");
                oldMessage.AppendLine("----------------------------------------------");

                int checkCount = 0;

                if (volCount == 0)
                {
                    oldMessage.AppendLine("--ERROR: No volumes found!");
                    result.addValue("noVols", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
                else
                {

                    List<ResultValue> volItems = new List<ResultValue>(); //detailed list for later debug
                    int succ = 0; //counter for a value containing the static VOL failures

                    for (int i = 0; i < volCount; i++)
                    {
                        String index = snmpTable[i, VOL_TABLE_EX_INDEX - 1].Data.ToString();

                        // The name is fetched before the selection test, so one GET is made per
                        // row, even for volumes that end up skipped. If that GET throws, the
                        // method's catch ends the whole volume section.
                        String idStr = snmp.getSNMPValue(targetIp, VOL_EX_DESC + index, community);

                        String statusStr = snmpTable[i, VOL_TABLE_EX_STATUS - 1].Data.ToString();
                        bool error = false;
                        if (!selectedVolumes.Contains(idStr) && !selectedVolumes.Contains("ALL"))
                        {
                            log4.Debug("Ignored: " + idStr + ", Reason: Not selected. ");
                            continue;
                        }
                        else if (String.IsNullOrEmpty(idStr)
                        && String.IsNullOrEmpty(statusStr))
                        {
                            log4.Debug("Ignored: No description and no status available -> volume not existing ");
                        }
                        else
                        {
                            if (String.IsNullOrEmpty(idStr))
                            {
                                // Nameless volumes are labelled NoNameVolume plus the row
                                // position, for example NoNameVolume0 for the first row.
                                idStr = "NoNameVolume" + i.ToString();
                            }
                            if (String.IsNullOrEmpty(statusStr))
                            {
                                statusStr = "-SE- not available";
                            }

                            ResultValue volInfo = new ResultValue(ResultState.Unknown);
                            volInfo.addValue("name", idStr);
                            checkCount = checkCount + 1;
                            oldMessage.AppendLine("Volume: " + idStr);
                            if (!statusStr.Equals("Ready") && !statusStr.Equals("Synchronizing"))
                            {
                                if (idStr.ToLower().Contains("raid") || selectedVolumes.Count > 0)
                                {
                                    if (statusStr.ToLower().Contains("unknown"))
                                    {

                                        if (!ignoreUnknownState)
                                        {
                                            oldMessage.AppendLine("--ERROR: State is " + statusStr);
                                            volInfo.addValue("volState", ResultState.Critical);
                                            result.State = ResultState.Critical;
                                            error = true;
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("--Information: State is " + statusStr);
                                            volInfo.addValue("volState", ResultState.Unknown);
                                        }

                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("--ERROR: State is " + statusStr);
                                        volInfo.addValue("volState", ResultState.Critical);
                                        result.State = ResultState.Critical;
                                        error = true;
                                    }
                                }
                                else
                                {
                                    volInfo.addValue("volState", ResultState.Unknown);
                                    oldMessage.AppendLine("--Info: State is " + statusStr);
                                }
                                volInfo.addValue("volStateStr", statusStr);
                            }
                            else
                            {
                                volInfo.addValue("volStateStr", statusStr);
                                volInfo.addValue("volState", ResultState.OK);
                                oldMessage.AppendLine("--OK: State is " + statusStr);
                            }

                            //using extended OIDs
                            string freeSpaceRaw = string.Empty;

                            try
                            {
                                // A missing free value only skips the space check. When free is
                                // present, the total GET has no guard of its own, so a failure
                                // there ends the section through the method's catch.
                                freeSpaceRaw = snmp.getSNMPValue(targetIp, VOL_EX_FREE + index, community);
                            }
                            catch (Exception)
                            {
                                log4.Debug("No volume free/total data available");
                            }


                            if (!String.IsNullOrEmpty(freeSpaceRaw))
                            {
                                double freeSpace = convertSNMPSpaceValToDouble(freeSpaceRaw, false);

                                string totalRaw = snmp.getSNMPValue(targetIp, VOL_EX_TOTAL + index, community);

                                double totalSpace = convertSNMPSpaceValToDouble(totalRaw, false);



                                string totalSpaceWithUnit = totalRaw;

                                log4.Debug("Space: " + freeSpaceRaw + " of " + totalRaw);

                                // Same calculation as the legacy helper: both values are converted
                                // to bytes, and free is divided by total, times 100, rounded to
                                // three places. For example, 500 GB of 2 TB gives 24.414.
                                double freePerc = (freeSpace / totalSpace) * 100;
                                freePerc = Math.Round(freePerc, 3);

                                //Use Measure values for measurement
                                result.MeasurementValues.setValue(idStr, freePerc, maxPercent);

                                //Check

                                if (freePerc < maxPercent)
                                {
                                    oldMessage.AppendLine("--ERROR:  Free Space is too low, " + freePerc.ToString() + " % ( " + freeSpaceRaw + " of " + totalRaw + " )");
                                    volInfo.addValue("spaceState", ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    error = true;
                                }
                                else
                                {
                                    oldMessage.AppendLine("--OK: Free Space is " + freePerc.ToString() + " % ( " + freeSpaceRaw + " of " + totalRaw + " )");
                                    volInfo.addValue("spaceState", ResultState.OK);
                                }

                                volInfo.addValue("hasPerc", 1);
                                volInfo.addValue("spacePerc", freePerc);
                                volInfo.addValue("spaceFree", freeSpaceRaw);
                                volInfo.addValue("volTotalWithUnit", totalSpaceWithUnit);
                            }
                            volItems.Add(volInfo);
                            if (error == false)
                            {
                                succ = succ + 1;
                            }
                            oldMessage.AppendLine();
                        }


                    }

                    // As in the legacy helper, zero checked volumes is Critical unless NONE is
                    // selected.
                    if (checkCount == 0 && !selectedVolumes.Contains("NONE"))
                    {
                        oldMessage.AppendLine("--ERROR: No volumes checked!");
                        result.addValue("noVolsChecked", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }

                    if (volItems.Count > 0)
                    {
                        ResultValue volOVVal = null;
                        if (succ != volItems.Count)
                        {
                            result.State = ResultState.Critical;
                            volOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            volOVVal = new ResultValue(ResultState.OK);
                        }

                        volOVVal.addValue("succCnt", succ);
                        volItems.ForEach(item => volOVVal.addValue("items", item));

                        result.addValue("volInfo", volOVVal);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("GenericNAS Volume Number", e);
                result.addValue("noVolUnknErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                oldMessage.AppendLine("--Error: No volume information available");
            }

            return result;
        }



        //z.B. für 4.3.6
        //Problem, Achtung, sehr unterschiedliche Werte möglich, z.B. GB but MB, alles möglich (wird auch angezeigt in AVC)

        //Fail against smart/gb representation of zero
        // may be default - 0GB
        private double convertSNMPSpaceValToDouble(string spaceStr, bool fromGB)
        {
            // Converts a size string with a GB or TB unit to a number: GB when fromGB is true,
            // otherwise bytes, using powers of 1024. Examples: 500 GB gives 500 or 536870912000,
            // and 2.5 TB gives 2560 or 2748779069440. A string with neither unit, such as 900 MB
            // or a bare number, returns -1. Parse errors are not caught here.
            double returnVal = -1;
            log4.Debug("spaceStr: " + spaceStr);
            // Once the GB branch has cut off the unit, the TB test sees only the number, so a
            // value is never converted twice.
            if (spaceStr.Contains("GB"))
            {
                spaceStr = spaceStr.Substring(0, spaceStr.IndexOf("GB")).Trim();
                if (fromGB)
                {
                    returnVal = DoubleParser.parseDouble(spaceStr);
                }
                else
                {
                    returnVal = DoubleParser.parseDouble(spaceStr) * 1024 * 1024 * 1024;
                }
            }

            if (spaceStr.Contains("TB"))
            {
                spaceStr = spaceStr.Substring(0, spaceStr.IndexOf("TB")).Trim();
                if (fromGB)
                {
                    returnVal = DoubleParser.parseDouble(spaceStr) * 1024;
                }
                else
                {
                    returnVal = DoubleParser.parseDouble(spaceStr) * 1024 * 1024 * 1024 * 1024;
                }
            }

            // -1 marks an unrecognized unit; the drive callers show a negative result as N/A.
            return returnVal;
        }

        //Function to get information about QNAP/Server disks
        public Dictionary<String, String> getDisksFromSNMP(String ip, String community, int snmpVersion)
        {
            // Returns a map from drive description to raw state, using the same reader dispatch as
            // getGenericNASHealthV3, with all four flags passed to the DriveHelper readers set to
            // false. Any exception, including a duplicate description in Dictionary.Add, is
            // logged, and the entries collected so far are returned.
            Dictionary<String, String> drives = new Dictionary<string, string>();
            try
            {
                var qnap = new QnapSNMP(ip, snmpVersion, community);
                qnap.Initialize();

                DriveHelper drive = new DriveHelper();

                //Checking Firmware, disk state differs for firmware < 4.5.2
                bool useSpecialMIB = false;
                String firmware = string.Empty;
                try
                {
                    // QTS devices are asked for FIRMWARE_QTS and others for QNAP_FIRMWARE. If the
                    // read fails, useSpecialMIB stays false and the QTS or legacy reader is used.
                    if (qnap.IsQTS)
                    {
                        log4.Debug("Checking QTS data");
                        firmware = qnap.snmp.getSNMPValue(qnap.Ip, FIRMWARE_QTS, qnap.Community).Trim();
                    }
                    else
                    {
                        log4.Debug("Checking generic data");
                        firmware = qnap.snmp.getSNMPValue(qnap.Ip, QNAP_FIRMWARE, qnap.Community).Trim();
                    }
                    log4.Debug("Stand Alone getDisksFromSNMP FW: " + firmware);
                    // Uses QNAPTools.isSpecialMIB, as the V3 check does, rather than this class's
                    // private isSpecialMIB.
                    useSpecialMIB = QNAPTools.isSpecialMIB(firmware);
                }
                catch (Exception)
                {
                    log4.Debug("Could not get firmware");
                }

                List<DriveObject> driveList = null;
                
                // Request all items to have full list of all drive status
                if (useSpecialMIB && !qnap.IsQTS) {
                    driveList = drive.getHDDStatusNew(qnap,false,false, false, false);
                } else if (qnap.IsQTS) {
                    driveList = drive.getHDDStatusQTS(qnap,false, false, false, false);
                } else {
                    driveList = drive.getHDDStatusLegacy(qnap, false, false, false, false);
                }


                foreach (DriveObject item in driveList)
                {
                    String nameStr = item.Description;
                    String status = item.State;
                    drives.Add(nameStr, status);
                }

            }
            catch (Exception e)
            {
                log4.Error("QNAP getDisks ", e);
            }
            return drives;
        }

        //Safe function to check that if version check fails, let it fail elsewhere
        private bool isSpecialMIB(string firmware)
        {

            bool specialMIB = false;

            try
            {
                // Version.Parse throws on text that is not a version, such as one containing
                // letters. That exception is caught, so the result is false and callers fall back
                // to the legacy MIBs. A two-part string like 4.3 has Build -1 and so never matches
                // 4.3.6.
                Version fwVersion = Version.Parse(firmware);
                Version special = Version.Parse("4.3.6");
                Version special2 = Version.Parse("4.5.2");
                Version special3 = Version.Parse("5.0.0");

                if ((fwVersion.Major == special.Major && fwVersion.Minor == special.Minor && fwVersion.Build == special.Build) ||
                    fwVersion.CompareTo(special2) >= 0 || fwVersion.CompareTo(special3) == 0)
                {
                    specialMIB = true;
                }
            }
            catch (Exception e)
            {
                // Parse failures are logged only at debug level with the firmware text, because a
                // false result is the intended fallback.
                log4.Debug("Version parsing failed for firmware " + firmware, e);
            }
            log4.Debug("isSpecial: " + specialMIB);
            return specialMIB;
        }

        /// <summary>
        /// Checks the LUN usage
        /// </summary>
        /// <param name="snmp"></param>
        /// <param name="targetIp"></param>
        /// <param name="community"></param>
        /// <param name="maxLoadPerc"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private Result getLunStatus(SNMP snmp, IPAddress targetIp, string community, int maxLoadPerc, Result result)
        {

            // Reports LUN usage from the LUN table. Each LUN's free share is 100 minus the used
            // percentage. With a positive maxLoadPerc, a used value at or above the limit is
            // Critical; with 0, every LUN is only reported. Any exception ends the section
            // quietly, and changes already made for earlier LUNs remain.
            try
            {

                // Turns off the RetryOnEmptyTableResult setting that getGenericNASHealthV2 enabled
                // on the shared SNMP object. This helper is the last query in that check, so no
                // later read is affected.
                snmp.RetryOnEmptyTableResult = false;

                var snmpTable = snmp.getSnmpTableViaWalk(targetIp, LUN_TABLE, community, 1, 8);

                int envCount = snmpTable.GetLength(0);

                oldMessage.AppendLine("");
                oldMessage.AppendLine("LUN Information");
                oldMessage.AppendLine("-----------------------------------");

                // An empty table means no LUNs and is recorded as noLUNs with state Unknown, not
                // as an error.
                if (envCount == 0)
                {
                    oldMessage.AppendLine("--INFO: No LUN found!");
                    result.addValue("noLUNs", new ResultValue(ResultState.Unknown));
                }
                else
                {

                    List<ResultValue> lunItems = new List<ResultValue>(); //detailed list for later debug
                    int succ = 0; //counter for a value containing the static LUN failures

                    for (int i = 0; i < envCount; i++)
                    {

                        ResultValue lunInfo = new ResultValue(ResultState.Unknown);

                        // Cells are read at the column constant minus one because table columns
                        // are zero-based.
                        String itemID = snmpTable[i, LUN_ID - 1].Data.ToString();
                        String used = snmpTable[i, LUN_USED_PERCENT - 1].Data.ToString();
                        String state = snmpTable[i, LUN_STATE - 1].Data.ToString();
                        String name = snmpTable[i, LUN_NAME - 1].Data.ToString();
                        String backupState = snmpTable[i, LUN_BACKUP_STATE - 1].Data.ToString();
                        String isMapped = snmpTable[i, LUN_IS_MAPPED - 1].Data.ToString();

                        // The used percentage must parse as an integer; otherwise the exception
                        // ends the LUN section. For example, used 40 gives free 60.
                        int usedInt = Int32.Parse(used);
                        int free = 100 - usedInt;

                        long capacityLong = 0;
                        double gigs = 0;
                        try
                        {
                            // capacityLong is the used part of the capacity, computed with long
                            // integer division, and gigs is the remaining part divided by 1024
                            // three times, also in integer arithmetic. Example: capacity
                            // 1099511627776 with used 40 gives a used part of 439804651110 and 614
                            // GB available; the .4 is dropped before the value becomes a double.
                            long capacityLongRaw = long.Parse(snmpTable[i, LUN_CAPACITY - 1].Data.ToString());
                            capacityLong = capacityLongRaw * usedInt / 100;
                            gigs = ((capacityLongRaw - capacityLong) / 1024 / 1024 / 1024);

                        }
                        catch
                        {
                            // A missing or unparsable capacity leaves gigs at 0, so the text shows
                            // only percentages.
                            log4.Debug("No capacity available. Using percent only. ");
                        }

                        lunInfo.addValue("id", itemID);
                        lunInfo.addValue("name", name);
                        lunInfo.addValue("usedPerc", used);
                        lunInfo.addValue("freePerc", free);

                        String freeSpace = string.Empty;

                        // The available size is shown only when gigs is above 0, formatted with
                        // two decimals, for example 614.00 GB available. A remainder below 1024^3
                        // units rounds down to 0 and is not shown.
                        if (gigs > 0)
                        {
                            freeSpace = " (" + gigs.ToString("F2") + " GB available)";
                            lunInfo.addValue("freeGB", gigs);
                        }



                        log4.Debug("RAW DEBUG: LUN ID: " + itemID + ", LUN Name: " + name + ", usedPerc: " + used + ", freePerc: " + free + " = " + freeSpace);

                        // With a positive limit, used at or above it is Critical; for example,
                        // used 90 against a limit of 90 fails. A limit of 0 turns every LUN into
                        // an info line that counts as passed.
                        if (maxLoadPerc > 0)
                        {
                            if (usedInt >= maxLoadPerc)
                            {
                                oldMessage.AppendLine("----ERROR: Free space is " + free + " % " + freeSpace);
                                lunInfo.addValue("lunFreeState", ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                            else
                            {
                                oldMessage.AppendLine("----OK: State is " + free + " % " + freeSpace);
                                lunInfo.addValue("lunFreeState", ResultState.OK);
                                succ = succ + 1;
                            }
                        }
                        else
                        {
                            oldMessage.AppendLine("----INFO: State is " + free + " % " + freeSpace);
                            lunInfo.addValue("lunFreeState", ResultState.Unknown);
                            succ = succ + 1;
                        }

                        lunItems.Add(lunInfo);

                        oldMessage.AppendLine();
                    }

                    // One LUN over the limit makes lunInfo Critical and sets result.State, and
                    // succCnt holds how many LUNs passed.
                    if (lunItems.Count > 0)
                    {
                        ResultValue lunOVVal = null;
                        if (succ != lunItems.Count)
                        {
                            result.State = ResultState.Critical;
                            lunOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            lunOVVal = new ResultValue(ResultState.OK);
                        }

                        lunOVVal.addValue("succCnt", succ);
                        lunItems.ForEach(item => lunOVVal.addValue("items", item));

                        result.addValue("lunInfo", lunOVVal);
                    }
                }
            }
            catch (Exception e)
            {
                // Logged only at debug level: an unreadable LUN table is treated as normal and
                // does not change the result state by itself.
                log4.Debug("No lun info available, snmp exception, it's ok ", e);
            }
            return result;
        }

    }


}
