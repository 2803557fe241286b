/*
 * Checks a QNAP device over SNMP and fills a Result with a state for each disk and each volume,
 * plus a readable report. getQnapHDDInfo first parses the volume threshold and resolves the host.
 * It then tests reachability by ping and then by SNMP, retrying each once after a pause. Only if
 * the result state is still OK does it walk the disk table and, unless the selection contains
 * NONE, the volume table. Each failed check sets the overall state to CRITICAL, and every step
 * appends to the oldMessage buffer, which becomes result.Message at the end. getSelectedDisks
 * builds the filter list, and getVolumesFromSNMP supplies the name-to-state choices.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuaneVex.Agents.QnapHDDStatusAgent {
    class QnapHDDFuncs {
        /// <summary>
        /// The logger is keyed on QnapHDDStatusAgent, so entries from here and from the agent class
        /// share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(QnapHDDStatusAgent));

        private const string MODEL_NAME = ".1.3.6.1.4.1.24681.1.2.12.0";

        /// <summary>
        /// Disk table walked in getQnapHDDInfo. Each column constant below is read from the walk
        /// result at its value minus one, so HDD_DESC 2 is index 1 and HDD_SMART 7 is index 6.
        /// </summary>
        private const string HDD_TABLE = ".1.3.6.1.4.1.24681.1.2.11";
        private const int HDD_DESC = 2;
        private const int HDD_STATUS = 4;
        private const int HDD_CAP = 6;
        private const int HDD_SMART = 7;

        /// <summary>
        /// Volume table walked by getQnapHDDInfo and getVolumesFromSNMP. VOL_DESC 2 is read at
        /// index 1, VOL_TOTAL 4 at index 3, VOL_FREE 5 at index 4 and VOL_STATUS 6 at index 5.
        /// </summary>
        private const string VOL_TABLE = ".1.3.6.1.4.1.24681.1.2.17";
        private const int VOL_STATUS = 6;
        private const int VOL_FREE = 5;
        private const int VOL_DESC = 2;
        private const int VOL_TOTAL = 4;

        private const string NUMBER_HDDS = ".1.3.6.1.4.1.24681.1.2.10.0";
        private const string NUMBER_VOLUMES = ".1.3.6.1.4.1.24681.1.2.16.0";
        private const string VOLUME_STATUS = ".1.3.6.1.4.1.24681.1.2.17.1.6";
        private const string VOLUME_FREE = ".1.3.6.1.4.1.24681.1.2.17.1.5";
        private const string VOLUME_DESC = ".1.3.6.1.4.1.24681.1.2.17.1.2.1";
        private const string VOLUME_TOTAL = ".1.3.6.1.4.1.24681.1.2.17.1.4";

        private const int USED_SPACE_PERCENT = 90;

        private const string HR_STORAGE_TABLE = ".1.3.6.1.2.1.25.2.3.1";
        private const int STOR_DESC = 3;
        private const int STOR_ALLOC_UNIT = 4;
        private const int STOR_SIZE = 5;
        private const int STOR_USED = 6;

        /// <summary>
        /// Separator between volume names in the stored selection string, split by
        /// getSelectedDisks.
        /// </summary>
        private const string SPLIT_STRING = "|,|";

        /// <summary>
        /// Report text for the current check. It is replaced at the start of each getQnapHDDInfo
        /// call and copied into result.Message just before that call returns.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();


        /// <summary>
        /// Same check with normalAsError set to false, so both "good" and "normal" SMART states
        /// count as OK.
        /// </summary>
        public Result getQnapHDDInfo(String ip, String community, String selectedVolumesRAW, double minFreeSpaceHDInGbytes, String minFreeSpaceVolumeInPercentRaw, Boolean ignoreSMART, Result result) {
            return getQnapHDDInfo(ip, community, selectedVolumesRAW, minFreeSpaceHDInGbytes, minFreeSpaceVolumeInPercentRaw, ignoreSMART, false, result);
        }

        public Result getQnapHDDInfo(String ip, String community, String selectedVolumesRAW, double minFreeSpaceHDInGbytes, String minFreeSpaceVolumeInPercentRaw, Boolean ignoreSMART, Boolean normalAsError, Result result) {
            // One SNMP v2 client with a timeout of 25000 serves every request in this check.
            SNMP snmp = new SNMP(SNMP.VERSION_2);
            snmp.Timeout = 25000;
            System.Net.IPAddress ipAddress = null;
            List<String> selectedVolumes = new List<string>();
            Boolean areVolumesPercentageTooHigh = false;
            // Default volume threshold of 20 percent, kept when the raw value cannot be parsed or
            // is 100 or more.
            double minFreeSpaceVolumeInPercent = 20;
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("QNAP HDD Overview");
            oldMessage.AppendLine("----------------------------------------------");

            try {
                // Parsing "0,12" gives 12 or 0.12, never 120, so a comma in the threshold is
                // always swapped for a dot, and the value is then parsed with the invariant
                // culture whatever the current culture is.
                if (double.Parse("0,12") != 120){ // check for custom locale decimal separator settings
                    if (minFreeSpaceVolumeInPercentRaw.Contains(","))
                        minFreeSpaceVolumeInPercentRaw = minFreeSpaceVolumeInPercentRaw.Replace(",", ".");
                }
                // An unparsable threshold falls back to the default of 20.
                if (!double.TryParse(minFreeSpaceVolumeInPercentRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out minFreeSpaceVolumeInPercent))
                    minFreeSpaceVolumeInPercent = 20;
                // A threshold of 100 or above could never pass, so it is clamped back to 20. The
                // flag makes the report add a note about this near the end. For example, "150"
                // becomes 20.
                if (minFreeSpaceVolumeInPercent >= 100) {
                    minFreeSpaceVolumeInPercent = 20;
                    areVolumesPercentageTooHigh = true;
                }

                // A caller-supplied MeasurementValues is reused; otherwise one is created so that
                // per-volume percentages can be recorded later.
                if (result.MeasurementValues == null)
                    result.MeasurementValues = new DataTypes.Agents.MeasurementValues(MeasurementUnit.CAPACITY_USED);

                ipAddress = SNMP.getIPFromHostName(ip);
                // An empty selection gives an empty list, which the volume loop treats as "check
                // every volume".
                selectedVolumes = getSelectedDisks(selectedVolumesRAW);

                // The ping is tried twice with a 10 second sleep in between. Only a second failure
                // marks the device CRITICAL, which also skips the SNMP test and every table read.
                if (!snmp.isDeviceOnline(ipAddress)) {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ipAddress)) {
                        oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }
                }

                // The SNMP test runs only when the ping step left the state OK, and it follows the
                // same two-tries-with-pause pattern.
                if (result.State == ResultState.OK) {
                    if (!snmp.isPossible(ip, community)) {
                        System.Threading.Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community)) {
                            oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.CRITICAL));
                            result.State = ResultState.CRITICAL;
                        }
                    }
                }
            } catch (Exception exp) {
                log4.Error("QNAP Health, init funcs", exp);
                result.State = ResultState.CRITICAL;
                oldMessage.AppendLine("Could not init Qnap hdd check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
            }

            // All SNMP table reads depend on the state still being OK after setup. Otherwise only
            // the header and error lines reach the message.
            if (result.State == ResultState.OK) {
                String deviceName = "Unknown QNAP";
                // If reading the model name throws, the label stays "Unknown QNAP" and the check
                // goes on.
                try {
                    deviceName = snmp.getSNMPValue(ipAddress, MODEL_NAME);
                } catch (Exception) { }
                oldMessage.AppendLine("--Check on " + deviceName);
                oldMessage.AppendLine();

                ResultValue qnapInfoValue = new ResultValue(ResultState.INFO);
                qnapInfoValue.addValue("dev", deviceName);
                result.addValue("qnapInfo", qnapInfoValue);

                #region HDD enumeration
                try {

                    // Each row is one disk, with columns read by index as described at HDD_TABLE.
                    Variable[,] hddInfo = snmp.getSnmpTableViaWalk(ipAddress, HDD_TABLE, community, 1, 7);
                    int hddcnt = hddInfo.GetLength(0);
                    log4.Debug("Number of HDDs in table: " + hddcnt.ToString());
                    // An empty table is walked once more after a 25 second sleep. Only a second
                    // empty result counts as "no disks".
                    if (hddcnt == 0) { // 2nd request if empty (probably hdd spin up in progress)
                        System.Threading.Thread.Sleep(25000); // wait 25s to give HDD time to spin up
                        hddInfo = snmp.getSnmpTableViaWalk(ipAddress, HDD_TABLE, community, 1, 7);
                        hddcnt = hddInfo.GetLength(0);
                    }


                    oldMessage.AppendLine("HDD Overview");
                    oldMessage.AppendLine("----------------------------------------------");
                    // Finding no disks after the retry makes the whole result CRITICAL, with no
                    // per-disk entries.
                    if (hddcnt == 0) { // no hdd found
                        oldMessage.AppendLine("--ERROR: No hard disks found!");
                        result.addValue("noHDDs", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    } else {
                        List<ResultValue> hddAllValues = new List<ResultValue>();
                        int hddSuccCount = 0;
                        for (int i = 0; i < hddcnt; i++){ // HDDs found -> go through
                            try {

                                String hddName = hddInfo[i, 1].Data.ToString();
                                int hddStatus = int.Parse(hddInfo[i, 3].Data.ToString());

                                ResultValue hddValue = new ResultValue(ResultState.INFO);
                                hddValue.addValue("name", hddName);
                                
                                oldMessage.AppendLine("HDD: " + hddName);

                                // A disk reporting -5 is logged as not available and is not added
                                // to hddAllValues or to hddSuccCount, so it cannot change the
                                // success comparison below.
                                if (hddStatus.Equals(-5)) { // not available
                                    hddValue.addValue("hddStateStr", "Not available");
                                    hddValue.addValue("hddState", ResultState.INFO);
                                    oldMessage.AppendLine("--INFO: " + hddName + " is not available");
                                } else {

                                    // Capacity is converted in GB mode, so "931,5 GB" becomes
                                    // 931.5. Only GB and TB suffixes are recognised.
                                    String hddSpace = hddInfo[i, 5].Data.ToString();
                                    double hddSpaceGB = this.convertSNMPSpaceValToDouble(hddSpace, true);

                                    // Marks this disk as failed for the success count. Each
                                    // failing check also sets the overall state to CRITICAL on its
                                    // own.
                                    bool hasErrors = false;

                                    switch (hddStatus) { // OK: 0, -6 invalid drive, -9 HDD read/write errors else error
                                        case 0:
                                            oldMessage.AppendLine("--OK: State is Ready");
                                            hddValue.addValue("hddStateStr", "Ready");
                                            hddValue.addValue("hddState", ResultState.OK);
                                            break;
                                        case -6:
                                            oldMessage.AppendLine("--ERROR: State is invalid");
                                            hddValue.addValue("hddStateStr", "Invalid");
                                            hddValue.addValue("hddState", ResultState.CRITICAL);
                                            hasErrors = true;
                                            result.State = ResultState.CRITICAL;
                                            break;
                                        case -9:
                                            oldMessage.AppendLine("--ERROR: State is read/write errors");
                                            hddValue.addValue("hddStateStr", "Read/Write errors");
                                            hddValue.addValue("hddState", ResultState.CRITICAL);
                                            result.State = ResultState.CRITICAL;
                                            hasErrors = true;
                                            break;
                                        default:
                                            oldMessage.AppendLine("--ERROR: State is in an unknown state");
                                            hddValue.addValue("hddStateStr", "Unknown");
                                            hddValue.addValue("hddState", ResultState.CRITICAL);
                                            result.State = ResultState.CRITICAL;
                                            hasErrors = true;
                                            break;
                                    }


                                    // The capacity value from the table is compared with
                                    // minFreeSpaceHDInGbytes. With the agent's default of 0.5, any
                                    // disk reporting at least 0.5 GB passes.
                                    if (hddSpaceGB < minFreeSpaceHDInGbytes) { // HDD capacity too low
                                        result.State = ResultState.CRITICAL;
                                        oldMessage.AppendLine("--ERROR: Capacity is too low," + hddSpaceGB.ToString() + " GB");
                                        hddValue.addValue("capState", ResultState.CRITICAL);
                                        hasErrors = true;
                                    } else {
                                        oldMessage.AppendLine("--OK: Capacity is " + hddSpaceGB.ToString() + " GB");
                                        hddValue.addValue("capState", ResultState.OK);
                                    }
                                    hddValue.addValue("capStateStr", hddSpaceGB);

                                    String smartState = hddInfo[i, 6].Data.ToString();
                                    // When normalAsError is false, "good" and "normal" (any case)
                                    // are OK; when it is true, only "good" is. In both modes
                                    // ignoreSMART downgrades any other state to INFO without
                                    // marking the disk as failed.
                                    if (!normalAsError) {
                                        if(smartState.ToLower() == "good" || smartState.ToLower() == "normal") { //good or normal
                                            oldMessage.AppendLine("--OK: SMART state is " + smartState);
                                            hddValue.addValue("smartState", ResultState.OK);
                                        } else {
                                            if (ignoreSMART) { // SMART error
                                                oldMessage.AppendLine("--INFO: SMART state is " + smartState);
                                                hddValue.addValue("smartState", ResultState.INFO);
                                            } else {
                                                oldMessage.AppendLine("--ERROR: SMART state is " + smartState);
                                                hddValue.addValue("smartState", ResultState.CRITICAL);
                                                hasErrors = true;
                                                result.State = ResultState.CRITICAL;
                                            }
                                        }
                                    } else {
                                        switch (smartState.ToLower()) {
                                            case "good":          //GOOD
                                                oldMessage.AppendLine("--OK: SMART state is " + smartState);
                                                hddValue.addValue("smartState", ResultState.OK);
                                                break;
                                            default:
                                                if (ignoreSMART) { // SMART error
                                                    oldMessage.AppendLine("--INFO: SMART state is " + smartState);
                                                    hddValue.addValue("smartState", ResultState.INFO);
                                                } else {
                                                    oldMessage.AppendLine("--ERROR: SMART state is " + smartState);
                                                    hddValue.addValue("smartState", ResultState.CRITICAL);
                                                    hasErrors = true;
                                                    result.State = ResultState.CRITICAL;
                                                }
                                                break;
                                        }
                                    }



                                    // A disk counts as successful only if its status, capacity and
                                    // SMART checks all passed.
                                    if (!hasErrors)
                                        hddSuccCount++;

                                    hddValue.addValue("smartStateStr", smartState);
                                    hddAllValues.Add(hddValue);
                                    oldMessage.AppendLine();
                                }
                            }  catch (Exception exp) {
                                log4.Error("QnapHDDStatus HDD Number " + i.ToString(), exp);
                            }
                        }
                        ResultValue hddOVVal = null;
                        // hddSuccCount only grows for disks that are added to the list, so a
                        // mismatch means at least one listed disk failed. For example, four disks
                        // with one SMART failure give 3 of 4, and the summary is CRITICAL.
                        if (hddSuccCount != hddAllValues.Count) {
                            result.State = ResultState.CRITICAL;
                            hddOVVal = new ResultValue(ResultState.CRITICAL);
                        } else {
                            hddOVVal = new ResultValue(ResultState.OK);
                        }
                        hddOVVal.addValue("succCnt", hddSuccCount);
                        // Each disk's value is added under the same "items" key of the summary
                        // entry.
                        hddAllValues.ForEach((item) => hddOVVal.addValue("items", item));
                        result.addValue("hddInfo", hddOVVal);
                    }
                } catch (Exception exp) {
                    log4.Error("QnapHDDStatus HDD enumeration", exp);
                    oldMessage.AppendLine("--ERROR: Could not read hard disk information");
                    result.State = ResultState.CRITICAL;
                }
                #endregion

                #region Volumes
                // Substring test on the raw selection: any selection containing NONE skips the
                // whole volume section, including its table walk.
                if (!selectedVolumesRAW.Contains("NONE")) { // Bugfix: if no volumes are selected -> hide info
                    try {
                        Variable[,] volInfo = snmp.getSnmpTableViaWalk(ipAddress, VOL_TABLE, community, 1, 6);
                        int volcnt = volInfo.GetLength(0);

                        oldMessage.AppendLine("Volume Overview");
                        oldMessage.AppendLine("----------------------------------------------");

                        int volCheckedCounter = 0;
                        if (volcnt == 0) {  // no volumes
                            oldMessage.AppendLine("--ERROR: No volumes found!");
                            result.addValue("noVols", new ResultValue(ResultState.CRITICAL));
                            result.State = ResultState.CRITICAL;
                        } else { 
                            List<ResultValue> volValues = new List<ResultValue>();
                            int volSuccCnt = 0;
                            for (int i = 0; i < volcnt; i++) {
                                String volName = volInfo[i, 1].Data.ToString();
                                String volState = volInfo[i, 5].Data.ToString();
                                // An empty selection, or one containing ALL, checks every volume.
                                // Otherwise only volumes whose name exactly matches a selected
                                // entry are checked.
                                if (selectedVolumes.Count > 0 && !selectedVolumes.Contains("ALL") && !selectedVolumes.Contains(volName)) {
                                    continue;
                                }
                                ResultValue volValue = new ResultValue(ResultState.INFO);
                                volValue.addValue("name", volName);

                                volCheckedCounter++;
                                oldMessage.AppendLine("Volume: " + volName);

                                Boolean hasErrors = false;

                                // A volume that is not "Ready" is CRITICAL when its name contains
                                // "raid" (any case), when it was named in the selection, or when
                                // ALL was selected. Otherwise it is only INFO. Such a volume is
                                // added to the result directly and is kept out of volValues and
                                // volSuccCnt.
                                if (!volState.Equals("Ready")) {
                                    if ((volName.ToLower().Contains("raid") || selectedVolumes.Contains(volName) || selectedVolumes.Contains("ALL"))){  // SW Raids are usually not showing Desc
                                        oldMessage.AppendLine("--ERROR: State is " + volState);
                                        volValue.addValue("volState", ResultState.CRITICAL);
                                        result.State = ResultState.CRITICAL;
                                        hasErrors = true;
                                    } else {
                                        volValue.addValue("volState", ResultState.INFO);
                                        oldMessage.AppendLine("--Info: State is " + volState);
                                    }
                                    volValue.addValue("volStateStr", volState);
                                    result.addValue("volInfo", volValue);
                                    oldMessage.AppendLine();
                                } else {
                                    volValue.addValue("volStateStr", volState);
                                    volValue.addValue("volState", ResultState.OK);
                                    oldMessage.AppendLine("--OK: State is " + volState);
                                    String volSpaceFree = volInfo[i, 4].Data.ToString();
                                    String volSpaceFreeStr = volSpaceFree;
                                    double volSpaceFreeVal = this.convertSNMPSpaceValToDouble(volSpaceFree, false);
                                    String volSpaceTotal = volInfo[i, 3].Data.ToString();
                                    String volSpaceTotalStr = volSpaceTotal;
                                    log4.Debug("Space: " + volSpaceFreeStr + " of " + volSpaceTotalStr);
                                    double volSpaceTotalVal = this.convertSNMPSpaceValToDouble(volSpaceTotal, false);
                                    // For example, free "200 GB" and total "1 TB" give
                                    // 214748364800 / 1099511627776 * 100 = 19.53, which rounds to
                                    // 19.5. That is below the default of 20, so the volume is
                                    // CRITICAL.
                                    double volFreePercentage = ((volSpaceFreeVal / volSpaceTotalVal) * 100);
                                    volFreePercentage = Math.Round(volFreePercentage, 1);
                                    // The rounded free percentage is recorded under the volume
                                    // name together with the threshold it was checked against.
                                    result.MeasurementValues.setValue(volName, volFreePercentage, minFreeSpaceVolumeInPercent);
                                    if (volFreePercentage < minFreeSpaceVolumeInPercent) {
                                        oldMessage.AppendLine("--ERROR:  Free Space is too low, " + volFreePercentage.ToString() + " % ( " + volSpaceFreeStr + " of " + volSpaceTotalStr + " )");
                                        volValue.addValue("spaceState", ResultState.CRITICAL);
                                        result.State = ResultState.CRITICAL;
                                        hasErrors = true;
                                    } else {
                                        oldMessage.AppendLine("--OK: Free Space is " + volFreePercentage.ToString() + " % ( " + volSpaceFreeStr + " of " + volSpaceTotalStr + " )");
                                        volValue.addValue("spaceState", ResultState.OK);
                                    }
                                    volValue.addValue("spacePerc", volFreePercentage);
                                    volValue.addValue("spaceFree", volSpaceFreeStr);
                                    volValue.addValue("volTotalWithUnit", volSpaceTotalStr);

                                    volValues.Add(volValue);
                                    if (!hasErrors)
                                        volSuccCnt++;
                                    oldMessage.AppendLine();
                                }
                            }
                            // A zero count means the table had volumes but none matched the
                            // selection, which is reported as CRITICAL. If every checked volume
                            // was not Ready, volValues is empty and no summary entry is added.
                            if (volCheckedCounter == 0) {
                                oldMessage.AppendLine("--ERROR: No volumes checked!");
                                result.addValue("noVolsChecked", new ResultValue(ResultState.CRITICAL));
                                result.State = ResultState.CRITICAL;
                            } else if (volValues.Count > 0) {
                                ResultValue volOVVal = null;
                                // As with disks, one failed volume among the listed ones makes
                                // both the summary entry and the overall state CRITICAL.
                                if(volSuccCnt != volValues.Count) {
                                    result.State = ResultState.CRITICAL;
                                    volOVVal = new ResultValue(ResultState.CRITICAL);
                                }else {
                                    volOVVal = new ResultValue(ResultState.OK);
                                }
                                volOVVal.addValue("succCnt", volSuccCnt);
                                volValues.ForEach((item) => volOVVal.addValue("items", item));
                                result.addValue("volInfo", volOVVal);
                            }
                        }
                    } catch(Exception exp) {
                        log4.Error("QnapHDDStatus Volume Number", exp);
                        oldMessage.AppendLine("--ERROR: Could not read volume information");
                        result.State = ResultState.CRITICAL;
                    }
                }
                // The note about the clamped threshold is added even when the volume section was
                // skipped by NONE, as long as the early checks passed.
                if (areVolumesPercentageTooHigh) {
                    oldMessage.AppendLine();
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Info: Volume tresshold was set to 20% (if your entered value was higher or equal than 100)");
                    result.addValue("volThrInf", new ResultValue(ResultState.INFO));
                }
                #endregion

            }
            // Set on every path, including offline and setup failures, since those paths also
            // write their reason to the buffer.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Builds a map from volume name to reported state, used by the agent to offer volume
        /// choices. Any exception, including a duplicate name rejected by Dictionary.Add, is
        /// logged. The entries added before the failure are still returned.
        /// </summary>
        public Dictionary<String, String> getVolumesFromSNMP(String ip, String community) {
            Dictionary<String, String> allKnownVols = new Dictionary<String, String>(); 
            try {
                SNMP snmp = new SNMP();
                System.Net.IPAddress ipAddress = SNMP.getIPFromHostName(ip);
                Variable[,] snmpVolList = snmp.getSnmpTableViaWalk(ipAddress, VOL_TABLE, community, 1, 6);
                int volcnt = snmpVolList.GetLength(0);
                for (int i = 0; i < volcnt; i++) {
                    String volName = snmpVolList[i, 1].Data.ToString();
                    String volState = snmpVolList[i, 5].Data.ToString();
                    allKnownVols.Add(volName, volState);
                }
            } catch (Exception exp) {
                log4.Error("QNAP getvolumes", exp);
            }
            return allKnownVols;
        }

        /// <summary>
        /// Only "GB" and "TB" suffixes are recognised; any other unit returns -1. Commas are swapped
        /// for dots before parsing with the invariant culture. In GB mode "1.5
        /// TB" gives 1536, and in byte mode "2 GB" gives 2147483648.
        /// </summary>
        private double convertSNMPSpaceValToDouble(String spaceStr, Boolean fromGB) {
            // Stays -1 when the text contains neither GB nor TB.
            double retVal = -1;
            // After a GB match the string is cut before "GB", so the TB branch below no longer
            // finds a unit to act on.
            if (spaceStr.Contains("GB")) {
                spaceStr = spaceStr.Substring(0, spaceStr.IndexOf("GB")).Trim();
                if (spaceStr.Contains(","))
                    spaceStr = spaceStr.Replace(",", ".");
                if (fromGB)
                    retVal = double.Parse(spaceStr, CultureInfo.InvariantCulture);
                else
                    retVal = double.Parse(spaceStr, CultureInfo.InvariantCulture) * 1024 * 1024 * 1024;
            }

            if (spaceStr.Contains("TB")) {
                spaceStr = spaceStr.Substring(0, spaceStr.IndexOf("TB")).Trim();
                if (spaceStr.Contains(","))
                    spaceStr = spaceStr.Replace(",", ".");
                if (fromGB)
                    retVal = double.Parse(spaceStr, CultureInfo.InvariantCulture) * 1024;
                else
                    retVal = double.Parse(spaceStr, CultureInfo.InvariantCulture) * 1024 * 1024 * 1024 * 1024;
            }
            return retVal;
        }

        /// <summary>
        /// Splits a stored selection such as "vol1|,|vol2" into ["vol1", "vol2"] and drops empty
        /// pieces, so "|,|vol1|,|" gives ["vol1"]. Text without the separator becomes a single
        /// entry. Null or empty input gives an empty list, which means all volumes.
        /// </summary>
        public static List<String> getSelectedDisks(String selString) {
            List<string> selectedVolumes = new List<string>();
            if (!String.IsNullOrEmpty(selString)) {
                String[] selVolArray;
                if (selString.Contains(SPLIT_STRING)) {
                    selVolArray = selString.Split(new[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
                } else {
                    selVolArray = new[] { selString };
                }
                selectedVolumes = new List<string>(selVolArray);
            }
            return selectedVolumes;
        }


    }
}
