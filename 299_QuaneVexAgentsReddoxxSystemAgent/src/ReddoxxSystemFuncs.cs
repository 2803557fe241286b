/*
 * Polls a mail appliance over SNMP and turns its CPU, memory, disk and message-queue readings into
 * one Result: a state, named ResultValue groups, chart measurements and a text report.
 * getNewReddoxxSystemInfo reads the R2034 counters and the storage volume table, while
 * getReddoxxSystemInfo reads the older session and queue counters; both follow the same steps.
 * Each first checks that the device answers a ping and then a basic SNMP request, and retries
 * either check once after ten seconds. The readings run only if the passed-in result still has
 * state OK after that. Each reading is compared against a fixed limit or a caller-given one, every
 * breach is recorded as a named state and as a report line, and the report text is written back to
 * the same result that is returned.
 */
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.ReddoxxSystemAgent
{
    /// <summary>
    /// Holds no instance state; each call builds its own SNMP client and StringBuilder, so calls
    /// share only the static logger and the constant OIDs and column numbers below.
    /// </summary>
    class ReddoxxSystemFuncs
    {
        /// <summary>
        /// The logger is created for the ReddoxxSystemAgent type, not for this class, so entries
        /// written here appear under that type's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ReddoxxSystemAgent));

        // SNMP OIDs needed
        private const String CPU_LOAD_FIVE_MINUTE = ".1.3.6.1.4.1.2021.10.1.3.2";
        /// <summary>
        /// Read only by getNewReddoxxSystemInfo, which divides the load average by this count; the
        /// older method never reads a core count.
        /// </summary>
        private const String CPU_CORE_COUNT = ".1.3.6.1.4.1.2021.11.67.0";
        /// <summary>
        /// Parsed with Int32.Parse in both methods; the newer method divides it by 1024 for its MB
        /// figures, while the older one prints the raw number with an MB label.
        /// </summary>
        private const String TOTAL_RAM_ON_MACHINE = ".1.3.6.1.4.1.2021.4.5.0";
        private const String TOTAL_USED_RAM = ".1.3.6.1.4.1.2021.4.6.0";
        private const String SYSTEM_DATA_USAGE_PERCENT = ".1.3.6.1.4.1.2021.9.1.9.1"; // 96 percent rule! 100 is not possible
        private const String SYSTEM_DATA_USAGE_PERCENT_TABLE = ".1.3.6.1.4.1.2021.9";  // 96 percent rule! 100 is not possible
        /// <summary>
        /// This and the next three OIDs are read only by getReddoxxSystemInfo; each is parsed as an
        /// int and compared against one of its max parameters.
        /// </summary>
        private const String VALIDATOR_SESSIONS = ".1.3.6.1.4.1.31581.3.1";
        private const String SMTP_SESSIONS = ".1.3.6.1.4.1.31581.1.4";
        private const String VALIDATOR_QUEUE_LENGTH = ".1.3.6.1.4.1.31581.3.2";
        private const String SMTP_CLIENT_QUEUE_LENGTH = ".1.3.6.1.4.1.31581.2.5";

        // new OIDS from R2034 with version 16.3
        private const String R2034_SMTP_MSG_REC_IN = ".1.3.6.1.4.1.31581.22.1.3";
        /// <summary>
        /// Together with the R2034_ constant just above, this group is read only by
        /// getNewReddoxxSystemInfo; the constants from R2034_SMTP_RECV_CONN_IN on are optional
        /// there, and a failed read of them is ignored.
        /// </summary>
        private const String R2034_SMTP_MSG_REC_OUT = ".1.3.6.1.4.1.31581.22.1.4";
        private const String R2034_MSG_FOR_PROC = ".1.3.6.1.4.1.31581.22.3.1";
        private const String R2034_MSG_FOR_DEL = ".1.3.6.1.4.1.31581.22.3.2";
        private const String R2034_ARCH_QUEUE_LENGTH = ".1.3.6.1.4.1.31581.22.4.1";
        private const String R2034_SMTP_RECV_CONN_IN = ".1.3.6.1.4.1.31581.22.1.1";
        private const String R2034_SMTP_RECV_CONN_OUT = ".1.3.6.1.4.1.31581.22.1.2";
        private const String R2034_MSG_IP_BLACKLIST = ".1.3.6.1.4.1.31581.22.1.8";
        private const String R2034_MSG_SPF_REJECT = ".1.3.6.1.4.1.31581.22.1.10";
        private const String R2034_VALID_DKIM_SIGN = ".1.3.6.1.4.1.31581.22.1.11";
        private const String R2034_INVALID_DKIM_SIGN = ".1.3.6.1.4.1.31581.22.1.12";
        private const String R2034_SMTP_SEND_MSG_IN = ".1.3.6.1.4.1.31581.22.2.3";
        private const string R2034_SMTP_SEND_MSG_OUT = ".1.3.6.1.4.1.31581.22.2.4";


        // columns for usage table 
        static int VOLPATH = 2;
        /// <summary>
        /// These column numbers are 1-based, as in the table's column list; the loop subtracts 1 to
        /// index the zero-based Variable array, so VOLPATH 2 reads array column 1.
        /// </summary>
        static int TOTAL_DISK_CAPACITY = 6; // not in byte 25000
        /// <summary>
        /// Used with the total column only as a ratio, so the unit cancels out of the percentage.
        /// </summary>
        static int AVAIL_DISK_CAPACITY = 7; // not in byte 25000

        /// <summary>
        /// Gets the current status of the R2034 Exchange system
        /// </summary>
        /// <param name="ip">The ip to try to connect with snmp</param>
        /// <param name="community">The community of the device</param>
        /// <param name="alertLevel">The alert level (warning or error)</param>
        /// <param name="maxSMTPIn">The max SMTP in messages before error</param>
        /// <param name="maxSMTPOut">The max SMTP out messages before error</param>
        /// <param name="maxMsgDel">The max number of messages waiting for delivery until error</param>
        /// <param name="maxMsgProc">The max number of messages waiting for processing until error</param>
        /// <param name="maxArchQLength">The max archive queue length until an error happens</param>
        /// <param name="maxStorageLoad">The max storage usage in percent (-1 ignores the check!)</param>
        /// <param name="result">The interanl result (will be created by MyQuaneVex)</param>
        /// <returns>The result with all finished sensor values</returns>
        public Result getNewReddoxxSystemInfo(string ip, string community, string alertLevel, int maxSMTPIn, int maxSMTPOut, int maxMsgDel, int maxMsgProc, int maxArchQLength, int maxStorageLoad, Result result)
        {

            // The report is built up through the whole method and copied to result.Message only at
            // the end, so every exit path, including caught failures, still delivers the lines
            // gathered so far.
            StringBuilder message = new StringBuilder();
            message.AppendLine("Reddoxx System Overview");
            message.AppendLine("-------------------------------------");

            // Declared outside the try so the reading block can use them; if setup throws before
            // they are set, result.State is already ERROR and that block is skipped.
            IPAddress ipadress = null;
            SNMP snmp = null;
            try
            {
                // using only SMNP v2c!
                snmp = new SNMP(1);
                // Each request waits up to 25 seconds and may be retried three times, so an
                // unresponsive device makes every one of the many sequential reads below slow.
                snmp.Timeout = 25000;
                snmp.RetryCount = 3;
                // The host name is resolved once and the IPAddress is reused for the ping and the
                // value reads, while isPossible below gets the raw ip string.
                ipadress = SNMP.getIPFromHostName(ip);

                // Check ping first!
                if (!snmp.isDeviceOnline(ipadress))
                {
                    // The ten second pause gives a briefly unreachable device a second chance; a
                    // second failure only marks the result and does not skip the SNMP check that
                    // follows.
                    System.Threading.Thread.Sleep(10000);
                    // try again - a 2 try solution will remove annoying restarts of the core agent with "No network available" error..
                    if (!snmp.isDeviceOnline(ipadress))
                    {
                        message.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }

                // then check simplest snmp check..
                if (!snmp.isPossible(ip, community))
                {
                    // This check runs even when the ping failed, so an offline device costs a
                    // second wait here and can record both pingFail and snmpFail.
                    System.Threading.Thread.Sleep(10000);
                    // try again - a 2 try solution will remove annoying restarts of the core agent with "No network available" error..
                    if (!snmp.isPossible(ip, community))
                    {
                        message.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }

                // Created only when the caller passed none; the readings below write into it by
                // name with setValue.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.OTHER);
                }

            }
            catch (Exception ex)
            {
                // Any exception during setup lands here and marks the result ERROR, which skips
                // the whole reading block below.
                log4.Error("Reddoxx System Health, init funcs, R2034 ", ex);
                message.AppendLine("An unknown error occured during the initalisation of our Reddoxx system health!");
                result.State = ResultState.ERROR;
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            // Readings run only while the state is still OK, so a result passed in with any other
            // state, or marked by the checks above, gets no readings and keeps only the setup
            // messages.
            if (result.State == ResultState.OK)
            {
                try
                {

                    // Counts only system-level breaches (CPU, RAM, system disk) for the
                    // alert-level rule further down; queue and storage breaches never add to it.
                    int errors = 0;

                    // SYSTEM INFORMATION

                    // CPU load
                    // gets load average  in the last 5 minutes. architecture need not be normalised and thus load average of 4 on single-processor system or 2 on dual is equal 
                    // to 100% resource utilisation.
                    String cpuLoadValue = snmp.getSNMPValue(ipadress, CPU_LOAD_FIVE_MINUTE, community);
                    String cpuCoreCountValue = snmp.getSNMPValue(ipadress, CPU_CORE_COUNT, community);
                    String totalRamValue = snmp.getSNMPValue(ipadress, TOTAL_RAM_ON_MACHINE, community);
                    String usedRamValue = snmp.getSNMPValue(ipadress, TOTAL_USED_RAM, community);

                    log4.Debug("Load Raw:" + cpuLoadValue);
                    double cpuUsagePerc = -1;
                    double cpuLoadBase = -1;
                    int cpuCount = -1;
                    try
                    {
                        // If parsing fails the load stays -1, so both percentages below come out
                        // negative and the CPU check always reports OK.
                        cpuUsagePerc = DoubleParser.parseDouble(cpuLoadValue);
                    }
                    catch (Exception)
                    {
                        log4.Debug("Could not parse CPU Value: " + cpuLoadValue);
                        cpuUsagePerc = -1;
                    }

                    try
                    {
                        // An unparsable core count falls back to 1, so the load is then treated as
                        // a single-core figure; a parsed 0 divides in double arithmetic, so a
                        // positive load becomes infinity, which the cap below turns into 100.
                        cpuCount = Int32.Parse(cpuCoreCountValue);
                    }
                    catch (Exception)
                    {
                        log4.Debug("Could not parse CPU Core count: " + cpuCoreCountValue);
                        cpuCount = 1;
                    }
                    log4.Debug("CPU parsed: " + cpuUsagePerc.ToString());
                    log4.Debug("CPU count parsed: " + cpuCount.ToString());

                    // cpuLoadBase keeps the load as a percentage of one core without dividing by
                    // cores: a load of 3.0 gives 300, and it is stored as cpuLoad with no cap.
                    cpuLoadBase = Math.Round(cpuUsagePerc, 2);
                    cpuLoadBase = cpuLoadBase * 100;

                    // Per-core utilisation: load 3.0 on 4 cores gives 3.0 / 4 = 0.75, times 100 =
                    // 75; the same load on 2 cores gives 150, which the cap below turns into 100.
                    cpuUsagePerc = Math.Round(cpuUsagePerc / cpuCount, 2);
                    cpuUsagePerc = cpuUsagePerc * 100;

                    // some override because the base is 1  per core and 100% results in one thread fully working..
                    if (cpuUsagePerc > 100)
                    {
                        cpuUsagePerc = 100;
                    }

                    log4.Debug("Final CPU: " + cpuUsagePerc.ToString());
                    // The chart gets the capped per-core percentage, never the raw cpuLoadBase.
                    result.MeasurementValues.setValue("Load 5Minute", cpuUsagePerc);

                    // Memory Usage Calculation
                    int totalRam = -1;
                    int totalUsed = -1;
                    double totalRamMb = -1;
                    double totalUsedMb = -1;
                    try
                    {
                        // Int32.Parse throws on text that is not a number and on values above
                        // Int32.MaxValue; either case resets both totals to -1.
                        totalRam = Int32.Parse(totalRamValue);
                        totalUsed = Int32.Parse(usedRamValue);
                        // Dividing by 1024 gives the MB figures shown in the report: 8388608 total
                        // and 4194304 used give 8192 and 4096. If either parse fails, both MB
                        // values stay -1.
                        totalRamMb = totalRam / 1024f;
                        totalUsedMb = totalUsed / 1024f;
                    }
                    catch (Exception)
                    {
                        log4.Debug("Could not parse RAM Values: " + cpuLoadValue);
                        totalRam = -1;
                        totalUsed = -1;
                    }

                    // With the numbers above this is 4194304 / 8388608 × 100 = 50.0. After a parse
                    // failure both totals are -1, the quotient is 1 and usage is 100, which
                    // reports a RAM error. A total of 0 yields NaN or infinity from double
                    // division instead of throwing.
                    double usage = ((double)totalUsed / (double)totalRam) * 100;
                    usage = Math.Round(usage, 1);
                    result.MeasurementValues.setValue("RAM Usage", usage);

                    // Gathers the per-check states and values of the system block; its own state
                    // stays INFORMATION, and summaryState carries the verdict.
                    ResultValue sysInfo = new ResultValue(ResultState.INFORMATION);

                    // Only values above 90 count as a breach, so exactly 90 percent is still OK.
                    if (cpuUsagePerc > 90)
                    {
                        errors++;
                        message.AppendLine("--ERROR: CPU load (average last 5 minutes) is " + cpuUsagePerc.ToString() + "%");
                        sysInfo.addValue("cpuState", ResultState.ERROR);
                    }
                    else
                    {
                        message.AppendLine("--OK: CPU load (average last 5 minutes) is " + cpuUsagePerc.ToString() + "%");
                        sysInfo.addValue("cpuState", ResultState.OK);
                    }

                    // Despite the suffix, the number itself is stored here and under the other
                    // keys ending in StateStr; only ramUsedMB and ramTotalMB are stored as
                    // formatted strings.
                    sysInfo.addValue("cpuStateStr", cpuUsagePerc);

                    sysInfo.addValue("cpuLoad", cpuLoadBase);
                    sysInfo.addValue("cpuCount", cpuCount);

                    if (usage > 90)
                    {
                        errors++;
                        message.AppendLine("--ERROR: RAM usage is " + usage.ToString() + "% ( " + totalUsedMb.ToString("0.##") + " of " + totalRamMb.ToString("0.##") + "MB )");
                        sysInfo.addValue("ramState", ResultState.ERROR);
                    }
                    else
                    {
                        message.AppendLine("--OK: RAM usage is " + usage.ToString() + "% ( " + totalUsedMb.ToString("0.##") + " of " + totalRamMb.ToString("0.##") + "MB )");
                        sysInfo.addValue("ramState", ResultState.OK);
                    }

                    sysInfo.addValue("ramStateStr", usage);
                    // The format 0.## keeps at most two decimals and drops trailing zeros, so
                    // 4096.0 is stored as "4096".
                    sysInfo.addValue("ramUsedMB", totalUsedMb.ToString("0.##"));
                    sysInfo.addValue("ramTotalMB", totalRamMb.ToString("0.##"));

                    // System and Data file system usage (Default is 96%, because 100% is never possible according to their forum)
                    double systemDisk = double.Parse(snmp.getSNMPValue(ipadress, SYSTEM_DATA_USAGE_PERCENT, community));
                    // The value is parsed in the current culture with no local catch, so an
                    // unreadable value ends all remaining readings through the outer catch. The
                    // limit is fixed at 96 here and at 90 in the older method, and values up to
                    // and including 96 pass.
                    if (systemDisk > 96)
                    {
                        errors++;
                        message.AppendLine("--ERROR: Disk (System+Data) Usage is " + systemDisk.ToString() + "%");
                        sysInfo.addValue("diskState", ResultState.ERROR);
                    }
                    else
                    {
                        message.AppendLine("--OK: Disk (System+Data) Usage is " + systemDisk.ToString() + "%");
                        sysInfo.addValue("diskState", ResultState.OK);
                    }
                    // add system and data disk measurement values!
                    result.MeasurementValues.setValue("System+Data Usage", systemDisk);

                    sysInfo.addValue("diskStateStr", systemDisk);

                    // With alertLevel "warning" in any letter case, one breach is enough; any
                    // other level needs two. For example, only CPU at 95 with level "error" gives
                    // errors = 1, so summaryState stays OK and result.State is left alone.
                    // alertLevel is read only once errors reaches 1, so a null level fails only
                    // then, through the outer catch.
                    if ((errors >= 1 && alertLevel.ToLower() == "warning") || (errors >= 2))
                    {
                        result.State = ResultState.ERROR;
                        sysInfo.addValue("summaryState", ResultState.ERROR);
                    }
                    else
                    {
                        sysInfo.addValue("summaryState", ResultState.OK);
                    }
                    result.addValue("sysInfo", sysInfo);

                    message.AppendLine();
                    message.AppendLine("System Data Disk Usage");
                    message.AppendLine("-------------------------------");


                    // Disk Usage of the storage file systems
                    Lextm.SharpSnmpLib.Variable[,] t1 = null;
                    // The table comes back as rows by columns; each row is one volume, read with
                    // the 1-based column constants minus one.
                    t1 = snmp.getSNMPTable(ipadress, SYSTEM_DATA_USAGE_PERCENT_TABLE, community);
                    int rows = t1.GetLength(0);

                    // GetLength(0) is the row count; with zero rows the whole storage block,
                    // including the diskUsage value, is left out of the result.
                    if (rows > 0)
                    {
                        List<ResultValue> resultValues = new List<ResultValue>();
                        // Counts storage volumes that passed or were left unchecked; afterwards it
                        // is compared with the list length to pick the overall disk state.
                        int diskGood = 0;
                        for (int index = 0; index < rows; index++)
                        {
                            // columns: 1 = index, 2 = volpath, 3 = volname, 4 = ondev, 5 = status, 6 = total, 7 = free, 8 = used , 9 = percentage
                            string vol = t1[index, (VOLPATH - 1)].Data.ToString(); // virtual path and device - e.g. | /root / /dev/mapper/VolGroup-lv_root 
                            // Both capacities are parsed as int with no local catch, so a value
                            // that is not a number or too large ends the readings through the
                            // outer catch.
                            int availCapicity = Int32.Parse(t1[index, (AVAIL_DISK_CAPACITY - 1)].Data.ToString());
                            int totalCapacity = Int32.Parse(t1[index, (TOTAL_DISK_CAPACITY - 1)].Data.ToString());
                            // Used percent from the free ratio: 25000 available of 100000 total
                            // gives 0.25, rounded to four places, times 100 = 25, so usage is 75.
                            // A total of 0 yields NaN or infinity rather than an exception.
                            double resUsageFull = 100 - (Math.Round((double)availCapicity / totalCapacity, 4) * 100);

                            // Only volumes whose path contains /mnt/storage are checked; every
                            // other row is skipped and leaves no trace in the result.
                            if (vol.Contains("/mnt/storage"))
                            {
                                ResultValue actDiskValue = null;
                                // A limit of 0 or below switches the check off, -1 included; such
                                // volumes are stored as INFORMATION and still count as good.
                                if (maxStorageLoad > 0)
                                {

                                    // The comparison is strictly greater: with a limit of 80, 80.0
                                    // is OK and 80.01 is an error.
                                    if (resUsageFull > maxStorageLoad)
                                    {
                                        actDiskValue = new ResultValue(ResultState.ERROR);
                                        actDiskValue.addValue("usageState", ResultState.ERROR);
                                        message.AppendLine("--ERROR: Usage for " + vol + "too high");
                                    }
                                    else
                                    {
                                        actDiskValue = new ResultValue(ResultState.OK);
                                        diskGood++;
                                        actDiskValue.addValue("usageState", ResultState.OK);
                                        message.AppendLine("--OK: Usage for " + vol + "is OK");
                                    }
                                }
                                else
                                {
                                    actDiskValue = new ResultValue(ResultState.INFORMATION);
                                    diskGood++;
                                    actDiskValue.addValue("usageState", ResultState.INFORMATION);
                                    message.AppendLine("--INFORMATION: Usage for " + vol + "is OK");
                                }

                                actDiskValue.addValue("path", vol);
                                actDiskValue.addValue("usagePerc", resUsageFull);
                                resultValues.Add(actDiskValue);
                            }
                        }

                        // only add if both results have been found or at least one of them...
                        if (resultValues.Count > 0)
                        {
                            ResultValue usageOOValue = null;

                            // The overall disk value is OK only when every matched volume passed;
                            // one failed volume makes both it and result.State ERROR, whatever
                            // alertLevel says.
                            if (diskGood == resultValues.Count)
                            {
                                usageOOValue = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                usageOOValue = new ResultValue(ResultState.ERROR);
                                result.State = ResultState.ERROR;
                            }

                            // mandatory that res[key] is used for access in MSE event assembly - because it uses a Dictionary, not a hashtable!!! (so not usable)
                            resultValues.ForEach(value => usageOOValue.addValue("items", value));
                            // succCnt records how many of the added items passed or were
                            // unchecked.
                            usageOOValue.addValue("succCnt", diskGood);
                            result.addValue("diskUsage", usageOOValue);
                        }

                    }

                    // MESSAGE STATISTICS

                    message.AppendLine();
                    message.AppendLine("Message Statistics");
                    message.AppendLine("-------------------------------");


                    // Total number of messages received via SMTP
                    int smtpMsgRecInCnt = 0;
                    // Only this first counter has a fallback: any failure to read or parse it
                    // records 0. The four reads below have none, so one failure skips every later
                    // message check through the outer catch, while sysInfo and diskUsage stay in
                    // the result.
                    try
                    {
                        smtpMsgRecInCnt = int.Parse(snmp.getSNMPValue(ipadress, R2034_SMTP_MSG_REC_IN, community));
                    }
                    catch (Exception)
                    {
                        smtpMsgRecInCnt = 0;
                    }
                    int smtpMsgRecOutCnt = int.Parse(snmp.getSNMPValue(ipadress, R2034_SMTP_MSG_REC_OUT, community));

                    // Messages waiting for processing
                    int msgsWaitingForProcCnt = int.Parse(snmp.getSNMPValue(ipadress, R2034_MSG_FOR_PROC, community));
                    // Messages waiting for delivery
                    int msgsWaitingForDelCnt = int.Parse(snmp.getSNMPValue(ipadress, R2034_MSG_FOR_DEL, community));
                    // Archive queue length
                    int archiveQueueLengthCnt = int.Parse(snmp.getSNMPValue(ipadress, R2034_ARCH_QUEUE_LENGTH, community));

                    // All five counters are stored as measurements before any limit is checked, so
                    // the chart values exist even when a limit is breached.
                    result.MeasurementValues.setValue("SMTP Rec Messages In", smtpMsgRecInCnt);
                    result.MeasurementValues.setValue("SMTP Rec Messages Out", smtpMsgRecOutCnt);
                    result.MeasurementValues.setValue("Messages waiting for delivery", msgsWaitingForDelCnt);
                    result.MeasurementValues.setValue("Messages waiting for processing", msgsWaitingForProcCnt);
                    result.MeasurementValues.setValue("Archive queue length", archiveQueueLengthCnt);

                    ResultValue msgInfo = new ResultValue(ResultState.INFORMATION);

                    // Set by any queue breach; unlike the errors counter it ignores alertLevel,
                    // and every breach also sets result.State to ERROR at once.
                    bool errorAdded = false;

                    // NewMSG IN
                    if (maxSMTPIn == -1)
                    {
                        // Only exactly -1 switches off the SMTP-in limit; the line then still
                        // reads --OK and the state is INFORMATION. Any other negative limit stays
                        // active and fails every count of 0 or more.
                        msgInfo.addValue("smtpInState", ResultState.INFORMATION);
                        message.AppendLine("--OK: 'SMTP Rec Messages In' count is  " + smtpMsgRecInCnt.ToString());
                    }
                    else
                    {
                        // The comparison is strictly greater: a limit of 100 accepts 100 messages
                        // and fails at 101.
                        if (smtpMsgRecInCnt > maxSMTPIn)
                        {
                            errorAdded = true;
                            msgInfo.addValue("smtpInState", ResultState.ERROR);
                            result.State = ResultState.ERROR;
                            message.AppendLine("--ERROR: 'SMTP Rec Messages In' count is  " + smtpMsgRecInCnt.ToString());
                        }
                        else
                        {
                            msgInfo.addValue("smtpInState", ResultState.OK);
                            message.AppendLine("--OK: 'SMTP Rec Messages In' count is  " + smtpMsgRecInCnt.ToString());
                        }
                    }
                    msgInfo.addValue("smtpInStateStr", smtpMsgRecInCnt);

                    // NEW MSG OUT
                    if (maxSMTPOut == -1)
                    {
                        // The same -1 switch as for incoming messages, applied to the outgoing
                        // count.
                        msgInfo.addValue("smtpOutState", ResultState.INFORMATION);
                        message.AppendLine("--OK: 'SMTP Rec Messages Out' count is  " + smtpMsgRecOutCnt.ToString());
                    }
                    else
                    {
                        if (smtpMsgRecOutCnt > maxSMTPOut)
                        {
                            errorAdded = true;
                            msgInfo.addValue("smtpOutState", ResultState.ERROR);
                            result.State = ResultState.ERROR;
                            message.AppendLine("--ERROR: 'SMTP Rec Messages Out' count is  " + smtpMsgRecOutCnt.ToString());
                        }
                        else
                        {
                            msgInfo.addValue("smtpOutState", ResultState.OK);
                            message.AppendLine("--OK: 'SMTP Rec Messages Out' count is  " + smtpMsgRecOutCnt.ToString());
                        }
                    }

                    msgInfo.addValue("smtpOutStateStr", smtpMsgRecOutCnt);

                    // MSG FOR DELIVERY
                    if (msgsWaitingForDelCnt > maxMsgDel)
                    {
                        // The delivery, processing and archive limits have no -1 switch, so a -1
                        // passed for any of them turns every count of 0 or more into an error.
                        errorAdded = true;
                        msgInfo.addValue("msgDelState", ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        message.AppendLine("--ERROR: Messages waiting for delivery are " + msgsWaitingForDelCnt.ToString());
                    }
                    else
                    {
                        msgInfo.addValue("msgDelState", ResultState.OK);
                        message.AppendLine("--OK: Messages waiting for delivery are " + msgsWaitingForDelCnt.ToString());
                    }

                    msgInfo.addValue("msgDelStateStr", msgsWaitingForDelCnt);

                    // MSG FOR PROCESSING
                    if (msgsWaitingForProcCnt > maxMsgProc)
                    {
                        errorAdded = true;
                        msgInfo.addValue("msgProcState", ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        message.AppendLine("--ERROR: Messages waiting for processing are " + msgsWaitingForProcCnt.ToString());
                    }
                    else
                    {
                        msgInfo.addValue("msgProcState", ResultState.OK);
                        message.AppendLine("--OK: Messages waiting for processing are " + msgsWaitingForProcCnt.ToString());
                    }

                    msgInfo.addValue("msgProcStateStr", msgsWaitingForProcCnt);

                    // ARCH QUEUE LENGTH
                    if (archiveQueueLengthCnt > maxArchQLength)
                    {
                        errorAdded = true;
                        msgInfo.addValue("archQueueState", ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        message.AppendLine("--ERROR: Archive queue length is " + archiveQueueLengthCnt.ToString());
                    }
                    else
                    {
                        msgInfo.addValue("archQueueState", ResultState.OK);
                        message.AppendLine("--OK: Archive queue length is " + archiveQueueLengthCnt.ToString());
                    }

                    msgInfo.addValue("archQueueStateStr", archiveQueueLengthCnt);

                    // summaryState is ERROR as soon as any one of the five queue checks has
                    // failed.
                    if (errorAdded)
                    {
                        msgInfo.addValue("summaryState", ResultState.ERROR);
                    }
                    else
                    {
                        msgInfo.addValue("summaryState", ResultState.OK);
                    }
                    result.addValue("msgInfo", msgInfo);

                    // All eight extra counters are read and parsed before any is stored, so one
                    // missing or unparsable OID leaves all eight out; the empty catch then leaves
                    // the state and the report unchanged.
                    try
                    {

                        int smtpRecConnIn = int.Parse(snmp.getSNMPValue(ipadress, R2034_SMTP_RECV_CONN_IN, community));
                        int smtpRecConnOut = int.Parse(snmp.getSNMPValue(ipadress, R2034_SMTP_RECV_CONN_OUT, community));
                        int rejBlacklist = int.Parse(snmp.getSNMPValue(ipadress, R2034_MSG_IP_BLACKLIST, community));
                        int spfReject = int.Parse(snmp.getSNMPValue(ipadress, R2034_MSG_SPF_REJECT, community));
                        int validDkimSignList = int.Parse(snmp.getSNMPValue(ipadress, R2034_VALID_DKIM_SIGN, community));
                        int invalDkimSignList = int.Parse(snmp.getSNMPValue(ipadress, R2034_INVALID_DKIM_SIGN, community));
                        int smtpMsgSendIn = int.Parse(snmp.getSNMPValue(ipadress, R2034_SMTP_SEND_MSG_IN, community));
                        int smtpMsgSendOut = int.Parse(snmp.getSNMPValue(ipadress, R2034_SMTP_SEND_MSG_OUT, community));



                        // These are stored only as measurements; none is compared against a limit
                        // or added to a ResultValue.
                        result.MeasurementValues.setValue("SMTP Receiver Connections In", smtpRecConnIn);
                        result.MeasurementValues.setValue("SMTP Receiver Connections Out", smtpRecConnOut);
                        result.MeasurementValues.setValue("Rejected Messages (IP Blacklisted)", rejBlacklist);
                        result.MeasurementValues.setValue("Rejected Messages (SPF)", spfReject);
                        result.MeasurementValues.setValue("Valid DKIM Signatures", validDkimSignList);
                        result.MeasurementValues.setValue("Invalid DKIM Signatures", invalDkimSignList);
                        result.MeasurementValues.setValue("SMTP Sender Messages In", smtpMsgSendIn);
                        result.MeasurementValues.setValue("SMTP Sender Messages Out", smtpMsgSendOut);


                    }
                    // these are 16.3 OIDs! will not work with earlier version -  so do not interupt!
                    catch (Exception)
                    {
                    }

                }
                catch (Exception ex)
                {
                    // Logged at Debug level, unlike the setup failure, which logs at Error; any
                    // value or measurement added before the failure stays in the result.
                    log4.Debug("Reddoxx System, exec", ex);
                    message.AppendLine("An unknown error occured during the execution of our Reddox system check!");
                    result.State = ResultState.ERROR;
                    result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                }
            }

            // The caller's own Result object is returned, now carrying the report text, rather
            // than a new one.
            result.Message = message.ToString();
            return result;

        }


        /// <summary>
        /// Gets the current status of the old R2026 Exchange system
        /// </summary>
        /// <param name="ip">The ip to try to connect with snmp</param>
        /// <param name="community">The community of the device</param>
        /// <param name="alertLevel">The alert level (warning or error)</param>
        /// <param name="maxSMTPSessions">The max SMTP sessions before error</param>
        /// <param name="maxValidSessions">The max validation sessions before error</param>
        /// <param name="maxSMTPQueue">The max number of SMTP queued jobs</param>
        /// <param name="maxValidQueue">The max number of validation jobs</param>
        /// <param name="result">The interanl result (will be created by MyQuaneVex)</param>
        /// <returns>The result with all finished sensor values</returns>
        public Result getReddoxxSystemInfo(string ip, string community, string alertLevel, int maxSMTPSessions, int maxValidSessions, int maxSMTPQueue, int maxValidQueue, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("Reddoxx System Overview");
            message.AppendLine("-------------------------------------");
            // This note is written before any check, so it appears even when the device turns out
            // to be offline.
            message.AppendLine("---INFO: For the SMTP and validation queues an internal threshold of 1 is used!");
            message.AppendLine();

            // actually not necessary because only the queues are being observed!!! not the connections!
            result.addValue("internalTresh", new ResultValue(ResultState.INFORMATION));

            IPAddress ipadress = null;
            SNMP snmp = null;
            try
            {
                // Unlike the newer method, the client is built with the parameterless constructor;
                // the timeout, retries and two-try checks that follow are the same.
                snmp = new SNMP();
                snmp.Timeout = 25000;
                snmp.RetryCount = 3;
                ipadress = SNMP.getIPFromHostName(ip);

                // Check ping first!
                if (!snmp.isDeviceOnline(ipadress))
                {
                    // The same ten second pause before the second ping; the SNMP check still runs
                    // after a double ping failure.
                    System.Threading.Thread.Sleep(10000);
                    // try again - a 2 try solution will remove annoying restarts of the core agent with "No network available" error..
                    if (!snmp.isDeviceOnline(ipadress))
                    {
                        message.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }

                // then check simplest snmp check..
                if (!snmp.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);
                    // try again - a 2 try solution will remove annoying restarts of the core agent with "No network available" error..
                    if (!snmp.isPossible(ip, community))
                    {
                        message.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }

                if (result.MeasurementValues == null)
                {
                    // Created with 90 in addition to the unit, while the newer method passes only
                    // the unit; it is created only when the caller supplied no MeasurementValues.
                    result.MeasurementValues = new MeasurementValues(90, MeasurementUnit.OTHER);
                }

            }
            catch (Exception ex)
            {
                log4.Error("Reddoxx System Health, init funcs. ", ex);
                message.AppendLine("An unknown error occured during the initalisation of our Reddoxx system health!");
                result.State = ResultState.ERROR;
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            // As in the newer method, readings run only for a result still in state OK after
            // setup.
            if (result.State == ResultState.OK)
            {
                try
                {

                    // Counts CPU, RAM and system disk breaches for the alert-level rule; this
                    // method reads neither a core count nor the storage table.
                    int errors = 0;

                    // SYSTEM INFORMATION

                    // CPU load
                    // gets load average  in the last 5 minutes. architecture need not be normalised and thus load average of 4 on single-processor system or 2 on dual is equal 
                    // to 100% resource utilisation.
                    String cpuLoadValue = snmp.getSNMPValue(ipadress, CPU_LOAD_FIVE_MINUTE, community);
                    String totalRamValue = snmp.getSNMPValue(ipadress, TOTAL_RAM_ON_MACHINE, community);
                    String usedRamValue = snmp.getSNMPValue(ipadress, TOTAL_USED_RAM, community);

                    double cpuUsagePerc = -1;
                    try
                    {
                        // Parsed with the invariant culture, so a dot is always the decimal
                        // separator; on failure -1 becomes -100 after scaling and passes as OK.
                        cpuUsagePerc = double.Parse(cpuLoadValue, CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        log4.Debug("Could not parse CPU Value: " + cpuLoadValue);
                        cpuUsagePerc = -1;
                    }

                    // There is no division by core count: load 0.45 gives 45, while load 1.5 gives
                    // 150 and is capped to 100, so any load of 1.0 or more reads as full use.
                    cpuUsagePerc = Math.Round(cpuUsagePerc, 2);
                    cpuUsagePerc = cpuUsagePerc * 100;

                    // some override because the base is 1  per core and 100% results in one thread fully working..
                    if (cpuUsagePerc > 100)
                    {
                        cpuUsagePerc = 100;
                    }
                    result.MeasurementValues.setValue("Load 5Minute", cpuUsagePerc);

                    // Memory Usage Calculation
                    int totalRam = -1;
                    int totalUsed = -1;
                    try
                    {
                        // The raw values are kept; the report below prints them with an MB label
                        // without dividing by 1024.
                        totalRam = Int32.Parse(totalRamValue);
                        totalUsed = Int32.Parse(usedRamValue);
                    }
                    catch (Exception)
                    {
                        log4.Debug("Could not parse RAM Values: " + cpuLoadValue);
                        totalRam = -1;
                        totalUsed = -1;
                    }

                    // The same ratio as in the newer method: after a parse failure it is -1 / -1,
                    // so usage is 100 and a RAM error is reported.
                    double usage = ((double)totalUsed / (double)totalRam) * 100;
                    usage = Math.Round(usage, 1);
                    result.MeasurementValues.setValue("RAM Usage", usage);

                    ResultValue sysInfo = new ResultValue(ResultState.INFORMATION);

                    if (cpuUsagePerc > 90)
                    {
                        errors++;
                        message.AppendLine("--ERROR: CPU load (average last 5 minutes) is " + cpuUsagePerc.ToString() + "%");
                        sysInfo.addValue("cpuState", ResultState.ERROR);
                    }
                    else
                    {
                        message.AppendLine("--OK: CPU load (average last 5 minutes) is " + cpuUsagePerc.ToString() + "%");
                        sysInfo.addValue("cpuState", ResultState.OK);
                    }

                    sysInfo.addValue("cpuStateStr", cpuUsagePerc);

                    if (usage > 90)
                    {
                        errors++;
                        message.AppendLine("--ERROR: RAM usage is " + usage.ToString() + "% ( " + totalUsed.ToString() + " of " + totalRam.ToString() + "MB )");
                        sysInfo.addValue("ramState", ResultState.ERROR);
                    }
                    else
                    {
                        message.AppendLine("--OK: RAM usage is " + usage.ToString() + "% ( " + totalUsed.ToString() + " of " + totalRam.ToString() + "MB )");
                        sysInfo.addValue("ramState", ResultState.OK);
                    }

                    sysInfo.addValue("ramStateStr", usage);
                    // Stores the int totals under the same keys where the newer method stores
                    // formatted strings.
                    sysInfo.addValue("ramUsedMB", totalUsed);
                    sysInfo.addValue("ramTotalMB", totalRam);

                    // System and Data file system usage
                    double systemDisk = double.Parse(snmp.getSNMPValue(ipadress, SYSTEM_DATA_USAGE_PERCENT, community));
                    // The value is parsed in the current culture with no local catch, so an
                    // unreadable value ends all remaining readings. The limit here is 90 percent,
                    // lower than the 96 used by the newer method.
                    if (systemDisk > 90)
                    {
                        errors++;
                        message.AppendLine("--ERROR: Disk (System+Data) Usage is " + systemDisk.ToString() + "%");
                        sysInfo.addValue("diskState", ResultState.ERROR);
                    }
                    else
                    {
                        message.AppendLine("--OK: Disk (System+Data) Usage is " + systemDisk.ToString() + "%");
                        sysInfo.addValue("diskState", ResultState.OK);
                    }
                    // add system and data disk measurement values!
                    result.MeasurementValues.setValue("System+Data Usage", systemDisk);

                    sysInfo.addValue("diskStateStr", systemDisk);

                    // The same rule as in the newer method: "warning" fails on one breach, and any
                    // other level needs two.
                    if ((errors >= 1 && alertLevel.ToLower() == "warning") || (errors >= 2))
                    {
                        result.State = ResultState.ERROR;
                        sysInfo.addValue("summaryState", ResultState.ERROR);
                    }
                    else
                    {
                        sysInfo.addValue("summaryState", ResultState.OK);
                    }
                    result.addValue("sysInfo", sysInfo);

                    message.AppendLine();
                    message.AppendLine("Message Statistics");
                    message.AppendLine("-------------------------------");


                    // MESSAGES STATS


                    // Message Validations
                    int validatorSessionsCounter = int.Parse(snmp.getSNMPValue(ipadress, VALIDATOR_SESSIONS, community));

                    // Active SMTP sessions 
                    int smtpSessionsCounter = int.Parse(snmp.getSNMPValue(ipadress, SMTP_SESSIONS, community));

                    // SMTP queue length
                    int smtpClientQueueLength = int.Parse(snmp.getSNMPValue(ipadress, SMTP_CLIENT_QUEUE_LENGTH, community));

                    // Validation queue length
                    int validationQueueLength = int.Parse(snmp.getSNMPValue(ipadress, VALIDATOR_QUEUE_LENGTH, community));

                    // The four counters are all read before any is stored, and none has a local
                    // catch, so one unreadable OID leaves all four measurements and msgInfo out.
                    result.MeasurementValues.setValue("Validation Queue", validationQueueLength);
                    result.MeasurementValues.setValue("SMTP Queue", smtpClientQueueLength);
                    result.MeasurementValues.setValue("SMTP Sessions", smtpSessionsCounter);
                    result.MeasurementValues.setValue("Message Validations", validatorSessionsCounter);

                    ResultValue msgInfo = new ResultValue(ResultState.INFORMATION);

                    // Any of the four breaches sets this flag and also sets result.State to ERROR
                    // directly, whatever alertLevel and the errors counter say.
                    bool weHaveAnError = false;

                    if (validatorSessionsCounter > maxValidSessions)
                    {
                        // The comparison is strict: with maxValidSessions 10, 10 sessions pass and
                        // 11 fail. There is no -1 switch here, so a negative limit fails every
                        // count of 0 or more.
                        weHaveAnError = true;
                        msgInfo.addValue("validState", ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        message.AppendLine("--ERROR: Message validations count is " + validatorSessionsCounter.ToString());
                    }
                    else
                    {
                        msgInfo.addValue("validState", ResultState.OK);
                        message.AppendLine("--OK: Message validations count is " + validatorSessionsCounter.ToString());
                    }
                    msgInfo.addValue("validStateStr", validatorSessionsCounter);

                    if (smtpSessionsCounter > maxSMTPSessions)
                    {
                        weHaveAnError = true;
                        msgInfo.addValue("smtpState", ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        message.AppendLine("--ERROR: Active SMTP session count is " + smtpSessionsCounter.ToString());
                    }
                    else
                    {
                        msgInfo.addValue("smtpState", ResultState.OK);
                        message.AppendLine("--OK: Active SMTP session count is " + smtpSessionsCounter.ToString());
                    }

                    msgInfo.addValue("smtpStateStr", smtpSessionsCounter);

                    // The queue length is compared with the caller's maxSMTPQueue, and a length
                    // equal to the limit still passes.
                    if (smtpClientQueueLength > maxSMTPQueue)
                    {
                        weHaveAnError = true;
                        msgInfo.addValue("smtpQueueState", ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        message.AppendLine("--ERROR: SMTP queue length is " + smtpClientQueueLength.ToString());
                    }
                    else
                    {
                        msgInfo.addValue("smtpQueueState", ResultState.OK);
                        message.AppendLine("--OK: SMTP queue length is " + smtpClientQueueLength.ToString());
                    }

                    msgInfo.addValue("smtpQueueStateStr", smtpClientQueueLength);

                    if (validationQueueLength > maxValidQueue)
                    {
                        weHaveAnError = true;
                        msgInfo.addValue("valQueueState", ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        message.AppendLine("--ERROR: Validation queue length is " + validationQueueLength.ToString());
                    }
                    else
                    {
                        msgInfo.addValue("valQueueState", ResultState.OK);
                        message.AppendLine("--OK: Validation queue length is " + validationQueueLength.ToString());
                    }

                    msgInfo.addValue("valQueueStateStr", validationQueueLength);

                    // summaryState shows whether any of the four checks failed.
                    if (weHaveAnError)
                    {
                        msgInfo.addValue("summaryState", ResultState.ERROR);
                    }
                    else
                    {
                        msgInfo.addValue("summaryState", ResultState.OK);
                    }
                    result.addValue("msgInfo", msgInfo);

                }
                catch (Exception ex)
                {
                    // A caught failure marks ERROR and adds unknownErr; values already added, such
                    // as sysInfo, stay in the result.
                    log4.Debug("Reddoxx System, exec", ex);
                    message.AppendLine("An unknown error occured during the execution of our Reddox system check!");
                    result.State = ResultState.ERROR;
                    result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                }
            }
            // The report is written back on every path, and the caller's Result is returned.
            result.Message = message.ToString();
            return result;

        }

    }
}
