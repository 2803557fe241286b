/*
 * Polls a Sophos email appliance over SNMP v2 and turns the readings into one Result: a readable
 * report in Message plus grouped status values. getSophosEmailStatus first checks that the device
 * answers a ping and an SNMP read, trying each twice with ten seconds between attempts. It then
 * reads the overview, hardware and performance values, each group in its own try block so that one
 * failing group does not stop the next. Numeric status codes are cast to SophosStatus and judged
 * by isStatusError, and any failure can only lower result.State to SystemError, never raise it
 * back. The report builder and the Result are shared by every step, and the same Result that was
 * passed in is returned.
 */
using System;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using System.Text;
using System.Net;
using System.Threading;

namespace QuaneVex.Agents.SophosEmailApplianceAgent
{
    /// <summary>
    /// Integer codes read from the device are cast straight to this enum; a code outside 0 to 4
    /// still casts and prints as its number.
    /// </summary>
    public enum SophosStatus
    {
        UNKNOWN = 0,
        DISABLED = 1,
        OK = 2,
        WARNING = 3,
        ERROR = 4
   }
    
    /// <summary>
    /// Holds only constant OIDs and a static logger; each getSophosEmailStatus call creates its own
    /// SNMP client and report.
    /// </summary>
    class SophosEmailFuncs
    {
        #region member
        /// <summary>
        /// The logger is keyed to the agent type, so these errors are logged under the agent's
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosEmailApplianceAgent));

        /// <summary>
        /// Scalar OIDs read below; each ends in .0, the SNMP instance suffix for a scalar object.
        /// </summary>
        private const string CLUSTER_STATUS = ".1.3.6.1.4.1.2604.2.1.1.1.0";

        private const string NODE_STATUS = ".1.3.6.1.4.1.2604.2.1.1.2.0";

        private const string REBOOT_STATUS = ".1.3.6.1.4.1.2604.2.1.1.3.0";

        private const string MAIL_CONN_STATUS = ".1.3.6.1.4.1.2604.2.1.1.4.0";

        private const string MAIL_DISK_USAGE_STATUS = ".1.3.6.1.4.1.2604.2.1.1.5.0";

        private const string MAIL_DISK_USAGE_QUARAN_STATUS = ".1.3.6.1.4.1.2604.2.1.1.6.0";

        private const string DELIVERY_QUEUE_STATUS = ".1.3.6.1.4.1.2604.2.1.1.8.0";

        private const string INCOMING_QUEUE_STATUS = ".1.3.6.1.4.1.2604.2.1.1.9.0";

        private const string PROCESS_STATUS = ".1.3.6.1.4.1.2604.2.1.1.16.0";

        private const string LICENSE_STATUS = ".1.3.6.1.4.1.2604.2.1.1.27.0";

        private const string SPX_QUEUE_STATUS = ".1.3.6.1.4.1.2604.2.1.1.30.0";

        private const string UPDGRADE_AVAILABLE = ".1.3.6.1.4.1.2604.2.1.1.22.0";

        private const string THREAT_DEF_DATE = ".1.3.6.1.4.1.2604.2.4.0 ";

        private const string MESSAGE_DELAY = ".1.3.6.1.4.1.2604.1.1.1.2.0";

        private const string MESSAGE_COUNT_IN_QUEUE = ".1.3.6.1.4.1.2604.1.1.1.5.0";

        /// <summary>
        /// Hardware OIDs; a reading of UNKNOWN for RAID or power supply is later taken to mean a
        /// virtual appliance.
        /// </summary>
        private const string RAID_STATUS = ".1.3.6.1.4.1.2604.3.6.0";
        private const string POWER_SUPPLY_STATUS = ".1.3.6.1.4.1.2604.3.16.0";
        private const string FAN_STATUS = ".1.3.6.1.4.1.2604.3.12.0";
        private const string RAM_STATUS = ".1.3.6.1.4.1.2604.3.5.0";

        #endregion

        #region USER FUNCTIONS

        /// <summary>
        /// gets all sophos email information from ip address
        /// </summary>
        public Result getSophosEmailStatus(string ip, string community,int maxMessageCountQueue, Result result)
        {
            // The measurement container is created only when the caller supplied none, so existing
            // measurements are kept and the message delay can be stored later.
            if (result.MeasurementValues == null)
                result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.Count);

            // The builder collects the whole report, including failure lines, and is copied to
            // result.Message only at the end.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Sophos Email Appliance Overview");
            builder.AppendLine("------------------------------------");

            SNMP tSnmp = new SNMP(SNMP.VERSION.V2);
            tSnmp.Timeout = 20;
            tSnmp.RetryCount = 3;
            
            #region test snmp
            // test snmp
            try
            {
                // passed starts true and is cleared only by a failed second attempt; retry records
                // that the first attempt failed or threw.
                bool passed = true;
                bool retry = false;
                try
                {
                    // A malformed ip makes IPAddress.Parse throw, which is handled like an offline
                    // device and fails again after the wait.
                    if (!tSnmp.isDeviceOnline(IPAddress.Parse(ip)))
                        retry = true;
                }
                catch (Exception)
                {
                    retry = true;
                }

                if (retry)
                {
                    // Waits ten seconds before the single second attempt, so an unreachable device
                    // delays the check by at least that long.
                    Thread.Sleep(10000);
                    try
                    {
                        if (!tSnmp.isDeviceOnline(IPAddress.Parse(ip)))
                            passed = false;
                    }
                    catch (Exception)
                    {
                        passed = false;
                    }
                }

                if (!passed)
                {
                    result.State = ResultState.SystemError;
                    builder.AppendLine("Appliance was not reachable ( ping failed twice )");

                    // appNotReachable marks this case, and the SNMP read test in the else branch
                    // is then skipped.
                    result.addValue("appNotReachable", new ResultValue(ResultState.SystemError));
                }
                else
                {
                    // Both flags are reset so that the SNMP test starts from the same state as the
                    // ping test.
                    retry = false;
                    passed = true;

                    try
                    {
                        // isPossible is tried only after the ping test passed, and its failure is
                        // reported as an SNMP init failure.
                        if (!tSnmp.isPossible(ip, community))
                            retry = true;
                    }
                    catch (Exception)
                    {
                        retry = true;
                    }

                    if (retry)
                    {
                        Thread.Sleep(10000);
                        try
                        {
                            if (!tSnmp.isPossible(ip, community))
                                passed = false;
                        }
                        catch (Exception)
                        {
                            passed = false;
                        }
                    }

                    // A second failure here still marks the whole check as SystemError, under the
                    // appNoSNMP key.
                    if (!passed)
                    {
                        result.State = ResultState.SystemError;
                        builder.AppendLine("Appliance snmp init failed ( no value could be received from the device )");

                        result.addValue("appNoSNMP", new ResultValue(ResultState.SystemError));
                    }
                }
            }
            catch (Exception e)
            {
                // An exception outside the guarded calls is reported the same way as a failed SNMP
                // read.
                log4.Error("Sophos Email App, init snmp", e);

                result.State = ResultState.SystemError;
                builder.AppendLine("Appliance snmp init failed ( no value could be received from the device )");

                result.addValue("appNoSNMP", new ResultValue(ResultState.SystemError));
            }
            #endregion

            // The device checks run only if the state passed in is still OK; a reachability
            // failure above set SystemError, so control goes straight to writing the message.
            // Example: the ping fails twice, so the report holds only the header and the
            // unreachable line.
            if (result.State == ResultState.OK)
            {
                #region check overview
                // check overview
                try
                {
                    // get values
                    SophosStatus cls = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, CLUSTER_STATUS, community)));
                    // All nine values are read before any is judged, so one unreadable or
                    // non-numeric reply throws into the catch and no overview lines or values are
                    // recorded.
                    SophosStatus node = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, NODE_STATUS, community)));
                    int reboot = Int32.Parse(tSnmp.getSNMPValue(ip, REBOOT_STATUS, community));
                    SophosStatus conn = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, MAIL_CONN_STATUS, community)));
                    SophosStatus disk = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, MAIL_DISK_USAGE_STATUS, community)));
                    SophosStatus quarent = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, MAIL_DISK_USAGE_QUARAN_STATUS, community)));
                    SophosStatus deliveryQueue = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, DELIVERY_QUEUE_STATUS, community)));
                    SophosStatus incomingQueue = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, INCOMING_QUEUE_STATUS, community)));
                    SophosStatus availableUpgrade = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, UPDGRADE_AVAILABLE, community)));
                    // The threat date stays a string here and is parsed separately below, so a bad
                    // date does not abort the overview.
                    string threatDate = tSnmp.getSNMPValue(ip, THREAT_DEF_DATE, community);

                    // overview collects a verdict and the raw status name for each item, and it is
                    // attached to the result only if every read above succeeded.
                    ResultValue overview = new ResultValue(ResultState.Info);

                    // put this information in the results
                    if (isStatusError(cls))
                    {
                        // Each item adds a State entry with the verdict and a plain entry with the
                        // status name, and an error also lowers the whole result to SystemError.
                        // Example: a cluster code of 3 casts to WARNING, so the line reads
                        // --ERROR: ClusterNode has state WARNING.
                        builder.AppendLine("--ERROR: ClusterNode has state " + cls.ToString());

                        result.State = ResultState.SystemError;
                        overview.addValue("clusterState", ResultState.SystemError);
                    }
                    else
                    {
                        // UNKNOWN and DISABLED also land here and are reported as OK lines.
                        builder.AppendLine("--OK: ClusterNode has state " + cls.ToString());
                        overview.addValue("clusterState", ResultState.OK);
                        
                    }
                    overview.addValue("cluster", cls.ToString());

                    if (isStatusError(node))
                    {
                        builder.AppendLine("--ERROR: Node has state " + node.ToString());

                        result.State = ResultState.SystemError;
                        overview.addValue("nodeState", ResultState.SystemError);
                    }
                    else
                    {
                        builder.AppendLine("--OK: Node has state " + node.ToString());
                        overview.addValue("nodeState", ResultState.OK);
                    }
                    overview.addValue("node", node.ToString());

                    if (isStatusError(conn))
                    {
                        builder.AppendLine("--ERROR: Mail-Connection has state " + conn.ToString());
                        
                        result.State = ResultState.SystemError;
                        overview.addValue("mailConnState", ResultState.SystemError);
                    }
                    else
                    {
                        builder.AppendLine("--OK: Mail-Connection has state " + conn.ToString());
                        
                        overview.addValue("mailConnState", ResultState.OK);
                    }
                    overview.addValue("mailConn", conn.ToString());

                    if (isStatusError(disk))
                    {
                        builder.AppendLine("--ERROR: Mail-Disk-Usage has state " + disk.ToString());
                        
                        result.State = ResultState.SystemError;
                        overview.addValue("mailDiskState", ResultState.SystemError);
                    }
                    else
                    {
                        builder.AppendLine("--OK: Mail-Disk-Usage has state " + disk.ToString());
                        
                        overview.addValue("mailDiskState", ResultState.OK);
                    }
                    overview.addValue("mailDisk", disk.ToString());

                    if (isStatusError(quarent))
                    {
                        builder.AppendLine("--ERROR: Mail-Disk-Quaran-Usage has state " + quarent.ToString());
                        
                        result.State = ResultState.SystemError;
                        overview.addValue("mailDisQState", ResultState.SystemError);
                    }
                    else
                    {
                        builder.AppendLine("--OK: Mail-Disk-Quaran-Usage has state " + quarent.ToString());
                        
                        overview.addValue("mailDisQState", ResultState.OK);
                    }
                    overview.addValue("mailDisQ", quarent.ToString());

                    if (isStatusError(deliveryQueue))
                    {
                        builder.AppendLine("--ERROR: Delivery-Queue has state " + deliveryQueue.ToString());
                        
                        result.State = ResultState.SystemError;
                        overview.addValue("deliQState", ResultState.SystemError);
                    }
                    else
                    {
                        builder.AppendLine("--OK: Delivery-Queue has state " + deliveryQueue.ToString());
                        
                        overview.addValue("deliQState", ResultState.OK);
                    }
                    overview.addValue("deliQ", deliveryQueue.ToString());

                    if (isStatusError(incomingQueue))
                    {
                        builder.AppendLine("--ERROR: Incoming-Queue has state " + incomingQueue.ToString());
                        
                        result.State = ResultState.SystemError;
                        overview.addValue("incQState", ResultState.SystemError);
                    }
                    else
                    {
                        builder.AppendLine("--OK: Incoming-Queue has state " + incomingQueue.ToString());
                        
                        overview.addValue("incQState", ResultState.OK);
                    }
                    overview.addValue("incQ", incomingQueue.ToString());

                    // MinValue is kept when the text cannot be parsed, and it is older than any
                    // cutoff, so an unreadable date is reported as too old.
                    DateTime threatDateTime = DateTime.MinValue;
                    try
                    {
                        // DateTime.Parse uses the current culture, so the date format sent by the
                        // device must be one the agent's culture accepts.
                        threatDateTime = DateTime.Parse(threatDate);
                    }
                    catch (Exception)
                    {
                    }

                    // Patterns older than two days count as an error. Example: a date three days
                    // back is below Now minus two days, so the ERROR branch runs; a date one day
                    // back passes.
                    if (threatDateTime < DateTime.Now.AddDays(-2))
                    {
                        builder.AppendLine("--ERROR: Patterns are too old ( from " + threatDateTime.ToString() + " )");
                        
                        result.State = ResultState.SystemError;
                        overview.addValue("threatState", ResultState.SystemError);
                    }
                    else
                    {
                        builder.AppendLine("--OK: Patterns are current ( from " + threatDateTime.ToString() + " )");
                        
                        overview.addValue("threatState", ResultState.OK);
                    }
                    overview.addValue("threat", threatDateTime.ToString());

                    // An available upgrade is flagged in the overview and the report but leaves
                    // result.State unchanged; DISABLED, OK and UNKNOWN add nothing at all.
                    if (availableUpgrade == SophosStatus.ERROR ||
                        availableUpgrade == SophosStatus.WARNING)
                    {
                        overview.addValue("uprgAvail", new ResultValue(ResultState.SystemError));
                        builder.AppendLine("--ERROR: an firmware upgrade is available!");
                    }
                    
                    // add overview
                    result.addValue("overview", overview);
                }
                catch (Exception e)
                {
                    // Any failed read or parse in the overview lands here, and the hardware and
                    // performance groups still run afterwards.
                    log4.Error("Sophos Email App, overview failed", e);

                    result.State = ResultState.SystemError;
                    builder.AppendLine("No Overview information available");
                    result.addValue("ovErr", new ResultValue(ResultState.SystemError));
                }
                #endregion

                #region check hardware
                // check hardware
                try
                {
                    // The blank line and heading are written before the reads, so they stay in the
                    // report even when the hardware block fails.
                    builder.AppendLine();
                    builder.AppendLine("Hardware Information");

                    // get values
                    SophosStatus raid = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, RAID_STATUS, community)));
                    // All four readings are taken before the virtual check, so an unreadable fan
                    // or memory value fails the hardware block even on a virtual appliance.
                    SophosStatus powerSupply = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, POWER_SUPPLY_STATUS, community)));
                    SophosStatus fan = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, FAN_STATUS, community)));
                    SophosStatus ram = (SophosStatus)(Int32.Parse(tSnmp.getSNMPValue(ip, RAM_STATUS, community)));
                    
                    // UNKNOWN for RAID or power supply is treated as a virtual appliance: no
                    // hardware verdicts are given and only an Info entry is added. Fan and memory
                    // alone do not trigger this.
                    if (raid != SophosStatus.UNKNOWN &&
                        powerSupply != SophosStatus.UNKNOWN)
                    {

                        // hardView follows the same verdict-plus-name pattern as the overview and
                        // is added to the result only after all four items are judged.
                        ResultValue hardView = new ResultValue(ResultState.Info);
                        
                        // put this information in the results
                        if (isStatusError(raid))
                        {
                            builder.AppendLine("--ERROR: Raid has state " + raid.ToString());

                            // A single hardware error is enough to turn the whole check into
                            // SystemError.
                            result.State = ResultState.SystemError;
                            hardView.addValue("raidState", ResultState.SystemError);
                        }
                        else
                        {
                            builder.AppendLine("--OK: Raid has state " + raid.ToString());
                            
                            hardView.addValue("raidState", ResultState.OK);
                        }
                        hardView.addValue("raid", raid.ToString());

                        if (isStatusError(powerSupply))
                        {
                            builder.AppendLine("--ERROR: Power has state " + powerSupply.ToString());

                            result.State = ResultState.SystemError;
                            hardView.addValue("pwrState", ResultState.SystemError);
                        }
                        else
                        {
                            builder.AppendLine("--OK: Power has state " + powerSupply.ToString());
                            
                            hardView.addValue("pwrState", ResultState.OK);
                        }
                        hardView.addValue("pwr", powerSupply.ToString());
                        
                        if (isStatusError(fan))
                        {
                            builder.AppendLine("--ERROR: Fan has state " + fan.ToString());

                            result.State = ResultState.SystemError;
                            hardView.addValue("fanState", ResultState.SystemError);
                        }
                        else
                        {
                            builder.AppendLine("--OK: Fan has state " + fan.ToString());
                            
                            hardView.addValue("fanState", ResultState.OK);
                        }
                        hardView.addValue("fan", fan.ToString());

                        if (isStatusError(ram))
                        {
                            builder.AppendLine("--ERROR: Memory has state " + ram.ToString());

                            result.State = ResultState.SystemError;
                            hardView.addValue("memState", ResultState.SystemError);
                        }
                        else
                        {
                            builder.AppendLine("--OK: Memory has state " + ram.ToString());
                            
                            hardView.addValue("memState", ResultState.OK);
                        }
                        hardView.addValue("mem", ram.ToString());
                        
                        result.addValue("hardView", hardView);
                    }
                    else
                    {
                        builder.AppendLine("--virtual environment, no info available");
                        // The Info entry leaves result.State unchanged, so a virtual appliance can
                        // still finish OK.
                        result.addValue("noHardVirt", new ResultValue(ResultState.Info));
                    }
                }
                catch (Exception e)
                {
                    // Reached on a failed read or parse of any of the four hardware values.
                    log4.Error("Sophos Email App, hard failed", e);

                    result.State = ResultState.SystemError;
                    builder.AppendLine("No hardware information available");
                    result.addValue("hardErr", new ResultValue(ResultState.SystemError));
                }
                #endregion

                #region check performance
                // check performance
                try
                {
                    // The delay and the count each have their own try block, so one missing value
                    // does not hide the other.
                    builder.AppendLine();
                    builder.AppendLine("Performance Information");
                    ResultValue perfView = new ResultValue(ResultState.Info);

                    // message delay
                    try
                    {
                        // A missing or non-numeric delay is ignored without trace: no line,
                        // measurement or error is added.
                        int msgDelay = Int32.Parse(tSnmp.getSNMPValue(ip, MESSAGE_DELAY, community));

                        // The delay is also stored as a numeric measurement, the only measurement
                        // this check records.
                        result.MeasurementValues.setValue("MSG delay (ms)", Convert.ToDouble(msgDelay));

                        builder.AppendLine("--Message delay: " + msgDelay + " ms");
                        perfView.addValue("msgDel", msgDelay);
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        int msgCount = Int32.Parse(tSnmp.getSNMPValue(ip, MESSAGE_COUNT_IN_QUEUE, community));
                        // The count must exceed the limit to fail. Example: with the default limit
                        // of 50, a count of 50 is OK and 51 is an error.
                        if (msgCount > maxMessageCountQueue)
                        {
                            builder.AppendLine("--ERROR: Message count in the queue is too high: " + msgCount);

                            result.State = ResultState.SystemError;
                            perfView.addValue("msgCState", ResultState.SystemError);
                        }
                        else
                        {
                            builder.AppendLine("--OK: Message count in the queue is : " + msgCount);
                            perfView.addValue("msgCState", ResultState.OK);
                        }
                        perfView.addValue("msgC", msgCount);
                    }
                    catch (Exception)
                    {
                        // An unreadable count is downgraded to Info and leaves result.State
                        // unchanged.
                        perfView.addValue("msgCState", ResultState.Info);
                        perfView.addValue("msgC", "N/A");
                        builder.AppendLine("--INFO: Message count not available");
                    }
                }
                catch (Exception e)
                {
                    // Both inner reads catch their own errors, so this handler sees only failures
                    // from building the section itself.
                    log4.Error("Sophos Email App, perf failed", e);

                    result.State = ResultState.SystemError;
                    builder.AppendLine("--INFO: No performance information available");
                    result.addValue("perfErr", new ResultValue(ResultState.SystemError));
                }
                #endregion
            }

            // The message is written on every path, including when the reachability tests failed
            // and no device values were read.
            result.Message = builder.ToString();
            return result;
        }


        #endregion

        #region private functions
        /// <summary>
        /// checks if status is error
        /// </summary>
        private bool isStatusError(SophosStatus state)
        {
            // Only WARNING, ERROR and codes outside the enum count as errors. Example: 0 (UNKNOWN)
            // and 1 (DISABLED) pass, 3 (WARNING) fails, and an undefined 7 also fails because it
            // matches none of the three.
            if (state == SophosStatus.UNKNOWN ||
                state == SophosStatus.OK ||
                state == SophosStatus.DISABLED)
                return false;
            else
                return true;
        }
        #endregion
    }
}
