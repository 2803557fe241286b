/*
 * Polls one device over SNMP v2 and turns its readings into a health Result plus a plain-text
 * report, or into lookup dictionaries used to configure such checks. getFortygateData drives every
 * check in a fixed order: reachability, system info, signature versions, performance, antivirus
 * counters, interfaces, VPN tunnels, HA cluster, licences and hardware sensors. Each section has
 * its own try/catch, and each writes to the shared report builder oldMessage. The antivirus check
 * keeps counters in oldVirusDetected between calls, so its alarms depend on earlier calls on the
 * same instance. checkConserveMode keeps its state in a static flag shared by all instances.
 */
namespace QuaneVex.Agents.FortygateHealthAgent {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Net;
    using System.Globalization;

    using log4net;

    using Lextm.SharpSnmpLib;

    using QuaneVex.DataTypes.Agents;
    using QuaneVex.Agent.Common.SnmpWrapper;
    using QuaneVex.Agents.Helpers.OCC;
    using System.Threading;

    /// <summary>
    /// Holds per-instance report text and antivirus counters, so one instance should be reused per
    /// monitored device for the antivirus comparison to work across polls.
    /// </summary>
    public class FortygateHealthAgentFuncs {
        /// <summary>
        /// Report text for the current check; getFortygateData replaces it with a fresh builder at
        /// its start and copies it into result.Message at its end. The lookup methods also append
        /// their reachability errors here, but a later getFortygateData call drops that text.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Antivirus counters from the previous getFortygateData run on this instance, keyed by
        /// counter label; a run compares its counters against these and then replaces the map with
        /// its own.
        /// </summary>
        private Dictionary<string, int> oldVirusDetected = new Dictionary<string, int>();

        // Info
        private const string INFO_IPS_DBVERSION = ".1.3.6.1.4.1.12356.101.4.2.2.0";
        private const string INFO_VIRUS_DBVERSION = ".1.3.6.1.4.1.12356.101.4.2.1.0";

        // physical model name
        private const string PHYSICALMODEL_NAME = ".1.3.6.1.4.1.12356.100.1.1.1";
        private const string PHYSICALMODEL_NAME_ZERO = ".1.3.6.1.4.1.12356.100.1.1.1.0";
        private const string FORTYGATE_VERSION = ".1.3.6.1.4.1.12356.101.4.1.1.0";

        // Performance
        private const string PERFORMANCE_CPU_USAGE = ".1.3.6.1.4.1.12356.101.4.1.3.0";
        private const string PERFORMANCE_RAM_USAGE = ".1.3.6.1.4.1.12356.101.4.1.4.0";
        private const string PERFORMANCE_RAM_TOTAL = ".1.3.6.1.4.1.12356.101.4.1.5.0";
        private const string PERFORMANCE_DISK_CAPACITY = ".1.3.6.1.4.1.12356.101.4.1.7.0";
        private const string PERFORMANCE_DISK_USAGE = ".1.3.6.1.4.1.12356.101.4.1.6.0";

        // Session info
        private const string SESSIONS_IPV4_COUNT = ".1.3.6.1.4.1.12356.101.4.1.8.0";
        private const string SESSIONS_IPV4_OVER10 = ".1.3.6.1.4.1.12356.101.4.1.12.0";
        private const string SESSIONS_IPV6_OVER10 = ".1.3.6.1.4.1.12356.101.4.1.17.0";

        // Antivirus Table
        private const string ANTIVIRUS_TABLE = ".1.3.6.1.4.1.12356.101.8.2.1";
        /// <summary>
        /// Column positions, counted from 1, in the walked antivirus table; reads subtract 1 to
        /// index the zero-based array. ANTIVIRUS_MAPIVIRUS (19) only fits the 20-column walk and is
        /// read only in that case.
        /// </summary>
        private const Int32 ANTIVIRUS_VIRUS = 1;
        private const Int32 ANTIVIRUS_HTTPVIRUS = 3;
        private const Int32 ANTIVIRUS_SMTPVIRUS = 5;
        private const Int32 ANTIVIRUS_POP3VIRUS = 7;
        private const Int32 ANTIVIRUS_IMAPVIRUS = 9;
        private const Int32 ANTIVIRUS_FTPVIRUS = 11;
        private const Int32 ANTIVIRUS_IMVIRUS = 13;
        private const Int32 ANTIVIRUS_NNTPVIRUS = 15;
        private const Int32 ANTIVIRUS_OVERSIZEDVIRUS = 17;
        private const Int32 ANTIVIRUS_MAPIVIRUS = 19;

        // Vpn Table
        private const string VPN_TABLE = ".1.3.6.1.4.1.12356.101.12.2.2";
        /// <summary>
        /// Column positions, counted from 1, for both tunnel tables walked with a last argument of
        /// 21; VPN_IP is not read anywhere in this class.
        /// </summary>
        private const Int32 VPN_NAME_PHASE1 = 2;
        private const Int32 VPN_NAME_PHASE2 = 3;
        private const Int32 VPN_IP = 6;
        private const Int32 VPN_STATUS = 20;

        private const string VPN_IPSEC_TABLE = ".1.3.6.1.4.1.12356.101.12.4.2";
        /// <summary>
        /// The IPsec tunnel table uses the same column layout as the first tunnel table, so the
        /// name, phase-2 and status positions match VPN_NAME_PHASE1, VPN_NAME_PHASE2 and
        /// VPN_STATUS.
        /// </summary>
        private const Int32 VPN_IPSEC_NAME_PHASE1 = 2;
        private const Int32 VPN_IPSEC_NAME_PHASE2 = 3;
        private const Int32 VPN_IPSEC_STATUS = 20;
        
        // Vpn Dial Up Table
        private const string VPN_DIALUP_CLIENTS_TABLE = ".1.3.6.1.4.1.12356.101.12.4.1";
        /// <summary>
        /// Column position, counted from 1, of the client name in the dial-up table, which is read
        /// whole with getSNMPTable rather than walked.
        /// </summary>
        private const Int32 VPN_DIALUP_CLIENTS_NAME_PHASE1 = 16;


        // HA Table
        private const string HASTATS_TABLE = ".1.3.6.1.4.1.12356.101.13.2.1";
        /// <summary>
        /// Column positions, counted from 1, in the HA statistics table; rows with a blank hostname
        /// column are skipped.
        /// </summary>
        private const Int32 HASTATS_HOSTNAME = 11;
        private const Int32 HASTATS_SYNC_STATE = 12;
        private const Int32 HASTATS_SYNC_FAIL_DATE = 14;


        // Licensing info
        private const string LIC_TABLE = ".1.3.6.1.4.1.12356.101.4.6.3.1.2";
        /// <summary>
        /// Column positions, counted from 1; the licence loops read columns 0 and 1 as literals,
        /// which are these values minus one.
        /// </summary>
        private const Int32 LIC_DESC = 1;
        private const Int32 LIC_EXP = 2;


        // Hardware Info
        private const string HARDWARE_SENS_TABLE = ".1.3.6.1.4.1.12356.101.4.3.2";
        /// <summary>
        /// Column positions, counted from 1; the hardware loops read columns 1, 2 and 3 as
        /// literals, which are these values minus one.
        /// </summary>
        private const Int32 HARD_NAME = 2;
        private const Int32 HARD_VALUE = 3;
        private const Int32 HARD_ALARM = 4;

        // Interface Table
        private const string IF_TABLE = ".1.3.6.1.2.1.2.2";
        /// <summary>
        /// Column positions, counted from 1, in the interface table; IF_INDEX is also passed as an
        /// argument to the table walk.
        /// </summary>
        private const Int32 IF_INDEX = 1;
        private const Int32 IF_DESCR = 2;
        private const Int32 IF_ADMSTATUS = 7;
        private const Int32 IF_OPERSTATUS = 8;


        // Conserved Mode info
        private const string CONSERVE_RAM_USAGE = ".1.3.6.1.4.1.12356.101.4.1.10.0";
        /// <summary>
        /// Read only by checkConserveMode: one RAM reading plus two pairs of enter/leave
        /// thresholds, one for the normal conserve mode and one for the proxy variant.
        /// </summary>
        private const string CONSERVE_ENTER = ".1.3.6.1.4.1.12356.101.4.6.1.5.0";
        private const string CONSERVE_LEAVE = ".1.3.6.1.4.1.12356.101.4.6.1.6.0";
        private const string CONSERVE_PROXY_ENTER = ".1.3.6.1.4.1.12356.101.4.6.1.7.0";
        private const string CONSERVE_PROXY_LEAVE = ".1.3.6.1.4.1.12356.101.4.6.1.8.0";

        // log4net logger
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FortygateHealthAgent));
        /// <summary>
        /// Static, so every instance and every device polled through checkConserveMode share one
        /// conserve-mode flag; it carries the enter/leave hysteresis from one call to the next.
        /// </summary>
        private static Boolean conserved = false;

        // implemented Funcs
        public Result getFortygateData(Result result, String ip, String community, int patternAge, 
            int sessionCount, String interfaces, String vpnTunnel, bool checkAntivir,
            String vpnTunnel2, String vpnDialUpTunnel, int usageLimit, int ramUsageLimit, bool alertConserveMode,
            string ignoringLicenseRaw, bool ignorePSURPS, bool ignoreHA, bool ignorePingCheck, string ignoreHardwareRaw) {
            // Folds every section into the Result passed in and returns that same object with
            // Message set to the report. No section returns early; each records its own failure.
            // Every assignment to result.State in this method is Bad, so the state can only fall
            // from OK to Bad and never recover within a call. A new SNMP v2 client is created for
            // each call.
            SNMP snmp = new SNMP(SnmpVersion.Sver2);
            String message;
            IPAddress ipAddress = null;
            Dictionary<string, int> currentVirusDetected = new Dictionary<string, int>();
            // Parsed up front, although only the hardware section near the end uses it; it matches
            // sensor names exactly.
            List<string> ignoringHardware = OCCRemoteListParser.parseRemoteList(ignoreHardwareRaw);
            // Replaced rather than cleared. Text that the lookup methods appended since the last
            // call is discarded, while oldVirusDetected survives, which the antivirus comparison
            // relies on.
            this.oldMessage = new StringBuilder();
            this.oldMessage.AppendLine("Fortigate Health");
            this.oldMessage.AppendLine("------------------------------------");

            try {
                // A failure to resolve the host name lands in the catch below as unknownInitErr,
                // and with the state Bad every later section is skipped.
                ipAddress = SNMP.getIPFromHostName(ip);
                // check if device is pingable
                if (!ignorePingCheck) {
                    // Two pings 10 seconds apart; only a second failure marks the device offline,
                    // so a flaky device costs this call about 10 seconds. With ignorePingCheck the
                    // device is treated as reachable without pinging.
                    if (!snmp.isDeviceOnline(ipAddress)) {
                        Thread.Sleep(10000);
                        if (!snmp.isDeviceOnline(ipAddress)) {
                            this.oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                            result.addValue("pingFail", new ResultValue(ResultState.Bad));
                            result.State = ResultState.Bad;
                        }
                    }
                }
                // check basic snmp support
                if (result.State == ResultState.OK) {
                    if (!snmp.isPossible(ip, community)) {
                        Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community)) {
                            this.oldMessage.AppendLine(
                                "Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.Bad));
                            result.State = ResultState.Bad;
                        }
                    }
                }
                // initialize measurement values
                if (result.MeasurementValues == null) {
                    result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Number);
                }
            } catch (Exception e) {
                // Any exception during setup lands here, including an unresolvable host name or a
                // throwing reachability probe, and it blocks every section below.
                log4.Error("Fortigate Health, init funcs. ", e);
                this.oldMessage.AppendLine("Could not init Fortigate health check.");
                result.State = ResultState.Bad;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Bad));
            }

            // The only gate for the sections: if the Result arrived not OK or the setup above
            // failed, the report holds just the header and the setup errors. Past this point every
            // section runs even after earlier ones set Bad, because each catches its own errors.
            if (result.State == ResultState.OK) {
                try {
                    // Receives the raw version string below and is later parsed by the antivirus
                    // and VPN sections. If the version read fails it stays empty, and both of
                    // those sections then fall back to their default flags.
                    String resultparam = string.Empty;
                    // System  Info
                    try {
                        // Physical Model:
                        // Information#Phys.Model#Test
                        var valuedata = new ResultValue(ResultState.Information);
                        // When the plain object answers with the literal text NoSuchInstance, the
                        // same object is asked again with the .0 instance suffix.
                        message = snmp.getSNMPValue(ipAddress, PHYSICALMODEL_NAME, community);
                        if (message.Equals("NoSuchInstance")) {
                            message = snmp.getSNMPValue(ipAddress, PHYSICALMODEL_NAME_ZERO, community);
                        }
                        this.oldMessage.AppendLine("--Model name: " + message);
                        valuedata.addValue("phyModel", message);
                        // Version Info Sensor
                        try {
                            // A failure reading the version is swallowed: valueInfo is still added
                            // with only the model, and no versionInfo entry appears.
                            resultparam = snmp.getSNMPValue(ipAddress, FORTYGATE_VERSION, community);
                            var resultVersionInformation = new ResultValue(ResultState.Information);
                            resultVersionInformation.addValue("vers", resultparam);
                            // additional information
                            valuedata.addValue("vers", resultparam);
                            result.addValue("versionInfo", resultVersionInformation);
                        } catch (Exception) {
                            // do nothing
                        }

                        // --------
                        result.addValue("valueInfo", valuedata);
                    } catch (Exception e) {
                        log4.Debug("--Info: Could not retrieve model info", e);
                    }

                    // Pattern Sensor 
                    // Information#IPS DB#Version
                    // Information#Virus DB#Version
                    try {
                        this.oldMessage.AppendLine("DB Version Overview");
                        this.oldMessage.AppendLine("------------------------------------");
                        var resultPatternInformation = new ResultValue(ResultState.Information);
                        // The IPS database version is only reported and stored; only the virus
                        // database version below has an age check.
                        message = snmp.getSNMPValue(ipAddress, INFO_IPS_DBVERSION, community);
                        this.oldMessage.AppendLine("--IPS database version: " + message);
                        // parse results
                        message = message.Split(new Char[] { '(', ')' })[1];
                        // additional information
                        resultPatternInformation.addValue("ipsDbV", message);
                        // virus pattern check

                        message = snmp.getSNMPValue(ipAddress, INFO_VIRUS_DBVERSION, community);
                        // A failure anywhere in this section, including the IPS read above, adds
                        // patternErr and marks the Result Bad.
                        this.oldMessage.AppendLine("--Virus database version: " + message);
                        // parse results
                        message = message.Split(new Char[] { '(', ')' })[1];
                        // Split at index 1 takes the text between the first '(' and the next ')',
                        // which must match yyyy-MM-dd HH:mm exactly. With no parenthesis the index
                        // throws, and a mismatched format makes ParseExact throw; both end in
                        // patternErr.
                        DateTime dbVersion = DateTime.ParseExact(message, "yyyy-MM-dd HH:mm",
                                CultureInfo.InvariantCulture);
                        // TimeSpan.Days counts whole days and drops the rest. With patternAge 3,
                        // an age of 3 days 20 hours gives Days 3, which is not greater than 3, so
                        // the result is OK; an age of 4 days 1 hour gives Bad. The device string
                        // has no time zone and is compared with local time.
                        if ((DateTime.Now - dbVersion).Days > patternAge) {
                            // fail
                            resultPatternInformation.addValue("virusDbVState", ResultState.Bad);
                            result.State = ResultState.Bad;
                            this.oldMessage.AppendLine("--Error: Virus database version too old " + message);
                        } else {
                            // ok
                            resultPatternInformation.addValue("virusDbVState", ResultState.OK);
                            this.oldMessage.AppendLine("--OK: Virus database version up to date " + message);
                        }
                        // additional information
                        resultPatternInformation.addValue("virusDbV", message);
                        result.addValue("patternInfo", resultPatternInformation);
                    } catch (Exception e) {
                        // This section and the performance, antivirus and VPN sections mark the
                        // whole Result Bad on an exception, while the licence and hardware
                        // sections only log.
                        log4.Error("Pattern Information Error: ", e);
                        this.oldMessage.AppendLine("--Error: Could not retrieve pattern information.");
                        result.State = ResultState.Bad;
                        result.addValue("patternErr", new ResultValue(ResultState.Bad));
                    }
                    // performance Sensor
                    // Performance#CPU#Fortigate CPU Performance
                    // Performance#RAM#Fortigate RAM Performance
                    // Performance#Disk#Fortigate Disk Performance
                    // Performance#Session#Global Sessions (IPv4)
                    // Performance#Sessions10SecIpv4#Rate of Sessions over 10 Seconds (IPv4)
                    // Performance#Session#Global Sessions (IPv6)
                    // Performance#Sessions10SecIpv6#Rate of Sessions over 10 Seconds (IPv6)
                    // # Attribute names the following have to be equal to headlineTag !!!!!! #
                    try {
                        this.oldMessage.AppendLine();
                        this.oldMessage.AppendLine("Performance Overview");
                        this.oldMessage.AppendLine("------------------------------------");
                        var valueperf = new ResultValue(ResultState.Information);
                        // Records each threshold breach. result.State is also set to Bad
                        // immediately on each breach, so the summary below only decides
                        // summaryState.
                        bool haveToFail = false;
                        message = snmp.getSNMPValue(ipAddress, PERFORMANCE_CPU_USAGE, community);
                        // Int32.Parse uses the current culture. A non-numeric answer throws,
                        // abandons the rest of the performance section including the session
                        // readings, and adds perfErr instead of performanceInfo.
                        var valInt = Int32.Parse(message);
                        // The comparison is >=, so a reading equal to the limit already counts as
                        // critical: with usageLimit 90, a CPU reading of 90 is Bad and 89 is OK.
                        if (valInt >= usageLimit) {
                            result.State = ResultState.Bad;
                            this.oldMessage.AppendLine("--Error: CPU Usage is critical. Usage  is " + message + "%");
                            valueperf.addValue("cpuState", ResultState.Bad);
                            haveToFail = true;
                        } else {
                            this.oldMessage.AppendLine("--OK: CPU Usage is " + message + "%");
                            valueperf.addValue("cpuState", ResultState.OK);
                        }
                        result.MeasurementValues.setValue("CPU Usage", valInt);
                        valueperf.addValue("cpuUsage", message);

                        message = snmp.getSNMPValue(ipAddress, PERFORMANCE_RAM_USAGE, community);
                        valInt = Int32.Parse(message); ;
                        // RAM has its own limit, ramUsageLimit, while the disk check below reuses
                        // usageLimit, the CPU limit.
                        if (valInt >= ramUsageLimit) {
                            result.State = ResultState.Bad;
                            this.oldMessage.AppendLine("--Error: RAM Usage is critical. Usage is " + message + "%");
                            valueperf.addValue("ramState", ResultState.Bad);
                            haveToFail = true;
                        } else {
                            this.oldMessage.AppendLine("--OK: RAM Usage is " + message + "%");
                            valueperf.addValue("ramState", ResultState.OK);
                        }
                        result.MeasurementValues.setValue("RAM Usage", valInt);
                        valueperf.addValue("ramUsage", message);
                        message = snmp.getSNMPValue(ipAddress, PERFORMANCE_DISK_CAPACITY, community);
                        // A reported capacity of exactly "0" skips the whole disk check, so no
                        // diskCap, diskState, diskUsage or Disk Usage measurement is written and
                        // no division by zero happens.
                        if (message != "0") {
                            String disk_cap = message;
                            valueperf.addValue("diskCap", disk_cap);
                            // get disk usage
                            message = snmp.getSNMPValue(ipAddress, PERFORMANCE_DISK_USAGE, community);
                            // The percentage is rounded to one decimal: usage 5000 of capacity
                            // 20000 gives 25.0, and 7 of 30 gives 23.3. Both strings are parsed
                            // with the current culture.
                            double value = Math.Round(Double.Parse(message) / Double.Parse(disk_cap) * 100, 1);
                            if (value >= usageLimit) {
                                result.State = ResultState.Bad;
                                this.oldMessage.AppendLine("--Error: Disk Space is critical. Usage is " + value.ToString() + "% (" + message + "MB / " + disk_cap +
                                    " MB)");
                                valueperf.addValue("diskState", ResultState.Bad);
                                haveToFail = true;
                            } else {
                                this.oldMessage.AppendLine("--OK: Disk Usage is " + value.ToString() + "% (" + message + "MB / " + disk_cap + " MB)");
                                valueperf.addValue("diskState", ResultState.OK);
                            }
                            // log Measurement
                            result.MeasurementValues.setValue("Disk Usage", value);
                            // diskUsage stores the raw usage reading; the percentage only goes
                            // into the Disk Usage measurement and the report text.
                            valueperf.addValue("diskUsage", message);
                        }

                        // Sessions Check
                        message = snmp.getSNMPValue(ipAddress, SESSIONS_IPV4_COUNT, community);
                        // Compared with >= against sessionCount, so a session count equal to the
                        // configured maximum is already reported as over range.
                        int sessInt = Int32.Parse(message);
                        if (sessInt >= sessionCount) {
                            result.State = ResultState.Bad;
                            this.oldMessage.AppendLine("--Error: active Sessions " + sessInt.ToString() + " over range. (max. " + sessionCount.ToString() +
                                ") ");
                            valueperf.addValue("sessState", ResultState.Bad);
                            haveToFail = true;
                        } else {
                            this.oldMessage.AppendLine("--OK: Sessions active: " + message);
                            valueperf.addValue("sessState", ResultState.OK);
                        }
                        // The IPv4 session count is only stored here; the SessionsIPv4 measurement
                        // below takes the over-10 reading, not this count.
                        valueperf.addValue("sessions", message);

                        message = snmp.getSNMPValue(ipAddress, SESSIONS_IPV4_OVER10, community);
                        // Unlike the IPv6 reading below, a failure to read or parse this value
                        // throws out of the whole performance section.
                        sessInt = Int32.Parse(message);

                        result.MeasurementValues.setValue("SessionsIPv4", sessInt);

                        // The outer catch covers a failed query and the inner catch a value that
                        // does not parse. Both only log at debug level, so a device without IPv6
                        // counters stays OK and just lacks the SessionsIPv6 measurement.
                        try {
                            message = snmp.getSNMPValue(ipAddress, SESSIONS_IPV6_OVER10, community);
                            try {
                                sessInt = Int32.Parse(message);
                                result.MeasurementValues.setValue("SessionsIPv6", sessInt);
                            } catch {
                                log4.Debug("IPv6 Sessions Measurement Value not parsable. Raw value: " + message);
                            }
                        } catch {
                            log4.Debug("IPv6 Sessions Measurement Value not available!");
                        }
                        // At this point result.State is already Bad for any breach; this branch
                        // only sets the summaryState entry in performanceInfo.
                        if (haveToFail) {
                            result.State = ResultState.Bad;
                            valueperf.addValue("summaryState", ResultState.Bad);
                        } else {
                            valueperf.addValue("summaryState", ResultState.OK);
                        }
                        result.addValue("performanceInfo", valueperf);
                    } catch (Exception e) {
                        log4.Error("Performance Information Error: ", e);
                        this.oldMessage.AppendLine("--Error: Could not retrieve performance information.");
                        result.State = ResultState.Bad;
                        result.addValue("perfErr", new ResultValue(ResultState.Bad));
                    }
                    // viruses
                    try {
                        // Chooses both the table width (20 or 18 columns) and whether the MAPI
                        // counter is read. An unparsable version leaves it false.
                        bool use20Counters = false;
                        // With checkAntivir false the whole section is skipped and
                        // oldVirusDetected is left untouched, so the next enabled run compares
                        // against counts from an older poll.
                        if (checkAntivir) {
                            // Check version of Firewall: If bigger than 5.6.3 we also want to check 
                            // the MAPI virus data too!
                            try {
                                // versionFirwall : v5.4.5.169,build1169,151102
                                System.Version firewallVersion = this.parseVersionFromVersionString(resultparam);
                                System.Version updateTimestampWithMapi = new System.Version(5, 6, 3);
                                if (firewallVersion > updateTimestampWithMapi) {
                                    use20Counters = true;
                                }

                                // Version 6.4.2 does not deliver the extended counters
                                System.Version reportCenterMerging = new System.Version(6, 4, 2);
                                // Only major, minor and build are compared, so any revision of
                                // 6.4.2 falls back to 18 columns. If parsing returned null, the
                                // comparison above gives false, and reading Major throws into the
                                // empty catch, so the flag stays false.
                                if (firewallVersion.Major == reportCenterMerging.Major && firewallVersion.Minor == reportCenterMerging.Minor &&
                                    firewallVersion.Build == reportCenterMerging.Build) {
                                    use20Counters = false;
                                }
                            } catch (Exception) {
                                // handle us in else
                            }
                            
                            this.oldMessage.AppendLine();
                            this.oldMessage.AppendLine("AntiVirus");
                            this.oldMessage.AppendLine("------------------------------------");

                            // Iterate Table
                            Variable[,] resultvals = null;
                            if (use20Counters) {
                                // The last argument is 20, or 18 written as 20 - 2 in the other
                                // branch. The MAPI read at index 18 is only valid for the
                                // 20-column walk, which is why both are tied to the same flag.
                                resultvals = snmp.getSnmpTableViaWalk(ipAddress, ANTIVIRUS_TABLE, community, 1, 20);
                            } else {
                                resultvals = snmp.getSnmpTableViaWalk(ipAddress, ANTIVIRUS_TABLE, community, 1, (20 - 2));
                            }

                            // Any column read below that fails to parse, other than the first,
                            // throws out of the section, adds virusErr, and leaves
                            // oldVirusDetected at its previous value.
                            int rows = resultvals.GetLength(0);
                            for (int zaehler = 0; zaehler < rows; zaehler++) {
                                Int32 curVal = 1;
                                // A row whose first column does not parse is skipped entirely by
                                // continue, before any of its other counters are read.
                                try {
                                    // virus data
                                    curVal = Int32.Parse(resultvals[zaehler, ANTIVIRUS_VIRUS - 1].Data.ToString());
                                } catch (Exception) {
                                    continue;
                                }
                                log4.Debug("Virus data: " + curVal + ", ");
                                // Each counter is added only if its label is not yet present, so
                                // only the first row with a parsable first column supplies the
                                // values; later rows are read and logged but not stored.
                                if (!currentVirusDetected.ContainsKey("virus")) {
                                    currentVirusDetected.Add("virus", curVal);
                                }
                                // http virus
                                curVal = Int32.Parse(resultvals[zaehler, ANTIVIRUS_HTTPVIRUS - 1].Data.ToString());
                                log4.Debug("HTTP Virus data: " + curVal + ", ");
                                if (!currentVirusDetected.ContainsKey("HTTP virus")) {
                                    currentVirusDetected.Add("HTTP virus", curVal);
                                }
                                // smtp virus
                                curVal = Int32.Parse(resultvals[zaehler, ANTIVIRUS_SMTPVIRUS - 1].Data.ToString());
                                log4.Debug("SMTP Virus data: " + curVal + ", ");
                                if (!currentVirusDetected.ContainsKey("SMTP virus")) {
                                    currentVirusDetected.Add("SMTP virus", curVal);
                                }
                                // pop3 virus
                                curVal = Int32.Parse(resultvals[zaehler, ANTIVIRUS_POP3VIRUS - 1].Data.ToString());
                                log4.Debug("POP3 Virus data: " + curVal + ", ");
                                if (!currentVirusDetected.ContainsKey("POP3 virus")) {
                                    currentVirusDetected.Add("POP3 virus", curVal);
                                }
                                // imap virus
                                curVal = Int32.Parse(resultvals[zaehler, ANTIVIRUS_IMAPVIRUS - 1].Data.ToString());
                                log4.Debug("IMAP Virus data: " + curVal + ", ");
                                if (!currentVirusDetected.ContainsKey("IMAP virus")) {
                                    currentVirusDetected.Add("IMAP virus", curVal);
                                }
                                // ftp virus
                                curVal = Int32.Parse(resultvals[zaehler, ANTIVIRUS_FTPVIRUS - 1].Data.ToString());
                                log4.Debug("FTP Virus data: " + curVal + ", ");
                                if (!currentVirusDetected.ContainsKey("FTP virus")) {
                                    currentVirusDetected.Add("FTP virus", curVal);
                                }
                                // im virus
                                curVal = Int32.Parse(resultvals[zaehler, ANTIVIRUS_IMVIRUS - 1].Data.ToString());
                                log4.Debug("IM virus data: " + curVal + ", ");
                                if (!currentVirusDetected.ContainsKey("IM virus")) {
                                    currentVirusDetected.Add("IM virus", curVal);
                                }
                                // nntp virus
                                curVal = Int32.Parse(resultvals[zaehler, ANTIVIRUS_NNTPVIRUS - 1].Data.ToString());
                                log4.Debug("NNTP virus data: " + curVal + ", ");
                                if (!currentVirusDetected.ContainsKey("NNTP virus")) {
                                    currentVirusDetected.Add("NNTP virus", curVal);
                                }
                                // vir oversized 
                                curVal = Int32.Parse(resultvals[zaehler, ANTIVIRUS_OVERSIZEDVIRUS - 1].Data.ToString());
                                log4.Debug("Oversized virus: " + curVal + ", ");
                                if (!currentVirusDetected.ContainsKey("Oversized virus")) {
                                    currentVirusDetected.Add("Oversized virus", curVal);
                                }

                                // newer versions also deliver the MAPI virus counter
                                if (use20Counters) {
                                    // security stats
                                    // Virus					.1.3.6.1.4.1.12356.101.8.2.1.1.19
                                    curVal = Int32.Parse(resultvals[zaehler, ANTIVIRUS_MAPIVIRUS - 1].Data.ToString());
                                    log4.Debug("MAPI Virus: " + curVal + ", ");
                                    if (!currentVirusDetected.ContainsKey("MAPI Virus")) {
                                        currentVirusDetected.Add("MAPI Virus", curVal);
                                    }
                                }
                            }

                            // Check
                            List<ResultValue> virusList = new List<ResultValue>();
                            // Counts the counters that grew and are not the oversized one; written
                            // into the overview as badCnt.
                            int virusSuccessCounter = 0;
                            foreach (KeyValuePair<string, int> virus in currentVirusDetected) {
                                ResultValue resultVirus = new ResultValue(ResultState.OK);
                                // A label missing from the baseline, which is the case for every
                                // label on the first run of this instance, is only seeded and
                                // reported as Info or OK. Alarms need a second run on the same
                                // instance.
                                if (oldVirusDetected.ContainsKey(virus.Key)) {
                                    // Only a strict increase alarms. An old 4 and a new 6 give
                                    // Bad; 4 and 4 give OK. A drop such as 6 to 2, for example
                                    // after a counter reset, is OK, and 2 becomes the next
                                    // baseline.
                                    if (virus.Value > oldVirusDetected[virus.Key]) {
                                        // A rise in oversized files is only informational; it
                                        // neither counts toward badCnt nor changes result.State.
                                        if (virus.Key == "Oversized virus") {
                                            resultVirus = new ResultValue(ResultState.Information);
                                            this.oldMessage.AppendLine("--Info: " + virus.Key + " detected: " + virus.Value.ToString());
                                        } else {
                                            resultVirus = new ResultValue(ResultState.Bad);
                                            // Something bad and anormal happened, so set and force QuaneVex state to Bad
                                            result.State = ResultState.Bad;
                                            virusSuccessCounter++;
                                            this.oldMessage.AppendLine("--Error: " + virus.Key + " detected: " + virus.Value.ToString());
                                        }
                                    } else {
                                        this.oldMessage.AppendLine("--OK: no " + virus.Key + " detected.");
                                    }
                                } else {
                                    // create signature
                                    this.oldVirusDetected.Add(virus.Key, virus.Value);
                                    if (virus.Value > 0) {
                                        this.oldMessage.AppendLine("--Info: " + virus.Key + " detected: " + virus.Value.ToString());
                                    } else {
                                        this.oldMessage.AppendLine("--OK: no " + virus.Key + " detected.");
                                    }
                                }
                                resultVirus.addValue("virusType", virus.Key);
                                resultVirus.addValue("detectedVirus", virus.Value);
                                virusList.Add(resultVirus);
                            }

                            ResultValue virusOVVal = null;
                            // result.State was already set to Bad inside the loop for each counter
                            // that grew, so this branch only decides the overview entry's own
                            // state.
                            if (virusSuccessCounter > 0) {
                                result.State = ResultState.Bad;
                                virusOVVal = new ResultValue(ResultState.Bad);
                            } else {
                                virusOVVal = new ResultValue(ResultState.OK);
                            }
                            virusOVVal.addValue("badCnt", virusSuccessCounter);
                            virusList.ForEach(item => virusOVVal.addValue("items", item));

                            // Right after this, the current counts become the baseline for the
                            // next call. If anything above throws, the catch skips that step and
                            // the previous baseline stays.
                            result.addValue("virusInfo", virusOVVal);

                            // set current read as old
                            this.oldVirusDetected = currentVirusDetected;
                        }
                    } catch (Exception e) {
                        log4.Error("Virus Information Error: ", e);
                        this.oldMessage.AppendLine("--Error: Could not retrieve virus information.");
                        result.State = ResultState.Bad;
                        result.addValue("virusErr", new ResultValue(ResultState.Bad));
                    }

                    // Interface sensor
                    // Interface#<IF NAME or INDEX (fallback)>#Physical Interface
                    // # Attribute names the following have to be equal to headlineTag !!!!!! #
                    try {
                        // parse remote data
                        List<string> remoteData = OCCRemoteListParser.parseRemoteList(interfaces);

                        // The section runs only when an interface list is configured. An empty
                        // list means no interface checks at all, not checks on every interface.
                        if (remoteData.Count > 0) {
                            this.oldMessage.AppendLine();
                            this.oldMessage.AppendLine("Interfaces Overview");
                            this.oldMessage.AppendLine("------------------------------------");
                            this.oldMessage.AppendLine();
                            // iterate over table
                            Variable[,] resultvals = snmp.getSnmpTableViaWalk(ipAddress, IF_TABLE, community, IF_INDEX, 22);
                            int rows = resultvals.GetLength(0);
                            List<ResultValue> valueIfc = new List<ResultValue>();
                            int successCounterIfc = 0;
                            for (int zaehler = 0; zaehler < rows; zaehler++) {
                                String ifcDesc = resultvals[zaehler, IF_DESCR - 1].Data.ToString();
                                // Starts as the row position, so an index cell that does not parse
                                // falls back to the position in the walked table.
                                int ifIndex = zaehler;
                                try {
                                    ifIndex = Int32.Parse(resultvals[zaehler, IF_INDEX - 1].Data.ToString());
                                } catch {
                                }
                                String ifcName = string.Empty;
                                // The report name joins description and index, for example
                                // "port1:3"; a blank description yields just the index, "3".
                                if (string.IsNullOrEmpty(ifcDesc.Trim())) {
                                    ifcName = ifIndex.ToString();
                                } else {
                                    ifcName = ifcDesc + ":" + ifIndex.ToString();
                                }
                                String ifcIndexedName = ifIndex.ToString();
                                // A configured entry may name the interface three ways. For
                                // description "port1" at index 3, any of "port1", "port1:3" or "3"
                                // selects it; any other row is skipped.
                                if (remoteData.Count > 0 && !remoteData.Contains(ifcDesc) && !remoteData.Contains(ifcName) &&
                                    !remoteData.Contains(ifcIndexedName)) {
                                    // ifc not used
                                    continue;
                                }
                                log4.Debug("Check on ifc: " + ifcDesc + "||");
                                // valueIfc
                                ResultValue single = new ResultValue(ResultState.OK);
                                State opState = State.Unknown;
                                String rawIfc = string.Empty;
                                try {
                                    rawIfc = resultvals[zaehler, IF_OPERSTATUS - 1].Data.ToString();
                                    // Any integer is cast without checking that it is a defined
                                    // State. An unreadable value stays Unknown, and anything other
                                    // than Up counts as Bad. Only the operational status is
                                    // checked, so an administratively down interface in the list
                                    // is also Bad.
                                    opState = (State)Int32.Parse(rawIfc);
                                } catch (Exception e) {
                                    log4.Debug("Raw IFC Val: " + rawIfc, e);
                                }
                                if (opState != State.Up) {
                                    single = new ResultValue(ResultState.Bad);
                                    result.State = ResultState.Bad;
                                    this.oldMessage.AppendLine("--Error: " + ifcName + " operstatus is: " + opState.ToString());
                                } else {
                                    this.oldMessage.AppendLine("--OK: " + ifcName + " operstatus is " + opState.ToString());
                                    successCounterIfc++;
                                }
                                single.addValue("desc", ifcName);
                                single.addValue("opState", opState.ToString());
                                valueIfc.Add(single);
                            }
                            // An empty table adds ifErr without changing result.State, and the
                            // report notes that no interface information is available.
                            if (rows == 0) {
                                log4.Error("interface no information. ");
                                this.oldMessage.AppendLine("--Info: No interface information available.");
                                result.addValue("ifErr", new ResultValue(ResultState.Bad));
                            }

                            if (valueIfc.Count > 0) {
                                ResultValue ifcOVVal = null;
                                // The overview is OK only when every matched interface is up. A
                                // configured name that matches no row gets no entry at all, so it
                                // does not lower the success count.
                                if (successCounterIfc != (valueIfc.Count)) {
                                    result.State = ResultState.Bad;
                                    ifcOVVal = new ResultValue(ResultState.Bad);
                                } else {
                                    ifcOVVal = new ResultValue(ResultState.OK);
                                }
                                ifcOVVal.addValue("succCnt", successCounterIfc);
                                valueIfc.ForEach(item => ifcOVVal.addValue("items", item));
                                // additional information
                                result.addValue("ifInfo", ifcOVVal);
                            }
                        }
                    } catch (Exception e) {
                        // Unlike the other sections, a failure here only adds ifErr and does not
                        // mark the Result Bad.
                        log4.Error("interface no information: ", e);
                        this.oldMessage.AppendLine("--Info: No interface information available.");
                        result.addValue("ifErr", new ResultValue(ResultState.Bad));
                    }
                    // vpn sensor
                    // vpn#Vpn1#State
                    // vpn#Phase22#State
                    // # Attribute names the following have to be equal to headlineTag !!!!!! #
                    try {
                        // Determine correct names of oids depending on firewall version
                        bool legacyModeOn = false;
                        // Failures while parsing the version are swallowed, which leaves
                        // legacyModeOn false and selects the default walk argument.
                        try {
                            log4.Debug("VPN-Version: " + resultparam);
                            System.Version firewallVersion = this.parseVersionFromVersionString(resultparam);
                            System.Version fixedOidReport3298 = new System.Version(6, 0, 0);
                            System.Version fixedOidReport3298Change2 = new System.Version(6, 0, 9);
                            if (firewallVersion > fixedOidReport3298) {
                                legacyModeOn = true;
                            }

                            if (firewallVersion.Major == fixedOidReport3298Change2.Major && firewallVersion.Minor == fixedOidReport3298Change2.Minor &&
                                firewallVersion.Build == fixedOidReport3298Change2.Build) {
                                legacyModeOn = false;
                            }
                        } catch (Exception) { }

                        // Vpn Tunnel
                        List<string> remoteVpnTunnel = OCCRemoteListParser.parseRemoteList(vpnTunnel);
                        List<string> remoteVpnTunnel2 = OCCRemoteListParser.parseRemoteList(vpnTunnel2);
                        List<string> remoteVpnDialupTunnel = OCCRemoteListParser.parseRemoteList(vpnDialUpTunnel);
                        Variable[,] resultvals = null;
                        Int32 rows = 0;
                        if (remoteVpnTunnel.Count > 0) {
                            this.oldMessage.AppendLine();
                            this.oldMessage.AppendLine("VPN Tunnel Overview");
                            this.oldMessage.AppendLine("------------------------------------");
                            this.oldMessage.AppendLine();

                            // Legacy mode changes only the fourth argument of the walk, from 1 to
                            // 2; the column constants used below stay the same.
                            if (legacyModeOn) {
                                resultvals = snmp.getSnmpTableViaWalk(ipAddress, VPN_TABLE, community,
                                    2, 21);
                            } else {
                                resultvals = snmp.getSnmpTableViaWalk(ipAddress, VPN_TABLE, community,
                                    1, 21);
                            }
                            rows = resultvals.GetLength(0);
                            String vpnName = string.Empty;
                            int successCounterVpn2 = 0;
                            // Htabellen auslesen            
                            List<ResultValue> valueVpnRealGroups = new List<ResultValue>();
                            List<string> foundVpnTunnel = new List<string>();
                            for (int zaehler = 0; zaehler < rows; zaehler++) {
                                string phase1String = string.Empty;
                                string phase2String = string.Empty;
                                try {
                                    // A missing name cell becomes a placeholder rather than
                                    // aborting, so the row can still be matched, although only an
                                    // entry spelled with the placeholder would match it.
                                    phase1String = resultvals[zaehler, VPN_NAME_PHASE1 - 1].Data.ToString();
                                } catch {
                                    phase1String = "-Not available-";
                                }
                                try {
                                    phase2String = resultvals[zaehler, VPN_NAME_PHASE2 - 1].Data.ToString();
                                } catch {
                                    phase2String = string.Empty;
                                }
                                // The display name joins the two phases with "/", while matching
                                // uses "|-|"; a configured entry must use the "|-|" form or phase
                                // 1 alone.
                                if (string.IsNullOrEmpty(phase2String)) {
                                    vpnName = phase1String;
                                } else {
                                    vpnName = phase1String + "/" + phase2String;
                                }
                                // Configured entries are matched as "phase1|-|phase2". A tunnel
                                // with no phase 2 matches as "phase1|-|" or, as the remote tunnel
                                // list names it, as "phase1". Since the list is non-empty here,
                                // the Count <= 0 branch never applies.
                                string vpnKey = string.IsNullOrEmpty(phase2String) ? phase1String : phase1String + "|-|" + phase2String;
                                if (remoteVpnTunnel.Count <= 0 || remoteVpnTunnel.Contains(phase1String + "|-|" + phase2String) || remoteVpnTunnel.Contains(vpnKey)) {
                                    // Both spellings are recorded, so the not-found pass below
                                    // accepts an entry written either as "phase1" or as
                                    // "phase1|-|" for a tunnel without phase 2.
                                    foundVpnTunnel.Add(phase1String + "|-|" + phase2String);
                                    foundVpnTunnel.Add(vpnKey);
                                    this.oldMessage.AppendLine("(" + vpnName + "):");
                                    ResultValue valueVpn = new ResultValue(ResultState.Information);
                                    // parse
                                    VPNState vpnState = VPNState.Unknown;
                                    String rawVpnState = string.Empty;
                                    try {
                                        rawVpnState = resultvals[zaehler, VPN_STATUS - 1].Data.ToString();
                                        vpnState = (VPNState)Int32.Parse(rawVpnState);
                                    } catch (Exception e) {
                                        log4.Debug("Raw VPN Val: " + rawVpnState, e);
                                    }
                                    // Any state other than Up counts as down, including Unknown
                                    // when the status cell is missing or does not parse.
                                    if (vpnState != VPNState.Up) {
                                        valueVpn.addValue("vpnState", ResultState.Bad);
                                        // Something bad and anormal happened, so set and force QuaneVex state to Bad
                                        result.State = ResultState.Bad;
                                        this.oldMessage.AppendLine("--Error: VPNTunnel state is: " + vpnState.ToString());
                                    } else {
                                        valueVpn.addValue("vpnState", ResultState.OK);
                                        this.oldMessage.AppendLine("--OK: VPNTunnel state is " + vpnState.ToString());
                                        successCounterVpn2++;
                                    }
                                    valueVpn.addValue("name", vpnName);
                                    valueVpnRealGroups.Add(valueVpn);
                                }
                            }
                            // A configured tunnel with no row in the table gets a Bad entry, so the
                            // success count below marks the overview and the result Bad.
                            foreach (var vpnRemoteName in remoteVpnTunnel) {
                                if (!foundVpnTunnel.Contains(vpnRemoteName)) {
                                    ResultValue valueVpn = new ResultValue(ResultState.Bad);
                                    this.oldMessage.AppendLine("--ERROR: VPNTunnel " + vpnRemoteName + " not found");
                                    valueVpn.addValue("name", vpnRemoteName);
                                    valueVpnRealGroups.Add(valueVpn);
                                }
                            }
                            if (valueVpnRealGroups.Count > 0) {
                                ResultValue vpnOVVal = null;
                                // Tunnels that are down and configured tunnels that were not found
                                // both add entries that are not successes, so either makes the
                                // overview and the Result Bad.
                                if (successCounterVpn2 != (valueVpnRealGroups.Count)) {
                                    result.State = ResultState.Bad;
                                    vpnOVVal = new ResultValue(ResultState.Bad);
                                } else {
                                    vpnOVVal = new ResultValue(ResultState.OK);
                                }
                                vpnOVVal.addValue("succCnt", successCounterVpn2);
                                valueVpnRealGroups.ForEach(item => vpnOVVal.addValue("items", item));
                                // additional information
                                result.addValue("vpnInfo", vpnOVVal);
                            }
                        }

                        // Vpn Tunnel 2
                        if (remoteVpnTunnel2.Count > 0) {
                            this.oldMessage.AppendLine();
                            this.oldMessage.AppendLine("VPN IPsec Tunnels Overview");
                            this.oldMessage.AppendLine("------------------------------------");
                            this.oldMessage.AppendLine();

                            // The IPsec table is walked with the same legacy switch and argument
                            // values as the first tunnel table.
                            if (legacyModeOn) {
                                resultvals = snmp.getSnmpTableViaWalk(ipAddress, VPN_IPSEC_TABLE, community,
                                    2, 21);
                            } else {
                                resultvals = snmp.getSnmpTableViaWalk(ipAddress, VPN_IPSEC_TABLE, community,
                                    1, 21);
                            }
                            rows = resultvals.GetLength(0);
                            String vpnName = string.Empty;
                            // Htabellen auslesen            
                            List<ResultValue> valueVpnRealGroupsIPsec = new List<ResultValue>();
                            List<string> foundVpnTunnel2 = new List<string>();
                            Int32 successCounterVpn = 0;
                            for (int zaehler = 0; zaehler < rows; zaehler++) {
                                string vpn = string.Empty;
                                string phase2String = string.Empty;
                                try {
                                    vpn = resultvals[zaehler, VPN_IPSEC_NAME_PHASE1 - 1].Data.ToString();
                                } catch {
                                    vpn = "-Not available-";
                                }
                                try {
                                    phase2String = resultvals[zaehler, VPN_IPSEC_NAME_PHASE2 - 1].Data.ToString();
                                } catch {
                                    phase2String = string.Empty;
                                }
                                if (string.IsNullOrEmpty(phase2String)) {
                                    vpnName = vpn;
                                } else {
                                    vpnName = vpn + "/" + phase2String;
                                }
                                // Same matching rule as the first tunnel table.
                                string vpnKey = string.IsNullOrEmpty(phase2String) ? vpn : vpn + "|-|" + phase2String;
                                if (remoteVpnTunnel2.Count <= 0 || remoteVpnTunnel2.Contains(vpn + "|-|" + phase2String) || remoteVpnTunnel2.Contains(vpnKey)) {
                                    // As in the first table, both spellings go into the found list
                                    // for the not-found pass.
                                    foundVpnTunnel2.Add(vpn + "|-|" + phase2String);
                                    foundVpnTunnel2.Add(vpnKey);
                                    this.oldMessage.AppendLine("(" + vpnName + "):");
                                    ResultValue valueVpn = new ResultValue(ResultState.Information);
                                    // parse
                                    VPNState vpnState = VPNState.Unknown;
                                    String rawVpnState = string.Empty;
                                    try {
                                        rawVpnState = resultvals[zaehler, VPN_IPSEC_STATUS - 1].Data.ToString();
                                        vpnState = (VPNState)Int32.Parse(rawVpnState);
                                    } catch (Exception e) {
                                        log4.Debug("Raw VPN Val: " + rawVpnState, e);
                                    }
                                    // Same rule as the first table: anything but Up, including an
                                    // unreadable status, is Bad and forces the Result Bad.
                                    if (vpnState != VPNState.Up) {
                                        valueVpn.addValue("vpnState", ResultState.Bad);
                                        // Something bad and anormal happened, so set and force QuaneVex state to Bad
                                        result.State = ResultState.Bad;
                                        this.oldMessage.AppendLine("--Error: VPNTunnel state is: " + vpnState.ToString());
                                    } else {
                                        valueVpn.addValue("vpnState", ResultState.OK);
                                        this.oldMessage.AppendLine("--OK: VPNTunnel state is " + vpnState.ToString());
                                        successCounterVpn++;
                                    }
                                    valueVpn.addValue("name", vpnName);
                                    valueVpnRealGroupsIPsec.Add(valueVpn);
                                }
                            }
                            // Same rule for a configured IPsec tunnel with no row in the table.
                            foreach (var vpnRemoteName in remoteVpnTunnel2) {
                                if (!foundVpnTunnel2.Contains(vpnRemoteName)) {
                                    ResultValue valueVpn = new ResultValue(ResultState.Bad);
                                    this.oldMessage.AppendLine("--ERROR: VPNTunnel " + vpnRemoteName + " not found");
                                    valueVpn.addValue("name", vpnRemoteName);
                                    valueVpnRealGroupsIPsec.Add(valueVpn);
                                }
                            }
                            if (valueVpnRealGroupsIPsec.Count > 0) {
                                ResultValue vpnOVVal = null;
                                // Compares successes with entries, so a missing IPsec tunnel or a
                                // down one makes this overview and the Result Bad.
                                if (successCounterVpn != (valueVpnRealGroupsIPsec.Count)) {
                                    result.State = ResultState.Bad;
                                    vpnOVVal = new ResultValue(ResultState.Bad);
                                } else {
                                    vpnOVVal = new ResultValue(ResultState.OK);
                                }
                                vpnOVVal.addValue("succCnt", successCounterVpn);
                                valueVpnRealGroupsIPsec.ForEach(item => vpnOVVal.addValue("items", item));
                                result.addValue("vpnIPsecInfo", vpnOVVal);
                            }
                        }
                        // Vpn Dial Up Tunnel 
                        if (remoteVpnDialupTunnel.Count > 0) {
                            this.oldMessage.AppendLine();
                            this.oldMessage.AppendLine("VPN Dial-Up Clients Overview");
                            this.oldMessage.AppendLine("------------------------------------");
                            this.oldMessage.AppendLine();

                            // The dial-up table is read whole with getSNMPTable, not walked, and
                            // has no version-dependent variant.
                            resultvals = snmp.getSNMPTable(ipAddress, VPN_DIALUP_CLIENTS_TABLE, community);
                            rows = resultvals.GetLength(0);
                            String dialupVpnClientName = string.Empty;
                            // Htabellen auslesen            
                            List<ResultValue> valueDialupTunnelList = new List<ResultValue>();
                            Int32 successCounterDialupTunnelList = 0;
                            List<string> remoteData = new List<string>();
                            for (int zaehler = 0; zaehler < rows; zaehler++) {
                                string vpn = string.Empty;
                                try {
                                    vpn = resultvals[zaehler, VPN_DIALUP_CLIENTS_NAME_PHASE1 - 1].Data.ToString();
                                } catch {
                                    vpn = string.Empty;
                                }
                                remoteData.Add(vpn);
                            }
                            // Each configured name yields exactly one entry, OK when some row's
                            // name equals it exactly (a case-sensitive match) and Bad otherwise.
                            // Connected clients that are not configured are ignored.
                            foreach (var dialupRemoteName in remoteVpnDialupTunnel) {
                                bool remoteDataItemContains = false;
                                foreach (var item in remoteData) {
                                    if (item.Equals(dialupRemoteName)) {
                                        remoteDataItemContains = true;
                                    }
                                }
                                ResultValue valueDialupVpn = null;
                                // Presence alone counts: a dial-up client only needs a row with
                                // its name in the table, since no status column is read.
                                if (remoteDataItemContains) {
                                    valueDialupVpn = new ResultValue(ResultState.OK);
                                    successCounterDialupTunnelList++;
                                    this.oldMessage.AppendLine("--OK: VPN Client Dial-up Tunnel " + dialupRemoteName + " found");
                                } else {
                                    valueDialupVpn = new ResultValue(ResultState.Bad);
                                    this.oldMessage.AppendLine("--ERROR: VPN Client Dial-up Tunnel " + dialupRemoteName + " not found");
                                }
                                valueDialupVpn.addValue("name", dialupRemoteName);
                                valueDialupTunnelList.Add(valueDialupVpn);
                            }
                            if (valueDialupTunnelList.Count > 0) {
                                ResultValue vpnOVVal = null;
                                // Any configured client missing from the table makes the overview
                                // and the Result Bad.
                                if (successCounterDialupTunnelList != (valueDialupTunnelList.Count)) {
                                    result.State = ResultState.Bad;
                                    vpnOVVal = new ResultValue(ResultState.Bad);
                                } else {
                                    vpnOVVal = new ResultValue(ResultState.OK);
                                }
                                vpnOVVal.addValue("succCnt", successCounterDialupTunnelList);
                                valueDialupTunnelList.ForEach(item => vpnOVVal.addValue("items", item));
                                result.addValue("vpnDialUpClientInfo", vpnOVVal);
                            }
                        }
                    } catch (Exception e) {
                        // A failure in any subsection, such as a walk that throws, stops the later
                        // subsections. Overview entries already added by earlier subsections
                        // remain on the Result.
                        log4.Error("vpn Information Error: ", e);
                        this.oldMessage.AppendLine("--Error: Could not retrieve vpn information.");
                        result.State = ResultState.Bad;
                        result.addValue("vpnErr", new ResultValue(ResultState.Bad));
                    }

                    // HA Cluster Sensor
                    // HA-Cluster#Fortigate HA-Cluster#<HOSTNAME>
                    // # Attribute names the following have to be equal to headlineTag !!!!!! #
                    if (!ignoreHA) {
                        // With ignoreHA the whole section is skipped, including its report header,
                        // and only a debug line is logged.
                        try {
                            this.oldMessage.AppendLine();
                            this.oldMessage.AppendLine("HA Cluster Stats Overview");
                            this.oldMessage.AppendLine("------------------------------------");
                            this.oldMessage.AppendLine();

                            Variable[,] resultvals = null;
                            // The HA table is read whole; a standalone device with an empty table
                            // adds no haClustInfo entry and changes nothing.
                            resultvals = snmp.getSNMPTable(ipAddress, HASTATS_TABLE, community);

                            Int32 rows = resultvals.GetLength(0);
                            List<ResultValue> valueHaClusterList = new List<ResultValue>();
                            Int32 successCounterHaClusterList = 0;
                            HASyncState hasyncState = HASyncState.Unsynchronized;
                            for (int zaehler = 0; zaehler < rows; zaehler++) {
                                string haClusterMemberName = string.Empty;
                                string val = string.Empty;
                                // Rows whose hostname column is blank after trimming are skipped
                                // and count neither as successes nor as failures.
                                val = resultvals[zaehler, HASTATS_HOSTNAME - 1].Data.ToString();
                                if (!string.IsNullOrEmpty(val.Trim())) {
                                    haClusterMemberName = val;
                                    // A sync state that does not parse throws out of the whole
                                    // section, which marks the Result Bad with haClusErr.
                                    hasyncState = (HASyncState)Int32.Parse(resultvals[zaehler, HASTATS_SYNC_STATE - 1].Data.ToString());
                                    ResultValue valueHAStateClusterMember = null;
                                    if (hasyncState != HASyncState.Synchronized) {
                                        String syncFailDate = resultvals[zaehler, HASTATS_SYNC_FAIL_DATE - 1].Data.ToString();
                                        // Parsed with the current culture in the form
                                        // yyyy-M-dd,HH:mm:ss.f; a value in another form throws
                                        // into the section's catch and replaces the per-member
                                        // entries with haClusErr.
                                        DateTime syncFail = DateTime.ParseExact(syncFailDate, "yyyy-M-dd,HH:mm:ss.f",
                                                CultureInfo.CurrentCulture);

                                        valueHAStateClusterMember = new ResultValue(ResultState.Bad);
                                        if (syncFail.Year.Equals(0)) {
                                            valueHAStateClusterMember.addValue("haStateStr",
                                                ResultState.Bad);
                                        } else {
                                            // Appends the raw sync-fail text directly after the
                                            // word Bad, with no separator.
                                            valueHAStateClusterMember.addValue("haStateStr",
                                                ResultState.Bad.ToString() + syncFailDate);
                                        }
                                        // Something bad and anormal happened, so set and force QuaneVex state to Bad
                                        result.State = ResultState.Bad;
                                        this.oldMessage.AppendLine("--Error: HaCluster state is: " + hasyncState.ToString());
                                    } else {
                                        valueHAStateClusterMember = new ResultValue(ResultState.OK);
                                        valueHAStateClusterMember.addValue("haStateStr", ResultState.OK);
                                        this.oldMessage.AppendLine("--OK: HaCluster state is " + hasyncState.ToString());
                                        successCounterHaClusterList++;
                                    }
                                    // additional information
                                    valueHAStateClusterMember.addValue("name", haClusterMemberName);
                                    valueHaClusterList.Add(valueHAStateClusterMember);
                                }
                            }
                            if (valueHaClusterList.Count > 0) {
                                ResultValue haOVVal = null;
                                // Any member that is not synchronized makes this overview and the
                                // Result Bad.
                                if (successCounterHaClusterList != (valueHaClusterList.Count)) {
                                    result.State = ResultState.Bad;
                                    haOVVal = new ResultValue(ResultState.Bad);
                                } else {
                                    haOVVal = new ResultValue(ResultState.OK);
                                }
                                haOVVal.addValue("succCnt", successCounterHaClusterList);
                                valueHaClusterList.ForEach(item => haOVVal.addValue("items", item));
                                result.addValue("haClustInfo", haOVVal);
                            }
                        } catch (Exception e) {
                            log4.Error("ha cluster Information Error: ", e);
                            this.oldMessage.AppendLine("--Error: Could not retrieve ha cluster information.");
                            result.State = ResultState.Bad;
                            result.addValue("haClusErr", new ResultValue(ResultState.Bad));
                        }
                    } else {
                        log4.Debug("ha cluster ignored ");
                    }
                    // Licence Sensor
                    // Licences#<PRODUCT>#Product licences
                    // # Attribute names the following have to be equal to headlineTag !!!!!! #
                    try {
                        this.oldMessage.AppendLine();
                        this.oldMessage.AppendLine("Licence Overview");
                        this.oldMessage.AppendLine("------------------------------------");
                        this.oldMessage.AppendLine();
                        // Licences whose name is in the ignore list are skipped entirely; the
                        // match is exact.
                        List<string> remoteData = OCCRemoteListParser.parseRemoteList(ignoringLicenseRaw);
                        Variable[,] resultvals = null;
                        resultvals = snmp.getSNMPTable(ipAddress, LIC_TABLE, community);
                        Int32 rows = resultvals.GetLength(0);
                        List<ResultValue> valueLicencesList = new List<ResultValue>();
                        Int32 successCounterLicences = 0;
                        for (int zaehler = 0; zaehler < rows; zaehler++) {
                            String hwval = string.Empty;
                            string hwName = string.Empty;
                            // Columns 0 and 1 are LIC_DESC and LIC_EXP minus one: the licence name
                            // and its expiry text.
                            hwName = resultvals[zaehler, 0].Data.ToString();
                            hwval = resultvals[zaehler, 1].Data.ToString();
                            if (!remoteData.Contains(hwName)) {
                                // The expiry must match a weekday abbreviation, a month
                                // abbreviation, day, time and a four-digit year, parsed with the
                                // invariant culture. Any other text throws and ends the section in
                                // the debug-only catch below.
                                DateTime licenseDate = DateTime.ParseExact(hwval, "ddd MMM dd HH:mm:ss yyyy",
                                        CultureInfo.InvariantCulture);
                                // As written, licenseDatePlus14Days holds the date 30 days before
                                // expiry; that date is the threshold compared with now.
                                DateTime licenseDatePlus14Days = licenseDate.AddDays(-30);
                                DateTime now = DateTime.Now;
                                ResultValue licences = null;
                                // OK only when more than 30 days remain. With expiry 45 days away
                                // the threshold is 15 days ahead, so the result is OK; with expiry
                                // 20 days away the threshold has passed, so the result is Bad; an
                                // expired licence is also Bad.
                                if (licenseDatePlus14Days > now) {
                                    licences = new ResultValue(ResultState.OK);
                                    successCounterLicences++;
                                    this.oldMessage.AppendLine("---OK:" + hwName + " is OK!");
                                } else {
                                    licences = new ResultValue(ResultState.Bad);
                                    this.oldMessage.AppendLine("---ERROR:" + hwName + " is expiring soon!");
                                }
                                licences.addValue("expDate", hwval);
                                licences.addValue("name", hwName);
                                valueLicencesList.Add(licences);
                            }
                        }
                        if (valueLicencesList.Count > 0) {
                            ResultValue licOVVal = null;
                            if (successCounterLicences != (valueLicencesList.Count)) {
                                result.State = ResultState.Bad;
                                licOVVal = new ResultValue(ResultState.Bad);
                            } else {
                                licOVVal = new ResultValue(ResultState.OK);
                            }
                            licOVVal.addValue("succCnt", successCounterLicences);
                            valueLicencesList.ForEach(item => licOVVal.addValue("items", item));
                            result.addValue("LicenseInfo", licOVVal);
                        }
                    } catch (Exception e) {
                        // Licence failures only log at debug level: the Result state is unchanged,
                        // no error entry is added, and the report may stop partway through this
                        // section.
                        log4.Debug("lic ex ", e);
                    }

                    // checking hardware infos
                    try {
                        this.oldMessage.AppendLine();
                        this.oldMessage.AppendLine("Hardware Information Overview");
                        this.oldMessage.AppendLine("------------------------------------");
                        this.oldMessage.AppendLine();
                        Variable[,] resultvals = null;
                        // The sensor table is read whole; columns 1, 2 and 3 are read below as
                        // name, value and alarm flag.
                        resultvals = snmp.getSNMPTable(ipAddress, HARDWARE_SENS_TABLE, community);
                        Int32 rows = resultvals.GetLength(0);
                        log4.Debug("Hardware Info length " + rows.ToString());
                        List<ResultValue> valueHardwareList = new List<ResultValue>();
                        Int32 successCounterHardware = 0;
                        for (int zaehler = 0; zaehler < rows; zaehler++) {
                            String hwval = string.Empty;
                            string hwName = string.Empty;
                            bool hwWarning = false;
                            hwName = resultvals[zaehler, 1].Data.ToString();
                            hwval = resultvals[zaehler, 2].Data.ToString();
                            String hwWarn = resultvals[zaehler, 3].Data.ToString();
                            // Rows with an empty name are skipped. The name is not trimmed, so a
                            // name of spaces still counts as a sensor.
                            if (!string.IsNullOrEmpty(hwName)) {
                                ResultValue single = null;
                                // Sensors on the ignore list become Information entries and count
                                // as successes, so they can never make the overview Bad.
                                if (!ignoringHardware.Contains(hwName)) { // on ignore, ignore it!
                                    // Only an alarm value of exactly "0" means no warning; any
                                    // other text, including an empty string, is treated as an
                                    // alarm.
                                    if (hwWarn.Equals("0")) {
                                        hwWarning = false;
                                    } else {
                                        hwWarning = true;
                                    }
                                    // Checked before the alarm flag, so with ignorePSURPS the
                                    // sensor named exactly "PSU RPS" is Information whatever its
                                    // alarm value.
                                    if (ignorePSURPS && hwName.Equals("PSU RPS")) {
                                        single = new ResultValue(ResultState.Information);
                                        successCounterHardware++;
                                        this.oldMessage.AppendLine("---INFO: " + hwName + " value is " + hwval);
                                    } else if (!hwWarning) {
                                        single = new ResultValue(ResultState.OK);
                                        successCounterHardware++;
                                        this.oldMessage.AppendLine("---OK: " + hwName + " value is " + hwval);
                                    } else {
                                        single = new ResultValue(ResultState.Bad);
                                        this.oldMessage.AppendLine("---ERROR: " + hwName + " value is " + hwval);
                                    }
                                } else {
                                    // ignoring this hardware component
                                    log4.Debug("Ignoring " + hwName);
                                    single = new ResultValue(ResultState.Information);
                                    successCounterHardware++;
                                    this.oldMessage.AppendLine("---INFO: " + hwName + " (ignored) value is " + hwval);
                                }
                                single.addValue("hwValue", hwval);
                                single.addValue("name", hwName);
                                valueHardwareList.Add(single);
                            }
                        }
                        if (valueHardwareList.Count > 0) {
                            ResultValue hwOVVal = null;
                            // Any sensor left with a warning makes the overview and the Result
                            // Bad; ignored and PSU RPS entries always count as successes.
                            if (successCounterHardware != (valueHardwareList.Count)) {
                                result.State = ResultState.Bad;
                                hwOVVal = new ResultValue(ResultState.Bad);
                            } else {
                                hwOVVal = new ResultValue(ResultState.OK);
                            }
                            hwOVVal.addValue("succCnt", successCounterHardware);
                            valueHardwareList.ForEach(item => hwOVVal.addValue("items", item));
                            result.addValue("hwInfo", hwOVVal);
                        }
                    } catch (Exception e) {
                        // As with licences, a hardware failure only logs at debug level and
                        // neither marks the Result Bad nor adds an error entry.
                        log4.Debug("hardware info failed ", e);
                    }
                } catch (Exception e) {
                    // Outer safety net for anything the section catches miss, for example an
                    // exception thrown from inside a section's own catch block.
                    log4.Debug("unknown Error has occured. " + e);
                    this.oldMessage.AppendLine("unknown Error has occured.");
                    result.State = ResultState.Bad;
                    result.addValue("unknownErr", new ResultValue(ResultState.Bad));
                }
            }
            //create the final message
            result.Message = this.oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Same reachability gate as getFortygateData but without the ignore option, returning
        /// licence name to raw expiry text. It returns an empty dictionary when the device is
        /// unreachable. Exceptions from the table read are not caught here, and a repeated name
        /// keeps its first row.
        /// </summary>
        public Dictionary<String, String> getLicense(String ip, String community) {
            Dictionary<string, string> licInfo = new Dictionary<string, string>();
            IPAddress ipNot = SNMP.getIPFromHostName(ip);
            bool proceed = true;
            SNMP snmp = new SNMP(SnmpVersion.Sver2);
            // check if device is pingable
            if (!snmp.isDeviceOnline(ipNot)) {
                Thread.Sleep(10000);
                if (!snmp.isDeviceOnline(ipNot)) {
                    // The lookup methods report their reachability failures only into the shared
                    // builder, which the next getFortygateData call replaces, so callers see just
                    // an empty dictionary.
                    this.oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                    proceed = false;
                }
            }
            // check basic snmp support
            if (proceed && !snmp.isPossible(ip, community)) {
                Thread.Sleep(10000);
                if (!snmp.isPossible(ip, community)) {
                    this.oldMessage.AppendLine(
                        "Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                    proceed = false;
                }
            }
            // Table reading runs only when both reachability checks passed, so an offline device
            // skips the SNMP table read and yields an empty dictionary.
            if (proceed) {
                // log license
                Variable[,] resultVals = null;
                resultVals = snmp.getSNMPTable(ipNot, LIC_TABLE, community);
                Int32 rows = resultVals.GetLength(0);
                for (int zaehler = 0; zaehler < rows; zaehler++) {
                    string hwval = string.Empty;
                    string hwName = string.Empty;
                    hwName = resultVals[zaehler, 0].Data.ToString();
                    hwval = resultVals[zaehler, 1].Data.ToString();
                    if (!licInfo.ContainsKey(hwName)) {
                        licInfo.Add(hwName, hwval);
                    }
                }
            }
            return licInfo;
        }

        /// <summary>
        /// Lists the tunnels of the first VPN table by name, with their state, using the same
        /// reachability gate. Keys are phase 1 alone, or phase 1 and phase 2 joined with "|-|",
        /// which is the spelling the tunnel list in getFortygateData matches against.
        /// </summary>
        public Dictionary<String, VPNInformation> getvpnTunnel(String ip, String community) {
            Dictionary<string, VPNInformation> vpnInfo = new Dictionary<string, VPNInformation>();
            IPAddress ipNot = SNMP.getIPFromHostName(ip);
            bool proceed = true;
            SNMP snmp = new SNMP(SnmpVersion.Sver2);
            // check if device is pingable
            if (!snmp.isDeviceOnline(ipNot)) {
                Thread.Sleep(10000);
                if (!snmp.isDeviceOnline(ipNot)) {
                    this.oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                    proceed = false;
                }
            }
            // check basic snmp support
            if (proceed && !snmp.isPossible(ip, community)) {
                Thread.Sleep(10000);
                if (!snmp.isPossible(ip, community)) {
                    this.oldMessage.AppendLine(
                        "Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                    proceed = false;
                }
            }
            if (proceed) {
                // Determine correct names of oids depending on firewall version
                string firewallVersion = string.Empty;
                try {
                    // If the version read fails the string stays empty, parsing returns null, and
                    // legacy mode stays off.
                    firewallVersion = snmp.getSNMPValue(ipNot, FORTYGATE_VERSION, community);
                } catch (Exception) { }

                bool legacyModeOn = false;
                Variable[,] resultvals;
                try {
                    System.Version fVersion = this.parseVersionFromVersionString(firewallVersion);
                    System.Version fixedOidReport3298 = new System.Version(6, 0, 0);
                    // Only the greater-than-6.0.0 rule applies here; the 6.0.9 exception used in
                    // getFortygateData is not checked in this method.
                    if (fVersion > fixedOidReport3298) {
                        legacyModeOn = true;
                    }
                } catch (Exception) { }
                resultvals = null;
                // The same fourth-argument switch as in getFortygateData, so rows line up with the
                // same column constants.
                if (legacyModeOn) {
                    resultvals = snmp.getSnmpTableViaWalk(ipNot, VPN_TABLE, community,
                        2, 21);
                } else {
                    resultvals = snmp.getSnmpTableViaWalk(ipNot, VPN_TABLE, community,
                        1, 21);
                }
                Int32 rows = resultvals.GetLength(0);
                for (int zaehler = 0; zaehler < rows; zaehler++) {
                    VPNInformation vpnInformation = new VPNInformation();
                    string vpnName = string.Empty;
                    string val1 = string.Empty;
                    string val2 = string.Empty;
                    try {
                        val1 = resultvals[zaehler, VPN_NAME_PHASE1 - 1].Data.ToString();
                    } catch {
                        val1 = "-not available-";
                    }
                    try {
                        val2 = resultvals[zaehler, VPN_NAME_PHASE2 - 1].Data.ToString();
                    } catch {
                        val2 = string.Empty;
                    }
                    if (string.IsNullOrEmpty(val2)) {
                        vpnInformation.vpnName = val1;
                    } else {
                        // For example, phase 1 "hq" with phase 2 "lan" gives the key "hq|-|lan",
                        // and "hq" with no phase 2 gives "hq".
                        vpnInformation.vpnName = val1 + "|-|" + val2;
                    }
                    // parse
                    try {
                        // Only a value that is a defined VPNState member is assigned; an undefined
                        // integer leaves vpnStatus as the new VPNInformation holds it, while a
                        // parse failure sets Unknown.
                        int vs = Int32.Parse(resultvals[zaehler, VPN_STATUS - 1].Data.ToString());
                        foreach (int item in Enum.GetValues(typeof(VPNState))) {
                            if (vs == item) {
                                vpnInformation.vpnStatus = (VPNState)vs;
                            }
                        }
                    } catch (Exception) {
                        log4.Debug("Could not read state, setting to \"unknown\"");
                        vpnInformation.vpnStatus = VPNState.Unknown;
                    }
                    // vpn values
                    if (!vpnInfo.ContainsKey(vpnInformation.vpnName)) {
                        // Rows that produce an already-present name are dropped, so the first row
                        // wins.
                        vpnInfo.Add(vpnInformation.vpnName, vpnInformation);
                    }
                }
            }
            return vpnInfo;
        }

        /// <summary>
        /// Same as getvpnTunnel but for the IPsec table, and without states: each tunnel name maps
        /// to itself, in the same key spelling that the IPsec list in getFortygateData matches.
        /// </summary>
        public Dictionary<String, String> getVpnClientTunnel(String ip, String community) {
            Dictionary<string, string> vpnInfo = new Dictionary<string, string>();
            IPAddress ipNot = SNMP.getIPFromHostName(ip);
            bool proceed = true;
            SNMP snmp = new SNMP(SnmpVersion.Sver2);
            // check if device is pingable
            if (!snmp.isDeviceOnline(ipNot)) {
                Thread.Sleep(10000);
                if (!snmp.isDeviceOnline(ipNot)) {
                    this.oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                    proceed = false;
                }
            }
            // check basic snmp support
            if (proceed && !snmp.isPossible(ip, community)) {
                Thread.Sleep(10000);
                if (!snmp.isPossible(ip, community)) {
                    this.oldMessage.AppendLine(
                        "Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                    proceed = false;
                }
            }
            if (proceed) {
                // Determine correct names of oids depending on firewall version
                string firewallVersion = string.Empty;
                try {
                    firewallVersion = snmp.getSNMPValue(ipNot, FORTYGATE_VERSION, community);
                } catch (Exception) { }

                bool legacyModeOn = false;
                try {
                    System.Version fVersion = this.parseVersionFromVersionString(firewallVersion);
                    System.Version fixedOidReport3298 = new System.Version(6, 0, 0);
                    // As in getvpnTunnel, there is only the greater-than-6.0.0 rule and no 6.0.9
                    // exception.
                    if (fVersion > fixedOidReport3298) {
                        legacyModeOn = true;
                    }
                } catch (Exception) { }
                Variable[,] resultvals = null;
                if (legacyModeOn) {
                    resultvals = snmp.getSnmpTableViaWalk(ipNot, VPN_IPSEC_TABLE, community,
                        2, 21);
                } else {
                    resultvals = snmp.getSnmpTableViaWalk(ipNot, VPN_IPSEC_TABLE, community,
                        1, 21);
                }
                Int32 rows = resultvals.GetLength(0);
                for (int zaehler = 0; zaehler < rows; zaehler++) {
                    VPNInformation vpnInformation = new VPNInformation();
                    string vpnName = string.Empty;
                    string val1 = string.Empty;
                    string val2 = string.Empty;
                    try {
                        val1 = resultvals[zaehler, VPN_IPSEC_NAME_PHASE1 - 1].Data.ToString();
                    } catch {
                        val1 = "-not available-";
                    }
                    try {
                        val2 = resultvals[zaehler, VPN_IPSEC_NAME_PHASE2 - 1].Data.ToString();
                    } catch {
                        val2 = string.Empty;
                    }
                    if (string.IsNullOrEmpty(val2)) {
                        vpnInformation.vpnName = val1;
                    } else {
                        vpnInformation.vpnName = val1 + "|-|" + val2;
                    }
                    // vpn values
                    if (!vpnInfo.ContainsKey(vpnInformation.vpnName)) {
                        // VPNInformation only carries the name here; the value stored equals the
                        // key.
                        vpnInfo.Add(vpnInformation.vpnName, vpnInformation.vpnName);
                    }
                }
            }
            return vpnInfo;
        }

        /// <summary>
        /// Lists dial-up client names from the dial-up table behind the same reachability gate,
        /// each name mapped to itself; these are the exact strings the dial-up list in
        /// getFortygateData compares against.
        /// </summary>
        public Dictionary<String, String> getDialUpTunnel(string ip, string community) {
            Dictionary<string, string> dialUpTunnelInformation = new Dictionary<string, string>();
            IPAddress ipNot = SNMP.getIPFromHostName(ip);
            bool proceed = true;
            SNMP snmp = new SNMP(SnmpVersion.Sver2);
            // check if device is pingable
            if (!snmp.isDeviceOnline(ipNot)) {
                Thread.Sleep(10000);
                if (!snmp.isDeviceOnline(ipNot)) {
                    this.oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                    proceed = false;
                }
            }
            // check basic snmp support
            if (proceed && !snmp.isPossible(ip, community)) {
                Thread.Sleep(10000);
                if (!snmp.isPossible(ip, community)) {
                    this.oldMessage.AppendLine(
                        "Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                    proceed = false;
                }
            }
            if (proceed) {
                string firewallVersion = string.Empty;
                try {
                    firewallVersion = snmp.getSNMPValue(ipNot, FORTYGATE_VERSION, community);
                } catch (Exception) { }

                Variable[,] resultvals = null;
                // Unlike the tunnel methods this table is read whole and not walked, so no version
                // switch applies to it.
                resultvals = snmp.getSNMPTable(ipNot, VPN_DIALUP_CLIENTS_TABLE, community);
                Int32 rows = resultvals.GetLength(0);
                log4.Debug("Remote Data Table length for dial up " + rows);
                for (int zaehler = 0; zaehler < rows; zaehler++) {
                    string val1 = string.Empty;
                    try {
                        val1 = resultvals[zaehler, VPN_DIALUP_CLIENTS_NAME_PHASE1 - 1].Data.ToString();
                    } catch {
                        val1 = string.Empty;
                    }
                    // dial up values
                    if (!dialUpTunnelInformation.ContainsKey(val1)) {
                        // A row whose name cell is missing contributes an empty-string key, at
                        // most once because of the ContainsKey check.
                        dialUpTunnelInformation.Add(val1, val1);
                    }
                }
            }
            return dialUpTunnelInformation;
        }

        /// <summary>
        /// Lists interfaces with their admin and operational status behind the reachability gate.
        /// Keys follow the same forms that the interface list in getFortygateData accepts: the
        /// description, description and index, or the index alone.
        /// </summary>
        public Dictionary<String, InterfaceInformation> getInterfaces(String ip, String community) {
            Dictionary<string, InterfaceInformation> interfaceDesc = new Dictionary<string, InterfaceInformation>();
            IPAddress ipNot = SNMP.getIPFromHostName(ip);
            bool proceed = true;
            SNMP snmp = new SNMP(SnmpVersion.Sver2);
            // check if device is pingable
            if (!snmp.isDeviceOnline(ipNot)) {
                Thread.Sleep(10000);
                if (!snmp.isDeviceOnline(ipNot)) {
                    this.oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                    proceed = false;
                }
            }
            // check basic snmp support
            if (proceed && !snmp.isPossible(ip, community)) {
                Thread.Sleep(10000);
                if (!snmp.isPossible(ip, community)) {
                    this.oldMessage.AppendLine(
                        "Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                    proceed = false;
                }
            }
            if (proceed) {
                // Get IFT
                try {
                    Int32 parsedVal;
                    Variable[,] resultvals = snmp.getSnmpTableViaWalk(ipNot, IF_TABLE, community,
                        IF_INDEX, 22);
                    Int32 rows = resultvals.GetLength(0);
                    for (int zaehler = 0; zaehler < rows; zaehler++) {
                        InterfaceInformation ifInfo = new InterfaceInformation();
                        ifInfo.description = resultvals[zaehler, IF_DESCR - 1].Data.ToString();
                        // A status that does not parse throws out of the loop; the catch below
                        // logs it and the method returns the interfaces gathered so far.
                        parsedVal = Int32.Parse(resultvals[zaehler, IF_ADMSTATUS - 1].Data.ToString());
                        // Only defined State values are assigned; any other integer leaves
                        // adminStatus as the new InterfaceInformation holds it. The same applies
                        // to operStatus below.
                        foreach (int item in Enum.GetValues(typeof(State))) {
                            if (parsedVal == item) {
                                ifInfo.adminStatus = (State)parsedVal;
                            }
                        }
                        parsedVal = Int32.Parse(resultvals[zaehler, IF_OPERSTATUS - 1].Data.ToString());
                        foreach (int item in Enum.GetValues(typeof(State))) {
                            if (parsedVal == item) {
                                ifInfo.operStatus = (State)parsedVal;
                            }
                        }
                        
                        int ifIndex = zaehler;
                        try {
                            ifIndex = Int32.Parse(resultvals[zaehler, IF_INDEX - 1].Data.ToString());
                        } catch { }

                        // Two rows described "port1" at indexes 3 and 5 become "port1" and
                        // "port1:5"; an empty description at index 7 becomes "7".
                        if (!string.IsNullOrEmpty(ifInfo.description)) {
                            if (!interfaceDesc.ContainsKey(ifInfo.description)) {
                                interfaceDesc.Add(ifInfo.description, ifInfo);
                            } else {
                                interfaceDesc.Add(ifInfo.description + ":" + ifIndex.ToString(), ifInfo);
                            }
                        } else {
                            // falltrough, use index
                            interfaceDesc.Add(ifIndex.ToString(), ifInfo);
                        }
                    }
                } catch (Exception e1) {
                    // Any exception ends the loop but not the method, so a partly filled
                    // dictionary is returned and only the log shows the failure.
                    log4.Error("Exception while getting Interface information: " + e1);
                }
            }
            return interfaceDesc;
        }

        /// <summary>
        /// Returns true while the device is judged to be in conserve mode, with hysteresis kept in
        /// the static conserved flag. The mode is entered when the RAM reading falls below an enter
        /// threshold and left only when it rises above the leave threshold. The normal and proxy
        /// threshold pairs are checked in turn against the same flag.
        /// </summary>
        public Boolean checkConserveMode(SNMP snmp, String ipAddress, String community) {
            try {
                Boolean returnVal = false;
                Int64 ramFree = 0;
                log4.Debug("Checking for conserved mode");
                log4.Debug("Previous conserve state: " + conserved);
                try {
                    // If the RAM value cannot be read, ramFree stays 0, which is below any
                    // positive enter threshold and so counts as surpassed.
                    ramFree = Int64.Parse(snmp.getSNMPValue(ipAddress, CONSERVE_RAM_USAGE, community));
                } catch (Exception) {
                    // do nothing
                }
                try {
                    String entValR = snmp.getSNMPValue(ipAddress, CONSERVE_ENTER, community);
                    String leaveValR = snmp.getSNMPValue(ipAddress, CONSERVE_LEAVE, community);
                    Int64 ent = Int64.Parse(entValR);
                    Int64 leave = Int64.Parse(leaveValR);
                    log4.Debug("Conserve Mode Raw Values:");
                    log4.Debug("Enter    : " + entValR);
                    log4.Debug("Leave    : " + leaveValR);
                    log4.Debug("usage RAM : " + ramFree);
                    // With enter 100 and leave 200, readings of 90, 150 and 210 on successive
                    // calls return true, true and false: 90 enters, 150 is not above 200 so the
                    // mode stays, and 210 leaves.
                    if (!conserved) {
                        if (ramFree < ent) {
                            log4.Debug("Threshold surpassed (1)");
                            returnVal = true;
                            conserved = true;
                        } else {
                            log4.Debug("Threshold OK (2)");
                            conserved = false;
                        }
                    } else {
                        // Once in conserve mode, only a reading strictly above the leave threshold
                        // clears the flag; a reading equal to it stays conserved.
                        if (ramFree > leave) {
                            log4.Debug("Threshold back in OK (3)");
                            conserved = false;
                        } else {
                            log4.Debug("Threshold still surpassed (4)");
                            returnVal = true;
                            conserved = true;
                        }
                    }
                } catch (Exception) {
                    log4.Debug("Conserved Mode not possible");
                }
                // Runs after the first block has already updated the shared flag, so the proxy
                // thresholds decide on top of that result. If the first block just entered
                // conserve mode, this block takes the conserved branch and tests the proxy leave
                // value.
                try {
                    String entValR = snmp.getSNMPValue(ipAddress, CONSERVE_PROXY_ENTER, community);
                    String leaveValR = snmp.getSNMPValue(ipAddress, CONSERVE_PROXY_LEAVE, community);
                    Int64 ent = Int64.Parse(entValR);
                    Int64 leave = Int64.Parse(leaveValR);
                    log4.Debug("Conserve Proxy Mode Raw Values:");
                    log4.Debug("Enter    : " + entValR);
                    log4.Debug("Leave    : " + leaveValR);
                    log4.Debug("free RAM : " + ramFree);
                    if (!conserved) {
                        if (ramFree < ent) {
                            log4.Debug("Threshold surpassed (5)");
                            returnVal = true;
                            conserved = true;
                        } else {
                            log4.Debug("Threshold OK (6)");
                            conserved = false;
                        }
                    } else {
                        if (ramFree > leave) {
                            log4.Debug("Threshold back in OK (7)");
                            conserved = false;
                        } else {
                            log4.Debug("Threshold still surpassed (8)");
                            returnVal = true;
                            conserved = true;
                        }
                    }
                } catch (Exception) {
                    log4.Debug("Proxy Conserved Mode not possible");
                }

                // True when either block judged conserve mode active in this call; a block whose
                // values cannot be read or parsed leaves returnVal unchanged.
                return returnVal;
            } catch (Exception) {
                log4.Debug("error in conserve mode detection");
                return false;
            }
        }

        /// <summary>
        /// Lists hardware sensor names with their current values. Unlike the other lookup methods
        /// it makes no ping or SNMP probe first, and it logs any exception and returns whatever it
        /// collected before the failure.
        /// </summary>
        public Dictionary<string, string> getHardwareComponents(string ip, string community) {
            Dictionary<string, string> hardwareComponents = new Dictionary<string, string>();
            IPAddress ipAddress = SNMP.getIPFromHostName(ip);
            SNMP snmp = new SNMP(SnmpVersion.Sver2);
            try {
                Variable[,] resultvals = null;
                // Columns 1 and 2 are the sensor name and value, the same cells the hardware
                // section of getFortygateData reads.
                resultvals = snmp.getSNMPTable(ipAddress, HARDWARE_SENS_TABLE, community);
                Int32 rows = resultvals.GetLength(0);
                for (int zaehler = 0; zaehler < rows; zaehler++) {
                    string valInfo = resultvals[zaehler, 1].Data.ToString();
                    string valValue = resultvals[zaehler, 2].Data.ToString();
                    if (!hardwareComponents.ContainsKey(valInfo)) {
                        hardwareComponents.Add(valInfo, valValue);
                    } else {
                        hardwareComponents.Add(valInfo, valValue);
                    }
                }
            } catch (Exception e1) {
                // A failure is only logged, so the caller sees a possibly incomplete or empty
                // dictionary with no error indication.
                log4.Error("Exception while getting hardware information: " + e1);
            }
            return hardwareComponents;
        }

        private System.Version parseVersionFromVersionString(string versionRaw) {
            System.Version parsed = null;
             try {
                // assume this formatting: v5.4.5.169,build1169,151102
                parsed = new System.Version(versionRaw.Split(new string[] { "," }, StringSplitOptions.None)[0].Trim().Replace("v", ""));
            } catch (Exception) { }
             // A two-part string such as "v6.4" parses with Build -1, so a three-part comparison
             // such as 6.4.2 does not match it.
             return parsed;
        }
    }
}
