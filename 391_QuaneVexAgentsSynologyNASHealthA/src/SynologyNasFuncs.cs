/*
 * Runs an SNMP health check against a Synology NAS and records the outcome in a Result supplied by
 * the caller. It also offers two helper queries that list disks and volumes, whose keys match the
 * ignore lists the check accepts. getSynologyHealth resolves the host, optionally pings it and
 * probes SNMP, then reads the system scalars and the RAID, disk, storage, SMART, UPS and
 * flash-cache data in that order. Each SNMP request switches between the SNMPv2c and SNMPv3
 * wrapper calls on isV3. Each section adds ResultValue entries and may raise the state to
 * Critical, while a text report builds up in the shared oldMessage buffer and becomes the Message
 * at the end. The DSM version parsed from the device decides how many disk-table columns are
 * walked and which extra disk checks run.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

using QuaneVex.Agent.Common.SnmpWrapper;
using SNMPVersion = QuaneVex.Agent.Common.SnmpWrapper.SNMP.SNMPVersion;

using QuaneVex.DataTypes.Agents;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;


namespace QuaneVex.Agents.SynologyNASHealthAgent
{
    /// <summary>
    /// Keeps per-check state in the oldMessage and isVirtualDSM fields, so one instance serves one
    /// check at a time. getSynologyHealth resets both at its start and appends to the buffer
    /// throughout. getSmartFromDumpData appends to the same buffer, so its text lands in whichever
    /// report the instance is building at that moment. Calls on one instance must therefore not
    /// overlap.
    /// </summary>
    public class SynologyNasFuncs
    {
        /// <summary>
        /// The logger is keyed to the SynologyNASHealthAgent type, not to this class, so these
        /// messages follow that logger's name and level settings.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SynologyNASHealthAgent));
        private List<string> BLACKLIST = new List<string> { "carrot", "fox", "explorer", "Cached memory", "Shared memory", "Swap space" };

        /// <summary>
        /// Report text for the current check, one line per finding. getSynologyHealth replaces it
        /// with a fresh builder on each call and copies it into result.Message just before
        /// returning.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Set only when the device model reads exactly "VirtualDSM". In the disk health-status
        /// switch it turns the Warning, Critical, Failing and unknown states into neutral ones.
        /// </summary>
        private bool isVirtualDSM = false;
        //Synology OIDs Model and Type
        private const string MODEL = ".1.3.6.1.4.1.6574.1.5.1.0";
        /// <summary>
        /// Scalar OIDs end in .0, the SNMP instance suffix for non-table objects, and each is
        /// fetched with one value request. The model decides the virtual flags, and the version
        /// text becomes the Version that gates the DSM 7 disk checks.
        /// </summary>
        private const string SERIAL = ".1.3.6.1.4.1.6574.1.5.2.0";
        private const string VERSION = ".1.3.6.1.4.1.6574.1.5.3.0";

        //Temp //synoSystem    
        private const string SYSTEM_STATE = ".1.3.6.1.4.1.6574.1.1.0";
        private const string TEMP = ".1.3.6.1.4.1.6574.1.2.0";
        private const string POWER_STATE = ".1.3.6.1.4.1.6574.1.3.0";
        private const string SYSTEM_FAN = ".1.3.6.1.4.1.6574.1.4.1.0";
        private const string CPU_FAN = ".1.3.6.1.4.1.6574.1.4.2.0";
        private const string UPGRADE_AVAILABLE = ".1.3.6.1.4.1.6574.1.5.4.0";
        /// <summary>
        /// Unlike the other scalars here, this OID has no .0 suffix. It is read only when
        /// notifyTemperatureAlert is set, and a failed read or parse leaves the alert value at -1,
        /// which the temperature check treats as "no alert".
        /// </summary>
        private const string DSM_TEMPERATURE_ALERT = ".1.3.6.1.4.1.6574.1.8";

        //Disk
        //Table schema - use column id to retrieve data point value - which then belongs to same disk table index (last field in OID)
        private const string DISK_TABLE = ".1.3.6.1.4.1.6574.2.1";
        /// <summary>
        /// Column numbers inside DISK_TABLE's entry. The table readers below fetch column c at
        /// array index c - 1, so a column can only be read if the walk covered it. Columns 8 to 11
        /// are walked only on DSM 7.0 and later (upper bound 12), and DISK_HEALTH (13) only from
        /// DSM 7.1.
        /// </summary>
        private const int DISK_MODEL = 3;    //diskModel
        private const int DISK_ID = 2;       //diskID
        private const int DISK_STATUS = 5;   //diskStatus
        private const int DISK_TEMP = 6;  //diskTemperature
        private const int DISK_CONN_RETRY = 8;  //diskHealthStatus > smartTestLogDataset > retryCnt
        private const int DISK_BAD_SEC = 9;  //diskHealthStatus > smartTestLogDataset > anormal Sector
        private const int DISK_IDENT_FAIL = 10;  //diskHealthStatus > smartTestLogDataset > total identified as error 
        private const int DISK_REM_LIFE = 11;  //diskHealthStatus > smartTestLogDataset > ssd remain life

        //.1.3.6.1.4.1.6574.2.1.1.13.0.- diskHealthStatus - all SMART attributes are healthy // 'smartStatus'
        private const int DISK_HEALTH = 13;

        //usedSize per volume
        private const string DISK_STORAGE = ".1.3.6.1.2.1.25.2.3.1";
        /// <summary>
        /// Column numbers of the standard HOST-RESOURCES-MIB hrStorageEntry, which is walked up to
        /// column 7. Size and used are counted in allocation units, so both are multiplied by the
        /// allocation-unit value to get bytes.
        /// </summary>
        private const int DISK_DESCR = 3;    //hrStorageDescr
        private const int DISK_SIZE = 5;   //hrStorageSize
        private const int DISK_USED = 6;   //hrStorageUsed     
        private const int DISK_ALLOCATION_UNIT = 4;   //hrStorageAllocationUnits 

        /// <summary>
        /// SMART table columns: device, attribute name and a status string that is compared with
        /// "OK" and "In_the_past". getSmartFromDumpData builds full column OIDs from the table's
        /// entry prefix plus these numbers, so the numbers must stay the real column ids.
        /// </summary>
        private const string SMART_TABLE = ".1.3.6.1.4.1.6574.5.1";
        private const int SMART_DEV = 2;
        private const int SMART_NAME = 3;
        private const int SMART_STATUS = 9;
        //Disk Cache
        private const string FLASHCACHE_TABLE = ".1.3.6.1.4.1.6574.103.1";
        /// <summary>
        /// Only the name and the two hit rates are read. They become measurement values named after
        /// the cache device and are never graded.
        /// </summary>
        private const int FLASHCACHE_NAME = 2;
        private const int FLASHCACHE_READ_HITRATE = 10;
        private const int FLASHCACHE_WRITE_HITRATE = 11;

        /// <summary>
        /// Walked over columns 1 to 5. Only the name and the numeric status are evaluated, and the
        /// status alone decides whether an array counts as healthy.
        /// </summary>
        private const string RAID_TABLE = ".1.3.6.1.4.1.6574.3.1"; //using sys.raidEntry as index
        private const int RAID_NAME = 2;
        private const int RAID_STATUS = 3;

        //UPS
        private const string UPS_MODEL = ".1.3.6.1.4.1.6574.4.1.1.0";
        /// <summary>
        /// UPS scalars. A usable UPS_MODEL value decides whether the whole UPS section runs at all,
        /// and the self-test result is only written to the debug log.
        /// </summary>
        private const string UPS_STATUS = ".1.3.6.1.4.1.6574.4.2.1.0";
        private const string UPS_TEMP = ".1.3.6.1.4.1.6574.4.2.11.0";
        private const string UPS_OVERLOAD_CONDITION = ".1.3.6.1.4.1.6574.4.2.12.2.0";
        private const string UPS_BATTERY_SECONDS_LEFT = ".1.3.6.1.4.1.6574.4.3.6.1.0";
        private const string UPS_LAST_SELF_TEST = ".1.3.6.1.4.1.6574.4.2.16.2.0";
        //split string for ignore lists
        private const string SPLIT_STRING = "|,|";

        /// <summary>
        /// Runs the full check and returns the same Result it was given, with values added and
        /// State raised to Critical wherever a check fails. No path sets the state back to Ok.
        /// Every stage runs only while result.State is still ResultState.Ok, so the caller must
        /// pass a result in that state for anything to be checked. Most thresholds have an off
        /// value: -1 for maxDetectedErrors and minUPSRuntime, and any negative number for maxTemp,
        /// maxTempDisk and diskThreshold. In those cases the value is only reported. maxBadSecs is
        /// always compared with a plain greater-than.
        /// </summary>
        public Result getSynologyHealth(String ip, String community, String ignoreDiskString, int diskThreshold, int minUPSRuntime, String ignoreVolRaw,
                         int maxTemp, bool alertUpgrade, bool checkSMART, int maxTempDisk, int maxBadSecs, int minRemLife, bool ignoreInThePast, bool isV3, string snmpUser,
                         string authentication, String authPhrase, string encryption, string privPhrase, int maxDetectedErrors, bool ignorePing, Boolean notifyTemperatureAlert, Result result)
        {
            // The v2c object is built first and replaced when isV3 is set. Both versions then get
            // the same timeout and retry settings below.
            SNMP snmp = new SNMP(SNMPVersion.SNMPv2c);
            if (isV3)
            {
                snmp = new SNMP(SNMPVersion.SNMPv3);
            }
            snmp.Timeout = 50000;
            snmp.RetryCount = 3;

            IPAddress ipfromHostname = null;
            List<string> ignoredDisks = new List<string>();

            // The buffer and the virtual flag are reset on every call, so text and state from an
            // earlier check on this instance do not carry over. isVirtualModel is the local
            // counterpart, used to override the disk health status.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Synology Health");
            oldMessage.AppendLine("------------------------------------");
            string version = string.Empty;

            bool isVirtualModel = false;
            isVirtualDSM = false;

            //get ingored snmp drive list
            try
            {
                // Null or empty input gives an empty list, so the exact-match ignore test in the
                // disk loop simply never matches.
                ignoredDisks = getIgnoredDiskList(ignoreDiskString);

                // Created on demand with a Count unit. Later stages call setValue on it without a
                // null check, so this must run before any of them.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.Count);
                }
                //set up snmp object
                if (isV3)
                {
                    // Maps the setting text onto the wrapper's cipher. "AES" selects AES128, and
                    // any other text, including null, falls through to NoAuthNoPriv. Every v3
                    // request below still passes the literal security level "AUTHPRIV" together
                    // with authPhrase and privPhrase, whatever this setting says.
                    switch (encryption)
                    {
                        case "DES":
                            snmp.EncryptionV3 = SNMPV3Encryption.DES;
                            break;
                        case "AES":
                            snmp.EncryptionV3 = SNMPV3Encryption.AES128;
                            break;
                        case "AES192":
                            snmp.EncryptionV3 = SNMPV3Encryption.AES192;
                            break;
                        case "AES256":
                            snmp.EncryptionV3 = SNMPV3Encryption.AES256;
                            break;
                        default:
                            snmp.EncryptionV3 = SNMPV3Encryption.NoAuthNoPriv;
                            break;
                    }
                    log4.Debug("authentication: " + authentication);
                    log4.Debug("Encryption: " + snmp.EncryptionV3.ToString());
                }

                // The host is resolved once. The address object feeds v3 and table requests, and
                // its text form replaces ip further down, so the v2c scalar reads go to the same
                // resolved address. A resolution failure lands in the init catch below.
                ipfromHostname = SNMP.getIPFromHostName(ip);
                //ping device 
                if (!ignorePing)
                {
                    // Two pings ten seconds apart; only a second failure marks the device offline.
                    // That Critical state then skips the SNMP probe and all data collection,
                    // because both are gated on ResultState.Ok.
                    if (!snmp.isDeviceOnline(ipfromHostname))
                    {
                        //give a try...
                        System.Threading.Thread.Sleep(10000);

                        if (!snmp.isDeviceOnline(ipfromHostname))
                        {
                            oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                            result.addValue("pingFail", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                        }

                    }
                }
                else
                {
                    // With ping disabled, a neutral marker is recorded, but the SNMP probe below
                    // still runs and still decides whether collection happens.
                    result.addValue("pingIgnored", new ResultValue(ResultState.Neutral));
                    oldMessage.AppendLine("Ping check ignored due to the settings");
                }

                ip = ipfromHostname.ToString();

                //check if it is possible to make an SNMP request to the device
                if (result.State == ResultState.Ok)
                {
                    // The probe uses the same two-try pattern as the ping, ten seconds apart. Its
                    // failure is the last gate before data collection. The v3 probe passes the
                    // same user, auth and privacy values as every later v3 read, so a wrong
                    // credential shows up here first.
                    if (isV3)
                    {
                        if (!snmp.isPossible(ip, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase))
                        {
                            System.Threading.Thread.Sleep(10000);
                            if (!snmp.isPossible(ip, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase))
                            {
                                oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                                result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                        }
                    }
                    else
                    {
                        if (!snmp.isPossible(ip, community))
                        {
                            System.Threading.Thread.Sleep(10000);
                            if (!snmp.isPossible(ip, community))
                            {
                                oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                                result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in setup, such as from host resolution or the ignore-list split,
                // ends up here. It marks the check Critical and skips all data collection, so the
                // report holds only the header, the lines written so far and this message.
                log4.Error("Synology Health, init funcs", ex);
                result.State = ResultState.Critical;
                oldMessage.AppendLine("Could not init Synology health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }
            // Data collection runs only when setup, ping and probe all left the state at Ok.
            // Everything inside shares one outer catch. An exception that escapes a stage ends
            // collection at that point, and no sections after it are reported.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    //According to  SYNOLOGY-MIB (v5.7.4)
                    //SYNOLOGY-MIB::synologyModel .1.3.6.1.4.1.6574.1.5.1.0
                    //SYNOLOGY-MIB::synologySerial .1.3.6.1.4.1.6574.1.5.2.0
                    //SYNOLOGY-MIB::synologyVersion .1.3.6.1.4.1.6574.1.5.3.0

                    //default version
                    Version minVersion = new Version("6.0.0");
                    //set up default version, set all false, can be changed directly
                    try
                    {
                        // Model, serial and version are read without a retry. Any failure is
                        // swallowed, including a null model that makes Equals throw. minVersion
                        // then stays 6.0.0, so only six disk columns are walked and the DSM 7 disk
                        // checks are off.
                        string model = string.Empty;
                        string serial = string.Empty;
                        string vers = string.Empty;
                        if (isV3)
                        {
                            model = snmp.getSNMPValueVersion3(ipfromHostname, MODEL, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            serial = snmp.getSNMPValueVersion3(ipfromHostname, SERIAL, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            vers = snmp.getSNMPValueVersion3(ipfromHostname, VERSION, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        }
                        else
                        {
                            model = snmp.getSNMPValue(ip, MODEL, community);
                            serial = snmp.getSNMPValue(ip, SERIAL, community);
                            vers = snmp.getSNMPValue(ip, VERSION, community);
                        }
                        version = vers;

                        //DSM with kernel: 4.18.16, the processor description: VirtualDSM
                        //Therefore, we will check it later on the condition of isVirtualDSM is true!!
                        if (model.Equals("VirtualDSM"))
                        {
                            isVirtualModel = true;
                        }

                        ResultValue sysInfo = new ResultValue(ResultState.Neutral);
                        sysInfo.addValue("model", model);
                        sysInfo.addValue("serial", serial);
                        sysInfo.addValue("vers", vers);

                        result.addValue("versionInfo", sysInfo);

                        oldMessage.AppendLine("--Model: " + model);
                        oldMessage.AppendLine("--Version: " + vers);
                        oldMessage.AppendLine("");
                        // Example: "DSM 7.1-42661" gives 7.1.42661, which passes both the 7.0.0
                        // and the 7.1.0 gates used for the disk table. "DSM 6.2.1-23824" gives
                        // 6.2.23824 and passes neither. Text the parser cannot match keeps the
                        // 6.0.0 default.
                        minVersion = getVersionNumberFromSNMPString(vers);
                        if (model.Equals("VirtualDSM"))
                        {
                            isVirtualDSM = true;
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    // Collects failures of the system scalars only: status, temperature, power and
                    // both fans. It feeds the sysInfo overallState. The upgrade check and the
                    // later sections set result.State directly and leave this flag alone.
                    bool critical = false; //used to determine a final overall result

                    //.iso.org.dod.internet.private.enterprises.synology.synologyMIB.synologyObjects.synologySystem.systemStatus.0
                    //SYNOLOGY-MIB::systemStatus.0- SYNOLOGY-MIB::normal (1)
                    //SYNOLOGY-MIB::systemStatus.0- SYNOLOGY-MIB::failed (2)

                    //systemStatus
                    //Code -status:
                    //unknown -1
                    //normal 1
                    //volumeCrash 2
                    int sysStatus = -1;
                    // Each system scalar gets one retry after a pause. The first exception is
                    // caught; a second one is not, so it escapes to the outer catch and ends
                    // collection before the RAID, disk and later sections. This status read waits
                    // ten seconds before retrying.
                    if (isV3)
                    {
                        try
                        {
                            sysStatus = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, SYSTEM_STATE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                        catch (Exception snmpex)
                        {
                            //give it a thry
                            System.Threading.Thread.Sleep(10000);
                            sysStatus = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, SYSTEM_STATE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                    }
                    else
                    {
                        try
                        {
                            sysStatus = int.Parse(snmp.getSNMPValue(ip, SYSTEM_STATE, community));
                        }
                        catch (Exception snmpex)
                        {
                            System.Threading.Thread.Sleep(10000);
                            sysStatus = int.Parse(snmp.getSNMPValue(ip, SYSTEM_STATE, community));
                        }
                    }

                    ResultValue sysInfoItem = new ResultValue(ResultState.Neutral);

                    // 1 is the only healthy value. Both 2 and any unexpected number, including a
                    // -1 that was never replaced, are Critical and differ only in their text.
                    switch (sysStatus)
                    {
                        case 1:
                            oldMessage.AppendLine("--OK: System Status is Normal, System is running normally");
                            sysInfoItem.addValue("sysInfoStr", "Normal, System is running normally");
                            sysInfoItem.addValue("sysInfoState", ResultState.Ok);
                            break;
                        case 2:
                            oldMessage.AppendLine("--Error: System Status is Failed, Volume has crashed!");
                            sysInfoItem.addValue("sysInfoStr", "Failed, Volume has crashed");
                            sysInfoItem.addValue("sysInfoState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            critical = true;
                            break;
                        default:
                            oldMessage.AppendLine("--Error: System Status is Unknown!");
                            sysInfoItem.addValue("sysInfoStr", "Unknown");
                            sysInfoItem.addValue("sysInfoState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            critical = true;
                            break;
                    }

                    //SYNOLOGY-MIB::systemTemperature.0 - IEEE Pkt: INTEGER: 0
                    //.iso.org.dod.internet.private.enterprises.synology.synologyMIB.synologyObjects.synologySystem.systemTemperature.0
                    //OID: 1.3.6.1.4.1.6574.1.2 
                    try
                    {
                        // A failed temperature read skips this whole block through the empty
                        // catch, so neither sysTemp nor the System Temperature measurement is
                        // written and the state is not changed. The overheat indicator is
                        // optional, and its own read errors are dropped.
                        int temp = 0;
                        int alert = -1;

                        if (isV3)
                        {
                            temp = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, TEMP, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                            if (notifyTemperatureAlert)
                            {
                                try
                                {
                                    alert = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, DSM_TEMPERATURE_ALERT, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            temp = int.Parse(snmp.getSNMPValue(ip, TEMP, community));
                            if (notifyTemperatureAlert)
                            {
                                try
                                {
                                    alert = int.Parse(snmp.getSNMPValue(ip, DSM_TEMPERATURE_ALERT, community));
                                }
                                catch { }
                            }

                        }
                        log4.Debug(string.Format("Reported temperature at {0}, threshold set on {1}; DSM overheat indicator reports {2} ", temp, maxTemp, alert));
                        if (maxTemp < 0)
                        {
                            oldMessage.AppendLine("--INFO: Temperature: " + temp + "°C");
                            sysInfoItem.addValue("sysTempState", ResultState.Neutral);
                            sysInfoItem.addValue("sysTemp", temp);
                        }
                        else
                        {
                            // The check passes only when temp is strictly below maxTemp and the
                            // indicator is anything but 2. Example: maxTemp 60 with temp 45 and
                            // alert 1 is OK. Temp 60, or an alert of 2 at any temperature, is
                            // Critical.
                            if (maxTemp > temp && (alert == -1 || alert != 2)) //-1 means snmp is not there or unsupported
                            {
                                oldMessage.AppendLine("--OK: Temperature: " + temp + "°C");
                                sysInfoItem.addValue("sysTempState", ResultState.Ok);
                                sysInfoItem.addValue("sysTemp", temp);
                            }
                            else
                            {
                                oldMessage.AppendLine("--Error: Temperature: " + temp + "°C");
                                sysInfoItem.addValue("sysTemp", temp);
                                sysInfoItem.addValue("sysTempState", ResultState.Critical);
                                result.State = ResultState.Critical;
                                critical = true;
                            }
                        }
                        // The measurement is written in all three branches, including the
                        // report-only mode for a negative maxTemp.
                        result.MeasurementValues.setValue("System Temperature", temp);
                    }
                    catch (Exception tempex)
                    {
                    }
                    //.iso.org.dod.internet.private.enterprises.synology.synologyMIB.synologyObjects.synologySystem.powerStatus.0
                    //OID: 1.3.6.1.4.1.6574.1.3
                    int power = -1;
                    // Power, both fans and the upgrade status use the same retry pattern as the
                    // system status, with a five-second pause. A second failure also aborts
                    // collection through the outer catch.
                    if (isV3)
                    {
                        try
                        {
                            power = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, POWER_STATE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                        catch (Exception pwx)
                        {
                            //give a try...
                            System.Threading.Thread.Sleep(5000);
                            power = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, POWER_STATE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                    }
                    else
                    {
                        try
                        {
                            power = int.Parse(snmp.getSNMPValue(ip, POWER_STATE, community));
                        }
                        catch (Exception pwx)
                        {
                            //give a try...
                            System.Threading.Thread.Sleep(5000);
                            power = int.Parse(snmp.getSNMPValue(ip, POWER_STATE, community));
                        }
                    }

                    switch (power)
                    {
                        case 1:
                            oldMessage.AppendLine("--OK: Power Status is Normal, Power supplies are OK");
                            sysInfoItem.addValue("powInfoStr", "Normal, Power supplies are OK");
                            sysInfoItem.addValue("powInfoState", ResultState.Ok);
                            break;
                        case 2:
                            oldMessage.AppendLine("--Error: Power Status is Failed, One of the power supplies has failed!");
                            sysInfoItem.addValue("powInfoStr", "Failed, One of the power supplies has failed");
                            sysInfoItem.addValue("powInfoState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            critical = true;
                            break;
                        default:
                            oldMessage.AppendLine("--Error: Power Status is Unknown!");
                            sysInfoItem.addValue("powInfoStr", "Unknown");
                            sysInfoItem.addValue("powInfoState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            critical = true;
                            break;
                    }
                    //.iso.org.dod.internet.private.enterprises.synology.synologyMIB.synologyObjects.synologySystem.systemFanStatus.0
                    //OID: 1.3.6.1.4.1.6574.1.4.1
                    int sysFan = -1;
                    if (isV3)
                    {
                        try
                        {
                            sysFan = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, SYSTEM_FAN, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                        catch (Exception fanx)
                        {
                            //System fan failed > give a second attempt
                            System.Threading.Thread.Sleep(5000);
                            sysFan = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, SYSTEM_FAN, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                    }
                    else
                    {
                        try
                        {
                            sysFan = int.Parse(snmp.getSNMPValue(ip, SYSTEM_FAN, community));
                        }
                        catch (Exception fanx)
                        {
                            //System fan failed > give a second attempt
                            System.Threading.Thread.Sleep(5000);
                            sysFan = int.Parse(snmp.getSNMPValue(ip, SYSTEM_FAN, community));
                        }

                    }
                    // Like the power status, only 1 is healthy. 2 and any other value, including
                    // an unreplaced -1, mark the system fan Critical.
                    switch (sysFan)
                    {
                        case 1:
                            oldMessage.AppendLine("--OK: System Fan Status is Normal, all internal fans are OK");
                            sysInfoItem.addValue("fanSysInfoStr", "Normal, all internal fans are OK");
                            sysInfoItem.addValue("fanSysInfoState", ResultState.Ok);
                            break;
                        case 2:
                            oldMessage.AppendLine("--Error: System Fan Status is Failed, One of the internal fans has failed!");
                            sysInfoItem.addValue("fanSysInfoStr", "Failed, One of the internal fans has failed");
                            sysInfoItem.addValue("fanSysInfoState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            critical = true;
                            break;
                        default:
                            oldMessage.AppendLine("--Error: System Fan Status is Unknown!");
                            sysInfoItem.addValue("fanSysInfoStr", "Unknown");
                            sysInfoItem.addValue("fanSysInfoState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            critical = true;
                            break;
                    }

                    //.iso.org.dod.internet.private.enterprises.synology.synologyMIB.synologyObjects.synologySystem.cpuFanStatus.0
                    int cpuFan = -1;
                    if (isV3)
                    {
                        try
                        {
                            cpuFan = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, CPU_FAN, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                        catch (Exception cpuex)
                        {
                            System.Threading.Thread.Sleep(5000);
                            cpuFan = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, CPU_FAN, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                    }
                    else
                    {
                        try
                        {
                            cpuFan = int.Parse(snmp.getSNMPValue(ip, CPU_FAN, community));
                        }
                        catch (Exception cpuex)
                        {
                            System.Threading.Thread.Sleep(5000);
                            cpuFan = int.Parse(snmp.getSNMPValue(ip, CPU_FAN, community));
                        }
                    }

                    switch (cpuFan)
                    {
                        case 1:
                            oldMessage.AppendLine("--OK: CPU Fan Status is Normal, all cpu fans are OK");
                            sysInfoItem.addValue("fanCPUInfoStr", "Normal, all cpu fans are OK");
                            sysInfoItem.addValue("fanCPUInfoState", ResultState.Ok);
                            break;
                        case 2:
                            oldMessage.AppendLine("--Error: CPU Fan Status is Failed, One of the cpu fans has failed!");
                            sysInfoItem.addValue("fanCPUInfoStr", "Failed, One of the cpu fans has failed");
                            sysInfoItem.addValue("fanCPUInfoState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            critical = true;
                            break;
                        default:
                            oldMessage.AppendLine("--Error: CPU Fan Status is Unknown!");
                            sysInfoItem.addValue("fanCPUInfoStr", "Unknown");
                            sysInfoItem.addValue("fanCPUInfoState", ResultState.Critical);
                            result.State = ResultState.Critical;
                            critical = true;
                            break;
                    }

                    //.iso.org.dod.internet.private.enterprises.synology.synologyMIB.synologyObjects.upgradeAvailable.0
                    //OID: 1.3.6.1.4.1.6574.1.5.4
                    int upgrAvail = -1;
                    if (isV3)
                    {
                        try
                        {
                            upgrAvail = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, UPGRADE_AVAILABLE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                        catch (Exception upex)
                        {
                            System.Threading.Thread.Sleep(5000);
                            upgrAvail = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, UPGRADE_AVAILABLE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));

                        }
                    }
                    else
                    {
                        try
                        {
                            upgrAvail = int.Parse(snmp.getSNMPValue(ip, UPGRADE_AVAILABLE, community));
                        }
                        catch (Exception upex)
                        {
                            System.Threading.Thread.Sleep(5000);
                            upgrAvail = int.Parse(snmp.getSNMPValue(ip, UPGRADE_AVAILABLE, community));

                        }

                    }
                    try
                    {
                        // The upgrade status is graded only when alertUpgrade is set. 1
                        // (available) and 4 (check failed) both raise Critical. 5 and every other
                        // value are reported as no upgrade. The result goes into its own "updates"
                        // value and does not touch the sysInfo overallState.
                        if (upgrAvail != -1 & alertUpgrade)
                        {
                            ResultValue upgrOID = null;
                            switch (upgrAvail)
                            {
                                case 1:
                                    upgrOID = new ResultValue(ResultState.Critical);
                                    oldMessage.AppendLine("--ERROR: Upgrade is available");
                                    upgrOID.addValue("upgrAvail", "1");
                                    upgrOID.addValue("upgrAvailState", ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    break;

                                case 4:
                                    upgrOID = new ResultValue(ResultState.Critical);
                                    oldMessage.AppendLine("--Error: Upgrade check failed!");
                                    upgrOID.addValue("upgrErr", "1");
                                    upgrOID.addValue("upgrAvailState", ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    break;
                                case 5:
                                default:
                                    //no upgrade avail or undefined result - there is nothing to be fixed/done
                                    upgrOID = new ResultValue(ResultState.Ok);
                                    oldMessage.AppendLine("--OK: No upgrade available");
                                    break;
                            }
                            result.addValue("updates", upgrOID);
                        }
                    }
                    catch (Exception upgrex)
                    {
                        log4.Debug("Error in checking update information", upgrex);
                        //No action -> nothing to do when the upgradeAvailable status is erroneous
                    }


                    //if critical had been true set overall state to critical else to ok
                    if (critical)
                    {
                        // sysInfo is added only after all system scalars have written into it, so
                        // it carries every state key plus this summary in one value.
                        sysInfoItem.addValue("overallState", ResultState.Critical);
                    }
                    else
                    {
                        sysInfoItem.addValue("overallState", ResultState.Ok);
                    }
                    result.addValue("sysInfo", sysInfoItem);

                    oldMessage.AppendLine();
                    oldMessage.AppendLine("RAID Overview");
                    oldMessage.AppendLine("------------------------------------");
                    //RAID Status
                    //Code -status:
                    //Normal 1	
                    //Repairing 2
                    //Migrating 3
                    //Expanding 4
                    //Deleting 5
                    //creating 6
                    //raidSyncing 7
                    //raidParityChecking 8
                    //raidAssembling 9
                    //canceling 10
                    //degrade 11
                    //crashed 12
                    //dataScrubbing 13
                    //raidDeploying 14
                    //raid2SBEScrubbing 15
                    //raidUnmounting 16

                    //SYNOLOGY-MIB::raidName.0 = STRING: "Cache Device 1"

                    //.iso.org.dod.internet.private.enterprises.synology.synologyMIB.synologyObjects.synologyRaid.raidTable.raidEntry.

                    //SYNOLOGY-MIB::raidStatus.0 = INTEGER: 1

                    //header to detect a healthy system, no CRITICALS in healthy state
                    Variable[,] raidResult = null;
                    // Columns 1 to 5 are walked. This call is not inside a local try, so if the
                    // walk throws or returns no array, the exception reaches the outer catch and
                    // no RAID, disk or later data is reported.
                    if (isV3)
                    {
                        raidResult = snmp.getSNMPTableViaWalkVersion3(ipfromHostname, RAID_TABLE, community, 1, 5, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                    }
                    else
                    {
                        raidResult = snmp.getSnmpTableViaWalk(ipfromHostname, RAID_TABLE, community, 1, 5);
                    }
                    List<ResultValue> raidList = new List<ResultValue>();
                    int succRaidCounter = 0;
                    // Rows are counted along the first dimension. A row whose name cell cannot be
                    // read is skipped. An unparsable status is not caught here and ends collection
                    // through the outer catch.
                    int snmpRaidCount = raidResult.GetLength(0);
                    for (int i = 0; i < snmpRaidCount; i++)
                    {
                        string name = string.Empty;
                        try
                        {
                            name = raidResult[i, RAID_NAME - 1].Data.ToString();
                        }
                        catch (Exception dnex) { continue; }
                        int state = int.Parse(raidResult[i, RAID_STATUS - 1].Data.ToString());
                        ResultValue raidVal = null;
                        // Normal and every state not listed below, such as repairing or syncing,
                        // count as successful. Only degraded (11) and crashed (12) are left out of
                        // the success count and raise Critical.
                        switch (state)
                        {
                            case 1:
                                oldMessage.AppendLine("--OK: RAID " + name + " status is Normal, raid is OK");
                                raidVal = new ResultValue(ResultState.Ok);
                                raidVal.addValue("stateStr", "Normal, raid is OK");
                                succRaidCounter++;
                                break;

                            case 11:
                                result.State = ResultState.Critical;
                                oldMessage.AppendLine("--Error: RAID " + name + " status is Degraded, a tolerable failure occured at one of the disks!");
                                raidVal = new ResultValue(ResultState.Critical);
                                raidVal.addValue("stateStr", "Degraded, a tolerable failure occured at one of the disks");

                                break;
                            case 12:
                                result.State = ResultState.Critical;
                                raidVal = new ResultValue(ResultState.Critical);
                                oldMessage.AppendLine("--Error: RAID " + name + " status is Crashed, the Raid has crashed and is just used for read-only operations!");
                                raidVal.addValue("stateStr", "Crashed, the Raid has crashed and is just used for read-only operations");

                                break;

                            default:
                                oldMessage.AppendLine("--INFO: RAID " + name + " status isOther, a temporary status (like repairing, migrating, syncing) has occured. This is not status related");
                                log4.Debug("Unknown state, current state is: " + state);
                                raidVal = new ResultValue(ResultState.Neutral);
                                raidVal.addValue("stateStr", "Other, a temporary status (like repairing, migrating, syncing) has occured. This is not status related");
                                succRaidCounter++;
                                break;

                        }
                        raidVal.addValue("name", name);
                        raidList.Add(raidVal);
                    }

                    //process results...
                    if (raidList.Count > 0)
                    {
                        ResultValue raidOVVal = null;
                        // Example: three arrays with one degraded give succRaidCounter 2 against a
                        // list of 3, so the RAID overview is Critical. When every array is normal
                        // or in a transitional state, the counts match and the overview is Ok.
                        if (succRaidCounter != raidList.Count)
                        {
                            result.State = ResultState.Critical;
                            raidOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            raidOVVal = new ResultValue(ResultState.Ok);
                        }

                        raidOVVal.addValue("succCnt", succRaidCounter);
                        raidList.ForEach(item => raidOVVal.addValue("items", item));

                        result.addValue("raidInfo", raidOVVal);
                    }
                    else
                    {
                        // An empty list, whether the walk returned no rows or every row was
                        // skipped, is itself Critical and is reported as "noRaidInfo" instead of
                        // "raidInfo".
                        result.State = ResultState.Critical;
                        ResultValue raidOVVal = new ResultValue(ResultState.Critical);
                        result.addValue("noRaidInfo", raidOVVal);
                    }

                    //********************************
                    //disk status and system temp

                    // sys. diskEntry  DISK_COL 13 - 1.3.6.1.4.1.6574.2.1
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Disk Overview");
                    oldMessage.AppendLine("------------------------------------");
                    // minVersion decides how many disk columns to walk: up to column 6 before 7.0,
                    // up to 12 on 7.0 for the extra counters, and up to DISK_HEALTH (13) on 7.1 or
                    // later. The same two Version values gate the counter and health checks inside
                    // the loop, so the walk covers every column those checks read.
                    Version dsm7 = new Version("7.0.0");
                    Version dsm71yr19 = new Version("7.1.0");
                    Variable[,] diskResult = null;
                    if (minVersion >= dsm7)
                    {
                        if (minVersion >= dsm71yr19)
                        {
                            //7.1 year of the future, with predictive disk failures we have more details per disk via sys.diskEntry.smarTestLogDataset
                            if (isV3)
                            {
                                diskResult = snmp.getSNMPTableViaWalkVersion3(ipfromHostname, DISK_TABLE, community, 1, DISK_HEALTH, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                diskResult = snmp.getSnmpTableViaWalk(ipfromHostname, DISK_TABLE, community, 1, DISK_HEALTH);
                            }
                        }
                        else
                        {
                            //7.0 we have more details per disk sys.diskEntry.smarTestLogDataset
                            if (isV3)
                            {
                                diskResult = snmp.getSNMPTableViaWalkVersion3(ipfromHostname, DISK_TABLE, community, 1, 12, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                diskResult = snmp.getSnmpTableViaWalk(ipfromHostname, DISK_TABLE, community, 1, 12);
                            }
                        }
                    }
                    else
                    {
                        //use max 6

                        if (isV3)
                        {
                            diskResult = snmp.getSNMPTableViaWalkVersion3(ipfromHostname, DISK_TABLE, community, 1, 6, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        }
                        else
                        {
                            diskResult = snmp.getSnmpTableViaWalk(ipfromHostname, DISK_TABLE, community, 1, 6);
                        }

                    }

                    int snmpDiskCount = diskResult.GetLength(0);
                    log4.Debug("Table length: " + snmpDiskCount);
                    List<ResultValue> diskList = new List<ResultValue>();

                    // Counts listed disks whose error flag stayed false. Disks on the ignore list
                    // and skipped rows are counted neither here nor in diskList.
                    int succCounter = 0; //remember; we are interested on how many will contain something

                    //get all syn values 
                    for (int i = 0; i < snmpDiskCount; i++)
                    {
                        string name = "noName_" + i;
                        string model = "noModell_" + i;

                        int state = -1;
                        int temp = -1;
                        try
                        {
                            // A missing name or model cell makes the disk disappear from the
                            // report because of the continue below; a missing status or
                            // temperature keeps the disk with its default value.
                            name = diskResult[i, DISK_ID - 1].Data.ToString();
                            model = diskResult[i, DISK_MODEL - 1].Data.ToString().Trim();
                        }
                        catch (Exception dnex) { continue; }
                        try
                        {
                            state = int.Parse(diskResult[i, DISK_STATUS - 1].Data.ToString());
                        }
                        catch { }
                        try
                        {
                            temp = int.Parse(diskResult[i, DISK_TEMP - 1].Data.ToString());
                        }
                        catch { }

                        // The temperature as text, set to "N\A" when the read failed. The else
                        // branch below parses it back into an int for grading.
                        String tempText = String.Format("{0}", temp);

                        //skip if name or model does not apply to check
                        if (ignoredDisks.Contains(name + "," + model))
                        {
                            // Ignore entries must equal the "id,model" string exactly, with the
                            // model already trimmed and case kept. This is the key format
                            // getDisksFromSynology returns, so entries taken from that list match.
                            // Ignored disks are left out of both the report and the overview
                            // counts.
                            continue;
                        }
                        else
                        {


                            //state none-DiskModule detected !true - because device exits in table - so the disk needs to be there
                            //hrStorageDescr alternative .1.3.6.1.2.1.25.3.2.1.3 - true but we have the descr in another oid

                            //disk state; 1 is normal and all other ares are a degradation in disk health
                            ResultValue diskVal = null;

                            //fail indicators
                            bool skip = false;
                            bool error = false;
                            // States 1 to 5 are known; any other state, including a missing
                            // one, marks the disk as unknown and critical.
                            switch (state)
                            {
                                case 1:
                                    oldMessage.AppendLine("--OK: DISK " + name + " (" + model + ") status is Normal, hard disk is OK");
                                    diskVal = new ResultValue(ResultState.Ok);
                                    diskVal.addValue("stateStr", "Normal, hard disk is OK");
                                    diskVal.addValue("diskState", ResultState.Ok);
                                    break;
                                case 2:

                                    oldMessage.AppendLine("--INFO: DISK " + name + " (" + model + ") status is Initialized, The hard disk has a system partition but no data on it!");
                                    diskVal = new ResultValue(ResultState.Neutral);
                                    diskVal.addValue("diskState", ResultState.Ok);
                                    diskVal.addValue("stateStr", "Initialized, The hard disk has a system partition but no data on it");
                                    break;
                                case 3:

                                    oldMessage.AppendLine("--INFO: DISK " + name + " (" + model + ") status is Not Initialized, The hard disk has no system on its system partition!");
                                    diskVal = new ResultValue(ResultState.Neutral);
                                    diskVal.addValue("diskState", ResultState.Ok);
                                    diskVal.addValue("stateStr", "Not Initialized, The hard disk has no system on its system partition");
                                    break;
                                case 4:
                                    result.State = ResultState.Critical;
                                    oldMessage.AppendLine("--Error: DISK " + name + " (" + model + ") status is System partition failed, The system partition of the hard disk is damaged!");
                                    diskVal = new ResultValue(ResultState.Critical);
                                    diskVal.addValue("stateStr", "System partition failed, The system partition of the hard disk is damaged");
                                    diskVal.addValue("diskState", ResultState.Critical);
                                    error = true;
                                    break;
                                case 5:
                                    result.State = ResultState.Critical;

                                    oldMessage.AppendLine("--Error: DISK " + name + " (" + model + ") status is Crashed, The disk is damaged!");
                                    diskVal = new ResultValue(ResultState.Critical);
                                    diskVal.addValue("diskState", ResultState.Critical);
                                    diskVal.addValue("stateStr", "Crashed, The disk is damaged");

                                    error = true;
                                    break;
                                default:
                                    result.State = ResultState.Critical;
                                    oldMessage.AppendLine("--Error: DISK " + name + " (" + model + ") status is Unknown!");
                                    diskVal = new ResultValue(ResultState.Critical);
                                    diskVal.addValue("diskState", ResultState.Critical);
                                    diskVal.addValue("stateStr", "Unknown");
                                    error = true;
                                    break;
                            }

                            // Stored as "id,model", the same text the ignore list is matched
                            // against.
                            diskVal.addValue("name", name + "," + model);

                            //check temp
                            if (temp == -1)
                            {
                                // A missing temperature only marks the disk neutral. It also skips
                                // everything in the else branch below: the temperature
                                // measurement, the DSM 7 counters and the health status are not
                                // checked for that disk.
                                tempText = "N\\A";
                                oldMessage.AppendLine("--INFO: Temperature: N\\A");
                                diskVal.addValue("diskTempState", ResultState.Neutral);
                                diskVal.addValue("noTemp", 1);
                                diskVal.addValue("temp", tempText);

                            }
                            else
                            {
                                // Grading follows the system temperature rule without the overheat
                                // indicator. A negative maxTempDisk only reports; otherwise the
                                // disk must be strictly cooler. Example: maxTempDisk 50 fails a
                                // disk at 50 °C and passes one at 49 °C.
                                int tmpDisk = int.Parse(tempText);

                                if (maxTempDisk < 0)
                                {
                                    oldMessage.AppendLine("--INFO: Temperature: " + tmpDisk + "°C");
                                    diskVal.addValue("diskTempState", ResultState.Neutral);

                                }
                                else
                                {
                                    if (maxTempDisk > tmpDisk)
                                    {
                                        oldMessage.AppendLine("--OK: Temperature: " + tmpDisk + "°C");
                                        diskVal.addValue("diskTempState", ResultState.Ok);
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("--Error: Temperature: " + tmpDisk + "°C");
                                        diskVal.addValue("diskTempState", ResultState.Critical);
                                        result.State = ResultState.Critical;
                                        error = true;
                                    }
                                }

                                //add as MetricValues
                                log4.Debug("----TEMp DISK" + tempText + " diskTemp " + temp);
                                oldMessage.AppendLine("--Temperature:" + tempText + " C");
                                diskVal.addValue("temp", tempText);
                                // The measurement key joins id and model with no space before the
                                // bracket. Example: id "Disk 1" and model "ModelA" give "DISK Disk
                                // 1(ModelA)".
                                result.MeasurementValues.setValue("DISK " + name + "(" + model + ")", temp);


                                if (minVersion >= dsm7)
                                {
                                    // All four counters are parsed before anything is stored. A
                                    // missing or unparsable cell therefore drops all of them, and
                                    // the catch only logs. States already recorded for this disk,
                                    // and its error flag, stay as they were.
                                    try
                                    {
                                        //additional OIDs for DSM 7
                                        int retryCnt = int.Parse(diskResult[i, DISK_CONN_RETRY - 1].Data.ToString());
                                        int badSecCnt = int.Parse(diskResult[i, DISK_BAD_SEC - 1].Data.ToString());
                                        int identFailCnt = int.Parse(diskResult[i, DISK_IDENT_FAIL - 1].Data.ToString());
                                        int remLife = int.Parse(diskResult[i, DISK_REM_LIFE - 1].Data.ToString());

                                        // The connection retry count is stored for display only
                                        // and is never compared with a threshold.
                                        diskVal.addValue("retryCnt", retryCnt);
                                        // -1 makes the identified-error count information only.
                                        // Any other value is a strict upper limit: with 0, a disk
                                        // with one identified error is Critical; with 5, a count
                                        // of 5 still passes.
                                        if (maxDetectedErrors == -1)
                                        {//neutral
                                            diskVal.addValue("idntFailCntState", ResultState.Neutral);
                                            oldMessage.AppendLine("--INFO: Identified Error count is " + identFailCnt);
                                        }
                                        else
                                        {
                                            if (identFailCnt > maxDetectedErrors)
                                            {
                                                diskVal.addValue("idntFailCntState", ResultState.Critical);
                                                result.State = ResultState.Critical;
                                                error = true;
                                                oldMessage.AppendLine("--ERROR: Identified Error count is " + identFailCnt);
                                            }
                                            else
                                            {
                                                diskVal.addValue("idntFailCntState", ResultState.Ok);
                                                oldMessage.AppendLine("--OK: Identified Error count is " + identFailCnt);
                                            }
                                        }
                                        diskVal.addValue("idntFailCnt", identFailCnt);


                                        // A plain greater-than with no off value. Example:
                                        // maxBadSecs 10 passes a disk with 10 bad sectors and
                                        // fails one with 11.
                                        if (badSecCnt > maxBadSecs)
                                        {
                                            result.State = ResultState.Critical;
                                            error = true;
                                            oldMessage.AppendLine("--ERROR: Bad disk sector count is " + badSecCnt);
                                            diskVal.addValue("badSectState", ResultState.Critical);
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("--OK: Bad disk sector count is " + badSecCnt);
                                            diskVal.addValue("badSectState", ResultState.Ok);
                                        }
                                        diskVal.addValue("badSect", badSecCnt);

                                        // -1 means the device gives no remaining life, which is
                                        // reported as N/A and neutral. Otherwise the value must
                                        // not drop below minRemLife: with 20, a remaining life of
                                        // 15 % is Critical and 20 % is OK.
                                        if (remLife == -1)
                                        {
                                            oldMessage.AppendLine("--INFO: Remaining life is N/A ");
                                            diskVal.addValue("remLifeState", ResultState.Neutral);
                                        }
                                        else
                                        {
                                            if (remLife < minRemLife)
                                            {
                                                error = true;
                                                result.State = ResultState.Critical;
                                                oldMessage.AppendLine("--ERROR: Remaining life is " + remLife + "%");
                                                diskVal.addValue("remLifeState", ResultState.Critical);
                                            }
                                            else
                                            {
                                                oldMessage.AppendLine("--OK: Remaining life is " + remLife + "%");
                                                diskVal.addValue("remLifeState", ResultState.Ok);
                                            }
                                            diskVal.addValue("remLife", remLife);
                                        }
                                    }
                                    catch (Exception exsnmp)
                                    {
                                        log4.Debug("DSM 7.x snmp disk features failed", exsnmp);
                                    }

                                }
                                //only the most recent firmware versions world supply this counter
                                if (minVersion >= dsm71yr19)
                                {

                                    // Parsed outside any try, so an unreadable health cell reaches
                                    // the outer catch and ends collection. This also happens for a
                                    // virtual model, because its value is overridden only after
                                    // parsing.
                                    int smartStatus = int.Parse(diskResult[i, DISK_HEALTH - 1].Data.ToString());

                                    if (isVirtualModel)
                                    {//hack but every operation takes up to 10 s to be answered
                                        smartStatus = 99;
                                    }

                                    // 1 is healthy and 99 is neutral. 2, 3, 4 and any other value
                                    // are Critical unless isVirtualDSM is set; in that case the
                                    // state is neutral, but the report line still reads ERROR.
                                    switch (smartStatus)
                                    {
                                        case 1:
                                            oldMessage.AppendLine("--OK: Health status is Normal");
                                            diskVal.addValue("healtheStateStr", "Normal");
                                            diskVal.addValue("healtheState", ResultState.Ok);
                                            break;
                                        case 2:// warning
                                            oldMessage.AppendLine("--ERROR: Health status is Warning");
                                            // isVirtualDSM is reset at the start of each check and
                                            // set only when the model is VirtualDSM; these health
                                            // states are then treated as neutral.
                                            if (isVirtualDSM)
                                            {
                                                diskVal.addValue("healtheState", ResultState.Neutral);
                                            }
                                            else
                                            {
                                                error = true;
                                                result.State = ResultState.Critical;
                                                diskVal.addValue("healtheState", ResultState.Critical);
                                            }
                                            diskVal.addValue("healtheStateStr", "Warning");
                                            break;
                                        case 3:// critical            
                                            oldMessage.AppendLine("--ERROR: Health status is Critical");
                                            if (isVirtualDSM)
                                            {
                                                diskVal.addValue("healtheState", ResultState.Neutral);
                                            }
                                            else
                                            {
                                                error = true;
                                                result.State = ResultState.Critical;
                                                diskVal.addValue("healtheState", ResultState.Critical);
                                            }
                                            diskVal.addValue("healtheStateStr", "Critical");
                                            break;
                                        case 4: // failing            
                                            oldMessage.AppendLine("--ERROR: Health status is Failing");
                                            if (isVirtualDSM)
                                            {
                                                diskVal.addValue("healtheState", ResultState.Neutral);
                                            }
                                            else
                                            {
                                                error = true;
                                                result.State = ResultState.Critical;
                                                diskVal.addValue("healtheState", ResultState.Critical);
                                            }
                                            diskVal.addValue("healtheStateStr", "Failing");
                                            break;
                                        case 99: // unknown - sounds like healthy
                                            oldMessage.AppendLine("--OK: Health status is Unknown");
                                            diskVal.addValue("healtheStateStr", "Unknown");
                                            diskVal.addValue("healtheState", ResultState.Neutral);
                                            break;
                                        default:// any value out of specs
                                            oldMessage.AppendLine("--ERROR: Health status is Unknown");
                                            if (isVirtualDSM)
                                            {
                                                diskVal.addValue("healtheState", ResultState.Neutral);
                                            }
                                            else
                                            {
                                                error = true;
                                                result.State = ResultState.Critical;
                                                diskVal.addValue("healtheState", ResultState.Critical);
                                            }
                                            diskVal.addValue("healtheStateStr", "Unknown");
                                            break;
                                    }
                                }
                                else
                                {
                                    //0% healt state, newer devices support these two but don't show the percentage
                                    if (minVersion >= dsm7)
                                    {
                                        // On DSM 7.0 below 7.1 the health state is recorded as
                                        // neutral with no status text. Before 7.0 no health entry
                                        // is added at all.
                                        diskVal.addValue("healtheState", ResultState.Neutral);
                                    }
                                }
                            }

                            // Any failed check on a disk makes it Critical here and leaves it out
                            // of succCounter: state, temperature, counters or health.
                            if (skip)
                            {
                                //excluded but for agent health
                                diskVal.addValue("summaryState", ResultState.Neutral);
                                succCounter++;
                            }
                            else if (!error)
                            {
                                //fine
                                diskVal.addValue("summaryState", ResultState.Ok);
                                succCounter++;
                            }
                            else
                            {
                                //error
                                diskVal.addValue("summaryState", ResultState.Critical);
                            }

                            diskList.Add(diskVal);
                        }

                    }

                    // Example: four listed disks with one Critical give succCounter 3 against 4,
                    // so the disk overview is Critical. An empty list, after ignores and skipped
                    // rows, is Critical on its own as "noDiskList".
                    if (diskList.Count > 0)
                    {
                        ResultValue diskOVVal = null;
                        if (succCounter != diskList.Count)
                        {
                            //not all disks had been in a healthy state
                            result.State = ResultState.Critical;
                            diskOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            //all disks where healthy
                            diskOVVal = new ResultValue(ResultState.Ok);

                        }

                        diskOVVal.addValue("succCnt", succCounter);
                        diskList.ForEach(item => diskOVVal.addValue("items", item));

                        //hack - as long dsm7 is a beta, we use a new resultname 
                        if (minVersion >= dsm7)
                        {
                            // Consumers must look under "diskListNew" for DSM 7.0 and later and
                            // under "diskList" before that. Each check writes only one of the two.
                            result.addValue("diskListNew", diskOVVal);
                        }
                        else
                        {
                            result.addValue("diskList", diskOVVal);
                        }
                    }
                    else
                    {
                        result.State = ResultState.Critical;
                        ResultValue diskOVVal = new ResultValue(ResultState.Critical);
                        result.addValue("noDiskList", diskOVVal);
                    }

                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Disk Capacities");
                    oldMessage.AppendLine("------------------------------------");

                    try
                    {
                        // Volume ignore entries are compared with the exact hrStorageDescr text,
                        // which is also the key getVolFromSynology returns. Rows whose description
                        // cannot be read become "N/A" and are never ignored.
                        List<string> ignoreVolumesList = getIgnoredDiskList(ignoreVolRaw);

                        Variable[,] storageResult = null;
                        if (isV3)
                        {
                            storageResult = snmp.getSNMPTableViaWalkVersion3(ipfromHostname, DISK_STORAGE, community, 1, 7, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        }
                        else
                        {
                            storageResult = snmp.getSnmpTableViaWalk(ipfromHostname, DISK_STORAGE, community, 1, 7);
                        }
                        // The disk row counter is reused for the storage rows. The disk loop has
                        // already finished, so nothing else depends on its old value.
                        snmpDiskCount = storageResult.GetLength(0);

                        List<ResultValue> volCapList = new List<ResultValue>();
                        int succVolCapCount = 0;
                        for (int i = 0; i < snmpDiskCount; i++)
                        {
                            string vol = string.Empty;
                            string descr = string.Empty;
                            string size = string.Empty;
                            string used = string.Empty;
                            // 1024 is kept as the bytes-per-unit when the allocation-unit cell is
                            // missing or not an integer, so sizes are still computed, though on an
                            // assumed unit.
                            int sizePerBlock = 1024;
                            try
                            {
                                vol = storageResult[i, DISK_DESCR - 1].Data.ToString();
                            }
                            catch
                            {
                                vol = "N/A";
                            }

                            if (!vol.Equals("N/A") && ignoreVolumesList.Contains(vol))
                            {
                                //do nothing
                            }
                            else
                            {
                                try
                                {
                                    try
                                    {//this oids have block sizes with sometimes incorrect values ... really strange - so we skipt it
                                        descr = storageResult[i, DISK_ALLOCATION_UNIT - 1].Data.ToString();
                                        sizePerBlock = int.Parse(descr);
                                    }
                                    catch { }
                                    // At this point descr holds hrStorageSize and size holds
                                    // hrStorageUsed, both still in allocation units. If either
                                    // cell cannot be read, the row is skipped entirely.
                                    descr = storageResult[i, DISK_SIZE - 1].Data.ToString().Trim();
                                    size = storageResult[i, DISK_USED - 1].Data.ToString().Trim();

                                }
                                catch { continue; }

                                // Example: 2,621,440 units of 4096 bytes give sizeint
                                // 10,737,418,240 bytes. 655,360 used units give usedint
                                // 2,684,354,560, leaving 8,053,063,680 free. If parsing fails,
                                // sizeint stays -1 and the other two stay 0, and the percentages
                                // below are computed from those defaults.
                                Int64 sizeint = -1;
                                Int64 usedint = 0;
                                Int64 freeint = 0;
                                try
                                {
                                    sizeint = Int64.Parse(descr) * sizePerBlock;
                                    usedint = Int64.Parse(size) * sizePerBlock;
                                    freeint = sizeint - usedint;
                                }
                                catch (Exception ex)
                                {
                                    log4.Debug("Parsing of capacities not possible for drive " + vol, ex);
                                }

                                // Continuing the example: percFree is 75.0 and percUsed 25.0. The
                                // GB figures divide by 1024 three times, giving 10.0, 2.5 and 7.5.
                                // Every figure is rounded to one decimal.
                                double percFree = Math.Round((((double)freeint / (double)sizeint) * 100), 1);
                                double percUsed = Math.Round((((double)usedint / (double)sizeint) * 100), 1);
                                string status = string.Empty;

                                double sizeIntGB = Math.Round(sizeint / 1024d / 1024d / 1024d, 1);
                                double usedIntGB = Math.Round(usedint / 1024d / 1024d / 1024d, 1);
                                double freeIntGB = Math.Round(freeint / 1024d / 1024d / 1024d, 1);

                                // Only storage rows whose description contains "/volume" are
                                // graded, measured and listed. All other rows pass through the
                                // loop without output.
                                if (vol.Contains("/volume"))
                                {

                                    ResultValue volCap = null;
                                    if (diskThreshold >= 0)
                                    {
                                        // diskThreshold is a minimum free percentage. With 80, the
                                        // 75.0 % example is Critical; with 70 it is OK. A negative
                                        // threshold only reports, and those volumes still count as
                                        // successful.
                                        if (diskThreshold > percFree)
                                        {
                                            volCap = new ResultValue(ResultState.Critical);
                                            result.State = ResultState.Critical;
                                            status = "--ERROR: ";
                                            volCap.addValue("diskDescr", vol);
                                            volCap.addValue("diskSize", sizeIntGB);
                                            volCap.addValue("diskUsed", usedIntGB);
                                            volCap.addValue("diskFree", freeIntGB);
                                            volCap.addValue("diskFreePerc", percFree);
                                            volCap.addValue("diskUsePerc", percUsed);
                                        }
                                        else
                                        {
                                            volCap = new ResultValue(ResultState.Ok);
                                            volCap.addValue("diskDescr", vol);
                                            volCap.addValue("diskSize", sizeIntGB);
                                            volCap.addValue("diskUsed", usedIntGB);
                                            volCap.addValue("diskFree", freeIntGB);
                                            volCap.addValue("diskFreePerc", percFree);
                                            volCap.addValue("diskUsePerc", percUsed);
                                            status = "--OK: ";
                                            succVolCapCount++;
                                        }
                                    }
                                    else
                                    {
                                        volCap = new ResultValue(ResultState.Neutral);
                                        volCap.addValue("diskDescr", vol);
                                        volCap.addValue("diskSize", sizeIntGB);
                                        volCap.addValue("diskUsed", usedIntGB);
                                        volCap.addValue("diskFree", freeIntGB);
                                        volCap.addValue("diskFreePerc", percFree);
                                        volCap.addValue("diskUsePerc", percUsed);
                                        status = "--INFO: ";
                                        succVolCapCount++;
                                    }
                                    // The measurement key is the description followed directly by
                                    // "Free Space %", so "/volume1" gives "/volume1Free Space %".
                                    result.MeasurementValues.setValue(vol + "Free Space %", percFree);
                                    volCapList.Add(volCap);
                                    oldMessage.AppendLine(status + "Disk \"" + vol + "\": " + percFree + "% left (" + usedIntGB + " from " + sizeIntGB + " GB in use)");
                                }
                            }
                        }

                        //process results...
                        if (volCapList.Count > 0)
                        {
                            ResultValue volCapOVVal = null;
                            // With no graded volumes, no diskCap value is added at all, and the
                            // state is not changed. If any volume is below its threshold, the
                            // counts differ and the overview is Critical.
                            if (succVolCapCount != volCapList.Count)
                            {
                                result.State = ResultState.Critical;
                                volCapOVVal = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                volCapOVVal = new ResultValue(ResultState.Ok);
                            }

                            volCapOVVal.addValue("succCnt", succVolCapCount);
                            volCapList.ForEach(item => volCapOVVal.addValue("items", item));

                            result.addValue("diskCap", volCapOVVal);
                        }

                    }
                    catch 
                    {
                        // Any exception in the capacity block ends it with a neutral "diskCapNA"
                        // and no state change. Volumes already handled keep their measurements and
                        // any Critical state, but their list is never added.
                        ResultValue raidOVVal = new ResultValue(ResultState.Neutral);
                        result.addValue("diskCapNA", raidOVVal);
                        oldMessage.AppendLine("INFO: No capacities available. ");
                    }

                    log4.Debug("Check smart: " + checkSMART.ToString());
                    //only if smart data is requested
                    if (checkSMART)
                    {
                        // smartFound and smartCounter are declared outside the try so that the
                        // catch can tell a table that was never readable from one that failed
                        // partway through.
                        bool smartFound = false;
                        int smartCounter = 0;
                        try
                        {
                            //OID syno smart entry = 1.3.6.1.4.1.6574.5.1.1 
                            Variable[,] smartResult = null;
                            if (isV3)
                            {
                                smartResult = snmp.getSNMPTableViaWalkVersion3(ipfromHostname, SMART_TABLE, community, 1, 9, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                // For v2c the SMART table is read with getSNMPTable instead of a
                                // column-bounded walk. The loop still reads column c at index c -
                                // 1 either way.
                                smartResult = snmp.getSNMPTable(ipfromHostname, SMART_TABLE, community);
                            }

                            int smartLength = smartResult.GetLength(0);
                            int smartWidth = smartResult.GetLength(1);
                            log4.Debug("SMART LENGTH, " + smartLength + "|" + smartWidth);

                            if (smartLength > 0)
                            {
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("SMART Overview");
                                oldMessage.AppendLine("----------------------------------------");
                                smartCounter = 0;
                                for (int i = 0; i < smartLength; i++)
                                {
                                    string dev = smartResult[i, SMART_DEV - 1].Data.ToString();
                                    string name = smartResult[i, SMART_NAME - 1].Data.ToString();
                                    string state = smartResult[i, SMART_STATUS - 1].Data.ToString();

                                    log4.Debug("SMART dev: " + dev + " name: " + name + " status: " + state);

                                    // A row is bad unless its status is exactly "OK", or it is
                                    // "In_the_past" while ignoreInThePast is set. Each bad row
                                    // adds its own "badSmartAtt" value under the same key, one per
                                    // attribute.
                                    if (state != "OK" && !(state == "In_the_past" & ignoreInThePast))
                                    {
                                        ResultValue smartOVVal = new ResultValue(ResultState.Critical);
                                        smartOVVal.addValue("dev", dev);
                                        smartOVVal.addValue("name", name);
                                        smartOVVal.addValue("stateStr", state);

                                        result.State = ResultState.Critical;

                                        oldMessage.AppendLine("---ERROR: " + dev + " , Attribute " + name + " in state " + state);

                                        result.addValue("badSmartAtt", smartOVVal);
                                        smartCounter++;
                                    }
                                    // Set once any row has been read, good or bad, so that a later
                                    // exception is treated as a partial table rather than missing
                                    // SMART support.
                                    smartFound = true;
                                }

                                if (smartCounter == 0)
                                {
                                    oldMessage.AppendLine("---OK: No bad SMART values found!");
                                    result.addValue("noSmartErr", new ResultValue(ResultState.Ok));
                                }
                            }
                        }
                        catch (Exception roex)
                        {
                            // An exception before any row was read, including a failing table
                            // request, is Critical as "noSmartAvailErr". After at least one row,
                            // the rows read so far stand, and "noSmartErr" is added only if none
                            // of them was bad. A table with zero rows adds nothing.
                            if (!smartFound)
                            {
                                log4.Debug("SMART, not available", roex);
                                oldMessage.AppendLine("---ERROR: No SMART values found! Please disable SMART check in the agent settings!");
                                result.State = ResultState.Critical;
                                result.addValue("noSmartAvailErr", new ResultValue(ResultState.Critical));
                            }
                            else
                            {
                                log4.Debug("SMART available but inconsistence, stupid producer");
                                if (smartCounter == 0)
                                {
                                    oldMessage.AppendLine("---OK: No bad SMART values found!");
                                    result.addValue("noSmartErr", new ResultValue(ResultState.Ok));
                                }
                            }
                        }
                    }

                    //UPS
                    try
                    {
                        // Collects UPS-level failures (battery operation or low runtime) for the
                        // UPS overallState. result.State is raised at the same time as this flag.
                        bool ups_notok = false;
                        //gen ups info check

                        String model = "";
                        try
                        {
                            if (isV3)
                            {
                                model = snmp.getSNMPValueVersion3(ipfromHostname, UPS_MODEL, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                model = snmp.getSNMPValue(ip, UPS_MODEL, community);
                            }

                            // An empty model becomes the placeholder text "Unkown", which still
                            // lets the UPS section run. A failed read is only logged and leaves
                            // model empty, so the section is skipped.
                            if (string.IsNullOrEmpty(model))
                            {
                                model = "Unkown";
                            }
                        }
                        catch (Exception upsmda)
                        {
                            log4.Debug("SYN UPS, model error", upsmda);

                        }

                        // Devices without a UPS report the "NoSuchInstance" text here. In that
                        // case nothing is added and the state is not changed.
                        if (!string.IsNullOrEmpty(model) && model != "NoSuchInstance")
                        {
                            //ups support ok
                            oldMessage.AppendLine();
                            oldMessage.AppendLine("UPS Information");
                            oldMessage.AppendLine("-------------------------------------------");
                            ResultValue upsOVVal = new ResultValue(ResultState.Neutral);
                            oldMessage.AppendLine("---Model: " + model);
                            upsOVVal.addValue("model", model);


                            //SYNOLOGY-MIB::upsStatus.0 = STRING: OL - When the unit is on-line
                            //SYNOLOGY-MIB::upsStatus.0 = STRING: OB - When the unit is on battery power
                            String audit = "";
                            if (isV3)
                            {
                                audit = snmp.getSNMPValueVersion3(ipfromHostname, UPS_STATUS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                audit = snmp.getSNMPValue(ip, UPS_STATUS, community);
                            }

                            // A substring test: any status text containing "OL" counts as on-line.
                            // Every other text, including "OB" and empty text, is treated as on
                            // battery and raises Critical.
                            if (audit.Contains("OL"))
                            {
                                //when field is short it could be that the device remove char from  our snmp library because > to 256 chars
                                oldMessage.AppendLine("---OK: Status is On-line");
                                upsOVVal.addValue("upsState", ResultState.Ok);
                                upsOVVal.addValue("upsStateText", audit);
                                upsOVVal.addValue("upsStateStr", "On-line");


                            }
                            else
                            {
                                //OB and all not known settings and errors
                                oldMessage.AppendLine("---ERROR: Status is On-Battery");
                                upsOVVal.addValue("upsState", ResultState.Critical);
                                upsOVVal.addValue("upsStateText", audit);
                                log4.Debug("Batterystate Raw: " + audit);
                                result.State = ResultState.Critical;
                                upsOVVal.addValue("upsStateStr", "On-Battery");
                                ups_notok = true;
                            }

                            //How much time left
                            int timeRemaing = 0;
                            // Parsed outside a local try. A failure reaches the UPS catch and
                            // discards the whole upsInfo value, though a Critical state already
                            // set from the status stays.
                            if (isV3)
                            {
                                timeRemaing = int.Parse(snmp.getSNMPValueVersion3(ipfromHostname, UPS_BATTERY_SECONDS_LEFT, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                            }
                            else
                            {
                                timeRemaing = int.Parse(snmp.getSNMPValue(ip, UPS_BATTERY_SECONDS_LEFT, community));

                            }
                            // -1 makes runtime information only and adds no secondsRemState.
                            // Otherwise the runtime must not drop below the minimum: with 300, 240
                            // seconds left is Critical and 300 is OK.
                            if (minUPSRuntime == -1)
                            {
                                oldMessage.AppendLine("---INFO: " + timeRemaing + " seconds left");
                            }
                            else
                            {
                                if (timeRemaing < minUPSRuntime)
                                {
                                    result.State = ResultState.Critical;
                                    oldMessage.AppendLine("---ERROR: " + timeRemaing + " seconds left");
                                    upsOVVal.addValue("secondsRemState", ResultState.Critical);
                                    ups_notok = true;
                                }
                                else
                                {
                                    oldMessage.AppendLine("---OK: " + timeRemaing + " seconds left");
                                    upsOVVal.addValue("secondsRemState", ResultState.Ok);
                                }
                            }
                            upsOVVal.addValue("secondsRem", timeRemaing);

                            //temp sensor?
                            try
                            {
                                // UPS temperature is optional. A failed read or parse adds nothing
                                // and changes no state.
                                double temp_ups = 0;
                                if (isV3)
                                {
                                    temp_ups = double.Parse(snmp.getSNMPValueVersion3(ipfromHostname, UPS_TEMP, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                                }
                                else
                                {
                                    temp_ups = double.Parse(snmp.getSNMPValue(ip, UPS_TEMP, community));
                                }

                                oldMessage.AppendLine("---INFO: " + temp_ups + " C");
                                upsOVVal.addValue("temp", temp_ups);

                            }
                            catch (Exception) { }

                            //SYNOLOGY-MIB::mUpsTestResultsSummary.0 = STRING: Done and passed
                            try
                            {
                                // The last self-test summary is read only for the debug log. A
                                // failure here is ignored.
                                String self_test = "";
                                if (isV3)
                                {
                                    self_test = snmp.getSNMPValueVersion3(ipfromHostname, UPS_LAST_SELF_TEST, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                                }
                                else
                                {
                                    self_test = snmp.getSNMPValue(ip, UPS_LAST_SELF_TEST, community);
                                }

                                log4.Debug("Self Test result: " + self_test);
                            }
                            catch (Exception) { }

                            if (ups_notok)
                            {
                                //ups is in error state
                                upsOVVal.addValue("overallState", ResultState.Critical);
                            }
                            else
                            {
                                upsOVVal.addValue("overallState", ResultState.Ok);
                            }
                            result.addValue("upsInfo", upsOVVal);
                        }
                    }
                    catch (Exception upsofex)
                    {
                        log4.Debug("Synology, ups oids error", upsofex);

                    }

                    //.iso.org.dod.internet.private.enterprises.synology.synologyMIB.synologyObjects.synologyCache.flashCache
                    //flashName[.1.3.6.1.4.1.6574.103.1.1.2.0] = "Cache Device 1"
                    //flashReadHitRate[.1.3.6.1.4.1.6574.103.1.1.2.0] = 22
                    //flashWriteHitRate[.1.3.6.1.4.1.6574.103.1.1.2.0] = 71

                    try
                    {
                        // Walks columns 1 to 15. Any failure, including a missing table, is
                        // silently dropped, and measurements set for earlier rows before the
                        // failure remain.
                        Variable[,] diskCacheResult;
                        if (isV3)
                        {
                            diskCacheResult = snmp.getSNMPTableViaWalkVersion3(ipfromHostname, FLASHCACHE_TABLE, community, 1, 15, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        }
                        else
                        {
                            diskCacheResult = snmp.getSnmpTableViaWalk(ipfromHostname, FLASHCACHE_TABLE, community, 1, 15);
                        }

                        int snmpDiskCacheCount = diskCacheResult.GetLength(0);
                        if (snmpDiskCacheCount > 0)
                        {
                            for (int i = 0; i < snmpDiskCacheCount; i++)
                            {
                                String name = diskCacheResult[i, FLASHCACHE_NAME - 1].Data.ToString();
                                int hitread = int.Parse(diskCacheResult[i, FLASHCACHE_READ_HITRATE - 1].Data.ToString());
                                int hitwrite = int.Parse(diskCacheResult[i, FLASHCACHE_WRITE_HITRATE - 1].Data.ToString());
                                result.MeasurementValues.setValue(name + " Write Hitratio %", hitwrite);
                                result.MeasurementValues.setValue(name + " Read Hitratio %", hitread);
                            }
                        }

                    }
                    catch (Exception cde) { }//not supported on freshly installed showroomboxes

                }
                catch (Exception ex)
                {
                    // Reached when a stage throws outside its own handler. The check is marked
                    // Critical with "unknownErr", and the sections after the failing one are not
                    // reported.
                    log4.Error("Synology Health snmp process err", ex);
                    result.State = ResultState.Critical;
                    result.Message = "Could not execute Synology health check";
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));

                }
            }

            // The accumulated report becomes the result message on every path through this method,
            // including a failed setup.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Lists the device's disks as "id,model" keys mapped to a status text. These are the same
        /// keys the health check matches against its disk ignore list. Any failure is logged and
        /// returns whatever was collected so far, possibly an empty dictionary. encryption is
        /// accepted but not used for the wrapper setup here.
        /// </summary>
        public Dictionary<string, string> getDisksFromSynology(String ip, String community, bool isV3, string snmpUser, string authentication,
             string authPhrase, string encryption, string privPhrase)
        {

            Dictionary<string, string> disks = new Dictionary<string, string>();

            try
            {


                SNMP snmp = null;
                if (isV3)
                {
                    snmp = new SNMP(SNMPVersion.SNMPv3);
                }
                else
                {
                    snmp = new SNMP(SNMPVersion.SNMPv2c);
                }
                snmp.Timeout = 25000;
                IPAddress ipfromHostname = null;
                ipfromHostname = SNMP.getIPFromHostName(ip);

                String version = string.Empty;
                if (isV3)
                {
                    version = snmp.getSNMPValueVersion3(ipfromHostname, VERSION, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    version = snmp.getSNMPValue(ip, VERSION, community);
                }

                Variable[,] diskResult = null;

                // Chooses the walk width from the raw version text rather than a parsed Version:
                // 12 columns when it contains "DSM 7.", otherwise 6. Only the first five columns
                // are read below.
                if (version.Contains("DSM 7."))
                {
                    if (isV3)
                    {
                        diskResult = snmp.getSNMPTableViaWalkVersion3(ipfromHostname, DISK_TABLE, community, 1, 12, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);

                    }
                    else
                    {
                        diskResult = snmp.getSnmpTableViaWalk(ipfromHostname, DISK_TABLE, community, 1, 12);
                    }
                }
                else
                {
                    if (isV3)
                    {
                        diskResult = snmp.getSNMPTableViaWalkVersion3(ipfromHostname, DISK_TABLE, community, 1, 6, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);

                    }
                    else
                    {
                        diskResult = snmp.getSnmpTableViaWalk(ipfromHostname, DISK_TABLE, community, 1, 6);
                    }

                }




                int arrLength = diskResult.GetLength(0);

                // Rows are parsed without a per-row try, so one unreadable cell ends the loop and
                // the dictionary returned holds only the earlier rows.
                for (int i = 0; i < arrLength; i++)
                {
                    string device = diskResult[i, DISK_ID - 1].Data.ToString();
                    string model = diskResult[i, DISK_MODEL - 1].Data.ToString().Trim();
                    int state = int.Parse(diskResult[i, DISK_STATUS - 1].Data.ToString());
                    string status = string.Empty;
                    // Maps the numeric disk status to display text for selection lists. Values
                    // outside 1 to 6 read "Unknown".
                    switch (state)
                    {
                        case 1:
                            status = "Normal";
                            break;
                        case 2:
                            status = "Initialized, with System";
                            break;
                        case 3:
                            status = "Initialized, no System";
                            break;
                        case 4:
                            status = "Not initialized";
                            break;
                        case 5:
                            status = "Sys partition failure";
                            break;
                        case 6:
                            status = "Crashed";
                            break;
                        default:
                            status = "Unknown";
                            break;

                    }
                    // The first row with a given "id,model" key wins; later duplicates are dropped
                    // rather than raising on Add.
                    if (!disks.ContainsKey(device + "," + model))
                    {
                        disks.Add(device + "," + model, status);
                    }


                }

            }
            catch (Exception ex)
            {
                log4.Error("Synology Nas, getting disks", ex);
            }
            return disks;

        }

        /// <summary>
        /// Lists every storage row by its hrStorageDescr, the text the health check matches against
        /// its volume ignore list. Failures are logged and return the rows gathered so far. Unlike
        /// the health check, rows are not filtered to "/volume" descriptions.
        /// </summary>
        public Dictionary<string, string> getVolFromSynology(String ip, String community, bool isV3, string snmpUser, string authentication,
         string authPhrase, string encryption, string privPhrase)
        {

            Dictionary<string, string> vols = new Dictionary<string, string>();

            try
            {


                SNMP snmp = null;
                if (isV3)
                {
                    snmp = new SNMP(SNMPVersion.SNMPv3);
                }
                else
                {
                    snmp = new SNMP(SNMPVersion.SNMPv2c);
                }
                snmp.Timeout = 25000;
                IPAddress ipfromHostname = null;
                ipfromHostname = SNMP.getIPFromHostName(ip);


                Variable[,] storageResult = null;

                if (isV3)
                {
                    storageResult = snmp.getSNMPTableViaWalkVersion3(ipfromHostname, DISK_STORAGE, community, 1, 7, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    storageResult = snmp.getSnmpTableViaWalk(ipfromHostname, DISK_STORAGE, community, 1, 7);
                }



                int arrLength = storageResult.GetLength(0);

                for (int i = 0; i < arrLength; i++)
                {
                    //1.3.6.1.2.1.25.2.3.1.2.52 = OID: HOST-RESOURCES-MIB::hrStorageType.52
                    //1.3.6.1.2.1.25.2.3.1.3.52 = STRING: /volume1
                    String volName = storageResult[i, DISK_DESCR - 1].Data.ToString();
                    // usedSize is the raw cell text in allocation units, not scaled to bytes.
                    // Example: "/volume1" with 655360 used units maps to "/volume1,655360 in use".
                    string usedSize = storageResult[i, DISK_USED - 1].Data.ToString().Trim();

                    if (!vols.ContainsKey(volName))
                    {
                        vols.Add(volName, volName + "," + usedSize + " in use");
                    }


                }

            }
            catch (Exception ex)
            {
                log4.Error("Synology Nas, getting volumes", ex);
            }
            return vols;

        }

        /*
         * Regular and newer SMART objected extract messenger function
         */
        private Result getSmartFromDumpData(SNMP snmp, IPAddress ip, string community, string oid, Result result)
        {
            // Bulk-walks the SMART subtree with the SharpSnmpLib Messenger directly: SNMP v2c on
            // port 161, a 50000 ms timeout and up to 50 repetitions per request. The flat
            // variables are grouped into one SmartData per row. Bad rows are added to result as
            // "badSmartAtt" and the result is returned. Any failure is only logged, leaving result
            // as far as it got.
            try
            {
                IList<Variable> table = new List<Variable>();
                ObjectIdentifier objectid = new ObjectIdentifier(oid);

                //Pull the raw data to check what we can take from there
                Messenger.BulkWalk(VersionCode.V2, new IPEndPoint(ip, 161), new OctetString(community), 
                    objectid, table, 50000, 50,
                    WalkMode.WithinSubtree, null, null);
                
                log4.Debug("Bulk Walk Data Count: " + table.Count);

                Dictionary<int, SmartData> mapOfEntries = new Dictionary<int, SmartData>() { }; 
                foreach (Variable v in table)
                {
                    // The last OID component is the row index shared by all columns of one entry.
                    // Example: an OID ending in .5.1.1.3.7 yields id 7, and its prefix match on
                    // column 3 stores the value as Name for row 7.
                    int curId = (int)v.Id.ToNumerical().Last();
                    SmartData data = new SmartData();
                    if (mapOfEntries.ContainsKey(curId))
                    {
                        data = mapOfEntries[curId];
                    }
                    if (v.Id.ToString().StartsWith(".1.3.6.1.4.1.6574.5.1.1." + SMART_DEV + "."))
                        data.DevName = v.Data.ToString();
                    if (v.Id.ToString().StartsWith(".1.3.6.1.4.1.6574.5.1.1." + SMART_NAME + "."))
                        data.Name = v.Data.ToString();
                    if (v.Id.ToString().StartsWith(".1.3.6.1.4.1.6574.5.1.1." + SMART_STATUS + "."))
                        data.Status = v.Data.ToString();

                    // The entry is written back after each update. This keeps the map current
                    // whether SmartData is a class or a struct.
                    if (mapOfEntries.ContainsKey(curId))
                    {//quick access update 
                        mapOfEntries[curId] = data;
                    }
                    else
                    {//new map entry
                        mapOfEntries.Add(curId, data);
                    }
                }

                if (mapOfEntries.Count > 0)
                {
                    int badCount = 0;
                    foreach (var info in mapOfEntries)
                    {
                        log4.Debug("SMART dev: " + info.Value.DevName + " name: " + info.Value.Name + " status: " + info.Value.Status);
                        // Any status other than exactly "OK" counts as bad here, and each bad row
                        // adds its own "badSmartAtt" value and raises Critical.
                        if (info.Value.Status != "OK")
                        {
                            ResultValue value = new ResultValue(ResultState.Critical);
                            value.addValue("dev", info.Value.DevName);
                            value.addValue("name", info.Value.Name);
                            value.addValue("stateStr", info.Value.Status);

                            result.State = ResultState.Critical;
                            result.addValue("badSmartAtt", value);
                            badCount++;
                        }
                    }

                    // Writes into the shared oldMessage buffer, so the line appears in whatever
                    // report the instance is building when this runs.
                    if (badCount == 0)
                    {
                        oldMessage.AppendLine("---OK: No bad SMART values found!");
                        result.addValue("noSmartErr", new ResultValue(ResultState.Ok));
                    }
                }
            }
            catch (Exception syn)
            {
                log4.Debug("Syno NAS, smart data from getsubtree", syn);
            }
            return result;
        }

        /// <summary>
        /// Splits a stored ignore setting into exact-match entries. Null or empty input gives an
        /// empty list, and text without the separator becomes a single entry.
        /// </summary>
        public static List<string> getIgnoredDiskList(string ignoreString)
        {
            List<string> ignoredDisks = new List<string>();
            if (!string.IsNullOrEmpty(ignoreString))
            {
                string[] ignore;
                // Example: "Disk 1,ModelA|,|Disk 2,ModelB" gives "Disk 1,ModelA" and "Disk
                // 2,ModelB". Empty pieces such as those from a trailing separator are removed.
                // Entries are not trimmed, so spaces around them must match exactly.
                if (ignoreString.Contains(SPLIT_STRING))
                {
                    ignore = ignoreString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    ignore = new string[] { ignoreString };
                }
                ignoredDisks = new List<string>(ignore);
            }
            return ignoredDisks;
        }


        /// <summary>
        /// Turns the device version text into a Version used only for the DSM 7.0 and 7.1
        /// comparisons. Anything it cannot read yields 6.0.0.
        /// </summary>
        private Version getVersionNumberFromSNMPString(string rawVersion)
        {
            Version minVersion = new Version("6.0.0");

            try
            {
                //DSM 6.2.1-23824
                //DSM 6.2-23739 update 2
                string pattern = @"DSM (\d+)\.(\d+)(?:\.\d+)?-(\d+)";
                // Captures major, minor and the build after the dash, and skips an optional third
                // dotted number. Example: "DSM 6.2-23739 update 2" gives 6.2.23739, and "DSM
                // 6.2.1-23824" gives 6.2.23824.
                var regex = new System.Text.RegularExpressions.Regex(pattern);
                var match = regex.Match(rawVersion);
                if (match.Success)
                {
                    int major = int.Parse(match.Groups[1].Value);
                    int minor = int.Parse(match.Groups[2].Value);
                    int build = int.Parse(match.Groups[3].Value);
                    minVersion = new Version(major, minor, build);
                }
                else
                {
                    log4.Debug("Version number does not match regex: " + rawVersion);
                }
            }
            catch (Exception ex)
            {
                log4.Error("Parsing version failed", ex);
            }

            // A null input makes Regex.Match throw, which is caught above, so null also returns
            // the 6.0.0 default.
            return minVersion;

        }

    }

}
