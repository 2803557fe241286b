/*
 * Runs an SNMP health check against a router and turns the readings into a Result plus a
 * plain-text report. getLancomHealthInfo is the entry point. It parses the raw selection strings,
 * checks that the host answers ping and SNMP, and then runs the section checks in a fixed order:
 * system, DSL, connections, VPN (only when peers were chosen), WLAN, and then the optional
 * WLAN-management and mobile-module tests. Every section appends lines to the shared oldMessage
 * builder and adds values to the Result. The sections only ever set result.State to Error, so one
 * failing item marks the whole check as failed. The public getAvailable* methods are separate
 * lookups that list interfaces, tunnels and missing APs without writing to the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.OCC;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using QuaneVex.DataTypes.Agents;
using System.Threading;
using log4net;

namespace QuaneVex.Agents.LancomHealthAgent
{
    /// <summary>
    /// Holds the OID constants and one report buffer. Only getLancomHealthInfo resets that buffer,
    /// so calling a section method such as the public getWLANInfo directly appends to whatever text
    /// an earlier run left behind. Concurrent calls on one instance share the same buffer.
    /// </summary>
    public class LancomHealthFuncs
    {
        // Lancom OIDs

        private const string SW_VERSION = ".1.3.6.1.4.1.2356.11.1.79.1.0";
        /// <summary>
        /// Scalar OIDs end in .0 and are read with getSNMPValue. The CPU value is parsed as a
        /// whole-number percentage and compared with a limit of 90 in getSysInfo.
        /// </summary>
        private const string CPU_LOAD_PERC = ".1.3.6.1.4.1.2356.11.1.47.3.0";
        /// <summary>
        /// Total and free RAM are read as kilobytes and combined into a used percentage in
        /// getSysInfo; the two reads share one try block, so they succeed or fall back together.
        /// </summary>
        private const string RAM_TOTAL_KBYTES = ".1.3.6.1.4.1.2356.11.1.47.4.0";
        private const string RAM_FREE_KBYTES = ".1.3.6.1.4.1.2356.11.1.47.5.0";

        // VDSL
        private const string VDSL_STATE = ".1.3.6.1.4.1.2356.11.1.75.1.0"; // Showtime, Idle, Handshake, Reset, Unknown (see DSLState)
        /// <summary>
        /// These rates are only read when the DSL state is actually evaluated; with ignoreDslState
        /// set, zero is recorded instead.
        /// </summary>
        private const string VDSL_UPSTREAM_KBPS = ".1.3.6.1.4.1.2356.11.1.75.4.0";
        private const string VDSL_DOWNSTREAM_KBPS = ".1.3.6.1.4.1.2356.11.1.75.5.0";
        // ADSL
        private const string ADSL_STATE = ".1.3.6.1.4.1.2356.11.1.41.1.0"; // Showtime, Idle, Unknown (see DSLState)
        /// <summary>
        /// Same layout as the VDSL rates, but the ADSL state check accepts fewer states than the
        /// VDSL one.
        /// </summary>
        private const string ADSL_UPSTREAM_KBPS = ".1.3.6.1.4.1.2356.11.1.41.4.0";
        private const string ADSL_DOWNSTREAM_KBPS = ".1.3.6.1.4.1.2356.11.1.41.5.0";

        // mobile module
        private const string MOBILE_STATE = ".1.3.6.1.4.1.2356.11.1.49.3.0"; // "Active", "None", "Config Error", "No Module", ...
        /// <summary>
        /// The numeric value is cast to MobileMode and then looked up in the generation map in
        /// getMobileModuleInfo, so a code missing from that map throws.
        /// </summary>
        private const string MOBILE_GENERATION = ".1.3.6.1.4.1.2356.11.1.49.12.0"; // general, gprs, edge, umts, lte, etc.
        /// <summary>
        /// Treated as kbit/s and divided by 1024 before display; for example 4250 becomes "4.2
        /// Mbit/s".
        /// </summary>
        private const string MOBILE_DOWNSTREAM = ".1.3.6.1.4.1.2356.11.1.49.31.0"; // e.g. Quality of Service downstream (kbit/sec): 4250
        private const string MOBILE_UPSTREAM = ".1.3.6.1.4.1.2356.11.1.49.32.0"; // e.g. Quality of Service upstream (kbit/sec): 1832
        /// <summary>
        /// Any '+' in the returned band text is replaced by ';' before it is stored.
        /// </summary>
        private const string MOBILE_BAND = ".1.3.6.1.4.1.2356.11.1.49.33.0"; // e.g. Selected band(s): LTE - EAGLE / 3G - 2100 MHz
        /// <summary>
        /// The raw value gets " MHz" appended, so the device is expected to return only the number.
        /// </summary>
        private const string MOBILE_BANDWIDTH = ".1.3.6.1.4.1.2356.11.1.49.34.0"; // e.g. 20 MHz

        // wan
        private const string WAN_BACKUP_CNT = ".1.3.6.1.4.1.2356.11.1.4.15.2.0";

        // conn
        private const string CONNECTION_TABLE = ".1.3.6.1.4.1.2356.11.1.14"; //--> Index[16]; "ConnTable"
        // 1 = interface number; e.g. "11"
        private const int CONNECTION_IFC = 1; // .1.3.6.1.4.1.2356.11.1.14.1.0
        // 2 = operating state; "Connection", "No connection", etc.
        private const int CONNECTION_STATE = 2;// .1.3.6.1.4.1.2356.11.1.14.2.0
        // 3 = mode state; e.g. "Passive"
        private const int CONNECTION_MODE = 3;// .1.3.6.1.4.1.2356.11.1.14.3.0
        // 5 = peer name; e.g. "InternetForTesting"
        private const int CONNECTION_PEER = 5;// .1.3.6.1.4.1.2356.11.1.14.5.0

        // vpn
        private const string VPN_TABLE = ".1.3.6.1.4.1.2356.11.1.26.17";
        // Fields of the VPN table: = VPN_TABLE + Unit[18][17] + MEMBER + IFC_INDEX
        private const string VPN_PEER_PART = "1.3.6.1.4.1.2356.11.1.26.17.1.1.";
        /// <summary>
        /// These VPN prefixes have no leading dot because they are matched with StartsWith against
        /// Variable.Id.ToString(). The trailing dot keeps the peer prefix "…17.1.1." from also
        /// matching "…17.1.11." (state) or "…17.1.12." (mode) rows.
        /// </summary>
        private const string VPN_PHYSCON_PART = "1.3.6.1.4.1.2356.11.1.26.17.1.2.";
        private const string VPN_STATE = "1.3.6.1.4.1.2356.11.1.26.17.1.11.";
        private const string VPN_MODE = "1.3.6.1.4.1.2356.11.1.26.17.1.12.";
        private const string VPN_LASTERROR = "1.3.6.1.4.1.2356.11.1.26.17.1.16.";

        // wlan
        private const string WLAN_TABLE = ".1.3.6.1.4.1.2356.11.1.3.56";// "Index[11]; BssTable"
        // 1 = interface id; e.g. "1"
        private const int WLAN_IFC = 1;// .1.3.6.1.4.1.2356.11.1.3.56.1.0
        // 2 = operating state; "Connection", "No connection", etc.
        private const int WLAN_OPERATING_STATE = 2;// .1.3.6.1.4.1.2356.11.1.3.56.2.0
        // 3 = net name; e.g. "WLC-Net-<MAC>"
        private const int WLAN_NET_NAME = 3;// .1.3.6.1.4.1.2356.11.1.3.56.3.0
        //10 = alarm state -->
        private const int WLAN_ALARM = 10;
        // --> 0 - ok
        // --> 1 - duplicate SSID
        // --> 2 - not ready
        // --> 3 - missing user name
        // --> 4 - missing password

        // wlan-mgmt
        private const string WLAN_MGMT_STATE = ".1.3.6.1.4.1.2356.11.1.73.1.0";
        private const string WLAN_MGMT_ACTIVE_APS = ".1.3.6.1.4.1.2356.11.1.73.7.0";
        /// <summary>
        /// Rows of this table are read by column index, and each index is the field number minus
        /// one: column 0 is the MAC, 1 the IP and 2 the name.
        /// </summary>
        private const string WLAN_MGMT_MISSING_AP_TABLE = ".1.3.6.1.4.1.2356.11.1.73.9.1";
        private const int WLAN_MGMT_MISS_AP_MAC = 1;
        private const int WLAN_MGMT_MISS_AP_IP = 2;
        private const int WLAN_MGMT_MISS_AP_NAME = 3;

        /// <summary>
        /// Report text collected across one health run. getLancomHealthInfo recreates it, every
        /// section appends to it, and at the end it is copied into result.Message.
        /// </summary>
        private  System.Text.StringBuilder oldMessage = new System.Text.StringBuilder();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(LancomHealthAgent));

        /// <summary>
        /// The init checks and the section gate compare result.State with Success, so the caller
        /// must pass a Result whose state is still Success. The raw selection strings go through
        /// OCCRemoteListParser. connSelModeIsPositive decides whether selectedInterfacesRAW lists
        /// the interfaces to check or the ones to skip.
        /// </summary>
        public Result getLancomHealthInfo(string ip, string community, string selectedVPNsRAW, string selectedInterfacesRAW,
            string optionalTestsRaw, bool ignoreDslState, bool ignoreReadyState, int port, string ignoredAPsRAW, bool connSelModeIsPositive, Result result)
        {
            // Starting a new builder drops any text left from an earlier run on this instance.
            oldMessage = new System.Text.StringBuilder();
            oldMessage.AppendLine("Lancom Health Overview");
            oldMessage.AppendLine("----------------------------------------");

            // SNMP version 2 with a 50 second timeout. This wrapper serves the table and scalar
            // reads, but the VPN walk in getVPNRAWData builds its own request.
            SNMP snmp = new SNMP(2);
            // Enforce our new timeout value, think of cloud installation to avoid timeouts
            snmp.Timeout = 50000;
            snmp.RetryOnEmptyTableResult = true;
            // The port is applied only to this wrapper; getVPNRAWData always targets port 161.
            snmp.Port = port;
            IPAddress address = null;

            // Replaces any measurements the caller had set. The section methods rely on this
            // object existing when they call setValue.
            result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.NumericalValue);

            // transform to list
            List<string> vpnWishlist = new List<string>();
            // The lists start empty so that the Count and Contains checks further down still work
            // if parsing throws partway through the try block.
            List<string> OptionalTestsList = new List<string>();
            List<string> selIfcList = new List<string>();
            List<string> ignoredAPsList = new List<string>();
            try
            {
                vpnWishlist = OCCRemoteListParser.parseRemoteList(selectedVPNsRAW);
                selIfcList = OCCRemoteListParser.parseRemoteList(selectedInterfacesRAW);

                OptionalTestsList = OCCRemoteListParser.parseRemoteList(optionalTestsRaw);

                ignoredAPsList = OCCRemoteListParser.parseRemoteList(ignoredAPsRAW);

                // The host name is resolved once, and the resulting address is passed to every
                // section method.
                address = SNMP.getIPFromHostName(ip);

                // A failed ping is retried once after 10 seconds, and the device counts as offline
                // only if both tries fail. The code then still goes on to the SNMP check below,
                // which the state gate skips.
                if (!snmp.isDeviceOnline(address))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(address))
                    {
                        oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                    }
                }

                // Runs only if the ping stage left the state at Success. isPossible receives the
                // original ip string, not the resolved address.
                if (result.State == QuaneVex.DataTypes.Agents.ResultState.Success)
                {
                    // Same pattern as the ping: two tries 10 seconds apart before the check counts
                    // as failed.
                    if (!snmp.isPossible(ip, community))
                    {
                        System.Threading.Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community))
                        {
                            oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                            result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception in parsing, name resolution or the probes ends up here and sets
                // Error, which stops all the section checks below.
                log4.Error("Lancom Health, init funcs", e);
                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                oldMessage.AppendLine("--ERROR: An unknown error has occured during the initialisation of our Lancom health check!");
                result.addValue("unknownInitErr", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
            }


            // Section checks run only if initialisation left the state at Success.
            if (result.State == QuaneVex.DataTypes.Agents.ResultState.Success )
            {
                try
                {
                    // The order matters only for the report text, because every section appends
                    // its own heading and lines to oldMessage in sequence.
                    result = getSysInfo(snmp, address, community, result);

                    result = getDSLStatus(snmp, address, community, ignoreDslState, result);

                    result = getConnectionInfo(snmp, address, community, selIfcList, ignoreReadyState, connSelModeIsPositive, result);

                    // With an empty wishlist getVPNInfo has nothing to compare against, so the VPN
                    // section and its heading are skipped completely.
                    if (vpnWishlist.Count > 0)
                    {
                        result = getVPNInfo(snmp, address, community, vpnWishlist, result);
                    }

                    result = getWLANInfo(snmp, address, community, result);

                    // The optional test names are matched exactly and case-sensitively against the
                    // parsed list.
                    if (OptionalTestsList.Contains("WLAN-Management"))
                    {
                        result = getWLANMgmtStatus(snmp, address, community, ignoredAPsList, result);
                    }

                    if (OptionalTestsList.Contains("Mobile Module"))
                    {
                        result = getMobileModuleInfo(snmp, address, community, result);
                    }

                }
                catch (Exception e)
                {
                    // A section that throws ends the run here, so the sections after it are
                    // skipped; the partial report is still returned. The entry key is the same one
                    // used for an init failure.
                    log4.Error("Lancom Health, funcs", e);
                    result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                    oldMessage.AppendLine("--ERROR: An unknown error has occured during the execution of our Lancom health check!");
                    result.addValue("unknownInitErr", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                }
            }

            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Reads firmware version, CPU load, RAM use and the WAN backup counter. Each read has its
        /// own inner try, so one failing read does not stop the others. Only CPU and RAM can change
        /// the state, and either one crossing 90 sets Error.
        /// </summary>
        private Result getSysInfo(SNMP snmp, IPAddress address, string community, Result result)
        {
            try
            {
                // A version read that fails just leaves out the versionInfo entry.
                try
                {
                    string swVersion = snmp.getSNMPValue(address, SW_VERSION, community);
                    ResultValue versionVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Info);
                    versionVal.addValue("vers", swVersion);
                    result.addValue("versionInfo", versionVal);
                }
                catch (Exception) { }

                // These defaults stay in place when a read fails, so a failed CPU read is reported
                // as 0 % load and marked OK.
                int cpuPerc = 0;
                int freeRAMKbytes = 0;
                int totalRAMKbytes = 0;

                try { cpuPerc = Int32.Parse(snmp.getSNMPValue(address, CPU_LOAD_PERC, community)); }
                catch (Exception) { }
                try
                {
                    totalRAMKbytes = Int32.Parse(snmp.getSNMPValue(address, RAM_TOTAL_KBYTES, community));
                    freeRAMKbytes = Int32.Parse(snmp.getSNMPValue(address, RAM_FREE_KBYTES, community));
                }
                catch (Exception) { }

                // The used share is 100 minus free/total×100, rounded to one decimal. For total
                // 262144 and free 52428 that gives 100 − 20.0 = 80.0, which passes. If the RAM
                // reads fail, both values stay 0, the division gives NaN, and NaN > 90 is false,
                // so the OK branch runs.
                double ramPerc = Math.Round((100 - ((double)freeRAMKbytes / (double)totalRAMKbytes) * 100), 1);

                ResultValue sysOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Info);

                bool hasLoadError = false;
                // The limit is strict, so exactly 90 % still counts as OK. The same holds for RAM
                // below.
                if (cpuPerc > 90)
                {
                    hasLoadError = true;
                    result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                    sysOVVal.addValue("cpuState", QuaneVex.DataTypes.Agents.ResultState.Error);
                    oldMessage.AppendLine("--ERROR: CPU load is " + cpuPerc.ToString() + "%");
                }
                else
                {
                    sysOVVal.addValue("cpuState", QuaneVex.DataTypes.Agents.ResultState.Success);
                    oldMessage.AppendLine("--OK: CPU load is " + cpuPerc.ToString() + "%");
                }
                sysOVVal.addValue("cpuStateStr", cpuPerc);
                result.MeasurementValues.setValue("CPU load %", cpuPerc);
                if (ramPerc > 90)
                {
                    hasLoadError = true;
                    result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                    sysOVVal.addValue("ramState", QuaneVex.DataTypes.Agents.ResultState.Error);
                    oldMessage.AppendLine("--ERROR: RAM usage is " + ramPerc.ToString() + "% ( " + freeRAMKbytes.ToString() + " free / " + totalRAMKbytes.ToString() + " Kbytes");
                }
                else
                {
                    sysOVVal.addValue("ramState", QuaneVex.DataTypes.Agents.ResultState.Success);
                    oldMessage.AppendLine("--OK: RAM usage is " + ramPerc.ToString() + "% ( " + freeRAMKbytes.ToString() + " free / " + totalRAMKbytes.ToString() + " Kbytes");
                }
                result.MeasurementValues.setValue("RAM usage %", ramPerc);

                sysOVVal.addValue("ramStateStr", ramPerc);
                sysOVVal.addValue("ramFreeKb", freeRAMKbytes);
                sysOVVal.addValue("ramTotalKb", totalRAMKbytes);

                // The summary is Error when CPU or RAM exceeded its limit, and Success otherwise.
                if (hasLoadError)
                {
                    sysOVVal.addValue("summaryState", QuaneVex.DataTypes.Agents.ResultState.Error);
                }
                else
                {
                    sysOVVal.addValue("summaryState", QuaneVex.DataTypes.Agents.ResultState.Success);

                }

                result.addValue("sysInfo", sysOVVal);

                // If this read fails, the backup-count measurement is simply not set.
                try
                {
                    int backConnCnt = Int32.Parse(snmp.getSNMPValue(address, WAN_BACKUP_CNT, community));
                    result.MeasurementValues.setValue("Backup connections (since last boot)", backConnCnt);
                }
                catch (Exception) { }
            }
            catch (System.Exception e)
            {
                // Reached only by exceptions thrown outside the inner try blocks, for example when
                // adding values to the result.
                log4.Error("Could not read performance data. ", e);
                result.addValue("sysInfoErr", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
            }
            return result;
        }

        /// <summary>
        /// Checks VDSL and then ADSL, each in its own try that swallows all exceptions. A device
        /// without one of the lines therefore simply has that block missing from the report.
        /// ignoreDslState turns both checks into Info entries with zero rates.
        /// </summary>
        private Result getDSLStatus(SNMP snmp, IPAddress address, string community, bool ignoreDslState, Result result)
        {
            #region VDSL
            try
            {
                // The state is parsed before the heading is written, so if this read fails the
                // whole VDSL block, heading included, is left out.
                DSLState vdslStatus = (DSLState)int.Parse(snmp.getSNMPValue(address, VDSL_STATE, community));
                ResultValue vdslVal = null;

                oldMessage.AppendLine();
                oldMessage.AppendLine("VDSL Overview");
                oldMessage.AppendLine("------------------------------");
                if (!ignoreDslState)
                {
                    // VDSL counts Showtime, Idle and Handshake as healthy; any other state,
                    // Unknown included, is an Error.
                    if (vdslStatus != DSLState.Showtime && vdslStatus != DSLState.Idle && vdslStatus != DSLState.Handshake)
                    {
                        vdslVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        oldMessage.AppendLine("--ERROR: State is " + vdslStatus.ToString());
                    }
                    else
                    {
                        vdslVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                        oldMessage.AppendLine("--OK: State is " + vdslStatus.ToString());
                    }
                    vdslVal.addValue("stateStr", vdslStatus.ToString());
                    result.addValue("vdsl", vdslVal);

                    // The rates are read after the vdsl entry and any Error state are already
                    // recorded, so a failed rate read keeps the verdict but sets no rate
                    // measurements.
                    int vdslUpKbps = int.Parse(snmp.getSNMPValue(address, VDSL_UPSTREAM_KBPS, community));
                    int vdslDownKbps = int.Parse(snmp.getSNMPValue(address, VDSL_DOWNSTREAM_KBPS, community));

                    result.MeasurementValues.setValue("VDSL upstream Kbps", vdslUpKbps);
                    result.MeasurementValues.setValue("VDSL downstream Kbps", vdslDownKbps);
                }
                else
                {
                    // In ignore mode the state is only reported as Info, and the rates are set to
                    // 0 without being read.
                    vdslVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Info);
                    oldMessage.AppendLine("--INFO: State is " + vdslStatus.ToString());
                    vdslVal.addValue("stateStr", vdslStatus.ToString());
                    result.addValue("vdsl", vdslVal);
                    result.MeasurementValues.setValue("VDSL upstream Kbps", 0);
                    result.MeasurementValues.setValue("VDSL downstream Kbps", 0);
                }
            }
            catch (Exception) { }

            #endregion

            #region ADSL
            try
            {
                DSLState adslStatus = (DSLState)int.Parse(snmp.getSNMPValue(address, ADSL_STATE, community));
                ResultValue adslVal = null;

                oldMessage.AppendLine();
                oldMessage.AppendLine("ADSL Overview");
                oldMessage.AppendLine("------------------------------");
                if (!ignoreDslState)
                {
                    // Unlike VDSL, ADSL accepts only Showtime and Idle; Handshake here counts as
                    // an Error.
                    if (adslStatus != DSLState.Showtime && adslStatus != DSLState.Idle)
                    {
                        adslVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        oldMessage.AppendLine("--ERROR: State is " + adslStatus.ToString());
                    }
                    else
                    {
                        adslVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                        oldMessage.AppendLine("--OK: State is " + adslStatus.ToString());
                    }
                    adslVal.addValue("stateStr", adslStatus.ToString());
                    result.addValue("adsl", adslVal);

                    int adslUpKbps = int.Parse(snmp.getSNMPValue(address, ADSL_UPSTREAM_KBPS, community));
                    int adslDownKbps = int.Parse(snmp.getSNMPValue(address, ADSL_DOWNSTREAM_KBPS, community));

                    result.MeasurementValues.setValue("ADSL upstream Kbps", adslUpKbps);
                    result.MeasurementValues.setValue("ADSL downstream Kbps", adslDownKbps);
                }
                else
                {
                    adslVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Info);
                    oldMessage.AppendLine("--INFO: State is " + adslStatus.ToString());
                    adslVal.addValue("stateStr", adslStatus.ToString());
                    result.addValue("adsl", adslVal);
                    result.MeasurementValues.setValue("ADSL upstream Kbps", 0);
                    result.MeasurementValues.setValue("ADSL downstream Kbps", 0);
                }
            }
            catch (Exception) { }
            #endregion

            return result;
        }

        /// <summary>
        /// Reads the connection table and judges each active row by its state text. Rows are
        /// included or skipped according to selectedInterfaces and connSelModeIsPositive. Chosen
        /// interfaces that do not exist are added as extra error items. The per-row items are then
        /// bundled under connInfo with a success count.
        /// </summary>
        private Result getConnectionInfo(SNMP snmp, IPAddress address, string community, List<string> selectedInterfaces, bool ignoreReadyState, bool connSelModeIsPositive, Result result)
        {
            // Up to three ways of reading the table are tried in turn, each only if the previous
            // one returned no rows. In every form, column 0 is the interface, 1 the state, 2 the
            // mode and 4 the peer, that is, the field number minus one.
            Variable[,] connTable = snmp.getSnmpTableViaWalk(address, CONNECTION_TABLE, community, CONNECTION_IFC, 7);
            int maxConnRows = connTable.GetLength(0);
            if (maxConnRows == 0)
            {
                connTable = snmp.getSNMPTable(address, CONNECTION_TABLE, community);
                maxConnRows = connTable.GetLength(0);
            }
            if (maxConnRows == 0)
            {
                // The last fallback walks starting from the state column, so rows may come back
                // without a mode. The null check on column 2 below handles that case.
                connTable = snmp.getSnmpTableViaWalk(address, CONNECTION_TABLE, community, CONNECTION_STATE, 7); /* If we added mode, it increase the snmp duration */
                maxConnRows = connTable.GetLength(0);
            }
            // If all three reads come back empty, the section adds nothing to the result or the
            // report.
            if (maxConnRows > 0)
            {
                oldMessage.AppendLine();
                oldMessage.AppendLine("Connection Overview");
                oldMessage.AppendLine("------------------------------");

                List<ResultValue> conStateList = new List<ResultValue>();
                int conSucCnt = 0;
                List<String> conNumList = new List<string>();

                bool hasOpMode =true;
                for (int i = 0; i < maxConnRows; i++)
                {
                    ConnectionMode cMode = ConnectionMode.Unknown;
                    // A row with no mode value is treated as active, so tables read without the
                    // mode column still get checked.
                    if (connTable[i, 2] == null)
                    {
                        hasOpMode = false;
                    }
                    else
                    {
                        hasOpMode = true;
                        cMode = (ConnectionMode)int.Parse(connTable[i, 2].Data.ToString());
                    }
                    if (cMode == ConnectionMode.Active || !hasOpMode)
                    {

                        ResultValue conVal = null;

                        // The number is cast to ConnectionIFC, and ToString gives the enum name
                        // for defined values and the plain number otherwise. Selected-interface
                        // entries must use that same text to match.
                        ConnectionIFC ifcNum = (ConnectionIFC)int.Parse(connTable[i, 0].Data.ToString());

                        // Every active interface is recorded before filtering, so an interface
                        // skipped by the selection still counts as existing in the
                        // missing-interface check below.
                        if (!conNumList.Contains(ifcNum.ToString()))
                        {
                            conNumList.Add(ifcNum.ToString());
                        }

                        // In positive mode, a non-empty list keeps only the listed interfaces. In
                        // negative mode, a non-empty list skips the listed ones. An empty list
                        // keeps every active row in both modes.
                        if (connSelModeIsPositive==true)
                        {
                            // if positive write all values in the list
                            if (selectedInterfaces.Count > 0 && !selectedInterfaces.Contains(ifcNum.ToString()))
                            {
                                log4.Debug("Skipped ifc " + ifcNum.ToString());
                                continue;
                            }
                        }
                        else
                        {
                            // if negativ write values which are not listed
                            if (selectedInterfaces.Count > 0 && selectedInterfaces.Contains(ifcNum.ToString()))
                            {
                                log4.Debug("Skipped ifc " + ifcNum.ToString());
                                continue;
                            }
                        }
                        
                        string ifcState = connTable[i, 1].Data.ToString();

                        string peerName = string.Empty;
                        try
                        {
                            // The peer column may be absent; in that case the peer name stays
                            // empty instead of ending the section.
                            peerName = connTable[i, 4].Data.ToString();
                        }
                        catch (Exception) { }

                        // The state text is compared case-insensitively. "Connection" always
                        // passes. "Ready" passes only when ignoreReadyState is true, so with the
                        // flag false a "Ready" row becomes an Error. Any other text is an Error.
                        if (ifcState.ToLower() != "connection" && (ifcState.ToLower() != "ready" || !ignoreReadyState))
                        {
                            conVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                            result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                            oldMessage.AppendLine("--ERROR: Connection " + ifcNum.ToString() + " (Peer " + peerName + ") has state " + ifcState);
                        }
                        else
                        {
                            conSucCnt++;
                            conVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                            oldMessage.AppendLine("--OK: Connection " + ifcNum.ToString() + " (Peer " + peerName + ") has state " + ifcState);
                        }

                        conVal.addValue("ifc", ifcNum.ToString());
                        conVal.addValue("stateStr", ifcState);
                        conVal.addValue("peer", peerName);

                        conStateList.Add(conVal);
                    }
                }

                // This runs in both modes. In negative mode, a listed interface that the device
                // does not report is also flagged as missing.
                foreach (string wish in selectedInterfaces)
                {
                    if (!conNumList.Contains(wish))
                    {
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        oldMessage.AppendLine("--ERROR: Connection " + wish + " does not exist");
                        ResultValue errVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                        errVal.addValue("ifc", wish);
                        errVal.addValue("isMissing", 1);//1 for true
                        conStateList.Add(errVal);
                    }
                }

                if (conStateList.Count > 0)
                {
                    ResultValue conOVVal = null;
                    // Missing-interface items never raise conSucCnt, so any missing entry or
                    // failed row makes the count differ and sets the overview to Error. For
                    // example, 3 OK rows plus 1 missing gives succCnt 3 against 4 items.
                    if (conSucCnt != conStateList.Count)
                    {
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        conOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                    }
                    else
                    {
                        conOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                    }
                    conOVVal.addValue("succCnt", conSucCnt);
                    // Each collected item is added under the same "items" key of the overview
                    // value.
                    conStateList.ForEach(item => conOVVal.addValue("items", item));

                    result.addValue("connInfo", conOVVal);
                }
            }
            return result;
        }

        /// <summary>
        /// Walks the VPN table, rebuilds one VPNTunnel per row index, and reports only tunnels
        /// whose peer is in selectedVPNs. Selected peers that are not found at all become
        /// "isMissing" error items. All items are bundled under vpnInfo.
        /// </summary>
        private Result getVPNInfo(SNMP snmp, IPAddress address, string community, List<string> selectedVPNs, Result result)
        {
            // walk on vpn table
            Dictionary<string, List<Variable>> vpnRawWalk = getVPNRAWData(address, community);

            // The count is the number of row groups, which are the index suffixes built in
            // getVPNRAWData.
            log4.Debug("Detected VPN Tunnel count: " + vpnRawWalk.Count.ToString());

            List<ResultValue> vpnStateList = new List<ResultValue>();
            int sucCnt = 0;
            List<string> vpnPeerList = new List<string>();

            oldMessage.AppendLine();
            oldMessage.AppendLine("VPN Overview");
            oldMessage.AppendLine("------------------------------");

            if (vpnRawWalk.Count > 0)
            {
                foreach (KeyValuePair<string, List<Variable>> entry in vpnRawWalk)
                {
                    VPNTunnel actualTunnel = null;

                    try
                    {
                        // A group that cannot be parsed is skipped completely and does not count
                        // toward the list of known peers.
                        actualTunnel = parseVPNSnmpData(entry.Value);
                    }
                    catch (Exception) { continue; }

                    // Peers are recorded before the selection filter, so the missing check below
                    // sees every tunnel that was parsed.
                    if (!vpnPeerList.Contains(actualTunnel.Peer))
                    {
                        vpnPeerList.Add(actualTunnel.Peer);
                    }

                    // Several tunnels can share one peer name, and every one of them adds its own
                    // item.
                    if (selectedVPNs.Contains(actualTunnel.Peer))
                    {
                        ResultValue vpnVal = null;

                        // Only eConnection counts as healthy. For any other state the last-error
                        // code is added to the report and to the item.
                        if (actualTunnel.State != VPNState.eConnection)
                        {
                            // Error...
                            vpnVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                            result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                            oldMessage.AppendLine("--ERROR: VPN " + actualTunnel.Peer + "--" + actualTunnel.PhysCon + " has state " + actualTunnel.State.ToString());
                            oldMessage.AppendLine("------Last error: " + actualTunnel.LastError.ToString());

                            vpnVal.addValue("lastError", actualTunnel.LastError.ToString());
                        }
                        else
                        {
                            // Success...
                            sucCnt++;
                            vpnVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                            oldMessage.AppendLine("--OK: VPN " + actualTunnel.Peer + "--" + actualTunnel.PhysCon + " has state " + actualTunnel.State.ToString());
                        }

                        vpnVal.addValue("peer", actualTunnel.Peer);
                        vpnVal.addValue("phyCon", actualTunnel.PhysCon);
                        vpnVal.addValue("stateStr", actualTunnel.State.ToString());

                        vpnStateList.Add(vpnVal);
                    }
                }
            }

            foreach (string wish in selectedVPNs)
            {
                if (!vpnPeerList.Contains(wish))
                {
                    result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                    oldMessage.AppendLine("--ERROR: VPN " + wish + " does not exist");
                    ResultValue errVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                    errVal.addValue("peer", wish);
                    errVal.addValue("isMissing", 1);//1 for true
                    vpnStateList.Add(errVal);
                }
            }

            if (vpnStateList.Count > 0)
            {
                ResultValue vpnOVVal = null;
                // Missing-peer items and failed tunnels both keep sucCnt below the item count,
                // which sets the overview to Error.
                if (sucCnt != vpnStateList.Count)
                {
                    result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                    vpnOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                }
                else
                {
                    vpnOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                }
                vpnOVVal.addValue("succCnt", sucCnt);
                vpnStateList.ForEach(item => vpnOVVal.addValue("items", item));

                result.addValue("vpnInfo", vpnOVVal);
            }
            return result;
        }

        /// <summary>
        /// Reads the BSS table once and checks the alarm state of each row whose column 1 equals 1.
        /// Rows without an alarm count as successes. If no row passes the filter, nothing is added
        /// to the result.
        /// </summary>
        public Result getWLANInfo(SNMP snmp, IPAddress address, string community, Result result)
        {
            Variable[,] wlanTable = snmp.getSNMPTable(address, WLAN_TABLE, community);
            int maxBssTable = wlanTable.GetLength(0);
            if (maxBssTable > 0)
            {
                oldMessage.AppendLine();
                oldMessage.AppendLine("WLAN Overview");
                oldMessage.AppendLine("------------------------------");

                List<ResultValue> alarmStateList = new List<ResultValue>();
                int wlanSucCnt = 0;

                for (int i = 0; i < maxBssTable; i++)
                {
                    // We only care about APs = Client 
                    if (int.Parse(wlanTable[i, 1].Data.ToString()) == 1)
                    {
                        string wlanIfc = wlanTable[i, 0].Data.ToString();
                        string netName = wlanTable[i, 2].Data.ToString();

                        // Column 9 holds the alarm field, field number 10. Any value other than
                        // eOk is an Error.
                        WLAN_ALARM_STATE alarmState = (WLAN_ALARM_STATE)int.Parse(wlanTable[i, 9].Data.ToString());

                        ResultValue alarmVal = null;

                        if (alarmState != WLAN_ALARM_STATE.eOk)
                        {
                            result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                            alarmVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                            oldMessage.AppendLine("--ERROR: Client " + wlanIfc + "/" + netName + " has alarm state " + alarmState.ToString());
                        }
                        else
                        {
                            wlanSucCnt++;
                            alarmVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                            oldMessage.AppendLine("--OK: Client " + wlanIfc + "/" + netName + " has no alarm");
                        }
                        alarmVal.addValue("ifc", wlanIfc);
                        alarmVal.addValue("netName", netName);
                        alarmVal.addValue("stateStr", alarmState.ToString());

                        alarmStateList.Add(alarmVal);
                    }
                }

                // When every row of the table was filtered out, the list is empty and no wlanInfo
                // entry is added.
                if (alarmStateList.Count > 0)
                {
                    ResultValue wlanOVVal = null;
                    if (wlanSucCnt != alarmStateList.Count)
                    {
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        wlanOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                    }
                    else
                    {
                        wlanOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                    }
                    wlanOVVal.addValue("succCnt", wlanSucCnt);
                    alarmStateList.ForEach(item => wlanOVVal.addValue("items", item));

                    result.addValue("wlanInfo", wlanOVVal);
                }
            }
            return result;
        }

        /// <summary>
        /// Checks the WLAN-management state and lists missing access points that are not on the
        /// ignore list. There is no try block here, so a failed read throws to getLancomHealthInfo,
        /// which skips the remaining sections.
        /// </summary>
        private Result getWLANMgmtStatus(SNMP snmp, IPAddress address, string community, List<string> ignoredAPs, Result result)
        {
            oldMessage.AppendLine();
            oldMessage.AppendLine("WLAN Management Overview");
            oldMessage.AppendLine("------------------------------");

            WLANMgmtState mgmtState = (WLANMgmtState)int.Parse(snmp.getSNMPValue(address, WLAN_MGMT_STATE, community));
            // Created without a state; the verdict is kept as the mgmtState field instead.
            ResultValue mgmtVal = new ResultValue();
            // Any state other than eReady is an Error.
            if (mgmtState != WLANMgmtState.eReady)
            {
                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                mgmtVal.addValue("mgmtState", QuaneVex.DataTypes.Agents.ResultState.Error);
                oldMessage.AppendLine("---ERROR: State is " + mgmtState.ToString());
            }
            else
            {
                mgmtVal.addValue("mgmtState", QuaneVex.DataTypes.Agents.ResultState.Success);
                oldMessage.AppendLine("---OK: State is " + mgmtState.ToString());
            }

            mgmtVal.addValue("mgmtStateStr", mgmtState.ToString());

            int activeAPs = int.Parse(snmp.getSNMPValue(address, WLAN_MGMT_ACTIVE_APS, community));{
            mgmtVal.addValue("managedAPs", activeAPs);
                result.addValue("wlanMgmt", mgmtVal);
            }

            // missing APs
            oldMessage.AppendLine();
            oldMessage.AppendLine("Missing APs");
            oldMessage.AppendLine("------------------------------");
            // Column 0 is read as an OctetString MAC, column 1 as the IP and column 2 as the name.
            Variable[,] missingAPsTable = snmp.getSNMPTable(address, WLAN_MGMT_MISSING_AP_TABLE, community);
            int maxMissingAPs = missingAPsTable.GetLength(0);
            // An empty table produces a single Success entry. If every missing AP is on the ignore
            // list, neither that entry nor any error is added.
            if (maxMissingAPs == 0)
            {
                oldMessage.AppendLine("---OK: No missing APs found!");
                result.addValue("noMissAPs", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success));
            }
            else
            {
                for (int i = 0; i < maxMissingAPs; i++)
                {
                    ResultValue missVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                    OctetString missingAPMACRAW = (OctetString)missingAPsTable[i, 0].Data;
                    string missingAPIP = missingAPsTable[i, 1].Data.ToString();
                    string missingAPName = missingAPsTable[i, 2].Data.ToString();

                    string missingAPMAC = string.Empty;
                    try
                    {
                        // BitConverter.ToString writes the MAC bytes as hyphen-separated hex
                        // pairs. If that conversion throws, the PhysicalAddress text form is used
                        // instead.
                        missingAPMAC = BitConverter.ToString(missingAPMACRAW.ToPhysicalAddress().GetAddressBytes());
                    }
                    catch (Exception) { missingAPMAC = missingAPMACRAW.ToPhysicalAddress().ToString(); }

                    // The ignore list is compared with this exact MAC text, so its entries need
                    // the same format to match.
                    if (!ignoredAPs.Contains(missingAPMAC))
                    {
                        oldMessage.AppendLine("--AP " + missingAPMAC);
                        missVal.addValue("mac", missingAPMAC);
                        if (!string.IsNullOrEmpty(missingAPIP))
                        {
                            oldMessage.AppendLine("-----IP " + missingAPIP);
                            missVal.addValue("ip", missingAPIP);
                        }
                        if (!string.IsNullOrEmpty(missingAPName))
                        {
                            oldMessage.AppendLine("-----Name " + missingAPName);
                            missVal.addValue("name", missingAPName);
                        }

                        // Each missing AP that is not ignored sets Error and adds its own entry
                        // under the "missAPs" key.
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        result.addValue("missAPs", missVal);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reports the mobile module. If the module is not in data mode, only the state is
        /// recorded, as an Error. Otherwise the generation, up/down rates, band and bandwidth are
        /// added to an entry under "mobile". There is no try block, so a failed read throws to the
        /// caller.
        /// </summary>
        private Result getMobileModuleInfo(SNMP snmp, IPAddress address, string community, Result result)
        {
            // Turns the MobileMode value into a short generation label. A mode missing from this
            // map makes the lookup below throw.
            Dictionary<MobileMode, string> mobileModeStrings = new Dictionary<MobileMode, string>() {
                {MobileMode.eUmts3g, "3G"},
                {MobileMode.eGprs2g, "2G"},
                {MobileMode.eGsm2g, "2G"},
                {MobileMode.eEdge25g, "2G"},
                {MobileMode.eHsdpa35g, "3G"},
                {MobileMode.eHsupa35g, "3G"},
                {MobileMode.eHspaPlus35g, "3G"},
                {MobileMode.eLte4g, "4G"},
                {MobileMode.eHspa35g, "3G"},
                {MobileMode.e5gNonStandalone, "5G NSA"},
                {MobileMode.e5gStandalone, "5G" } };

            oldMessage.AppendLine();
            oldMessage.AppendLine("Mobile Module Overview");
            oldMessage.AppendLine("------------------------------");

            ResultValue mobileVal = new ResultValue();

            MobileState mobileState = (MobileState)int.Parse(snmp.getSNMPValue(address, MOBILE_STATE, community));
            mobileVal.addValue("mobileStateStr", mobileState.ToString());

            // Only eDataMode counts as healthy. In that case the entry goes under "mobile";
            // otherwise it goes under "mobileErr".
            if (mobileState != MobileState.eDataMode)
            {
                mobileVal.addValue("mobileState", QuaneVex.DataTypes.Agents.ResultState.Error);
                oldMessage.AppendLine("---ERROR: State is " + mobileState.ToString());

                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                result.addValue("mobileErr", mobileVal);
            }
            else
            {
                mobileVal.addValue("mobileState", QuaneVex.DataTypes.Agents.ResultState.Success);
                oldMessage.AppendLine("---OK: State is " + mobileState.ToString());


                MobileMode mode = (MobileMode)int.Parse(snmp.getSNMPValue(address, MOBILE_GENERATION, community));
                string generation = mobileModeStrings[mode];
                oldMessage.AppendLine(string.Format("--generation: {0}/{1}", mode, generation));
                mobileVal.addValue("generation", generation);

                // The raw kbit/s value is divided by 1024 and formatted with one decimal; for
                // example 1832 gives 1.789 and is shown as "1.8 Mbit/s".
                float downKbpsRaw = float.Parse(snmp.getSNMPValue(address, MOBILE_DOWNSTREAM, community));
                float downMbpsRaw = (downKbpsRaw / 1024f);
                string downMbps = downMbpsRaw.ToString("0.0") + " Mbit/s";
                mobileVal.addValue("downstream", downMbps);
                oldMessage.AppendLine("--downstream " + downMbps);

                float upKbpsRaw = float.Parse(snmp.getSNMPValue(address, MOBILE_UPSTREAM, community));
                float upMbpsRaw = (upKbpsRaw / 1024f);
                string upMbps = upMbpsRaw.ToString("0.0") + " Mbit/s";
                mobileVal.addValue("upstream", upMbps);
                oldMessage.AppendLine("--upstream " + upMbps);

                string band = snmp.getSNMPValue(address, MOBILE_BAND, community);
                band = band.Replace('+', ';');
                mobileVal.addValue("band", band);
                oldMessage.AppendLine("--band " + band);

                string bandwidth = snmp.getSNMPValue(address, MOBILE_BANDWIDTH, community) + " MHz";
                mobileVal.addValue("bandwidth", bandwidth);
                oldMessage.AppendLine("--bandwidth " + bandwidth);

                result.addValue("mobile", mobileVal);
            }

            return result;
        }

        /// <summary>
        /// Lists the VPN tunnels found on the device as peer name → state text. The first row seen
        /// for a peer decides its state. Any failure is logged at debug level and leaves a partial
        /// or empty dictionary, so callers never get an exception.
        /// </summary>
        public Dictionary<string, string> getAvailableTunnel(string ip, string community, int snmpVers = 2,
            string securityMode = "", string username = "", string authentication = "", string phrase = "", string privatephrase = "" )
        {
            Dictionary<string, string> availableTunnel = new Dictionary<string, string>();

            try
            {
                SNMP snmp = new SNMP(snmpVers);
                snmp.Timeout = 50000;
                snmp.RetryOnEmptyTableResult = true;
                // Only the resolved address is used further on; getVPNRAWData performs the walk
                // itself.
                IPAddress address = SNMP.getIPFromHostName(ip);

                Dictionary<string, List<Variable>> vpnRawWalk = getVPNRAWData(address, community);

                log4.Debug("Detected VPN Tunnel count: " + vpnRawWalk.Count.ToString());

                foreach (KeyValuePair<string, List<Variable>> entry in vpnRawWalk)
                {
                    VPNTunnel actualTunnel = null;

                    try
                    {
                        actualTunnel = parseVPNSnmpData(entry.Value);
                    }
                    catch (Exception) { continue; }

                    // Later rows with an already listed peer are ignored, so duplicate peers do
                    // not make Add throw.
                    if (!availableTunnel.ContainsKey(actualTunnel.Peer))
                    {
                        availableTunnel.Add(actualTunnel.Peer, actualTunnel.State.ToString());
                    }
                }

            }
            catch (System.Exception e)
            {
                log4.Debug("Lancom, VPN Tunnel list", e);
            }

            return availableTunnel;
        }

        /// <summary>
        /// Bulk-walks the whole VPN subtree and groups the varbinds by row index. Each list in the
        /// result is the set of fields of one tunnel. Any walk failure is swallowed, leaving an
        /// empty or partial dictionary.
        /// </summary>
        private Dictionary<string, List<Variable>> getVPNRAWData(IPAddress address, string community)
        {

            Dictionary<string, List<Variable>> vpnRawWalk = new Dictionary<string, List<Variable>>();

            try
            {
                List<Variable> vpnVarList = new List<Variable>();

                // The walk always uses SNMP v2c on port 161 with a 50000 ms timeout, up to 50
                // repetitions per request, and stays inside the VPN subtree.
                int res = Messenger.BulkWalk(VersionCode.V2,
                                        new IPEndPoint(address, 161),
                                        new OctetString(community),
                                        new ObjectIdentifier(VPN_TABLE),
                                        vpnVarList,
                                        50000,
                                        50,
                                        WalkMode.WithinSubtree,
                                        null,
                                        null);

                log4.Debug("Walk Count: " + res.ToString());

                foreach (Variable var in vpnVarList)
                {

                    try
                    {

                        string[] oidParts = var.Id.ToString().Replace("1.3.6.1.4.1.2356.11.1.26.17.", "").Split('.');

                        string key = string.Empty;
                        for (int i = 2; i < oidParts.Length; i++)
                        {
                            key += oidParts[i] + ".";
                        }

                        if (vpnRawWalk.ContainsKey(key))
                        {
                            vpnRawWalk[key].Add(var);
                        }
                        else
                        {
                            vpnRawWalk.Add(key, new List<Variable>() { var });
                        }

                    }
                    catch (Exception) { /* this shouldn't be, because we walk on explicit on oid 1.3.6.1.4.1.2356.11.1.26.17 */ }
                }

            } 
            catch (Exception) { }
             
            log4.Debug("Variables count: " + vpnRawWalk.Count.ToString());

            return vpnRawWalk;
        }

        /// <summary>
        /// Fills one VPNTunnel from the varbinds of a single row, choosing the field by OID prefix.
        /// A varbind whose value does not parse is skipped, and that field keeps its default value.
        /// </summary>
        private VPNTunnel parseVPNSnmpData(List<Variable> vpnData)
        {
            VPNTunnel actualTunnel = new VPNTunnel();

            foreach (Variable vpn in vpnData)
            {
                try
                {
                    // The checks run in a fixed order. Because the prefixes end in a dot, no Id
                    // matches more than one of them.
                    if (vpn.Id.ToString().StartsWith(VPN_MODE))
                    {
                        actualTunnel.VpnMode = int.Parse(vpn.Data.ToString());
                        log4.Debug("VPN-Mode: " + actualTunnel.VpnMode.ToString());
                    }
                    else if (vpn.Id.ToString().StartsWith(VPN_PEER_PART))
                    {
                        actualTunnel.Peer = vpn.Data.ToString();
                        log4.Debug("Peer: " + actualTunnel.Peer);
                    }
                    else if (vpn.Id.ToString().StartsWith(VPN_PHYSCON_PART))
                    {
                        actualTunnel.PhysCon = vpn.Data.ToString();
                        log4.Debug("PhysCon: " + actualTunnel.PhysCon);
                    }
                    else if (vpn.Id.ToString().StartsWith(VPN_STATE))
                    {
                        actualTunnel.State = (VPNState)int.Parse(vpn.Data.ToString());
                        log4.Debug("State: " + actualTunnel.State.ToString());
                    }
                    else if (vpn.Id.ToString().StartsWith(VPN_LASTERROR))
                    {
                        actualTunnel.LastError = (VPNLastError)int.Parse(vpn.Data.ToString());

                    }
                }
                catch (Exception) { }
            }

            // If the peer column was missing from the row, Peer keeps its default value here, and
            // callers use it as a key as it stands.
            log4.Debug("Found tunnel: " + actualTunnel.Peer + " Status: " + actualTunnel.State.ToString());
            return actualTunnel;
        }

        /// <summary>
        /// Lists active connection interfaces as interface text → value of column 1. The table is
        /// read with the same three fallbacks as getConnectionInfo. Errors are logged at debug
        /// level and return whatever was collected.
        /// </summary>
        public Dictionary<string, string> getAvailableInterfaces(string ip, string community, int snmpVers = 2,
            string securityMode = "", string username = "", string authentication = "", string phrase = "", string privatephrase = "")
        {
            Dictionary<string, string> availableInterfaces = new Dictionary<string, string>();

            try
            {
                SNMP snmp = new SNMP(snmpVers);
                snmp.Timeout = 50000;
                snmp.RetryOnEmptyTableResult = true;
                IPAddress address = SNMP.getIPFromHostName(ip);

                Variable[,] connTable = snmp.getSnmpTableViaWalk(address, CONNECTION_TABLE, community, CONNECTION_IFC, 7);
                int maxConnRows = connTable.GetLength(0);
                if (maxConnRows == 0)
                {
                    connTable = snmp.getSNMPTable(address, CONNECTION_TABLE, community);
                    maxConnRows = connTable.GetLength(0);
                }
                if (maxConnRows == 0)
                {
                    connTable = snmp.getSnmpTableViaWalk(address, CONNECTION_TABLE, community, CONNECTION_STATE, 7); /* If we added mode, it increase the snmp duration */
                    maxConnRows = connTable.GetLength(0);
                }

                for (int i = 0; i < maxConnRows; i++)
                {
                    // Uses the same rule as getConnectionInfo: a row with no mode column counts as
                    // active.
                    bool hasOpMode = false;
                    ConnectionMode cMode = ConnectionMode.Unknown;
                    if (connTable[i, 2] == null)
                    {
                        hasOpMode = false;
                    }
                    else
                    {
                        hasOpMode = true;
                        cMode = (ConnectionMode)int.Parse(connTable[i, 2].Data.ToString());
                    }
                    if (cMode == ConnectionMode.Active || !hasOpMode)
                    {
                        ConnectionIFC ifcNum = (ConnectionIFC)int.Parse(connTable[i, 0].Data.ToString());
                        // Column 1 is the same column that getConnectionInfo reads as the state
                        // text.
                        string peerName = connTable[i, 1].Data.ToString();
                        // The first row for an interface wins; later duplicates are ignored.
                        if (!availableInterfaces.ContainsKey(ifcNum.ToString()))
                        {
                            availableInterfaces.Add(ifcNum.ToString(), peerName);
                        }
                    }                  
                }
            }
            catch (System.Exception e)
            {
                log4.Debug("Lancom, interface list", e);
            }

            return availableInterfaces;
        }


        /// <summary>
        /// Lists the APs currently in the missing-AP table as MAC → "IP name", using the same MAC
        /// formatting as getWLANMgmtStatus so the keys can go straight into the ignore list.
        /// </summary>
        public Dictionary<string, string> getAvailableAPs(string ip, string community, int snmpVers = 2,
            string securityMode = "", string username = "", string authentication = "", string phrase = "", string privatephrase = "")
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            try
            {
                SNMP snmp = new SNMP(snmpVers);
                snmp.Timeout = 50000;
                snmp.RetryOnEmptyTableResult = true;
                IPAddress address = SNMP.getIPFromHostName(ip);

                // missing APs
                Variable[,] missingAPsTable = snmp.getSNMPTable(address, WLAN_MGMT_MISSING_AP_TABLE, community);
                int maxMissingAPs = missingAPsTable.GetLength(0);
                if (maxMissingAPs >= 0)
                {
                    for (int i = 0; i < maxMissingAPs; i++)
                    {
                        OctetString missingAPMACRAW = (OctetString)missingAPsTable[i, 0].Data;
                        string missingAPIP = missingAPsTable[i, 1].Data.ToString();
                        string missingAPName = missingAPsTable[i, 2].Data.ToString();

                        string missingAPMAC = string.Empty;
                        try
                        {
                            missingAPMAC = BitConverter.ToString(missingAPMACRAW.ToPhysicalAddress().GetAddressBytes());
                        }
                        catch (Exception) { missingAPMAC = missingAPMACRAW.ToPhysicalAddress().ToString(); }

                        
                        // Add throws on a duplicate MAC. The outer catch then logs the error and
                        // returns the entries collected up to that point.
                        ret.Add(missingAPMAC, missingAPIP + " " + missingAPName);
                    }
                }
            }
            catch (System.Exception e)
            {
                log4.Debug("Lancom, interface list", e);
            }
            return ret;
        }
    }
}
