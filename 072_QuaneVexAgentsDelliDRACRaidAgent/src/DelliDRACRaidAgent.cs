/*
 * Polls a storage controller over SNMP for an overall storage status and for physical and virtual
 * disk tables, and builds a Result holding a readable message and nested values.
 * DelliDRACRaidAgent.execute reads the ip, community, reportLevel and maxSpaceUsage parameters,
 * fills in defaults, and passes them with its Result to DelliDRACRaidFuncs.getDelliDRACRaidStatus.
 * That method checks reachability and SNMP access, retrying each once, then reads the overall
 * status and walks both tables. It sets the shared Result to Error whenever a check fails. The
 * enums give names to the integers read from the device, and SeverityLevel decides whether
 * NonCritical readings count as failures.
 */
#region

using System;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System.Collections.Generic;
using System.Text;
using QuaneVex.Agent.Common.SnmpWrapper;
using log4net;
using System.Net;

#endregion

namespace QuaneVex.Agents.DelliDRACRaidAgent
{
    /// <summary>
    /// This agent checks the status of the RAID of a Dell device managed with an iDRAC controller.
    /// In order to use the agent, SNMP is required.
    /// </summary>
    [Agent("DelliDRACRaidAgent", "80661F02-2F96-4851-90B1-425D735050EE", true, Author = "Alex Sample", Version = "1.0", CreateDate = "11.05.2017", Category = "Operating System")]
    public class DelliDRACRaidAgent : GenericAgent
    {
        /// <summary>
        /// Shared by every instance; only execute's failure path logs through it.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DelliDRACRaidAgent));
        /// <summary>
        /// Holds no per-call state beyond constants, so one instance can serve every execute call.
        /// </summary>
        private DelliDRACRaidFuncs funcs = new DelliDRACRaidFuncs();

        /// <summary>
        /// Returns Unknown with no summary value when ip is missing. Otherwise the Result comes
        /// from getDelliDRACRaidStatus, or is marked Error if reading the parameters throws.
        /// </summary>
        public override Result execute()
        { 
            // This Result is handed on and filled in by DelliDRACRaidFuncs. The later checks there
            // treat ResultState.Running as meaning that no failure has been recorded yet.
            Result result = new Result("main", 100, base.Guid);

            // Returns before the try block, so no summary value is added on this path.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                string ip         = base.Parameter["ip"];
                // Used when the community parameter is empty.
                string community  = "public";
                if (!base.isParameterEmpty("community")) {
                    community= base.Parameter["community"];
                }
                // Any value other than the exact, case-sensitive string "Critical" leaves the
                // severity at NonCritical, including this default.
                string reportLevelRaw = "nonCritical";
                if (!base.isParameterEmpty("reportLevel"))
                {
                    reportLevelRaw = base.Parameter["reportLevel"];
                }
                // -1 switches the disk space threshold off, and every disk's usage is then
                // reported as Info.
                int maxUsage = -1;
                if (!base.isParameterEmpty("maxSpaceUsage"))
                {
                    // A non-numeric value such as "80%" makes int.Parse throw, and the catch below
                    // turns that into an Error result.
                    maxUsage = int.Parse(base.Parameter["maxSpaceUsage"]);
                }

                // The int is widened to the double parameter, so -1 arrives as -1.0 and still
                // matches the sentinel check.
                result = funcs.getDelliDRACRaidStatus(ip, community, maxUsage, reportLevelRaw, result);
            }
            catch (Exception e)
            {
                // Only a parameter-parsing failure ends up here. Failures during the SNMP work are
                // caught inside getDelliDRACRaidStatus.
                log4.Debug("DelliDRACRaidAgent, execute", e);
                result.State = ResultState.Error;
                result.Message = "An unknown error occured during the initialisation of our Dell iDRAC raid check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Mirrors the final state, including Error set anywhere during the disk checks, so
            // consumers can read one value.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// ip is the only required parameter; community, reportLevel and maxSpaceUsage have
        /// defaults.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("ip") ;
        }

        /// <summary>
        /// Adds nothing to the base configurations.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            return base.getConfigurations();
        }
    }


    /// <summary>
    /// Holds the SNMP table locations and column numbers, and the routine that turns their values
    /// into Result entries.
    /// </summary>
    public class DelliDRACRaidFuncs
    {
        /// <summary>
        /// Logs under the agent's type, so its messages appear with the agent's.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DelliDRACRaidAgent));

        public const string OVERALL_STORAGE_STATUS = ".1.3.6.1.4.1.674.10892.5.2.3.0";
        public const string PHYSICAL_DISK = ".1.3.6.1.4.1.674.10892.5.5.1.20.130.4";

        /// <summary>
        /// Column numbers are 1-based, and the loops subtract 1 to index the returned table. For
        /// example, PHYS_STATE 4 reads array column 3.
        /// </summary>
        public const int PHYS_NO = 1;
        // +.1.XXXXX - physical disk numbers are defined as BigInteger and posted as string!
        public const int PHYS_NAME = 2; // START: One Device
        public const int PHYS_MANUFACTURER = 3;
        public const int PHYS_STATE = 4;
        public const int PHYS_MODEL = 6;
        public const int PHYS_SERIAL_NO = 7;
        public const int PHYS_CAP_MB = 11;
        public const int PHYS_USEDSPACE_MB = 17;
        public const int PHYS_SPARE_STATE = 22; // Is the disk configured as global/dedicated spare? 1: no, 2: dediadted, 3: global 
        public const int PHYS_COMP_STATE = 24;
        public const int PHYS_TYPE = 35;
        public const int PHYS_POWER_STATE = 42;
        public const int PHYS_OPS_STATE = 50;
        public const int PHYS_DISP_NAME = 55;

        /// <summary>
        /// Read with the VIRT_ column numbers below, in the same 1-based way as the physical table.
        /// </summary>
        public const string VIRTUAL_DISK = ".1.3.6.1.4.1.674.10892.5.5.1.20.140.1";

        public const int VIRT_NAME = 2; // START: One Device
        public const int VIRT_DISKSTATE = 4;
        public const int VIRT_DISKSIZE_MB = 6;
        public const int VIRT_BADBLOCKS_DETECTED = 23;
        public const int VIRT_DISPNAME = 36;

        /// <summary>
        /// Appends to one StringBuilder and writes it to result.Message at the end. Any failed
        /// check sets result.State to Error, and nothing later resets it. The caller's Result is
        /// changed in place and also returned.
        /// </summary>
        public Result getDelliDRACRaidStatus(string ip, string community, double maxUsage, string reportLevelRaw, Result result)
        {

            // The text grows section by section. Each OK, INFO or ERROR line records one check, so
            // the message reads as a report.
            StringBuilder message = new StringBuilder();
            message.AppendLine("Dell iDRAC RAID Overview");
            message.AppendLine("--------------------------------------------------");


            // A single client serves every request in this call.
            SNMP snmp = new SNMP(2);
            snmp.Timeout = 25000; // setting the timeout to 25 seconds, higher than the usual 5, because otherwise sometimes the SNMP request reutrn null on some devices because they responde too slow
            IPAddress ipAddress = null;

            SeverityLevel reportLevel = SeverityLevel.NonCritical;           
            try
            {
                // Resolves the host name once. The SNMP reads below use this address, while
                // isPossible is given the raw ip string.
                ipAddress = SNMP.getIPFromHostName(ip);

                // A device is marked offline only if two checks, about 10 seconds apart, both
                // fail. The first failure alone costs just the wait.
                if (!snmp.isDeviceOnline(ipAddress))
                {
                    System.Threading.Thread.Sleep(10000); // 10 seconds
                    if (!snmp.isDeviceOnline(ipAddress))
                    {
                        message.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(state: ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

                // Skips the SNMP check when the ping check has already failed.
                if (result.State == ResultState.Running)
                {
                    // Uses the same two-attempt pattern as the ping check, so a single slow reply
                    // does not fail the run.
                    if (!snmp.isPossible(ip, community))
                    { // possibly because of snmp timeouts - let's wait a bit and make it one more time
                        System.Threading.Thread.Sleep(10000); // 10 seconds
                        if (!snmp.isPossible(ip, community))
                        {
                            message.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(state: ResultState.Error));
                            result.State = ResultState.Error;
                        }
                    }
                }


                // Only this exact spelling raises the level. In execute the default is
                // "nonCritical", which leaves it at NonCritical.
                if (reportLevelRaw == "Critical") {
                    reportLevel = SeverityLevel.Critical;
                }
            }
            catch (Exception e)
            {
                // Covers errors from name resolution and from the online and SNMP checks, and
                // blocks all table reads below.
                log4.Debug("DelliRAIDHealthAgent, execute", e);
                result.State = ResultState.Error;
                message.AppendLine("An unknown error occured during the initialisation of our Dell iDRAC health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Reached only when both connectivity checks passed and nothing threw during setup.
            if (result.State == ResultState.Running)
            {
                try
                {

                    //
                    // Overall Storage Status
                    //

                    GenericState ovState = (GenericState)int.Parse(snmp.getSNMPValue(ipAddress, OVERALL_STORAGE_STATUS, community));

                    // Groups the overall status under "ovInfo": a state entry plus the status name
                    // as text.
                    ResultValue resValue = new ResultValue();

                    // Three outcomes. OK gives Running. NonCritical at Critical level gives Info.
                    // Everything else gives Error, including Other, Unknown, and NonCritical at
                    // the default level.
                    if (ovState == GenericState.OK)
                    {
                        message.AppendLine("--OK: Overall Storage Status is " + ovState.ToString());
                        resValue.addValue("ovStorState", ResultState.Running);
                    }
                    else if (ovState == GenericState.NonCritical && reportLevel == SeverityLevel.Critical)
                    {
                        // Downgraded to Info because only Critical and worse readings fail at this
                        // level.
                        message.AppendLine("--INFO: Overall Storage Status is " + ovState.ToString());
                        resValue.addValue("ovStorState", ResultState.Info);
                    }
                    else
                    { // critical level
                        // Also reached for Other and Unknown, unlike the component check below,
                        // which accepts those.
                        message.AppendLine("--ERROR: Overall Storage Status is " + ovState.ToString());
                        result.State = ResultState.Error;
                        resValue.addValue("ovStorState", ResultState.Error);
                    }
                    // A value outside 1 to 6 is still cast without error, and ToString then yields
                    // the bare number.
                    resValue.addValue("ovStorStateStr", ovState.ToString());
                    result.addValue("ovInfo", resValue);



                    //
                    // Physical Disk Overview 
                    //

                    message.AppendLine();
                    message.AppendLine("Physical Disk Overview");
                    message.AppendLine("-----------------------------------");

                    // Each row is one disk, and each column is a 1-based PHYS_ number minus one.
                    // The call passes 1 and PHYS_DISP_NAME, the largest column constant this loop
                    // reads.
                    Lextm.SharpSnmpLib.Variable[,] PhysicalDiskInfos = snmp.getSnmpTableViaWalk(ipAddress, PHYSICAL_DISK, community, 1, PHYS_DISP_NAME);

                    // Dimension 0 counts the rows, that is, the disks.
                    int iLenghtPhysicalDiskArray = PhysicalDiskInfos.GetLength(0);

                    log4.Debug("Logging phzsical states");

                    // Collects one ResultValue per disk that parsed completely. A row that throws
                    // is never added.
                    List<ResultValue> mainPhysDiskVaue = new List<ResultValue>();
                    int successCount = 0;
                    // Reset to true at the start of each row. Any failed check clears it for that
                    // disk only.
                    bool succFlag = true;

                    // Each row reads all its cells first. A parse or index error skips the whole
                    // row through the empty catch, before anything is appended to the message or
                    // the result.
                    for (int i = 0; i < iLenghtPhysicalDiskArray; i++)
                    {
                        try
                        {
                            succFlag = true;
                            // Kept as a string because the device reports disk numbers as strings.
                            string diskId = PhysicalDiskInfos[i, (int)PHYS_NO - 1].Data.ToString();
                            string name = PhysicalDiskInfos[i, (int)PHYS_NAME - 1].Data.ToString();
                            string manufac = PhysicalDiskInfos[i, PHYS_MANUFACTURER - 1].Data.ToString();
                            string dispName = PhysicalDiskInfos[i, PHYS_DISP_NAME - 1].Data.ToString();
                            string stateStr = PhysicalDiskInfos[i, (int)PHYS_STATE - 1].Data.ToString();
                            // The state integer is cast straight into the enum. An unlisted value
                            // falls into the error branch below.
                            PhysicalDiskState state = (PhysicalDiskState)int.Parse(stateStr);
                            string model = PhysicalDiskInfos[i, (int)PHYS_MODEL - 1].Data.ToString();
                            string serial = PhysicalDiskInfos[i, (int)PHYS_SERIAL_NO - 1].Data.ToString();
                            // 1 is shown as HDD and 2 as SSD. Any other value is shown as N/A.
                            int diskType = int.Parse(PhysicalDiskInfos[i, (int)PHYS_TYPE - 1].Data.ToString());
                            // Parsed as doubles so the usage ratio below is not rounded down by
                            // integer division.
                            double usedMB = double.Parse(PhysicalDiskInfos[i, (int)PHYS_USEDSPACE_MB - 1].Data.ToString());
                            double totMB = double.Parse(PhysicalDiskInfos[i, (int)PHYS_CAP_MB - 1].Data.ToString());
                            string spareStr = PhysicalDiskInfos[i, (int)PHYS_SPARE_STATE - 1].Data.ToString();
                            PhysicalSpareState hSpare = (PhysicalSpareState)int.Parse(spareStr);
                            string compStateStr = PhysicalDiskInfos[i, (int)PHYS_COMP_STATE - 1].Data.ToString();
                            PhysicalComponentState compState = (PhysicalComponentState)int.Parse(compStateStr);
                            string opsStateStr = PhysicalDiskInfos[i, (int)PHYS_OPS_STATE - 1].Data.ToString();
                            PhysicalOperationalState opsState = (PhysicalOperationalState)int.Parse(opsStateStr);

                            log4.Debug("> " + name + "(" + dispName + "), state: " + stateStr + ", sparestate: " + spareStr + ", componentState: " + compStateStr + ", operationalState: " + opsStateStr);

                            ResultValue val = null;

                            string typeStr = "N/A";
                            if (diskType == 1)
                            {
                                typeStr = "HDD";
                            }
                            else if (diskType == 2)
                            {
                                typeStr = "SSD";
                            }

                            // HANDLE PHYSICAL STATE 
                            if (state == PhysicalDiskState.Online || state == PhysicalDiskState.Ready || state == PhysicalDiskState.NonRaid)
                            {
                                // Online, Ready and NonRaid count as healthy. Every other state,
                                // such as Failed, Foreign or Removed, fails the disk.
                                val = new ResultValue(ResultState.Running);
                                message.AppendLine("---OK: Disk " + name + " has the state " + state.ToString());

                            }
                            else
                            {
                                // Sets the overall state to Error immediately, even though the
                                // row's remaining checks still run.
                                result.State = ResultState.Error;
                                val = new ResultValue(ResultState.Error);
                                succFlag = false;
                                message.AppendLine("---ERROR: Disk " + name + " has the state " + state.ToString());
                            }

                            // HANDLE COMPONENT STATE
                            if (compState == PhysicalComponentState.Unknown || compState == PhysicalComponentState.Other || compState == PhysicalComponentState.Ok ||
                                compState == PhysicalComponentState.NonCritical && reportLevel == SeverityLevel.Critical)
                            {
                                // Unknown, Other and Ok always pass. NonCritical passes only at
                                // Critical level, because && binds tighter than ||.
                                message.AppendLine("---    Component State: " + compState.ToString() + ", Operational State: " + opsState.ToString());
                                val.addValue("compState", ResultState.Running);
                            }
                            else
                            {
                                // Reached for Critical and NonRecoverable, and for NonCritical at
                                // the default level.
                                result.State = ResultState.Error;
                                message.AppendLine("---    Component State: " + compState.ToString() + ", Operational State: " + opsState.ToString());
                                val.addValue("compState", ResultState.Error);
                                succFlag = false;
                            }

                            // HANDLE SPACE ALERT
                            double usedPerc = Math.Round((usedMB / totMB) * 100, 1);

                            // usedPerc is rounded to one decimal. For example, 1234 of 3000 MB
                            // gives 41.1. With maxUsage 80 that disk passes; above 80.0 it fails.
                            if (maxUsage != -1)
                            {
                                // The test is strictly greater than, so usage exactly at the limit
                                // passes.
                                if (usedPerc > maxUsage)
                                {
                                    result.State = ResultState.Error;
                                    val.addValue("spaceState", ResultState.Error);
                                    message.AppendLine("-------ERROR: Disk usage is " + usedPerc.ToString() + " % ( " + usedMB.ToString() + " / " + totMB.ToString() + "MB )");
                                    succFlag = false;
                                }
                                else
                                {
                                    val.addValue("spaceState", ResultState.Running);
                                    message.AppendLine("-------OK: Disk usage is " + usedPerc.ToString() + " % ( " + usedMB.ToString() + " / " + totMB.ToString() + "MB )");
                                }
                            }
                            else
                            {
                                // The threshold is off, so usage is only informational and never
                                // fails the disk.
                                val.addValue("spaceState", ResultState.Info);
                                message.AppendLine("-------INFO: Disk usage is " + usedPerc.ToString() + " % ( " + usedMB.ToString() + " / " + totMB.ToString() + "MB )");
                            }

                            // final checks
                            if (succFlag == true)
                            {
                                // Counts disks that passed all three checks: state, component
                                // state and space.
                                successCount++;
                            }

                            // Added after the checks, so the state entries come before the
                            // descriptive fields within each disk's value.
                            val.addValue("id", diskId);
                            val.addValue("vendor", manufac);
                            val.addValue("model", model);
                            val.addValue("serialNumber", serial);
                            val.addValue("type", typeStr);
                            val.addValue("name", name);
                            val.addValue("dispName", dispName);
                            val.addValue("usagePerc", usedPerc);
                            val.addValue("totMB", totMB);
                            val.addValue("usageMB", usedMB);
                            val.addValue("stateStr", state.ToString());
                            val.addValue("compStateStr", compState.ToString());
                            val.addValue("opState", opsState.ToString());
                            mainPhysDiskVaue.Add(val);
                        }
                        catch (Exception) { }
                    }

                    ResultValue physOVValue = null;

                    // Compares against disks that parsed, not all rows. A table with no readable
                    // rows gives 0 == 0 and a Running group.
                    if (mainPhysDiskVaue.Count == successCount)
                    {
                        physOVValue = new ResultValue(ResultState.Running);
                    }
                    else
                    {
                        physOVValue = new ResultValue(ResultState.Error);
                    }
                    // Each disk is added under the same key "items", so the group holds one
                    // "items" entry per disk.
                    physOVValue.addValue("succCnt", successCount);
                    mainPhysDiskVaue.ForEach(items =>
                    {
                        physOVValue.addValue("items", items);
                    });

                    // Only the group value is attached. The per-disk values are reachable through
                    // it.
                    result.addValue("phyDiskInfo", physOVValue);


                    //
                    // Virtual Disk check
                    //

                    message.AppendLine();
                    message.AppendLine("Virtual Disk Overview");
                    message.AppendLine("-----------------------------------");

                    // Reuses the same array variable for the virtual disk table. It passes 1 and
                    // VIRT_DISPNAME, the largest virtual column constant read below.
                    PhysicalDiskInfos = snmp.getSnmpTableViaWalk(ipAddress, VIRTUAL_DISK, community, 1, VIRT_DISPNAME);

                    iLenghtPhysicalDiskArray = PhysicalDiskInfos.GetLength(0);

                    // Reset so the virtual disk group's count and success tally do not include the
                    // physical disks.
                    mainPhysDiskVaue = new List<ResultValue>();
                    successCount = 0;
                    succFlag = true;

                    for (int i = 0; i < iLenghtPhysicalDiskArray; i++)
                    {
                        try
                        {
                            succFlag = true;
                            // A missing cell makes Data null, and ToString then throws
                            // NullReferenceException. That is caught below, and the row is
                            // skipped.
                            string name = PhysicalDiskInfos[i, (int)VIRT_NAME - 1].Data.ToString();
                            string dispName = PhysicalDiskInfos[i, VIRT_DISPNAME - 1].Data.ToString();
                            string stateStr = PhysicalDiskInfos[i, (int)VIRT_DISKSTATE - 1].Data.ToString();
                            // Only Online passes. Unknown, Failed, Degraded and any unlisted value
                            // fail the virtual disk.
                            VirtualDiskState state = (VirtualDiskState)int.Parse(stateStr);
                            
                            bool badBlocks = false;
                            // Only the exact text "1" counts as bad blocks detected. Any other
                            // value is treated as none.
                            if (PhysicalDiskInfos[i, (int)VIRT_BADBLOCKS_DETECTED - 1].Data.ToString() == "1")
                            {
                                badBlocks = true;
                            }
                            // Reported as a size only; no usage threshold applies to virtual
                            // disks.
                            double totMB = double.Parse(PhysicalDiskInfos[i, (int)VIRT_DISKSIZE_MB - 1].Data.ToString());

                            ResultValue val = null;

                            // HANDLE PHYSICAL STATE 
                            if (state == VirtualDiskState.Online)
                            {
                                // The ResultValue is created here, so the bad block entries below
                                // attach to the same per-disk value.
                                val = new ResultValue(ResultState.Running);
                                message.AppendLine("---OK: Disk " + name + " has the state " + state.ToString());

                            }
                            else
                            {
                                // Marks the whole result as Error. The bad block check still runs
                                // and can add a second error line.
                                result.State = ResultState.Error;
                                val = new ResultValue(ResultState.Error);
                                succFlag = false;
                                message.AppendLine("---ERROR: Disk " + name + " has the state " + state.ToString());
                            }

                            // HANDLE BAD BLOCK CHECK
                            if (badBlocks == true)
                            {
                                // Bad blocks fail the disk even when its state is Online.
                                result.State = ResultState.Error;
                                val.addValue("badBlocksDet", "1");
                                val.addValue("badBlocksState", ResultState.Error);
                                succFlag = false;
                                message.AppendLine("------ERROR: Bad blocks detected!!");

                            }
                            else
                            {
                                // Records a Running entry so every virtual disk carries a
                                // badBlocksState value.
                                val.addValue("badBlocksState", ResultState.Running);
                                message.AppendLine("------OK: No bad blocks detected!!");

                            }

                            // final checks
                            if (succFlag == true)
                            {
                                // Counts virtual disks that are Online and have no bad blocks.
                                successCount++;
                            }

                            // The diskSizeMB value comes from the VIRT_DISKSIZE_MB column.
                            val.addValue("name", name);
                            val.addValue("dispName", dispName);
                            val.addValue("diskSizeMB", totMB);
                            val.addValue("stateStr", state.ToString());  
                            mainPhysDiskVaue.Add(val);
                        }
                        catch (NullReferenceException) {
                            // indicates a trolling response by the device
                            log4.Debug("Trolling, this disk doesn't exist");
                        }
                        catch (Exception e) {
                            // Covers parse failures and other errors for a single row. Unlike the
                            // physical loop, it logs the exception before moving on.
                            log4.Debug("Virtual Disk exception, skipped", e);
                        }
                    }

                    ResultValue virtOVValue = null;

                    // Uses the same rule as the physical group. Rows that threw are neither
                    // counted nor compared.
                    if (mainPhysDiskVaue.Count == successCount)
                    {
                        virtOVValue = new ResultValue(ResultState.Running);
                    }
                    else
                    {
                        virtOVValue = new ResultValue(ResultState.Error);
                    }
                    // succCnt lets a consumer compare the number of passing disks against the
                    // number of "items" entries.
                    virtOVValue.addValue("succCnt", successCount);
                    mainPhysDiskVaue.ForEach(items =>
                    {
                        virtOVValue.addValue("items", items);
                    });

                    // Attached beside "phyDiskInfo" and "ovInfo". A failure in any section leaves
                    // result.State at Error.
                    result.addValue("virtDiskInfo", virtOVValue);
                }
                catch (Exception e)
                {
                    // Catches errors outside the per-row handlers, such as a failed overall status
                    // read or table walk. Groups already attached stay in the result.
                    log4.Error("Dell iDRAC RAID snmp process err", e);
                    result.State = ResultState.Error;
                    result.Message = "An unknown error occured during the execution of our Dell iDRAC raid check";
                   result.addValue("unknownErr", new ResultValue(state: ResultState.Error));                 
                   
                }
            }

            // Runs on every path, including the connectivity failures, so the collected lines
            // become the final message.
            result.Message = message.ToString();
            return result;

        }
    }

    /// <summary>
    /// Generic Foudnry Interger States - general exchangable types of interger values used by the device
    /// </summary>
    public enum GenericState
    {
        /// <summary>
        /// Read from the device as integers for both the overall status and component states. The
        /// names come only from this mapping.
        /// </summary>
        Other = 1,
        Unknown = 2,
        OK = 3,
        NonCritical = 4,
        Critical = 5,
        NonRecoverable = 6
    }

    public enum PhysicalDiskState
    {
        /// <summary>
        /// Values cast from the physical state column. Online, Ready and NonRaid are the healthy
        /// ones in the checks.
        /// </summary>
        Unknown = 1,
        Ready = 2,
        Online = 3,
        Foreign = 4,
        Offline = 5,
        Blocked = 6,
        Failed = 7,
        NonRaid = 8,
        Removed = 9

    }

    public enum PhysicalOperationalState
    {
        /// <summary>
        /// Shown in the message and stored as opState. It never affects pass or fail.
        /// </summary>
        NotApplicable = 1,
        Rebuild = 2,
        Clear = 3,
        CopyBack = 4

    }

    public enum PhysicalComponentState
    {
        /// <summary>
        /// Uses the same numbering as GenericState. Unknown, Other and Ok pass, NonCritical depends
        /// on the report level, and the rest fail.
        /// </summary>
        Other = 1,
        Unknown = 2,
        Ok = 3,
        NonCritical = 4,
        Critical = 5,
        NonRecoverable = 6
    }

    public enum PhysicalSpareState
    {
        /// <summary>
        /// Parsed from the spare state column for each physical disk.
        /// </summary>
        NotASpare = 1,
        Dedicated = 2,
        Global = 3
    }

    public enum VirtualDiskState
    {
        /// <summary>
        /// Only Online, value 2, passes the virtual disk state check.
        /// </summary>
        Unknown = 1,
        Online = 2,
        Failed = 3,
        Degraded = 4
    }

    public enum SeverityLevel
    {
        /// <summary>
        /// Set from the reportLevel parameter rather than read from the device. Critical makes
        /// NonCritical readings Info or passing instead of Error.
        /// </summary>
        NonCritical = 0,
        Critical = 1
    }

}
