/*
 * Runs an SNMP health check against one device and returns a verdict, structured values and a text
 * report. getAgfeoHealth first tries a ping and a basic SNMP request, each retried once after ten
 * seconds. Only if the passed-in Result is still OK does it read device info, then CPU, memory,
 * disks, licenses, SIP accounts, IP channels and calls, in that order. Each section appends to one
 * StringBuilder report, adds a ResultValue under a fixed key, and may set result.State to
 * CRITICAL, which nothing in the method sets back. getRemoteProviders and getAllLicenses walk the
 * same SIP and license tables and return name-to-state listings; getAllLicenses builds its keys in
 * the same "row | name" form that getAgfeoHealth matches against its license ignore list.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Security;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.AgfeoHealthAgent
{

    public class AgfeoHealthAgentFuncs
    {
        /// <summary>
        /// The logger is keyed by the AgfeoHealthAgent type, not this class, so entries from here
        /// are written under that logger's name.
        /// </summary>
        static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(AgfeoHealthAgent));

        /// <summary>
        /// Scalar OIDs ending in .0 are read one at a time with getSNMPValue, each a separate
        /// request to the device.
        /// </summary>
        private const string SYSTEM_TYP_OID = ".1.3.6.1.4.1.53023.1.1.2.1.1.0";
        private const string PRODUCT_OID = ".1.3.6.1.4.1.53023.1.1.2.1.2.0";
        private const string FIRMWARE_OID = ".1.3.6.1.4.1.53023.1.1.2.1.3.0";
        private const string SYSNAME_OID = ".1.3.6.1.2.1.1.5.0";
        private const string UPTIME_OID = ".1.3.6.1.4.1.53023.1.1.2.1.4.0";
        /// <summary>
        /// The table walks below request columns 1 through LIC_STATUS. Cells are then read at an
        /// array index one less than the LIC_ constant of the same column, so status (10) is read
        /// at index 9 and the name code (6) at index 5.
        /// </summary>
        private const string LIC_TABLE = ".1.3.6.1.4.1.53023.1.1.3.1";
        private const int LIC_VERSION = 2;
        private const int LIC_CODE = 6;
        private const int LIC_AMOUNT = 7;
        private const int LIC_STARTDATE = 8;
        private const int LIC_ENDDATE = 9;
        private const int LIC_STATUS = 10;
        /// <summary>
        /// The account table and the cause table are read side by side by row index. Row i of one
        /// is taken to describe the same account as row i of the other.
        /// </summary>
        private const string SIP_ACCOUNT_TABLE = ".1.3.6.1.4.1.53023.1.1.1.1.1";
        private const string SIP_ACCOUNT_CAUSE_TABLE = ".1.3.6.1.4.1.53023.1.1.2.2.2";
        private const int SIP_ACCOUNT_Name = 2;
        private const int SIP_ACCOUNT_State = 3;
        private const int SIP_ACCOUNT_CAUSE_Cause = 3;
        private const int SIP_ACCOUNT_CAUSE_State = 2;
        private const string IPCHANNEL_AVAL_ACTUAL = ".1.3.6.1.4.1.53023.1.1.2.3.1.0";
        private const string IPCHANNEL_AVAL_MAX = ".1.3.6.1.4.1.53023.1.1.2.3.2.0";
        private const string IPCHANNEL_LOAD_ACTUAL = ".1.3.6.1.4.1.53023.1.1.2.3.3.0";
        private const string IPCHANNEL_LOAD_MAX = ".1.3.6.1.4.1.53023.1.1.2.3.4.0";
        private const string AVAIL_CALLS = ".1.3.6.1.4.1.53023.1.1.2.4.1.0";
        private const string AVAIL_CALLS_MAX = ".1.3.6.1.4.1.53023.1.1.2.4.2.0";
        private const string ACTUAL_CALLS_LOAD = ".1.3.6.1.4.1.53023.1.1.2.4.3.0";
        private const string MAX_CALLS_LOAD = ".1.3.6.1.4.1.53023.1.1.2.4.4.0";
        private const string MEM_TOTAL_SWAP = ".1.3.6.1.4.1.2021.4.3.0";
        private const string MEM_AVAIL_SWAP = ".1.3.6.1.4.1.2021.4.4.0";
        private const string MEM_TOTAL_REAL = ".1.3.6.1.4.1.2021.4.5.0";
        private const string MEM_AVAIL_REAL = ".1.3.6.1.4.1.2021.4.6.0";
        private const string MEM_TOTAL_FREE = ".1.3.6.1.4.1.2021.4.11.0";
        /// <summary>
        /// DISK_ column constants follow the same rule: path (2) is read at index 1, device (3) at
        /// index 2, and so on. DISK_ERROR_MESSAGEP is used as the last column to walk, so the error
        /// text column is included.
        /// </summary>
        private const string DISK_TABLE = ".1.3.6.1.4.1.2021.9.1";
        private const int DISK_PATH = 2;
        private const int DISK_DEVICE = 3;
        private const int DISK_TOTAL = 6;
        private const int DISK_AVAIL = 7;
        private const int DISK_USED = 8;
        private const int DISK_MIN_PERCENT = 5;
        private const int DISK_ERROR_MESSAGEP = 101;
        /// <summary>
        /// Only the second row of this table is evaluated; LOAD_VALUE is passed as the last column
        /// to walk.
        /// </summary>
        private const string CPU_LOAD_TABLE = ".1.3.6.1.4.1.2021.10.1";
        private const int LOAD_NAME = 2;
        private const int LOAD_VALUE = 3;


        /// <summary>
        /// The raw integer from the account table is cast straight to this enum, so 0 is inactive
        /// and 1 is active. Any other number casts to an unnamed value that counts as not active
        /// and prints as the number itself.
        /// </summary>
        public enum CfgSIPState
        {
            inactive,
            active
        }

        /// <summary>
        /// Cast from the cause table's state column: 0 is down and 1 is up. Any other number counts
        /// as not up.
        /// </summary>
        public enum StaSIPState
        {
            down,
            up
        }

        /// <summary>
        /// maxRamUsage is a whole percent, and cpuLoadMax is compared directly with the load read
        /// from the device. The two ignore parameters are raw list text for OCCRemoteListParser,
        /// and alertLicDate is a number of days (-1 turns expiry alerts off). The method mutates
        /// the Result it is given and returns that same object. The detailed checks run only if its
        /// State is OK on entry and the reachability checks do not change it.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getAgfeoHealth(string ip, string community, int maxRamUsage, double cpuLoadMax, string ignoredProvider, int port, string ignoredLicenseRAW, int alertLicDate, Result result)
        {
            StringBuilder strRes = new StringBuilder();
            // This CUSTOM_STRING unit survives only when the reachability checks fail; the
            // detailed path replaces it with a PERCENT container.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.CUSTOM_STRING);
            strRes.AppendLine("Agfeo Health Overview");
            strRes.AppendLine("----------------------------------------------------");

            List<string> ignoredLicenses = new List<string>();
            // Entries are compared exactly with keys built as row index, " | ", then license name,
            // for example "2 | SIPTRUNK".
            ignoredLicenses = OCCRemoteListParser.parseRemoteList(ignoredLicenseRAW);

            SNMP snmp = new SNMP(2);
            snmp.Port = port;
            // Each SNMP request here may wait up to 30 seconds. Together with the two ten-second
            // retry pauses below, an unreachable device can hold this call for minutes.
            snmp.Timeout = 30 * 1000;

            IPAddress ipAddress = null;
            // The resolved address is used by the table walks and memory reads, while the other
            // scalar reads pass the host string.
            ipAddress = SNMP.getIPFromHostName(ip);

            List<string> ignoreSipProvider = new List<string>();
            // The literal entry "ALL" skips the whole SIP section. Any other entry must equal an
            // account name exactly to exclude that account.
            ignoreSipProvider= OCCRemoteListParser.parseRemoteList(ignoredProvider);
            //try-catch snmp check
            try
            {
                //ping check
                if (!snmp.isDeviceOnline(ip))
                {
                    // A single failed ping is retried once after ten seconds, so only two failures
                    // in a row mark the device CRITICAL. The SNMP check below still runs either
                    // way, and can add its own failure value too.
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ip))
                    {
                        strRes.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }
                }


                //snmp check

                if (!snmp.isPossible(ip, community))
                {
                    // Same retry pattern as the ping: only a second failed SNMP request marks the
                    // result CRITICAL, and that CRITICAL skips every detailed check below.
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        strRes.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception from the reachability checks also sets CRITICAL, which skips the
                // detailed section.
                log4.Error("Agfeo, funcs, unknown init error", ex);
                strRes.AppendLine("An unknown error occured during the initialisation of our Agfeo health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
                result.State = ResultState.CRITICAL;
            }

            // This gate depends on the caller passing a Result whose State starts as OK. Any other
            // starting state skips every query below.
            if (result.State == ResultState.OK)
            {
                // From here on, measurements are recorded as percentages or plain numbers into
                // this fresh container, which replaces the one created at the top.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.PERCENT);
                try
                {

                    string systemTyp = snmp.getSNMPValue(ip, SYSTEM_TYP_OID, community);
                    string productId = snmp.getSNMPValue(ip, PRODUCT_OID, community);
                    string firmware = snmp.getSNMPValue(ip, FIRMWARE_OID, community);
                    string systemName = snmp.getSNMPValue(ip, SYSNAME_OID, community);
                    string uptime = snmp.getSNMPValue(ip, UPTIME_OID, community);

                    ResultValue APISubValue = new ResultValue(ResultState.INFORMATION);
                    APISubValue.addValue("systemTyp", systemTyp);
                    APISubValue.addValue("productID", productId);
                    APISubValue.addValue("firmware", firmware);
                    APISubValue.addValue("systemName", systemName);

                    string uptimeDays = string.Empty;
                    string uptimeHours = string.Empty;

                    // Uptime text is split at its first dash, so "12-03:45:10" gives 12 days and
                    // "03:45:10" hours. Text with no dash gives 0 days and the whole string as
                    // hours. A null uptime makes Split throw, which the outer catch reports as
                    // unknownErr.
                    string[] splittTime = uptime.Split('-');
                    if (splittTime.Length > 1)
                    {
                        uptimeDays = splittTime[0];
                        uptimeHours = splittTime[1];
                    }
                    else
                    {
                        uptimeDays = "0";
                        uptimeHours = splittTime[0];
                    }

                    APISubValue.addValue("uptimeDays", uptimeDays);
                    APISubValue.addValue("uptimeHours", uptimeHours);
                    // The device info values are stored before any performance check runs, so they
                    // remain in the result even if a later step throws.
                    result.addValue("devInfo", APISubValue);

                    strRes.AppendLine("Device Info");
                    strRes.AppendLine("--System Typ: " + systemTyp);
                    strRes.AppendLine("--Product ID: " + productId);
                    strRes.AppendLine("--Firmware: " + firmware);
                    strRes.AppendLine("--System Name: " + systemName);
                    strRes.AppendLine("--Uptime Days:" + uptimeDays);
                    strRes.AppendLine("--Uptime Hours:" + uptimeHours);
                    strRes.AppendLine();



                    strRes.AppendLine("");
                    strRes.AppendLine("Performance Overview");
                    strRes.AppendLine("----------------------------------------------------");

                    Variable[,] temparray = null;
                    // Walks columns 1 to LOAD_VALUE of the load table. Each array row is one table
                    // row, and column n sits at index n-1.
                    temparray = snmp.getSnmpTableViaWalk(ipAddress, CPU_LOAD_TABLE, community, 1, LOAD_VALUE);


                    // tableSize is reused below for the disk, license and SIP walks.
                    int tableSize = temparray.GetLength(0);
                    ResultValue performanceValue = new ResultValue();
                    bool perfSummaryState = false;
                    for (int i = 0; i < tableSize; i++)
                    {
                        // Only the second row (i == 1) is evaluated. If the walk returns fewer
                        // than two rows, no CPU state, value or measurement is recorded and
                        // perfSummaryState stays false.
                        if (i == 1)
                        {
                            double cpuLoad = 0.0;
                            try
                            {
                                // The value is parsed with the invariant culture. If parsing
                                // throws, the same cell is fetched again directly (column 3,
                                // index 2) and converted from its hex bytes.
                                cpuLoad = double.Parse(temparray[i, 2].Data.ToString(), CultureInfo.InvariantCulture);
                            }
                            catch (Exception ex)
                            {

                                // If the fallback fetch or its conversion below throws, that
                                // exception leaves this catch and reaches the outer handler, which
                                // ends all remaining checks.
                                log4.Debug("exception in " + 3.ToString() + " " + i.ToString());
                                log4.Error("the cpu exeption ", ex);
                                Lextm.SharpSnmpLib.OctetString tempo = new OctetString(snmp.getSNMPValue(ip, ".1.3.6.1.4.1.2021.10.1.3.2", community));
                                cpuLoad = convertOctBitToInt(tempo);
                            }


                            // The comparison below is strict: with cpuLoadMax 2.0, a load of 1.99
                            // is OK and a load of exactly 2.0 is CRITICAL.
                            strRes.AppendLine("--CPU LOAD: " + cpuLoad.ToString());
                            //Check if CPU load is high
                            if (cpuLoad < cpuLoadMax)
                            {
                                strRes.AppendLine("----OK: CPU Load is OK " + cpuLoad.ToString());
                                performanceValue.addValue("cpuState", ResultState.OK);
                            }
                            else
                            {
                                result.State = ResultState.CRITICAL;
                                strRes.AppendLine("----ERROR: CPU Load is too high " + cpuLoad.ToString());
                                performanceValue.addValue("cpuState", ResultState.CRITICAL);
                                perfSummaryState = true;
                            }

                            performanceValue.addValue("cpuLoad", cpuLoad);
                            // The CPU measurement is recorded whether the load was OK or not.
                            result.MeasurementValues.setValue("CPU Load", cpuLoad);

                        }

                    }


                    //RAM Check
                    double totalMemReal = double.Parse(snmp.getSNMPValue(ipAddress, MEM_TOTAL_REAL, community));
                    // These values are parsed with the current culture, unlike the invariant parse
                    // used for the CPU value. Non-numeric text throws into the outer catch.
                    double availMemReal = double.Parse(snmp.getSNMPValue(ipAddress, MEM_AVAIL_REAL, community));
                    double freeMemReal = double.Parse(snmp.getSNMPValue(ipAddress, MEM_TOTAL_FREE, community));

                    // Ratio of used (total minus available) to total real memory, rounded to a
                    // whole percent. For example, 524288 available of 2097152 total gives 75. This
                    // value is what gets compared against maxRamUsage.
                    double perc_curr_usage = Math.Round((totalMemReal - availMemReal) / totalMemReal * 100, 0);
                    // The conversion to smaller units happens only after the percentage is
                    // computed, so the percentage uses the raw figures. Each figure is divided by
                    // 1024 twice and rounded to two places, so 2097152 becomes 2.
                    availMemReal = Math.Round(availMemReal / 1024 / 1024, 2);
                    totalMemReal = Math.Round(totalMemReal / 1024 / 1024, 2);

                    result.MeasurementValues.setValue("RAM usage", perc_curr_usage);
                    //Performance Counters

                    performanceValue.addValue("ramStateStr", perc_curr_usage);
                    // The key usedRam is filled with availMemReal, and totalRam with the converted
                    // total.
                    performanceValue.addValue("usedRam", availMemReal);
                    performanceValue.addValue("totalRam", totalMemReal);

                    // The comparison is strict: usage equal to maxRamUsage is still OK. If total
                    // memory reads as 0, the ratio is NaN; NaN compares false, so that case
                    // reports OK.
                    if (perc_curr_usage > maxRamUsage)
                    {
                        result.State = ResultState.CRITICAL;
                        perfSummaryState = true;
                        strRes.AppendLine("----ERROR: RAM usage is too high: " + perc_curr_usage.ToString() + " %");
                        performanceValue.addValue("ramState", ResultState.CRITICAL);
                    }
                    else {
                        strRes.AppendLine("----OK: RAM usage is " + perc_curr_usage.ToString() + " %");
                        performanceValue.addValue("ramState", ResultState.OK);
                    }


                    //Overall state of cpu and ram
                    if (perfSummaryState)
                    {
                        performanceValue.addValue("summaryState", ResultState.CRITICAL);
                    }
                    else
                    {
                        performanceValue.addValue("summaryState", ResultState.OK);
                    }
                    result.addValue("performance", performanceValue);

                    //Disk Information
                    strRes.AppendLine("");
                    strRes.AppendLine("DISK Overview");
                    strRes.AppendLine("----------------------------------------------------");



                    // Walks columns 1 through DISK_ERROR_MESSAGEP, so the error text can be read
                    // at index 100.
                    temparray = snmp.getSnmpTableViaWalk(ipAddress, DISK_TABLE, community, 1, DISK_ERROR_MESSAGEP);
                    tableSize = temparray.GetLength(0);

                    List<ResultValue> volumes = new List<ResultValue>();
                    int disk_count = 0;
                    for (int i = 0; i < tableSize; i++)
                    {
                        string path = temparray[i, 1].Data.ToString();
                        string device = temparray[i, 2].Data.ToString();

                        // totalValue is read at index 4, one below DISK_MIN_PERCENT. It is used as
                        // a raw percentage threshold, not as a size.
                        double totalValue = double.Parse(temparray[i, 4].Data.ToString());

                        // Indexes 5, 6 and 7 correspond to DISK_TOTAL, DISK_AVAIL and DISK_USED.
                        // Each value is divided by 1024 twice and rounded to two places.
                        double total_space = Math.Round(double.Parse(temparray[i, 5].Data.ToString()) / 1024 / 1024, 2);
                        double av_space = Math.Round(double.Parse(temparray[i, 6].Data.ToString()) / 1024 / 1024, 2);
                        double free_space = Math.Round(double.Parse(temparray[i, 7].Data.ToString()) / 1024 / 1024, 2);

                        // perc_free_space is built from the index 7 value and perc_av_space from
                        // the index 6 value. Both are whole percents of the total at index 5. A
                        // total of 0 gives NaN or infinity here.
                        double perc_free_space = Math.Round((free_space / total_space) * 100, 0);
						double perc_av_space = Math.Round((av_space / total_space) * 100, 0);
						string errMsg = string.Empty;
                        try
                        {
                            // If the walk produced no cell at index 100 for this row, the
                            // exception is swallowed and errMsg stays empty, which counts as no
                            // error.
                            errMsg = temparray[i, 100].Data.ToString();
                        }
                        catch (Exception){ }

                        ResultValue diskResultVal = null;

                        strRes.AppendLine("--Device: " + device);
                        strRes.AppendLine("-----Path: " + path);
                        // The report prints av_space as Free Space and free_space as Used, and the
                        // stored values below use the same pairing.
                        strRes.AppendLine("-----Free Space: " + av_space.ToString());
                        strRes.AppendLine("-----Used: " + free_space.ToString());
                        strRes.AppendLine("-----Total: " + total_space.ToString());
                        // A disk is OK only when its available percent is strictly above the
                        // threshold read at index 4 and it has no error text. For example, 40 %
                        // available against a threshold of 10 is OK, while 10 against 10 is an
                        // error.
                        if (perc_av_space > totalValue && string.IsNullOrEmpty(errMsg))
                        {
                            diskResultVal = new ResultValue(ResultState.OK);
                            disk_count++;
                            strRes.AppendLine("-----State: OK ");
                        }
                        else {
                            diskResultVal = new ResultValue(ResultState.CRITICAL);
                            strRes.AppendLine("-----State: Error ");
                        }

                        diskResultVal.addValue("device", device);
                        diskResultVal.addValue("path", path);
                        diskResultVal.addValue("freeSpace", av_space);
                        diskResultVal.addValue("used", free_space);
                        diskResultVal.addValue("percUsed", perc_free_space);
						diskResultVal.addValue("percFree", perc_av_space);
						diskResultVal.addValue("total", total_space);
                        if (!string.IsNullOrEmpty(errMsg))
                        {
                            diskResultVal.addValue("errMsg", errMsg);
                        }
                        volumes.Add(diskResultVal);

                    }

                    // If the walk returned no rows, no diskSpace value is added and the state is
                    // left unchanged.
                    if (volumes.Count > 0)
                    {

                        ResultValue spaceOOVal = null;
                        // The group is OK only when every listed volume passed. A single failing
                        // disk sets the whole result CRITICAL.
                        if (disk_count == volumes.Count)
                        {
                            spaceOOVal = new ResultValue(ResultState.OK);
                        }
                        else {
                            spaceOOVal = new ResultValue(ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }

                        spaceOOVal.addValue("succCnt", disk_count);
                        // Every volume is added to the group under the same key, items, one after
                        // another.
                        volumes.ForEach(delegate (ResultValue items)
                        {
                            spaceOOVal.addValue("items", items);
                        });

                        result.addValue("diskSpace", spaceOOVal);
                    }

                    //License Information
                    temparray = snmp.getSnmpTableViaWalk(ipAddress, LIC_TABLE, community, 1, LIC_STATUS);
                    tableSize = temparray.GetLength(0);

                    List<ResultValue> licenses = new List<ResultValue>();
                    // disk_count is reused from here on as the count of licenses that passed both
                    // checks.
                    disk_count = 0;



                    strRes.AppendLine("License");
                    strRes.AppendLine("----------------------------------------------------");
                    disk_count = 0;
                    for (int i = 0; i < tableSize; i++)
                    {

                        // Rows with an empty first column are skipped, but i still advances. Row
                        // numbers in the keys therefore stay positional and match the keys built
                        // by getAllLicenses.
                        if (!string.IsNullOrEmpty(temparray[i, 1].Data.ToString()))
                        {
                            string state = temparray[i, 9].Data.ToString();
                            string name = temparray[i, 5].Data.ToString();
                            string endDate = temparray[i, 8].Data.ToString();
                            // A non-numeric amount throws into the outer catch. That ends the
                            // license section and skips the SIP, channel and call checks as well.
                            int amount = int.Parse(temparray[i, 6].Data.ToString());

                            string startDate = temparray[i, 7].Data.ToString();

                            // Key form, for example "3 | SIPTRUNK". It is built from the same walk
                            // order as getAllLicenses, so an entry copied from that listing
                            // excludes this row.
                            string tempKey = i.ToString() + " | " + name;
                            if (!ignoredLicenses.Contains(tempKey))
                            {
                                bool summaryState = true;
                                ResultValue licenceSubValue = new ResultValue(ResultState.INFORMATION);

                                strRes.AppendLine("--License name: " + name);
                                strRes.AppendLine("-----Amount: " + amount.ToString());
                                DateTime currentTime = DateTime.Now;
                                DateTime endDateP = DateTime.MinValue;
                                // A license whose end date is blank after trimming is neither
                                // reported nor added, because all of the code that records a
                                // license sits inside this block.
                                if (!string.IsNullOrEmpty(endDate.Trim()))
                                {


                                    // An end date containing "*" is treated as having no expiry:
                                    // it reports N/A and an OK date status.
                                    if (!endDate.Contains("*"))
                                    {

                                        try
                                        {
                                            // Two-digit-year day.month.year text such as
                                            // "31.12.25" parses to 31 December 2025 at midnight.
                                            endDateP = DateTime.ParseExact(endDate, "dd.MM.yy", CultureInfo.InvariantCulture);
                                        }
                                        catch
                                        {
                                            log4.Debug("Could not parse licence end date: " + endDate + " - disabling notification");
                                            // Setting the parameter to -1 turns off date alerts
                                            // for this row and for every later row in the same
                                            // loop. The row keeps endDateP at DateTime.MinValue.
                                            alertLicDate = -1;
                                        }
                                        // When parsing failed, the span is measured from
                                        // DateTime.MinValue, so days is a large negative number
                                        // that is reported only as INFO.
                                        TimeSpan span = endDateP - currentTime;

                                        // TotalDays is rounded to the nearest whole day; 11.6 days
                                        // left gives 12.
                                        double days = Math.Round(span.TotalDays);

                                        // With alertLicDate 30, a license with 12 days left is
                                        // CRITICAL and one with 30 days left is OK, because the
                                        // test is strict.
                                        if (alertLicDate == -1)
                                        {
                                            strRes.AppendLine("-----INFO: Days until License expire " + days.ToString());
                                            licenceSubValue.addValue("dateStatus", ResultState.INFORMATION);
                                        }
                                        else if (days < alertLicDate)
                                        {
                                            strRes.AppendLine("-----ERROR: Days until License expire " + days.ToString());
                                            licenceSubValue.addValue("dateStatus", ResultState.CRITICAL);
                                            summaryState = false;
                                        }
                                        else
                                        {
                                            strRes.AppendLine("-----OK: Days until License expire " + days.ToString());
                                            licenceSubValue.addValue("dateStatus", ResultState.OK);
                                        }

                                        licenceSubValue.addValue("daysLeft", days);
                                    }
                                    else
                                    {
                                        strRes.AppendLine("-----OK: Days until License expire  N/A");
                                        licenceSubValue.addValue("dateStatus", ResultState.OK);
                                        licenceSubValue.addValue("daysLeft", "N/A");
                                    }


                                    // The raw state text must contain "valid" and must not
                                    // contain "invalid" in any case.
                                    if (!state.Contains("valid") || state.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        strRes.AppendLine("-----ERROR: License State is  " + state);
                                        summaryState = false;
                                        licenceSubValue.addValue("licStatus", ResultState.CRITICAL);
                                    }
                                    else
                                    {
                                        strRes.AppendLine("-----OK: License State is  " + state);
                                        licenceSubValue.addValue("licStatus", ResultState.OK);
                                    }

                                    licenceSubValue.addValue("name", name);
                                    licenceSubValue.addValue("stateStr", state);
                                    licenceSubValue.addValue("date", endDate);
                                    licenceSubValue.addValue("startDate", startDate);
                                    licenceSubValue.addValue("amount", amount);

                                    // A license counts as passed only if neither the date check
                                    // nor the state check cleared summaryState.
                                    if (summaryState)
                                    {
                                        disk_count++;
                                        licenceSubValue.addValue("summaryState", ResultState.OK);
                                    }
                                    else
                                    {
                                        licenceSubValue.addValue("summaryState", ResultState.CRITICAL);
                                    }

                                    licenses.Add(licenceSubValue);
                                }
                            }
                        }

                    }

                    if (licenses.Count > 0)
                    {

                        ResultValue devOOVal = null;
                        // Any license that failed its date or state check makes the group and the
                        // whole result CRITICAL.
                        if (disk_count != licenses.Count)
                        {
                            devOOVal = new ResultValue(ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }
                        else
                        {
                            devOOVal = new ResultValue(ResultState.OK);
                        }

                        devOOVal.addValue("succCnt", disk_count);
                        licenses.ForEach(delegate (ResultValue items)
                        {
                            devOOVal.addValue("items", items);
                        });

                        result.addValue("license", devOOVal);
                    }
                    else
                    {
                        // No listed license also covers the cases where every row was ignored, had
                        // an empty first column, or had a blank end date. All of these give
                        // CRITICAL.
                        result.State = ResultState.CRITICAL;
                        result.addValue("noLicense", new ResultValue(ResultState.CRITICAL));
                        strRes.AppendLine("--ERROR: No license found!");
                    }

                    //SIP Providers
                    if (!ignoreSipProvider.Contains("ALL"))
                    {

                        strRes.AppendLine("");
                        strRes.AppendLine("SIP Provider");
                        strRes.AppendLine("----------------------------------------------------");
                        // Walks columns 1 to SIP_ACCOUNT_State of the account table: the name is
                        // at index 1 and the configured state at index 2.
                        temparray = snmp.getSnmpTableViaWalk(ipAddress, SIP_ACCOUNT_TABLE, community, 1, SIP_ACCOUNT_State);

                        Variable[,] staResLic = null;
                        // Walks columns 1 to SIP_ACCOUNT_CAUSE_Cause of the cause table: the state
                        // is at index 1 and the cause text at index 2.
                        staResLic = snmp.getSnmpTableViaWalk(ipAddress, SIP_ACCOUNT_CAUSE_TABLE, community, 1, SIP_ACCOUNT_CAUSE_Cause);
                        // The loop bound comes from the account table only. If the cause table has
                        // fewer rows, indexing it throws into the outer catch.
                        tableSize = temparray.GetLength(0);
                        List<ResultValue> sipProvider = new List<ResultValue>();
                        // disk_count now counts SIP accounts that are both configured active and
                        // up.
                        disk_count = 0;

                        for (int i = 0; i < tableSize; i++)
                        {
                            string sipName = temparray[i, 1].Data.ToString();
                            // Accounts named in the ignore list, or whose name is blank after
                            // trimming, are neither reported nor counted.
                            if (!ignoreSipProvider.Contains(sipName) && !string.IsNullOrEmpty(sipName.Trim()))
                            {

                                // A non-numeric state throws into the outer catch and skips the
                                // channel and call checks.
                                CfgSIPState cfgState = (CfgSIPState)int.Parse(temparray[i, 2].Data.ToString());

                                bool summaryState = true;
                                ResultValue sipSubValue = new ResultValue(ResultState.INFORMATION);

                                strRes.AppendLine("--Name: " + sipName);
                                if (cfgState == CfgSIPState.active)
                                {
                                    strRes.AppendLine("-----State: OK " + cfgState.ToString());
                                    sipSubValue.addValue("cfgState", ResultState.OK);
                                }
                                else
                                {
                                    sipSubValue.addValue("cfgState", ResultState.CRITICAL);
                                    strRes.AppendLine("-----State: Error " + cfgState.ToString());
                                    summaryState = false;
                                }

                                string causeStr = string.Empty;
                                // The cause table is read at the same row i, so its rows must
                                // follow the same order as the account table.
                                StaSIPState staState = (StaSIPState)int.Parse(staResLic[i, 1].Data.ToString());
                                causeStr = staResLic[i, 2].Data.ToString();
                                if (staState == StaSIPState.up)
                                {
                                    sipSubValue.addValue("staState", ResultState.OK);
                                    strRes.AppendLine("-----State: OK " + staState.ToString());
                                }
                                else
                                {
                                    sipSubValue.addValue("staState", ResultState.CRITICAL);
                                    strRes.AppendLine("-----State: Error " + staState.ToString());
                                    summaryState = false;
                                }

                                if (summaryState)
                                {
                                    sipSubValue.addValue("summaryState", ResultState.OK);
                                    disk_count++;
                                }
                                else
                                {
                                    sipSubValue.addValue("summaryState", ResultState.CRITICAL);
                                }

                                sipSubValue.addValue("cause", causeStr);
                                sipSubValue.addValue("name", sipName);
                                sipSubValue.addValue("cfgStateStr", cfgState.ToString());
                                sipSubValue.addValue("staStateStr", staState.ToString());
                                sipProvider.Add(sipSubValue);

                            }

                        }

                        // Active SIP records the number of accounts that passed both checks, not
                        // the total number listed.
                        result.MeasurementValues.setValue("Active SIP", disk_count);


                        if (sipProvider.Count > 0)
                        {

                            ResultValue devOOVal = null;
                            // One failing account makes the group and the whole result CRITICAL.
                            if (disk_count != sipProvider.Count)
                            {
                                devOOVal = new ResultValue(ResultState.CRITICAL);
                                result.State = ResultState.CRITICAL;
                            }
                            else
                            {
                                devOOVal = new ResultValue(ResultState.OK);
                            }

                            devOOVal.addValue("succCnt", disk_count);
                            sipProvider.ForEach(delegate (ResultValue items)
                            {
                                devOOVal.addValue("items", items);
                            });

                            result.addValue("sipProv", devOOVal);
                        }
                        else
                        {
                            // An empty provider list is CRITICAL, including the case where every
                            // account was ignored or had a blank name.
                            result.State = ResultState.CRITICAL;
                            result.addValue("noSipProv", new ResultValue(ResultState.CRITICAL));
                            strRes.AppendLine("--ERROR: No SIP provider information found!");
                        }

                    }


                    //Avail IP Channels
                    //Avail Calls


                    bool licAvail = true;

                    // licAvail tracks only whether the IP channel block below finished without an
                    // exception. The calls block uses it to decide whether to add a noCalls entry.
                    strRes.AppendLine();
                    strRes.AppendLine("IP CHANNELS");
                    strRes.AppendLine("----------------------------------------------------");
                    try
                    {

                        // A failure to read or parse any of the four values drops the whole
                        // channel section. That failure only logs and clears licAvail; it does not
                        // change the state.
                        int aval_actualChan = int.Parse(snmp.getSNMPValue(ip, IPCHANNEL_AVAL_ACTUAL, community));
                        int aval_maxChan = int.Parse(snmp.getSNMPValue(ip, IPCHANNEL_AVAL_MAX, community));

                        double load_actualChan = DoubleParser.parseDouble(snmp.getSNMPValue(ip, IPCHANNEL_LOAD_ACTUAL, community));
                        double load_maxChan = DoubleParser.parseDouble(snmp.getSNMPValue(ip, IPCHANNEL_LOAD_MAX, community));

                        ResultValue ipCallsVal = new ResultValue(ResultState.INFORMATION);

                        bool summaryState = true;
                        // The value read as the load maximum is compared with the used-channel
                        // count. For example, with 4 used, a maximum of 3 or 4 is OK and 5 is
                        // CRITICAL.
                        if (load_maxChan <= aval_actualChan)
                        {
                            ipCallsVal.addValue("loadState", ResultState.OK);
                        }
                        else
                        {
                            ipCallsVal.addValue("loadState", ResultState.CRITICAL);
                            summaryState = false;
                        }

                        if (summaryState)
                        {
                            ipCallsVal.addValue("summaryState", ResultState.OK);
                        }
                        else
                        {
                            ipCallsVal.addValue("summaryState", ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }
                        ipCallsVal.addValue("used", aval_actualChan);
                        ipCallsVal.addValue("maxChannel", aval_maxChan);
                        ipCallsVal.addValue("loadCurrent", load_actualChan);
                        ipCallsVal.addValue("loadWeekMax", load_maxChan);
                        // Channel Load is recorded only when all four values were read
                        // successfully.
                        result.MeasurementValues.setValue("Channel Load",load_actualChan);

                        strRes.AppendLine("--Used Channels: " + aval_actualChan.ToString() + " / " + aval_maxChan.ToString());
                        strRes.AppendLine("--Channel Load: " + load_actualChan.ToString());
                        strRes.AppendLine("--Channel Load Max: " + load_maxChan.ToString());
                        result.addValue("ipChannel", ipCallsVal);
                       
                    }
                    catch (Exception ex)
                    {
                        // The missing channel section is not added to the report text here; it is
                        // reported only if the calls section fails too.
                        licAvail = false;
                        log4.Error("AgfeoHealthAgent, funcs, ip channel error", ex);
                    }


                    strRes.AppendLine();
                    strRes.AppendLine("Calls:");
                    strRes.AppendLine("----------------------------------------------------");
                    //Calls
                    try
                    {


                        int aval_actualCalls = int.Parse(snmp.getSNMPValue(ip, AVAIL_CALLS, community));
                        int aval_maxCalls = int.Parse(snmp.getSNMPValue(ip, AVAIL_CALLS_MAX, community));

                        // Unlike the channel block, these two values use double.Parse with the
                        // current culture.
                        double load_actualCalls = double.Parse(snmp.getSNMPValue(ip, ACTUAL_CALLS_LOAD, community));
                        double load_maxCalls = double.Parse(snmp.getSNMPValue(ip, MAX_CALLS_LOAD, community));



                        bool summaryState = true;
                        ResultValue ipCallsVal = new ResultValue(ResultState.INFORMATION);

                        // Same comparison as the channels, but strict. With 4 calls in use, a
                        // maximum of 3 is OK while 4 or 5 is CRITICAL.
                        if (load_maxCalls < aval_actualCalls)
                        {
                            ipCallsVal.addValue("loadState", ResultState.OK);
                        }
                        else
                        {
                            ipCallsVal.addValue("loadState", ResultState.CRITICAL);
                            summaryState = false;
                        }

                        if (summaryState)
                        {
                            ipCallsVal.addValue("summaryState", ResultState.OK);
                        }
                        else
                        {
                            ipCallsVal.addValue("summaryState", ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }
                        ipCallsVal.addValue("used", aval_actualCalls);
                        ipCallsVal.addValue("maxCalls", aval_maxCalls);
                        ipCallsVal.addValue("loadCurrent", load_actualCalls);
                        ipCallsVal.addValue("loadWeekMax", load_maxCalls);

                        result.MeasurementValues.setValue("Calls Load", load_actualCalls);
                        strRes.AppendLine("--Used Calls: " + aval_actualCalls.ToString() + " / " + aval_maxCalls.ToString());
                        strRes.AppendLine("--Calls Load: " + load_actualCalls.ToString());
                        strRes.AppendLine("--Calls Load 7 Day Max: " + load_maxCalls.ToString());
                        result.addValue("calls", ipCallsVal);
                    }
                    catch (Exception e)
                    {
                        log4.Error("AgfeoHealthAgent, funcs, calls error", e);
                        // An informational noCalls entry is added only when both the channel and
                        // the call sections failed. A call failure on its own only logs.
                        if (!licAvail)
                        {
                            result.addValue("noCalls", new ResultValue(ResultState.INFORMATION));
                            strRes.AppendLine("--No call or ip channel information found");
                        }
                    }


                }
                catch (Exception ex)
                {
                    // Values and report lines added before the failure stay in the result, and the
                    // state becomes CRITICAL.
                    log4.Error("AgfeoHealthAgent, funcs, unknown error", ex);
                    strRes.AppendLine("An unknown error occured during the execution of our Agfeo Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
                    result.State = ResultState.CRITICAL;
                }

            }
            
            // The report text is assigned on every path, including when the detailed section was
            // skipped.
            result.Message = strRes.ToString();
            return result;



        }

        private double convertOctBitToInt(OctetString strOctet)
        {
            log4.Debug("strOctet " + strOctet);
            string normalString = strOctet.ToHexString();
            log4.Debug("normalString " + normalString);
            // The two characters are removed only from the start of the string, and only when "0x"
            // appears somewhere in it.
            if (normalString.Contains("0x"))
                normalString = normalString.Remove(0, 2).Replace(" ", "");
            log4.Debug("normalString " + normalString);

            return Convert.ToDouble(normalString);

        }

        /// <summary>
        /// Lists every SIP account with a non-empty name as name mapped to "cfgState staState", for
        /// example "active up" or "inactive down". The ignore list in getAgfeoHealth matches names
        /// in the same form.
        /// </summary>
        public Dictionary<string, string> getRemoteProviders(string ip, string community)
        {

            Dictionary<string, string> list = new Dictionary<string, string>();



            Variable[,] temparray = null;
            SNMP snmp = new SNMP(2);
            // Each request waits up to 15 seconds; no port is set here, unlike in getAgfeoHealth.
            snmp.Timeout = 15 * 1000;
            IPAddress ipAddress = null;
            ipAddress = SNMP.getIPFromHostName(ip);
            // Same two parallel walks as the SIP section of getAgfeoHealth. Row i of the cause
            // table must exist for every row i of the account table, or the indexing throws to the
            // caller.
            temparray = snmp.getSnmpTableViaWalk(ipAddress, SIP_ACCOUNT_TABLE, community, 1, SIP_ACCOUNT_State);
            Variable[,] staResLic = null;
            staResLic = snmp.getSnmpTableViaWalk(ipAddress, SIP_ACCOUNT_CAUSE_TABLE, community, 1, SIP_ACCOUNT_CAUSE_Cause);
            int tableSize = temparray.GetLength(0);


            for (int i = 0; i < tableSize; i++)
            {
                string sipName = temparray[i, 1].Data.ToString();
                // Unlike getAgfeoHealth, names are not trimmed here, so a name made only of spaces
                // is listed.
                if (!string.IsNullOrEmpty(sipName))
                {


                    // Same enum casts as in the health check: 0 and 1 map to the named states, and
                    // any other number prints as the number itself.
                    CfgSIPState cfgState = (CfgSIPState)int.Parse(temparray[i, 2].Data.ToString());

                    string causeStr = string.Empty;
                    StaSIPState staState = (StaSIPState)int.Parse(staResLic[i, 1].Data.ToString());
                    causeStr = staResLic[i, 2].Data.ToString();

                    // Dictionary.Add throws ArgumentException if two rows share the same account
                    // name, and that exception propagates to the caller.
                    list.Add(sipName, cfgState.ToString() + " " + staState.ToString());
                }
            }


            return list;
        }



        /// <summary>
        /// Lists every license row with a non-empty first column as "row | name" mapped to its raw
        /// state text. These keys are the form getAgfeoHealth compares against its license ignore
        /// list.
        /// </summary>
        public Dictionary<string, string> getAllLicenses(string ip, string community)
        {

            Dictionary<string, string> list = new Dictionary<string, string>();
            Variable[,] temparray = null;
            SNMP snmp = new SNMP(2);
            // Each request waits up to 15 seconds; no port is set here.
            snmp.Timeout = 15 * 1000;
            IPAddress ipAddress = null;
            ipAddress = SNMP.getIPFromHostName(ip);
            int tableSize = 0;
            temparray = snmp.getSnmpTableViaWalk(ipAddress, LIC_TABLE, community, 1, LIC_STATUS);
            tableSize = temparray.GetLength(0);

            for (int i = 0; i < tableSize; i++)
            {

                // Skipped rows still advance i, so each key keeps the row's position in the walk,
                // as in getAgfeoHealth.
                if (!string.IsNullOrEmpty(temparray[i, 1].Data.ToString()))
                {
                    string state = temparray[i, 9].Data.ToString();
                    string name = temparray[i, 5].Data.ToString();

                    // Keys cannot collide because each includes the unique row index, even when
                    // two licenses share a name.
                    string tempKey = i.ToString() + " | " + name;
                    list.Add(tempKey, state);

                }

            }
            return list;
        }
    }
}
