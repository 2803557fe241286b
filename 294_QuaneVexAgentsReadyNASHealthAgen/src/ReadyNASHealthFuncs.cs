/*
 * Runs an SNMP health check against a NAS and fills a Result with per-component values, chart
 * measurements and a readable text report. getReadyNasData is the entry point: it checks ping and
 * SNMP reachability with one retry each, reads the device info to choose between the _OLD
 * constants and the unsuffixed constants as the table layout, then calls the fan, temperature,
 * disk, volume and PSU readers in that order. Each reader walks one SNMP table, judges every row,
 * appends lines to the shared oldMessage builder and adds a summary value holding a success count
 * and the row values. The instance fields oldMessage and useNewVersion carry state between these
 * calls, so the readers and getTemperature depend on the layout that the last getReadyNasData run
 * chose, or on the default if none ran.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System.Threading;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;

namespace QuaneVex.Agents.ReadyNASHealthAgent
{
    /// <summary>
    /// Holds per-instance state (the report builder and the layout flag), so one instance serves
    /// one check at a time; concurrent calls on the same instance would write into the same builder
    /// and flag.
    /// </summary>
    internal class ReadyNASHealthFuncs
    {
        //this is in the mib file
        //<<ReadyNAS>> -> <<ReadyNAS>> -> <<prometeus>> -> <<vendors>> -> <<enterprises>> -> <<iso>> -> <<org>> -> <<dod>> -> <<internet>> -> <<directory>>
        //                                                                                    <<private>>     <<mgmt>>     <<experimental>>
        // iso(1), org(3), dod(6), internet(1), private(4), enterprise(1), netgear(4526) -> .1.3.6.1.4.1.4526

        //OLD VERSION ReadyNAS OS 5.3.18 
        //Developement Migth ended in 2012
        // https://www.readynas.com/forum/viewtopic.php?f=218&t=77955
        // https://ia802608.us.archive.org/9/items/ReadyNAS-OS-5.3.18-snmpfix/ReadyNAS-OS-5.3.18-snmpfix.pdf
        // MIB
        // https://www.netgear.com/business/downloads/mib/ReadyNAS-MIBs.tgz

        //INFO
        private const string INFO_FIRMWARE = ".1.3.6.1.2.1.1.1.0";   // http://readynas.com/schema/snmp/ReadyNAS-MIB/firmware.string.0
        /// <summary>
        /// getReadyNasData reduces the uptime text to the part inside parentheses and parses it as
        /// a TimeSpan, reporting only the whole days.
        /// </summary>
        private const string INFO_UPTIME = ".1.3.6.1.2.1.1.3.0";     // http://readynas.com/schema/snmp/ReadyNAS-MIB/uptime.string.0
        /// <summary>
        /// Only reported in the text and in devInfo; the layout decision looks at the firmware text
        /// alone.
        /// </summary>
        private const string INFO_NAME = ".1.3.6.1.2.1.1.5.0";     // http://readynas.com/schema/snmp/ReadyNAS-MIB/info.name.0 (RAIDiator)

        //DISKS
        private const string DISK_TABLE_OLD = ".1.3.6.1.4.1.4526.18.3";      // http://readynas.com/schema/snmp/ReadyNAS-MIB/diskTable.diskEntry
        /// <summary>
        /// The column constants are passed as the first and last column of a table walk, and rows
        /// are then read with index 0 holding the first column, so in this table index k holds
        /// column k+1 (number 0, channel 1, model 2, state 3, temperature 4).
        /// </summary>
        private const int DISK_NUMBER_OLD = 1;     // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.number.1
        private const int DISK_CHANNEL_OLD = 2;     // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.channel.1
        private const int DISK_MODEL_OLD = 3;      // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.model.1

        /// <summary>
        /// The state codes are not compared directly: getReadyNasData treats a legacy disk as
        /// failed unless its state text contains "ok", and also when it contains the digit 0.
        /// </summary>
        private const int DISK_STATE_OLD = 4;      // normal (2), missing (3), foreign (4), new (5)                   
        /// <summary>
        /// Any other value is taken as Fahrenheit and converted to Celsius for the report, e.g. 104
        /// gives 40.0 °C.
        /// </summary>
        private const int DISK_TEMPERATURE_OLD = 5; // -1 = not available

        //OVERALL STATUS OF FANS
        //always for 5 arrays of values you need disk number, status (enumrator) and the type of the device (disk)

        //FANS
        private const string FAN_TABLE_OLD = ".1.3.6.1.4.1.4526.18.4";      // http://readynas.com/schema/snmp/ReadyNAS-MIB/fantable.fanentry
        /// <summary>
        /// The legacy fan walk spans columns 1 to 3 and carries no status column, so every legacy
        /// fan row is counted as successful and only its RPM is reported.
        /// </summary>
        private const int FAN_NUMBER_OLD = 1;      // http://readynas.com/schema/snmp/ReadyNAS-MIB/fan.number.1
        private const int FAN_RPM_OLD = 2;       // fans->Current_rpm
        private const int FAN_TYPE_OLD = 3;        // http://readynas.com/schema/snmp/ReadyNAS-MIB/fan.type.1

        //TEMPERATURE
        private const string TEMP_TABLE_OLD = ".1.3.6.1.4.1.4526.18.5";      // http://readynas.com/schema/snmp/ReadyNAS-MIB/temperature.number.1
        /// <summary>
        /// Legacy temperature rows are read as number at index 0, Fahrenheit value at index 1 and
        /// status text at index 2; only the exact status "ok" passes.
        /// </summary>
        private const int TEMP_NUMBER_OLD = 1;     // http://readynas.com/schema/snmp/ReadyNAS-MIB/temperature.value.1
        private const int TEMP_VALUE_OLD = 2;      // http://readynas.com/schema/snmp/ReadyNAS-MIB/temperature.status.1
        private const int TEMP_STATUS_OLD = 3;

        //VOLUMES
        //checking for status and size and free space
        private const string VOL_TABLE_OLD = ".1.3.6.1.4.1.4526.18.7";      // http://readynas.com/schema/snmp/ReadyNAS-MIB/volumeTable.volumeEntry
        /// <summary>
        /// The legacy volume walk spans columns 1 to 6, giving number, name, RAID level, status,
        /// size and free space at indexes 0 to 5.
        /// </summary>
        private const int VOL_NUMBER_OLD = 1;      // http://readynas.com/schema/snmp/ReadyNAS-MIB/volume.number.1
        private const int VOL_NAME_OLD = 2;        // http://readynas.com/schema/snmp/ReadyNAS-MIB/volume.name.1

        /// <summary>
        /// Stored as text only; the RAID level is never used to judge a volume.
        /// </summary>
        private const int VOL_RAIDLVL_OLD = 3;     // http://readynas.com/schema/snmp/ReadyNAS-MIB/volume.raidLevel.1
        /// <summary>
        /// A legacy volume passes only when this text is exactly "ok", "1" or "16".
        /// </summary>
        private const int VOL_STATUS_OLD = 4;      // http://readynas.com/schema/snmp/ReadyNAS-MIB/volume.status.1

        /// <summary>
        /// Size and free space are parsed as int, divided by 1000 and rounded to three decimals
        /// before the free-space percentage is computed.
        /// </summary>
        private const int VOL_SIZE_OLD = 5;        // http://readynas.com/schema/snmp/ReadyNAS-MIB/volume.size.1
        private const int VOL_FREESPC_OLD = 6;     // http://readynas.com/schema/snmp/ReadyNAS-MIB/volume.freeSpace.1

        //PSU
        //40% of systems have redundant power supplys when other 60& have only one! so really check this
        private const string PSU_TABLE_OLD = ".1.3.6.1.4.1.4526.18.8";      // http://readynas.com/schema/snmp/ReadyNAS-MIB/psuTable.psuEntry
        /// <summary>
        /// The legacy PSU walk spans columns 1 to 3; the status is only reported, never judged.
        /// </summary>
        private const int PSU_NUMBER_OLD = 1;      // http://readynas.com/schema/snmp/ReadyNAS-MIB/psu.number.1 
        private const int PSU_DESCRIPTION_OLD = 2; // http://readynas.com/schema/snmp/ReadyNAS-MIB/psu.description.1
        private const int PSU_STATUS_OLD = 3;      // http://readynas.com/schema/snmp/ReadyNAS-MIB/psu.status.1



        //DISKS
        private const string DISK_TABLE = ".1.3.6.1.4.1.4526.22.3"; //http://readynas.com/schema/snmp/ReadyNAS-MIB/diskTable.diskEntry
        /// <summary>
        /// getDisks walks columns 1 to 10 and reads each value at index column-1, so changing any
        /// of these constants also means changing the indexes used there.
        /// </summary>
        private const int DISK_NUMBER = 1; // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.number
        private const int DISK_ID = 2; // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.Id
        private const int DISK_SLOTNAME = 3; // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.Slotname
        private const int DISK_SERIAL = 4; // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.Serial
        private const int DISK_MODEL = 5; // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.Model
        /// <summary>
        /// Parsed into the Disk object but not used when a disk is judged.
        /// </summary>
        private const int DISK_ATAERROR = 6; // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.AtaError
        /// <summary>
        /// Parsed as long, unlike the volume sizes, and not used in the report.
        /// </summary>
        private const int DISK_CAPACITY = 7; // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.Capacity
        private const int DISK_INTERFACE = 8; // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.Interface
        /// <summary>
        /// In this layout a disk passes only when its state text contains "ONLINE" and contains no
        /// digit 0.
        /// </summary>
        private const int DISK_STATE = 9; // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.State
        /// <summary>
        /// -1 is reported as N\A; any other value is used as Celsius with no conversion.
        /// </summary>
        private const int DISK_TEMPERATURE = 10; // http://readynas.com/schema/snmp/ReadyNAS-MIB/disk.Temperatuer
        //FANS
        private const string FAN_TABLE = ".1.3.6.1.4.1.4526.22.4"; //http://readynas.com/schema/snmp/ReadyNAS-MIB/fantable.fanentry
        /// <summary>
        /// This fan walk spans columns 1 to 4, read as number, RPM, status and type at indexes 0 to
        /// 3; a fan fails when its status lacks the substring "ok".
        /// </summary>
        private const int FAN_NUMBER = 1; // http://readynas.com/schema/snmp/ReadyNAS-MIB/fan.number.1 00.282E
        private const int FAN_RPM = 2; // http://readynas.com/schema/snmp/ReadyNAS-MIB/fan.number.2
        private const int FAN_STATUS = 3; // http://readynas.com/schema/snmp/ReadyNAS-MIB/fan.number.3
        private const int FAN_TYPE = 4; // http://readynas.com/schema/snmp/ReadyNAS-MIB/fan.number.4
        //TEMPERATURE
        private const string TEMP_TABLE = ".1.3.6.1.4.1.4526.22.5"; //http://readynas.com/schema/snmp/ReadyNAS-MIB/tempTable.tempEntry
        /// <summary>
        /// The walk spans columns 1 to 5 (number, value, type, min, max); a sensor fails when its
        /// value is greater than or equal to its max, so 55 with max 55 is an error and 54 is OK.
        /// </summary>
        private const int TEMP_NUMBER = 1; // http://readynas.com/schema/snmp/ReadyNAS-MIB/temp.number
        private const int TEMP_VALUE = 2; // http://readynas.com/schema/snmp/ReadyNAS-MIB/temp.value
        /// <summary>
        /// The type text is matched against the ignore list in getReadyNASTemperatureData and is
        /// the dictionary key in getTemperature.
        /// </summary>
        private const int TEMP_TYPE = 3; // http://readynas.com/schema/snmp/ReadyNAS-MIB/temp.type
        private const int TEMP_MIN = 4; // http://readynas.com/schema/snmp/ReadyNAS-MIB/temp.min
        private const int TEMP_MAX = 5; // http://readynas.com/schema/snmp/ReadyNAS-MIB/temp.max
        //VOLUMES
        private const string VOL_TABLE = ".1.3.6.1.4.1.4526.22.7"; //http://readynas.com/schema/snmp/ReadyNAS-MIB/volumeTable.volumeEntry
        /// <summary>
        /// Same six columns as the legacy volume table, but here a volume passes only when its
        /// status is exactly "REDUNDANT" (case-sensitive).
        /// </summary>
        private const int VOL_NUMBER = 1; // http://readynas.com/schema/snmp/ReadyNAS-MIB/vol.number
        private const int VOL_NAME = 2; // http://readynas.com/schema/snmp/ReadyNAS-MIB/vol.name
        private const int VOL_RAIDLVL = 3; // http://readynas.com/schema/snmp/ReadyNAS-MIB/vol.raidlvl
        private const int VOL_STATUS = 4; // http://readynas.com/schema/snmp/ReadyNAS-MIB/vol.status
        private const int VOL_SIZE = 5; // http://readynas.com/schema/snmp/ReadyNAS-MIB/vol.size
        private const int VOL_FREESPC = 6; // http://readynas.com/schema/snmp/ReadyNAS-MIB/vol.freespc
        //PSU
        private const string PSU_TABLE = ".1.3.6.1.4.1.4526.22.8"; //http://readynas.com/schema/snmp/ReadyNAS-MIB/psuTable.psuEntry
        /// <summary>
        /// Status is only reported; no PSU state ever changes the overall result.
        /// </summary>
        private const int PSU_NUMBER = 1; // http://readynas.com/schema/snmp/ReadyNAS-MIB/psu.number
        private const int PSU_DESCRIPTION = 2; // http://readynas.com/schema/snmp/ReadyNAS-MIB/psu.description
        private const int PSU_STATUS = 3; // http://readynas.com/schema/snmp/ReadyNAS-MIB/psu.Status

        /// <summary>
        /// Recreated at the start of each getReadyNasData call; every reader appends to it, and its
        /// text becomes result.Message only at the very end, so a report is produced even when
        /// stages fail.
        /// </summary>
        private StringBuilder oldMessage;//for the actual function, detailed message we always return with the result in the end in case something fails

        /// <summary>
        /// Builds the full health Result. Stages run in a fixed order because the info stage sets
        /// useNewVersion, which every later reader uses. After the reachability checks, the later
        /// stages run only while result.State is still OK, so the state the caller passes in also
        /// gates them. Each reader sits in its own try block, so one failing table adds an error
        /// marker and lets the rest still run.
        /// </summary>
        public Result getReadyNasData(
            String ip, 
            String community,
            int minPercent, 
            String ignoreTempRaw, 
            Result result)
        {
            // Must be reset before any stage appends, otherwise text from a previous run on this
            // instance would carry over.
            oldMessage = new StringBuilder();
            // Turns the integer threshold into a double for comparison with the rounded
            // percentages, e.g. 10 becomes 10.0.
            double minPercentDouble = double.Parse(minPercent.ToString());

            SNMP snmp = new SNMP(SnmpVersion.Ver2);//SNMP "basic" class
            snmp.Timeout = 25000;//25s as it could be that the nas has to spin up drives and then respond 
            IPAddress ipAddress = null;

            // The entries are compared with the type text of each temperature row; matching
            // sensors are left out of the report entirely.
            List<string> ignoreTempList = Helpers.OCC.OCCRemoteListParser.parseRemoteList(ignoreTempRaw);

            oldMessage.AppendLine("Netgear ReadyNAS Overview");
            oldMessage.AppendLine("------------------------------------");

            // Starts a fresh measurement collection that the readers add their chart values to.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.SINGLE);
            //TEST IF DEVICE IS ALIVE
            try
            {
                //check if device is generally online
                ipAddress = SNMP.getIPFromHostName(ip);
                // Ping first, so an unreachable host is reported as offline and not as an SNMP
                // failure.
                if (!snmp.isDeviceOnline(ipAddress))
                {
                    System.Threading.Thread.Sleep(10000);//wait 10s and try again at least once!
                    if (!snmp.isDeviceOnline(ipAddress))
                    {
                        oldMessage.AppendLine("--ERROR: Device seems to be offline (ping failed twice)");
                        // Marks the offline case; with State set to ERROR the SNMP check and all
                        // later stages are skipped.
                        result.addValue("pingFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }

                //device seems to be online, so if we have a fail now it's SNMP related
                if (result.State == ResultState.OK && !snmp.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);//wait 10s and try again at least once!
                    if (!snmp.isPossible(ip, community))
                    {
                        // Reached only after ping succeeded, so a failure here points at SNMP
                        // settings or the community string.
                        oldMessage.AppendLine("--ERROR: Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        // Marks the SNMP failure; with State ERROR no table is read.
                        result.addValue("snmpFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception during name resolution or reachability checks ends the run with
                // only the init error in the report.
                log4.Error("ReadyNAS Health, init funcs: ", e);
                result.State = ResultState.ERROR;
                oldMessage.AppendLine("--ERROR: Could not init Netgear ReadyNas health check");
                result.addValue("unknownInitError", new ResultValue(ResultState.ERROR));
            }

            //TEST IF ANYWAY "NETGEAR"            
            if (result.State == ResultState.OK)
            {
                // This outer try catches anything that escapes the per-stage handlers and turns it
                // into an unknownError marker.
                try
                {
                    // Stays empty in the code shown; it is only written to the debug log in the
                    // catch below.
                    string fireware_errInfo = string.Empty;
                    try
                    {
                        //get some general info and verify that the nas is a netgear
                        //1.3.6.1.2.1.1.1.0 != ReadyNAS
                        string firmware = string.Empty;
                        string uptime = string.Empty;
                        string name = string.Empty;
                        //check if OIDS work
                        firmware = snmp.getSNMPValue(ip, INFO_FIRMWARE, community);
                        // All three values are read before any is checked; an exception from any
                        // of them goes to the catch below and leaves useNewVersion at its previous
                        // value.
                        uptime = snmp.getSNMPValue(ip, INFO_UPTIME, community);
                        name = snmp.getSNMPValue(ip, INFO_NAME, community);
                        
                        //test if we have the new ReadyNAS 6.8 - i guess its enough to check for one and not all things!
                        if(!string.IsNullOrEmpty(firmware))
                        {
                            // The layout is decided from the firmware text alone: the marker text
                            // means the unsuffixed constants are used, any other non-empty text
                            // selects the _OLD constants.
                            if(firmware.Contains("ReadyNAS OS"))
                            {
                                useNewVersion = true;
                                log4.Debug("Firmware: " + firmware);
                                log4.Debug("useNewVersion = true");
                            }
                            else
                            {
                                useNewVersion = false;
                            }

                            //device has some issue when parsing the format, so lets take the string format
                            if (uptime.Contains("("))
                            {
                                // Keeps only the text from the first '(' on and strips parentheses
                                // at both ends, e.g. "abc (3.04:05:06)" becomes "3.04:05:06",
                                // which TimeSpan.Parse reads as 3 days 4 hours and is shown as "3
                                // days".
                                uptime = uptime.Substring(uptime.IndexOf('('));
                                uptime = uptime.Trim(new char[] { '(', ')' });
                            }

                            // If this throws, useNewVersion has already been set above, so the
                            // layout choice survives and only devInfoErr is added.
                            TimeSpan dt = TimeSpan.Parse(uptime);
                            uptime = string.Format("{0} days", dt.Days);
                            
            
                            oldMessage.AppendLine("--Firmware: " + firmware);
                            oldMessage.AppendLine("--Uptime: " + uptime);
                            oldMessage.AppendLine("--Devicename: " + name);

                            // UNKNOWN marks devInfo as information only, not a health verdict.
                            ResultValue info = new ResultValue(ResultState.UNKNOWN);
                            info.addValue("firmware", firmware);
                            info.addValue("uptime", dt.Days);
                            info.addValue("name", name);
                            result.addValue("devInfo", info);
                        }
                        else
                        {
                            // Without firmware text the device info is reported as missing, but
                            // the run continues and the layout is probed instead.
                            oldMessage.AppendLine("--Info: No device information available.");
                            log4.Debug("Could not retrieve device information.");
                            result.addValue("devInfoErr", new ResultValue( ResultState.ERROR));

                            //test alternatively on disk OID
                            snmp.RetryOnEmptyTableResult = false;
                            // Probes the legacy disk table to choose the layout, with retry on
                            // empty results turned off for this one walk and turned back on after
                            // it.
                            Variable[,] disks = snmp.getSnmpTableViaWalk(ipAddress, DISK_TABLE_OLD, community, DISK_NUMBER_OLD, 6);
                            snmp.RetryOnEmptyTableResult = true;
                            // No rows in the legacy disk table means the unsuffixed layout is
                            // used; any row keeps the _OLD layout.
                            if(disks.GetLength(0) == 0) //empty table - must be a new one
                            {
                                useNewVersion = true;
                            }
                            else
                            {
                                useNewVersion = false;
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        // Device info failure only adds devInfoErr; it does not change
                        // result.State, so the hardware stages still run.
                        oldMessage.AppendLine("--Info: No device information available.");
                        log4.Debug("Could not retrieve device information: ", e);
                        result.addValue("devInfoErr", new ResultValue(ResultState.ERROR));
                        log4.Debug(fireware_errInfo);
                    }
                    
                    //FANS ------------------------------------------------------------    
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Fan Overview");
                    oldMessage.AppendLine("------------------------------------");
                    try
                    {
                        // Errors the fan reader finds set result.State itself; this catch handles
                        // exceptions only and adds fanInfoErr without changing the state.
                        result = getReadyNASFanData(result, ipAddress, snmp, community);
                    }
                    catch (Exception e)
                    {
                        oldMessage.AppendLine("--Info: No fan information available.");
                        log4.Debug("Could not retrieve fan information.", e);
                        // As with device info, a fan read exception is reported but leaves the
                        // overall state unchanged.
                        result.addValue("fanInfoErr", new ResultValue(ResultState.ERROR));
                    }

                    //TEMP ------------------------------------------------------------    
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Temperature Overview");
                    oldMessage.AppendLine("------------------------------------");
                    try
                    {
                        // The ignore list is passed on so sensors of listed types are dropped
                        // before they are judged.
                        result = getReadyNASTemperatureData(result, ipAddress, snmp, community, ignoreTempList);
                    }
                    catch(Exception e)
                    {
                        oldMessage.AppendLine("--Info: No temp information available.");
                        log4.Debug("Could not retrieve temp information: ", e);
                        // A temperature read exception adds tempInfoErr but, unlike disks and
                        // volumes, does not set the overall state to ERROR.
                        result.addValue("tempInfoErr", new ResultValue(ResultState.ERROR));
                    }



                    //DISKS ------------------------------------------------------------    
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Disk Overview");
                    oldMessage.AppendLine("------------------------------------");
                    // The disk stage is inline: getDisks only reads the table into Disk objects,
                    // and the judging, report text and summary are built here.
                    try
                    {
                        //there is a bug in the ReadyNas 6.2, OID will return number and name of disk but it will mix the space,temp etc so we created a tempory disk array and sort it based on the disk number
                        //to do so we iterate over each disk and add the extra values
                        Dictionary<string, Disk> disks = getDisks(ip, community);
                        
                        // Collects one ResultValue per judged disk; skipped empty slots are not
                        // added.
                        List<ResultValue> diskОVItems = new List<ResultValue>();
                        // Counts disks that passed; comparing it with the item count later decides
                        // the summary state.
                        int diskOVCnt = 0;

                        // Keys are "number, model", so each entry is one disk row from the table.
                        foreach (KeyValuePair<string, Disk> item in disks)
                        {
                            ResultValue rv = new ResultValue(ResultState.OK);
                            bool errState = false;

                            //if the disk is not installed skip it for now! some ReadyNas return a info object with no disk
                            if(item.Value.Model.Equals("none") && item.Value.Temp == 0)
                            {
                                // A row with model "none" and temperature 0 is taken as an empty
                                // slot: it is only logged, is neither counted nor listed, and does
                                // not affect the state.
                                rv = new ResultValue(ResultState.UNKNOWN);
                                StringBuilder sb = new StringBuilder();
                                sb.AppendLine("--" + ResultState.UNKNOWN.ToString() + ": Disk " + item.Value.Number.ToString() + ":");
                                sb.AppendLine("----" + item.Value.Model + " status is Unknown or not available (" + item.Value.State + ")");
                                log4.Debug(sb.ToString());
                            }
                            else
                            {
                                //check for the new version
                                if (useNewVersion)
                                {
                                    //check for old or new version
                                    if (!item.Value.State.Contains("ONLINE") || item.Value.State.Contains("0"))
                                    {
                                        // One failed disk sets the whole result to ERROR, and
                                        // errState keeps it from being counted as a success.
                                        errState = true;
                                        result.State = ResultState.ERROR;
                                        oldMessage.AppendLine("--" + ResultState.ERROR.ToString() + ": Disk " + item.Value.Number.ToString() + ":");
                                        oldMessage.AppendLine("----" + item.Value.Model + ") status is " + item.Value.State);
                                        rv = new ResultValue(ResultState.ERROR);
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("--" + ResultState.OK.ToString() + ": Disk " + item.Value.Number.ToString() + ":");
                                        oldMessage.AppendLine(item.Value.Model + " status is " + item.Value.State);
                                    }
                                    // The raw state text is kept so the caller sees why a disk was
                                    // judged as it was.
                                    rv.addValue("stateStr", item.Value.State);
                                    if (item.Value.Temp == -1)
                                    {
                                        // -1 means the device reported no temperature; N\A is
                                        // stored and no chart value is set for this disk.
                                        rv.addValue("temp", "N\\A");
                                        oldMessage.AppendLine("--Temperature: N\\A");
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("--Temperature:" + item.Value.Temp.ToString() + " °C");
                                        rv.addValue("temp", item.Value.Temp);
                                        //we don't return the channel as this is irrelevant,the index however is crutial as we find other values based on it!
                                        result.MeasurementValues.setValue("Disk " + item.Value.Number.ToString() + " Temp", item.Value.Temp);
                                    }
                                    //we have to do this here as the first item in the list is not the value of the disk but the number to identifie it!
                                    rv.addValue("name", item.Value.Number.ToString() + ", " + item.Value.Model);

                                    //add additional v6+ values
                                    rv.addValue("serial", item.Value.Serial);
                                    // Serial and slot name exist only in this layout; legacy rows
                                    // give a channel instead.
                                    rv.addValue("slotname", item.Value.Slotname);

                                }
                                else
                                {
                                    //DEPRECATED
                                    if (!item.Value.State.Contains("ok") || item.Value.State.Contains("0"))
                                    {
                                        // A legacy disk fails unless its state contains "ok", and
                                        // also when the state contains the digit 0.
                                        errState = true;
                                        result.State = ResultState.ERROR;
                                        oldMessage.AppendLine("--" + ResultState.ERROR.ToString() + " DISK " + item.Value.Number.ToString() + " (" + item.Value.Model + ") status is Error");
                                        rv = new ResultValue(ResultState.ERROR);
                                    }
                                    else
                                    {
                                        // In this branch rv is set again so the item state is OK
                                        // even though it was created OK above.
                                        oldMessage.AppendLine("--" + ResultState.OK.ToString() + " DISK " + item.Value.Number.ToString() + " (" + item.Value.Model + ") status is OK");
                                        rv = new ResultValue(ResultState.OK);
                                    }
                                    // Unlike the other branch, the name is added before the state
                                    // and the channel is included.
                                    rv.addValue("name", item.Value.Number.ToString() + ", " + item.Value.Model);
                                    rv.addValue("stateStr", item.Value.State);
                                    // Channel is only read from legacy rows; Disk objects built
                                    // from the other table do not set it in getDisks.
                                    rv.addValue("channel",item.Value.Channel);
                                    if (item.Value.Temp == -1)
                                    {
                                        rv.addValue("temp", "N\\A");
                                        oldMessage.AppendLine("--Temperature: N\\A");
                                    }
                                    else //if we have a temp value convert it into celsius as it comes in f and add 
                                    {
                                        // Legacy temperatures are taken as Fahrenheit: C = 5/9 ×
                                        // (F − 32), rounded to one decimal, e.g. 113 °F gives 45.0
                                        // °C.
                                        double tempInC = 0.5555555555555556 * ((double)item.Value.Temp - 32);
                                        tempInC = Math.Round(tempInC, 1);
                                        oldMessage.AppendLine("--Temperature:" + tempInC.ToString() + " °C (" + item.Value.Temp.ToString() + " °F )");
                                        rv.addValue("temp", tempInC); rv.addValue("tempInF", item.Value.Temp);

                                        //put only the temp in chart as others dont make sense
                                        result.MeasurementValues.setValue("Disk " + item.Value.Number.ToString() + " Temp", item.Value.Temp);
                                    }
                                }

                                // Only disks that passed every check are counted as successes.
                                if (!errState)
                                {
                                    diskOVCnt++;//count all correct disks
                                }

                                // Every judged disk is added, passed or failed, so the item count
                                // minus diskOVCnt is the number of failures.
                                diskОVItems.Add(rv);
                            }                            
                        }                        

                        //check if we have some disks otherwise our outdated table is missing the values
                        if (disks.Count == 0)
                        {
                            // No disk rows at all is treated as an error, since it usually means
                            // the table is not where these constants point.
                            oldMessage.AppendLine("--ERROR: No disk information available.");
                            log4.Debug("Could not retrieve disk information. Should check if OIDs has changed.");
                            result.State = ResultState.ERROR;
                            result.addValue("diskInfoErr", new ResultValue(ResultState.ERROR));
                        }
                        else
                        {
                            ResultValue diskOVVal = null;
                            // Any failed disk makes the summary ERROR; result.State is set again
                            // here even though the failing row already set it.
                            if (diskOVCnt != diskОVItems.Count)
                            {
                                result.State = ResultState.ERROR;
                                diskOVVal = new ResultValue(result.State);
                                //already added before 
                            }
                            else
                            {
                                diskOVVal = new ResultValue(ResultState.OK);
                            }

                            //add overall info with all values including the item values themself
                            diskOVVal.addValue("succCnt", diskOVCnt);
                            // Each disk value is added under the same key "items", so the summary
                            // holds the full per-disk list.
                            diskОVItems.ForEach(item => { diskOVVal.addValue("items", item); });
                            result.addValue("diskInfo", diskOVVal);
                        }
                        
                    }
                    catch (Exception e)
                    {
                        // Any exception while reading or judging disks, including a duplicate
                        // "number, model" key in getDisks, ends the disk stage with ERROR.
                        oldMessage.AppendLine("--ERROR: No disk information available.");
                        log4.Debug("Could not retrieve disk information: ", e);
                        result.State = ResultState.ERROR;
                        result.addValue("diskInfoErr", new ResultValue( ResultState.ERROR));
                    }
                    //using walk instead of single get request because then we have problems if disk is missing and v.v. values are moved up or down

                    //VOLUMES ------------------------------------------------------------    
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Volume Overview");
                    oldMessage.AppendLine("------------------------------------");
                    try
                    {
                        // The threshold in percent is passed on; each volume is compared with it
                        // after rounding to one decimal.
                        result = getReadyNASVolumeData(result, ipAddress, snmp, community,minPercentDouble);
                        
                    }
                    catch (Exception e)
                    {
                        oldMessage.AppendLine("--ERROR: No volume information available.");
                        log4.Debug("Could not retrieve volume information: ", e);
                        result.State = ResultState.ERROR;
                        result.addValue("volInfoErr", new ResultValue(ResultState.ERROR));
                    }

                    //PSUs ------------------------------------------------------------    
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("PSU Overview");
                    oldMessage.AppendLine("------------------------------------");
                    try
                    {
                        // PSU values are informational only; this reader never changes
                        // result.State.
                        result = getReadyNASPSUData(result, ipAddress, snmp, community);
                    }
                    catch(Exception e)
                    {
                        // A PSU read exception is logged and reported in the text only: no error
                        // marker is added and the state is unchanged.
                        oldMessage.AppendLine("--Info: No PSU information available.");
                        log4.Debug("Could not retrieve PSU information: ", e);
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Netgear ReadyNas, unknown exception: ", e);
                    oldMessage.AppendLine("--ERROR: An unknown error occured during the execution of our Netgear ReadyNas Health check!");
                    result.State = ResultState.ERROR;
                    result.addValue("unknownError", new ResultValue( ResultState.ERROR));
                }
            }
            
            //write out message as we are done
            result.Message = oldMessage.ToString();
            // Message is set on every path, including after early reachability failures, so the
            // caller always gets the report text.
            return result;
        }

        /// <summary>
        /// Walks the PSU table of the active layout and adds one psuInfo value per row, each with
        /// UNKNOWN state, since no PSU status is judged. Both branches read the same three indexes
        /// (number, description, status) and differ only in which constants they walk.
        /// </summary>
        private Result getReadyNASPSUData(Result result, IPAddress ipAddress, SNMP snmp, string community)
        {
            Variable[,] psu;
            int psuCnt = 0;

            // Relies on useNewVersion having been set by getReadyNasData; with no detection run it
            // keeps its initial value of true.
            if (useNewVersion)
            {
                //psu #, name, status
                psu = snmp.getSnmpTableViaWalk(ipAddress, PSU_TABLE, community, PSU_NUMBER, PSU_STATUS);

                //table info
                psuCnt = psu.GetLength(0);
                for (int i = 0; i < psuCnt; i++)
                {
                    // int.Parse throws on non-numeric text; the exception goes up to the PSU catch
                    // in getReadyNasData.
                    int number = int.Parse(psu[i, 0].Data.ToString());
                    string name = psu[i, 1].Data.ToString();
                    string status = psu[i, 2].Data.ToString();

                    ResultValue rv = new ResultValue(ResultState.UNKNOWN);
                    oldMessage.AppendLine("--Info: Power Supply Unit " + number.ToString() + ", " + name + " has state " + status);
                    rv.addValue("number", number);
                    rv.addValue("desc", name);
                    rv.addValue("status", status);
                    // Every PSU is added under the same key "psuInfo", one value per row.
                    result.addValue("psuInfo", rv);
                }
            }
            else
            {
                // The walk spans columns 1 to 3, read as number, description and status at indexes
                // 0 to 2.
                psu = snmp.getSnmpTableViaWalk(ipAddress, PSU_TABLE_OLD, community, PSU_NUMBER_OLD, PSU_STATUS_OLD); //psu #, name, status

                //table info
                psuCnt = psu.GetLength(0);
                for (int i = 0; i < psuCnt; i++)
                {
                    int number = int.Parse(psu[i, 0].Data.ToString());
                    string name = psu[i, 1].Data.ToString();
                    string status = psu[i, 2].Data.ToString();

                    ResultValue rv = new ResultValue(ResultState.UNKNOWN);
                    oldMessage.AppendLine("--Info: Power Supply Unit " + number.ToString() + ", " + name + " has state " + status);
                    rv.addValue("number", number);
                    rv.addValue("desc", name);
                    rv.addValue("status", status);
                    result.addValue("psuInfo", rv);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Walks the volume table of the active layout and judges every volume twice: by its status
        /// text and by its free-space percentage against minPercent. Either failing sets
        /// result.State to ERROR and keeps the volume out of the success count. It then adds a
        /// volInfo summary, or volInfoErr with ERROR if the table is empty.
        /// </summary>
        private Result getReadyNASVolumeData(Result result, IPAddress ipAddress, SNMP snmp, string community, double minPercent)
        {
            Variable[,] vol;
            int volCnt = 0;

            

            //overall staus of volumes for error handling
            List<ResultValue> volОVItems = new List<ResultValue>();
            int volOVCnt = 0;
            //check and see if we have a newr OPC
            if (useNewVersion)
            {
                // Six columns are read: number, name, RAID level, status, size and free space at
                // indexes 0 to 5.
                vol = snmp.getSnmpTableViaWalk(ipAddress, VOL_TABLE, community, VOL_NUMBER, VOL_FREESPC);//vol#, name, raidlvl, status, size, freespace

                //table info
                volCnt = vol.GetLength(0);
                //naming convention: https://sourceforge.net/p/mibble/code/HEAD/tree/trunk/src/examples/netgear/readynas/v6/MIB.txt#l201

                for (int i = 0; i < volCnt; i++)
                {
                    // int.Parse throws on non-numeric text; the exception is handled by the volume
                    // catch in getReadyNasData, which sets ERROR.
                    int number = int.Parse(vol[i, 0].Data.ToString());
                    string name = vol[i, 1].Data.ToString();
                    string raidLvl = vol[i, 2].Data.ToString();
                    string status = vol[i, 3].Data.ToString();
                    // Both sizes are parsed as int, so values beyond the int range throw and end
                    // the volume stage with an error.
                    int sizeBytes = int.Parse(vol[i, 4].Data.ToString());
                    int spaceFreeBytes = int.Parse(vol[i, 5].Data.ToString());

                    // Both sizes are divided by 1000 and rounded to three decimals, and the
                    // percentage is computed from those rounded values.
                    double sizeGb = Math.Round(((double)sizeBytes / 1000), 3);
                    double spaceFreeGb = Math.Round(((double)spaceFreeBytes / 1000), 3);
                    // Example: size 8000000 and free 2000000 give 8000 and 2000, so 2000 / 8000 ×
                    // 100 = 25.0 %.
                    double freeSpacePerc = Math.Round(spaceFreeGb / sizeGb * 100, 1);


                    ResultValue rv = new ResultValue(ResultState.UNKNOWN);
                    bool errState = false;

                    //check for redundent - we will not report other states! REDUNDENT = best thing
                    if (status.Equals("REDUNDANT"))
                    {
                        // Only the exact text "REDUNDANT" is OK; any other status, degraded or
                        // not, is an error.
                        oldMessage.AppendLine("--" + number.ToString() + ": " + name); //same tab as the status would otherwise be confusing
                        rv.addValue("volState", ResultState.OK);
                        oldMessage.AppendLine("----" + ResultState.OK.ToString() + ": Status is " + status);
                    }
                    else
                    {
                        oldMessage.AppendLine("--" + number.ToString() + ": " + name); //same tab as the status would otherwise be confusing
                        rv.addValue("volState", ResultState.ERROR);
                        oldMessage.AppendLine("----" + ResultState.ERROR.ToString() + ": Status is " + status);
                        result.State = ResultState.ERROR;
                        errState = true;
                    }

                    //check for valid values
                    if (freeSpacePerc < minPercent)
                    {
                        // The space check runs even after a status error, so one volume can carry
                        // both volState and spaceState ERROR.
                        rv.addValue("spaceState", ResultState.ERROR);
                        oldMessage.AppendLine("----" + ResultState.ERROR.ToString() + ": Free Space is too low, " + freeSpacePerc.ToString() + " % ( " + spaceFreeGb.ToString() + " GB of " + sizeGb.ToString() + " GB )");
                        result.State = ResultState.ERROR;
                        errState = true;
                    }
                    else
                    {
                        //only test otherwise it would overwrite the other error values
                        rv.addValue("spaceState", ResultState.OK);
                        oldMessage.AppendLine("----" + ResultState.OK.ToString() + ": Free Space is " + freeSpacePerc.ToString() + " % ( " + spaceFreeGb.ToString() + " GB of " + sizeGb.ToString() + " GB )");
                    }

                    //add measurement
                    result.MeasurementValues.setValue(name + " free space %", freeSpacePerc);
                    // Chart keys use the volume name, so two volumes with the same name would
                    // write to the same measurement.
                    rv.addValue("number", number);
                    rv.addValue("name", name);
                    rv.addValue("raidLvl", raidLvl);
                    rv.addValue("stateStr", status);
                    rv.addValue("size", sizeGb);
                    rv.addValue("spaceFree", spaceFreeGb);
                    rv.addValue("spacePerc", freeSpacePerc);

                    // A volume counts as a success only if both checks passed.
                    if (!errState)
                    {
                        volOVCnt++;
                    }

                    volОVItems.Add(rv);
                }
            }
            else //use old version
            {
                // The legacy table is read with the same six column indexes as the branch above.
                vol = snmp.getSnmpTableViaWalk(ipAddress, VOL_TABLE_OLD, community, VOL_NUMBER_OLD, VOL_FREESPC_OLD);//not stable! offset .40 problem

                //table info
                volCnt = vol.GetLength(0);
                //naming convention: Mibble/src/examples/netgear/readynas/v4/MIB.txt

                for (int i = 0; i < volCnt; i++)
                {
                    int number = int.Parse(vol[i, 0].Data.ToString());
                    string name = vol[i, 1].Data.ToString();
                    string raidLvl = vol[i, 2].Data.ToString();
                    string status = vol[i, 3].Data.ToString();
                    int sizeBytes = int.Parse(vol[i, 4].Data.ToString());
                    int spaceFreeBytes = int.Parse(vol[i, 5].Data.ToString());

                    double sizeGb = Math.Round(((double)sizeBytes / 1000), 3);
                    double spaceFreeGb = Math.Round(((double)spaceFreeBytes / 1000), 3);
                    double freeSpacePerc = Math.Round(spaceFreeGb / sizeGb * 100, 1);


                    ResultValue rv = new ResultValue(ResultState.UNKNOWN);
                    bool errState = false;

                    // The header line is written before the checks so both result lines fall under
                    // it in the report.
                    oldMessage.AppendLine("--" + number.ToString() + ": " + name); //same tab as the status would otherwise be confusing
                    //check for state and measure staus in value180
                    if (status.Equals("ok") || status.Equals("1") || status.Equals("16")) //1 == dewgraded, but it's okay? allright guess 16 is disabled :D
                    {
                        // Legacy volumes pass when the status is exactly "ok", "1" or "16"; any
                        // other text is an error.
                        rv.addValue("volState", ResultState.OK);
                        oldMessage.AppendLine("----" + ResultState.OK.ToString() + ": Volume " + number.ToString() + " " + name + " status is " + status);
                    }
                    else
                    {
                        rv.addValue("volState", ResultState.ERROR);
                        oldMessage.AppendLine("----" + ResultState.ERROR.ToString() + ": Volume " + number.ToString() + " " + name + " status is " + status);
                        result.State = ResultState.ERROR;
                        errState = true;
                    }

                    //check for valid values
                    if (freeSpacePerc < minPercent)
                    {
                        rv.addValue("spaceState", ResultState.ERROR);
                        oldMessage.AppendLine("----" + ResultState.ERROR.ToString() + ": Free Space is too low, " + freeSpacePerc.ToString() + " % ( " + spaceFreeGb.ToString() + " GB of " + sizeGb.ToString() + " GB )");
                        result.State = ResultState.ERROR;
                        errState = true;
                    }
                    else
                    {
                        //only test otherwise it would overwrite the other error values
                        rv.addValue("spaceState", ResultState.OK);
                        oldMessage.AppendLine("----" + ResultState.OK.ToString() + ": Free Space is " + freeSpacePerc.ToString() + " % ( " + spaceFreeGb.ToString() + " GB of " + sizeGb.ToString() + " GB )");
                    }

                    //add measurement
                    result.MeasurementValues.setValue(name + " free space %", freeSpacePerc);
                    rv.addValue("number", number);
                    rv.addValue("name", name);
                    rv.addValue("raidLvl", raidLvl);
                    rv.addValue("stateStr", status);
                    rv.addValue("size", sizeGb);
                    rv.addValue("spaceFree", spaceFreeGb);
                    rv.addValue("spacePerc", freeSpacePerc);

                    if (!errState)
                    {
                        volOVCnt++;
                    }

                    volОVItems.Add(rv);
                }
            }

            //check if we have some volumes otherwise our outdated table is missing the values
            if (volCnt == 0)
            {
                // An empty table sets ERROR because the run cannot check any volume at all.
                oldMessage.AppendLine("--ERROR: No volume information available.");
                log4.Debug("Could not retrieve volume information. Should check if OIDs has changed.");
                result.State = ResultState.ERROR;
                result.addValue("volInfoErr", new ResultValue( ResultState.ERROR));
            }
            else
            {
                ResultValue volOVVal = null;
                // volOVCnt below the item count means at least one volume failed a check, so the
                // summary is ERROR.
                if (volOVCnt != volОVItems.Count)
                {
                    result.State = ResultState.ERROR;
                    volOVVal = new ResultValue( result.State);
                    //already added before 
                }
                else
                {
                    volOVVal = new ResultValue(ResultState.OK);
                }

                //add overall info with all values including the item values themself
                volOVVal.addValue("succCnt", volOVCnt);
                // Each volume value is added under the shared key "items".
                volОVItems.ForEach(item => { volOVVal.addValue("items", item); });
                result.addValue("volInfo", volOVVal);

            }

            return result;
        }

        /// <summary>
        /// Walks the temperature table of the active layout, judges each sensor and adds a tempInfo
        /// summary. In the unsuffixed layout a sensor fails when value &gt;= max and listed types
        /// are skipped; in the _OLD layout it fails unless its status is exactly "ok", and the
        /// ignore list is not applied. An empty table adds tempInfoErr but leaves result.State
        /// unchanged.
        /// </summary>
        private Result getReadyNASTemperatureData(Result result, IPAddress ipAddress, SNMP snmp, string community, List<string> ignoredTemp)
        {

            Variable[,] tmp;
            int tmpCnt = 0;
            //overall staus of temperature for error handling
            List<ResultValue> tmpОVItems = new List<ResultValue>();
            int tmpOVCnt = 0;

            if (useNewVersion)
            {
                // The walk spans columns 1 to 5, read as number, value, type, min and max at
                // indexes 0 to 4.
                tmp = snmp.getSnmpTableViaWalk(ipAddress, TEMP_TABLE, community, TEMP_NUMBER, TEMP_MAX);//temperatureNumber is the name of the row

                //table info
                tmpCnt = tmp.GetLength(0);
                for (int i = 0; i < tmpCnt; i++)
                {
                    // Every numeric column is parsed with int.Parse, so a non-numeric cell throws
                    // and ends the whole temperature stage.
                    int number = int.Parse(tmp[i, 0].Data.ToString());
                    int value = int.Parse(tmp[i, 1].Data.ToString());
                    string type = tmp[i, 2].Data.ToString();
                    int min = int.Parse(tmp[i, 3].Data.ToString());
                    int max = int.Parse(tmp[i, 4].Data.ToString());

                    // Ignored sensors are neither counted nor listed, but they still count toward
                    // tmpCnt, so a table where every sensor is ignored gives an OK summary with
                    // zero items.
                    if (!ignoredTemp.Contains(type))
                    {
                        ResultState rs = ResultState.OK;
                        // Example: value 60 and max 60 give ERROR; value 59 gives OK.
                        if (value >= max)
                        {
                            rs = ResultState.ERROR;
                            result.State = ResultState.ERROR;
                            oldMessage.AppendLine("--" + result.State.ToString() + number.ToString() + ": " + type + " temperature is too high: " + value.ToString() + " °C (max: " + max.ToString() + " °C");
                        }
                        else
                        {
                            // Only sensors under their max are counted as successes.
                            tmpOVCnt++;
                            rs = ResultState.OK;
                            oldMessage.AppendLine("--" + ResultState.OK.ToString() + number.ToString() + ": " + type + " temperature is " + value.ToString() + " °C");
                        }

                        //add measurement
                        result.MeasurementValues.setValue("Temp " + number.ToString(), value);

                        //single value
                        ResultValue rv = new ResultValue(rs);
                        rv.addValue("number", number);
                        rv.addValue("max", max);
                        rv.addValue("type", type);
                        rv.addValue("valueC", value);

                        tmpОVItems.Add(rv);
                    }
                    
                }
            }
            else
            {
                // The walk spans columns 1 to 3, read as number, Fahrenheit value and status text.
                tmp = snmp.getSnmpTableViaWalk(ipAddress, TEMP_TABLE_OLD, community, TEMP_NUMBER_OLD, TEMP_STATUS_OLD);//temperatureNumber is the name of the row

                //table info
                tmpCnt = tmp.GetLength(0);
                for (int i = 0; i < tmpCnt; i++)
                {
                    // The ignore list is not used in this branch, so every legacy sensor is
                    // judged.
                    int number = int.Parse(tmp[i, 0].Data.ToString());
                    string status = tmp[i, 2].Data.ToString();
                    int valueF = int.Parse(tmp[i, 1].Data.ToString());
                    // C = 5/9 × (F − 32), rounded to one decimal below, e.g. 122 °F gives 50.0 °C.
                    double valueC = 0.5555555555555556 * ((double)valueF - 32);

                    ResultState rs = ResultState.OK;
                    //convert from f to c
                    valueC = Math.Round(valueC, 1);
                    // Only the exact status "ok" passes; the temperature value itself is not
                    // compared with any limit here.
                    if (!status.Equals("ok"))
                    {
                        rs = ResultState.ERROR;
                        result.State = ResultState.ERROR;
                        oldMessage.AppendLine("--" + ResultState.ERROR.ToString() + ": Temperature " + number.ToString() + " has state " + status + " (" + Math.Round(valueC, 1).ToString() + " °C " + valueF.ToString() + " °F)");
                    }
                    else
                    {
                        tmpOVCnt++;
                        rs = ResultState.OK;
                        oldMessage.AppendLine("--" + ResultState.OK.ToString() + ": Temperature " + number.ToString() + " has state " + status + " (" + Math.Round(valueC, 1).ToString() + " °C " + valueF.ToString() + " °F)");
                    }

                    //add measurement
                    result.MeasurementValues.setValue("Temp" + number.ToString(), valueC);

                    // Both units are stored so the caller can show either.
                    ResultValue rv = new ResultValue(rs);
                    rv.addValue("number", number);
                    rv.addValue("stateStr", status);
                    rv.addValue("valueC", valueC); rv.addValue("valueF", valueF);

                    tmpОVItems.Add(rv);
                }
            }

            

            //check if we have some temperature values otherwise our outdated table is missing the values
            if (tmpCnt == 0)
            {
                // Only an info marker is added; the overall state is not changed when no sensor
                // data exists.
                oldMessage.AppendLine("--Error: No temp information available.");
                log4.Debug("Could not retrieve temp information. Should check if OIDs has changed.");
                result.addValue("tempInfoErr", new ResultValue( ResultState.ERROR));
            }
            else
            {
                ResultValue tempOVVal = null;
                // Any sensor at or above its max (or with a status other than "ok") makes the
                // summary ERROR.
                if (tmpOVCnt != tmpОVItems.Count)
                {
                    result.State = ResultState.ERROR;
                    tempOVVal = new ResultValue( result.State);
                    //already added before 
                }
                else
                {
                    tempOVVal = new ResultValue(ResultState.OK);
                }

                //add overall info with all values including the item values themself
                tempOVVal.addValue("succCnt", tmpOVCnt);
                tmpОVItems.ForEach(item => { tempOVVal.addValue("items", item); });
                result.addValue("tempInfo", tempOVVal);
            }

            return result;
        }

        /// <summary>
        /// Returns a map from sensor type text to its value as a string, read from the unsuffixed
        /// temperature table. It opens its own SNMP session and does no reachability or layout
        /// detection, so it uses the current useNewVersion as set by a prior getReadyNasData call
        /// (true if none ran); under the _OLD layout it returns an empty map.
        /// </summary>
        public Dictionary<string, string> getTemperature(string ipAdress, string community)
        {
            
            SNMP snmp = new SNMP(SnmpVersion.Ver2);//SNMP "basic" class
            snmp.Timeout = 25000;//25s as it could be that the nas has to spin up drives and then respond 
            IPAddress ipAddress = null;

            // Name resolution runs before any table read; resolution errors are not caught here
            // and reach the caller.
            ipAddress = SNMP.getIPFromHostName(ipAdress);

            Dictionary<string, string> output = new Dictionary<string, string>();

            Variable[,] tmp;
            int tmpCnt = 0;


            // No branch exists for the _OLD layout, so in that case nothing is read.
            if (useNewVersion)
            {
                tmp = snmp.getSnmpTableViaWalk(ipAddress, TEMP_TABLE, community, TEMP_NUMBER, TEMP_MAX);//temperatureNumber is the name of the row

                //table info
                tmpCnt = tmp.GetLength(0);
                for (int i = 0; i < tmpCnt; i++)
                {
                    int number = int.Parse(tmp[i, 0].Data.ToString());
                    int value = int.Parse(tmp[i, 1].Data.ToString());
                    string type = tmp[i, 2].Data.ToString();
                    // Dictionary.Add throws ArgumentException if two sensors report the same type
                    // text.
                    output.Add(type, value.ToString());

                }
            }

            // The values are raw readings; max and min are not read, and the ignore list is not
            // applied.
            return output;
        }

        /// <summary>
        /// Walks the fan table of the active layout, adds a chart value per fan and a fanInfo
        /// summary. Fans are judged only in the unsuffixed layout, where a status without "ok" is
        /// an error; legacy fans are always counted as passing. A failed fan does not set
        /// result.State in the loop; the state is set when the summary finds fewer successes than
        /// items.
        /// </summary>
        private Result getReadyNASFanData(Result result, IPAddress ipAddress, SNMP snmp, string community) { 
            Variable[,] fans;
            int fanCnt = 0;

        

            //overall staus of fans for error handling
            List<ResultValue> fanОVItems = new List<ResultValue>();
            int fanOVCnt = 0;

            if (useNewVersion)
            {
                // The walk spans columns 1 to 4, read as number, RPM, status and type.
                fans = snmp.getSnmpTableViaWalk(ipAddress, FAN_TABLE, community, FAN_NUMBER, FAN_TYPE); //fan number, value, status

                //table info
                fanCnt = fans.GetLength(0);
                for (int i = 0; i < fanCnt; i++)
                {
                    int number = int.Parse(fans[i, 0].Data.ToString());
                    int rpm = int.Parse(fans[i,1].Data.ToString());
                    string status = fans[i, 2].Data.ToString();
                    string type = fans[i, 3].Data.ToString();

                    ResultValue rv = null;

                    //check for state and measure staus in value
                    //bad. reports OK if not installed and empty!
                    if (!status.Contains("ok"))
                    {
                        // The RPM is still charted for a failed fan, so the chart keeps one point
                        // per fan in both cases.
                        rv = new ResultValue(ResultState.ERROR);
                        oldMessage.AppendLine("--" + ResultState.ERROR.ToString() + ":  " + type + " Fan has state: " + status + " ( " + rpm.ToString() + " RPM ).");
                        result.MeasurementValues.setValue("Fan " + number.ToString(), rpm);
                    }
                    else
                    {
                        rv = new ResultValue(ResultState.OK);
                        oldMessage.AppendLine("--" + ResultState.OK.ToString() + ":  " + type + " has state: " + status + " ( " + rpm.ToString() + " RPM ).");
                        result.MeasurementValues.setValue("Fan " + number.ToString(), rpm);
                        fanOVCnt++;
                    }

                    rv.addValue("number", number);
                    rv.addValue("stateStr", status);
                    rv.addValue("rpm", rpm);
                    rv.addValue("type", type);
                    fanОVItems.Add(rv);
                }
            }
            else//old version
            {
                // The legacy walk spans columns 1 to 3, read as number, RPM and type; there is no
                // status to judge.
                fans = snmp.getSnmpTableViaWalk(ipAddress, FAN_TABLE_OLD, community, FAN_NUMBER_OLD, FAN_TYPE_OLD); //fan number, value, status

                //table info
                fanCnt = fans.GetLength(0);
                for (int i = 0; i < fanCnt; i++)
                {
                    int number = int.Parse(fans[i, 0].Data.ToString());
                    int rpm = int.Parse(fans[i, 1].Data.ToString());
                    string type = fans[i, 2].Data.ToString();

                    // Legacy fan items keep UNKNOWN state while still being counted as successes,
                    // so the legacy fan summary is always OK.
                    ResultValue rv = new ResultValue(ResultState.UNKNOWN);
                    //just log fana and there speed
                    fanOVCnt++;
                    oldMessage.AppendLine("--Fan:" + number.ToString());
                    oldMessage.AppendLine("----Info: " + type + " Fan has " + rpm.ToString() + " RPM.");

                    //add measurement
                    if (result.MeasurementValues == null)
                    {
                        // Guards against a null collection; in the getReadyNasData path it has
                        // already been created.
                        result.MeasurementValues = new MeasurementValues(MeasurementUnit.SINGLE);
                    }
                    result.MeasurementValues.setValue("Fan " + number.ToString(), rpm);

                    rv.addValue("number", number);
                    rv.addValue("rpm", rpm);
                    rv.addValue("type", type);
                    fanОVItems.Add(rv);
                }
            }

            

            
            //check if we have some fans otherwise our outdated table is missing the values
            if (fanCnt == 0)
            {
                // No fan rows only adds an info marker; the overall state is not changed.
                oldMessage.AppendLine("--Info: No fan information available.");
                log4.Debug("Could not retrieve fan information. Should check if OIDs has changed.");
                result.addValue("fanInfoErr", new ResultValue( ResultState.ERROR));
            }
            else
            {
                ResultValue fanOVVal = null;
                // Only possible in the unsuffixed layout, where a fan status without "ok" leaves
                // fanOVCnt below the item count.
                if (fanOVCnt != fanОVItems.Count)
                {
                    result.State = ResultState.ERROR;
                    fanOVVal = new ResultValue( result.State);
                    //already added before 
                }
                else
                {
                    fanOVVal = new ResultValue(ResultState.OK);
                }

                //add overall info with all values including the item values themself
                fanOVVal.addValue("succCnt", fanOVCnt);
                fanОVItems.ForEach(item => { fanOVVal.addValue("items", item); });
                result.addValue("fanInfo", fanOVVal);
            }

            //RETURN
            return result;
        }

        /// <summary>
        /// Reads the disk table of the active layout into Disk objects keyed by "number, model". It
        /// opens its own SNMP session from the host name and does no judging; getReadyNasData
        /// evaluates the returned disks.
        /// </summary>
        private Dictionary<string, Disk> getDisks(String ip, String community)
        {

            // A separate SNMP object with the same 25 s timeout as in getReadyNasData, since this
            // method receives only the host name and community.
            SNMP snmp = new SNMP(SnmpVersion.Ver2);//need a variableable because code analyse is not correct!
            IPAddress ipAddress = SNMP.getIPFromHostName(ip);

            snmp.Timeout = 25000;//25s as it could be that the nas has to spin up drives and then respond 
            Dictionary<string, Disk> disks = new Dictionary<string, Disk>();
            //1. get the basic info of all disks
            if (!useNewVersion)
            {
                // The walk spans columns 1 to 5, read as number, channel, model, state and
                // temperature at indexes 0 to 4.
                Variable[,] diskArray = snmp.getSnmpTableViaWalk(ipAddress, DISK_TABLE_OLD, community, DISK_NUMBER_OLD, DISK_TEMPERATURE_OLD); //contains number, name and state and temperature

                //2. iterate over each disk and create a list
                int diskCnt = diskArray.GetLength(0);
                for (int i = 0; i < diskCnt; i++)
                {
                    // Any non-numeric number, channel or temperature cell throws and ends the disk
                    // stage in getReadyNasData with ERROR.
                    int number = int.Parse(diskArray[i, 0].Data.ToString());
                    string model = diskArray[i, 2].Data.ToString().Trim();
                    int channel = int.Parse(diskArray[i, 1].Data.ToString());
                    string state = diskArray[i, 3].Data.ToString();
                    // Arguments are passed in the order temperature, state, channel, model,
                    // number.
                    Disk disk = new Disk(int.Parse(diskArray[i, 4].Data.ToString()), state, channel, model, number);
                    //add it to the list
                    disks.Add(disk.Number.ToString() + ", " + disk.Model, disk);
                }
            }
            else
            {
                // The walk spans columns 1 to 10; each property below is read at index column-1 of
                // its constant, e.g. state (column 9) at index 8 and temperature (column 10) at
                // index 9.
                Variable[,] diskArray = snmp.getSnmpTableViaWalk(ipAddress, DISK_TABLE, community, DISK_NUMBER, DISK_TEMPERATURE); //contains number, name and state and temperature
                //2. iterate over each disk and create a list
                int diskCnt = diskArray.GetLength(0);
                for (int i = 0; i < diskCnt; i++)
                {
                    // Properties are set one by one; Channel is not set from this table.
                    Disk disk = new Disk();
                    disk.ID = diskArray[i, 1].Data.ToString();
                    disk.Number = int.Parse(diskArray[i, 0].Data.ToString());
                    disk.Model = diskArray[i, 4].Data.ToString().Trim();
                    disk.State = diskArray[i, 8].Data.ToString();
                    // Kept in Celsius; -1 is the value getReadyNasData reports as N\A.
                    disk.Temp = int.Parse(diskArray[i, 9].Data.ToString());
                    // Capacity is parsed as long so large disk sizes fit.
                    disk.Capacity = long.Parse(diskArray[i, 6].Data.ToString());
                    disk.AtaError = int.Parse( diskArray[i, 5].Data.ToString());
                    disk.Slotname = diskArray[i, 2].Data.ToString();
                    disk.DiskInterface = diskArray[i, 7].Data.ToString();
                    disk.Serial = diskArray[i, 3].Data.ToString();
                    //add it to the list
                    disks.Add(disk.Number.ToString() + ", " + disk.Model, disk);
                }
            }

            return disks;
        }

        /// <summary>
        /// Defaults to the unsuffixed layout; getReadyNasData overwrites it during device-info
        /// detection, and every reader and getTemperature branch on it.
        /// </summary>
        private bool useNewVersion = true;
        /// <summary>
        /// A static logger shared by all instances.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ReadyNASHealthAgent));
    }
}
