/*
 * Polls a NAS over SNMP for its disk table and turns each row into a DriveObject whose IsOk and
 * IsSmartOk flags say whether the drive and its SMART state count as healthy. DriveHelper has
 * three readers for different table layouts: getHDDStatusLegacy, getHDDStatusNew and
 * getHDDStatusQTS. Each takes a QnapSNMP that is already set up. getDisksFromSNMP instead builds
 * and initializes its own QnapSNMP, then picks a table from its IsQTS flag. The caller's
 * ignoreUnknown, alertMissing, ignoreSMART and normalIsError options are copied into every
 * DriveObject and steer how raw codes become verdicts. getHDDStatusQTS first fills the
 * diskIDToSmart field from the extended table, then looks up each disk's SMART code there by disk
 * ID.
 */
using Lextm.SharpSnmpLib;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.GenericNASHealthAgent
{
    /// <summary>
    /// Holds the raw and translated readings for one drive, plus the policy flags used to judge
    /// them. State starts as the raw SNMP status and may be overwritten with a readable label.
    /// StateStr and SmartStr carry the labels, and IsSmartOk stays null when no SMART verdict was
    /// reached.
    /// </summary>
    public class DriveObject
    {
        private string description;
        private string state;
        private string stateStr;
        private string smart;
        private string smartStr;
        private string temperature;
        private double capacity;
        /// <summary>
        /// Starts as false rather than null, so a reader that never sets it, such as
        /// getHDDStatusLegacy, reports the drive as not spare.
        /// </summary>
        private bool? isSpare = false;
        private bool isOk;
        /// <summary>
        /// Left null until a reader decides. A null means the SMART state could not be judged, for
        /// example when the legacy reader cannot read the SMART cell or the QTS lookup throws.
        /// </summary>
        private bool? isSmartOk;
        /// <summary>
        /// These four policy flags are set only by the constructor and exposed read-only, so a
        /// DriveObject's rules cannot change after it is created.
        /// </summary>
        private bool ignoreUnknown;
        private bool alertMissing;
        private bool ignoreSMART;
        private bool normalIsError;

        public string Description
        {
            get
            {
                return description;
            }

            set
            {
                description = value;
            }
        }

        public string State
        {
            get
            {
                return state;
            }

            set
            {
                state = value;
            }
        }

        public string StateStr
        {
            get
            {
                return stateStr;
            }

            set
            {
                stateStr = value;
            }
        }

        public string Smart
        {
            get
            {
                return smart;
            }

            set
            {
                smart = value;
            }
        }

        public string SmartStr
        {
            get
            {
                return smartStr;
            }

            set
            {
                smartStr = value;
            }
        }

        public string Temperature
        {
            get
            {
                return temperature;
            }

            set
            {
                temperature = value;
            }
        }

        public double Capacity
        {
            get
            {
                return capacity;
            }

            set
            {
                capacity = value;
            }
        }

        public bool? IsSpare
        {
            get
            {
                return isSpare;
            }

            set
            {
                isSpare = value;
            }
        }

        public bool IsOk
        {
            get
            {
                return isOk;
            }

            set
            {
                isOk = value;
            }
        }

        public bool? IsSmartOk
        {
            get
            {
                return isSmartOk;
            }

            set
            {
                isSmartOk = value;
            }
        }

        public bool IgnoreUnknown
        {
            get
            {
                return ignoreUnknown;
            }
        }

        public bool AlertMissing
        {
            get
            {
                return alertMissing;
            }
        }

        public bool IgnoreSMART
        {
            get
            {
                return ignoreSMART;
            }
        }

        public bool NormalIsError
        {
            get
            {
                return normalIsError;
            }
        }
        /// <summary>
        /// The defaults match the reader methods' defaults: unknown states count as errors, a
        /// missing drive raises an alert, SMART is judged, and a SMART value of normal counts as
        /// fine.
        /// </summary>
        public DriveObject(bool ignoreUnknown=false,bool alertMissing=true, bool ignoreSMART = false, bool normalIsError = false)
        {
            this.ignoreUnknown = ignoreUnknown;
            this.alertMissing = alertMissing;
            this.ignoreSMART = ignoreSMART;
            this.normalIsError = normalIsError;
        }

    }
    /// <summary>
    /// Holds no state apart from the diskIDToSmart cache, which keeps its entries across calls on
    /// the same instance.
    /// </summary>
    public class DriveHelper
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(GenericNASHealthAgent));
        /// <summary>
        /// Legacy disk table, walked by getHDDStatusLegacy and by the non-QTS branch of
        /// getDisksFromSNMP. The integers below are its column numbers.
        /// </summary>
        private const string HDD_TABLE = ".1.3.6.1.4.1.24681.1.2.11";
        /// <summary>
        /// Walk results are indexed from zero, so column N is read at position N-1. For example,
        /// status column 4 sits at position 3, which is where getHDDStatusLegacy reads it.
        /// </summary>
        private const int HDD_DESC = 2;
        private const int HDD_STATUS = 4;
        private const int HDD_CAP = 6;

        private const int HDD_SMART = 7;
        private const int HDD_TEMP = 3;

        /// <summary>
        /// Extended disk table, used by getHDDStatusNew and, through fillSmartStatus, as the SMART
        /// source for getHDDStatusQTS.
        /// </summary>
        private const string HDD_TABLE_EX = ".1.3.6.1.4.1.24681.1.4.1.1.1.1.5.2";



        /// <summary>
        /// Column numbers in HDD_TABLE_EX. fillSmartStatus subtracts one from them, and
        /// getHDDStatusNew uses the same positions as literals, e.g. SMART column 5 at position 4.
        /// </summary>
        private const int HDD_TABLE_EX_INDEX = 1;
        private const int HDD_TABLE_EX_ID = 2;
        private const int HDD_TABLE_EX_SUMMARY = 4;
        private const int HDD_TABLE_EX_SMART = 5;
        private const int HDD_TABLE_EX_TEMP = 6;
        private const int HDD_TABLE_EX_SPARE = 7;
        private const int HDD_TABLE_EX_CAP = 9;
        /// <summary>
        /// Disk table for QTS devices. The *_QTS integers that follow are its column numbers, and
        /// getHDDStatusQTS mostly reads them at the number minus one.
        /// </summary>
        private const string HDD_TABLE_QTS = ".1.3.6.1.4.1.55062.1.10.2";
        private const int HDD_TABLE_INDEX_QTS = 1;
        private const int HDD_TABLE_ID_QTS = 2;
        private const int HDD_TABLE_MANUFACTURER_QTS = 3;
        private const int HDD_TABLE_MODEL_QTS = 4;
        private const int HDD_TABLE_SERIAL_QTS = 5;
        private const int HDD_TABLE_TYPE_QTS = 6;
        private const int HDD_TABLE_STATUS_QTS = 7;
        private const int HDD_TABLE_TEMP_QTS = 8;
        private const int HDD_TABLE_CAP_QTS = 9;
        private const string SMART_TABLE_QTS = ".1.3.6.1.4.1.55062.1.10.3";


        /// <summary>
        /// Maps each disk's key cell to its raw status string, choosing the table from IsQTS after
        /// Initialize. Any exception, including a duplicate key from Dictionary.Add, is logged and
        /// swallowed. The caller then gets whatever rows were added before the failure, possibly
        /// none.
        /// </summary>
        public  Dictionary<string, string> getDisksFromSNMP(string ip, string community, int snmpVersion)
        {
            Dictionary<string, string> disksFromSNMP = new Dictionary<string, string>();
            try
            {
                QnapSNMP qnapSNMP = new QnapSNMP(ip, snmpVersion, community);
                qnapSNMP.Initialize();

                if (!qnapSNMP.IsQTS)
                {
                    //get all disks
                    Variable[,] disks = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, HDD_TABLE, qnapSNMP.Community, 1, 7);
                    int numberOfInterfaces = disks.GetLength(0);
                    for (int i = 0; i < numberOfInterfaces; i++)
                    {
                        // Position 1 holds the description column and position 3 the status
                        // column, following the column-minus-one layout.
                        String disksIndex = disks[i, 1].Data.ToString();
                        String disksStatus = disks[i, 3].Data.ToString();
                        disksFromSNMP.Add(disksIndex, disksStatus);
                    }
                }
                else
                {
                    //get all disks
                    Variable[,] disks = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, HDD_TABLE_QTS, qnapSNMP.Community, 1, 9);
                    int numberOfInterfaces = disks.GetLength(0);
                    for (int i = 0; i < numberOfInterfaces; i++)
                    {
                        String disksIndex = disks[i, HDD_TABLE_INDEX_QTS].Data.ToString();
                        // The key comes from array position HDD_TABLE_INDEX_QTS, which is 1. The
                        // status is read at its column number minus one, which is position 6.
                        String disksStatus = disks[i, HDD_TABLE_STATUS_QTS - 1].Data.ToString();
                        disksFromSNMP.Add(disksIndex, disksStatus);
                    }
                }


            }

            catch (Exception ex)
            {
                log4.Error("QNAP getDisks ", ex);
            }
            return disksFromSNMP;
        }
        /// <summary>
        /// Reads the legacy table and maps numeric status codes and SMART text to verdicts. If the
        /// walk returns no rows, it waits 25 seconds on the calling thread and walks once more. A
        /// second empty result yields an empty list.
        /// </summary>
        public List<DriveObject> getHDDStatusLegacy(QnapSNMP qnapSNMP, bool ignoreUnknown = false, bool alertMissing = true, bool ignoreSMART = false, bool normalIsError = false)
        {
            Variable[,] disks = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, HDD_TABLE, qnapSNMP.Community, 1, 7);
            int numberOfInterfaces = disks.GetLength(0);
            if (numberOfInterfaces == 0)
            {
                //Sometimes the NAS throws a timeout exception. This only occurs when the SNMPQuery is executed for the first time. 
                //The reasons for that are unclear.
                //Thus it is recommended to wait a short time and query the values again if no values were received.

                System.Threading.Thread.Sleep(25000);
                disks = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, HDD_TABLE, qnapSNMP.Community, 1, 7);
                numberOfInterfaces = disks.GetLength(0);
            }

            List<DriveObject> driveObjectList = new List<DriveObject>();

            for (int i = 0; i < numberOfInterfaces; i++)
            {
                DriveObject driveObject = new DriveObject(ignoreUnknown, alertMissing, ignoreSMART, normalIsError);
                bool unknwon = false;
                // Positions follow the HDD_* columns minus one: description at 2, status at 4,
                // capacity at 6, temperature at 3 and SMART at 7.
                driveObject.Description = disks[i, 1].Data.ToString();
                driveObject.State = disks[i, 3].Data.ToString();
               
                // Unlike the temperature and SMART reads, the status and capacity reads have no
                // try, so an exception from them leaves the method.
                string capStr = disks[i, 5].Data.ToString();
                driveObject.Capacity = QNAPTools.convertSNMPSpaceValToDouble(capStr, true);

                // Set before the guarded read, so the drive shows N/A when the temperature cell
                // cannot be read.
                driveObject.Temperature = "N/A";
                try
                {
                    driveObject.Temperature = disks[i, 2].Data.ToString();
                }
                catch (Exception)
                {
                    //Do nothing because sometimes no Temp-Value is returnd by SNMP.
                }
                // Sentinel that matches no case below, so an unparsable status falls to the
                // default branch. For example, a status of "abc" gives StateStr Unknown while
                // State keeps "abc".
                int state = -9000;
                try
                {
                    state = int.Parse(driveObject.State);
                    
                }
                catch (Exception e)
                {
                    log4.Debug("Could not parse state " + driveObject.State + " to int", e);
                }

                // Stays empty if the SMART cell cannot be read. In that case the unknwon flag
                // skips the SMART mapping, so the empty text is never judged.
                string smart = string.Empty;
                try
                {
                    smart = disks[i, 6].Data.ToString();
                    
                }
                catch (Exception)
                {
                    log4.Debug("no SMART-Data available");
                    // The state mapping below still runs for this drive; only the SMART switch is
                    // skipped.
                    driveObject.IsSmartOk = null;
                    unknwon = true;
                }

                // Only codes 0, -5, -6 and -9 get their own label, and State is rewritten to that
                // label. The default branch sets only StateStr and leaves the raw code in State.
                switch (state)
                {
                    case 0:
                        {
                            driveObject.IsOk = true;

                            driveObject.StateStr = "Ready";
                            driveObject.State = "Ready";
                            break;
                        }

                    case -6:
                        {
                            driveObject.IsOk = false;

                            driveObject.StateStr = "Invalid";
                            driveObject.State = "Invalid";
                            break;
                        }
                    case -9:
                        {
                            driveObject.IsOk = false;

                            driveObject.StateStr = "Read/Write Errors";
                            driveObject.State = "Read/Write Errors";
                            break;
                        }
                    // Missing drive: with AlertMissing it fails. Without it, the drive passes and
                    // unknwon is set, so SMART is not judged either. For example, code -5 with
                    // alertMissing false gives IsOk true, SmartStr equal to the raw SMART text and
                    // IsSmartOk null.
                    case -5:
                        {
                            driveObject.StateStr = "Not available";
                            driveObject.State = "Not available";
                            if (driveObject.AlertMissing)
                            {
                                driveObject.IsOk = false;
                            }
                            else
                            {
                                driveObject.IsOk = true;
                                unknwon = true;
                            }
                            break;
                        }
                    case -4:
                    case -7:
                    case -8:
                    // Codes -4, -7 and -8, any other number, and the -9000 sentinel all land here.
                    // IgnoreUnknown decides whether they pass.
                    default:
                        {
                            driveObject.StateStr = "Unknown";
                            if (!driveObject.IgnoreUnknown)
                            {
                                driveObject.IsOk = false;
                            }
                            else
                            {
                                driveObject.IsOk = true;
                            }
                            break;
                        }


                }

                // Runs only when SMART was read and the drive was not a tolerated missing one.
                if (!unknwon)
                {
                    // The text is compared in lower case, so "GOOD" and "Good" both match.
                    // SmartStr is stored in lower case only for the two known values.
                    switch (smart.ToLower())
                    {
                        case "good":
                            {
                                driveObject.SmartStr = "good";
                                driveObject.IsSmartOk = true;
                                break;
                            }
                        // NormalIsError turns the otherwise passing "normal" reading into a
                        // failure.
                        case "normal":
                            {
                                if (driveObject.NormalIsError)
                                {
                                    driveObject.IsSmartOk = false;
                                    driveObject.SmartStr = "normal";
                                    break;
                                }

                                driveObject.IsSmartOk = true;
                                driveObject.SmartStr = "normal";
                                break;
                            }
                        // Any other text is kept as read and fails unless IgnoreSMART is set.
                        default:
                            {
                                driveObject.SmartStr = smart;
                                if (driveObject.IgnoreSMART)
                                {
                                    driveObject.IsSmartOk = true;
                                    break;
                                }

                                driveObject.IsSmartOk = false;
                                break;
                            }
                    }
                }

                else
                {
                    // Keeps the raw SMART text, which is empty if none was read. IsSmartOk stays
                    // null here, either untouched or set to null above.
                    driveObject.SmartStr = smart;
                }

                driveObjectList.Add(driveObject);
            }
            return driveObjectList;
        }

        /// <summary>
        /// Reads the extended table, where status and SMART are separate columns, and fetches
        /// capacity one disk at a time from the legacy table. An empty first walk gets the same
        /// 25-second wait and single retry. The spare and SMART cells are parsed with int.Parse
        /// outside any try, so a non-numeric value throws out of the method to the caller.
        /// </summary>
        public List<DriveObject> getHDDStatusNew(QnapSNMP qnapSNMP, bool ignoreUnknown = false, bool alertMissing = true, bool ignoreSMART = false, bool normalIsError = false)
        {
            
            log4.Debug("in getHDDStatusNew");
            Variable[,] disks = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, HDD_TABLE_EX, qnapSNMP.Community, 1, 9);
            int numberOfInterfaces = disks.GetLength(0);
            if (numberOfInterfaces == 0)
            {
                //Sometimes the NAS throws a timeout exception. This only occurs when the SNMPQuery is executed for the first time. 
                //The reasons for that are unclear.
                //Thus it is recommended to wait a short time and query the values again if no values were retreived.

                System.Threading.Thread.Sleep(25000);
                disks = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, HDD_TABLE_EX, qnapSNMP.Community, 1, 9);
                numberOfInterfaces = disks.GetLength(0);
            }

            List<DriveObject> driveObjectList = new List<DriveObject>();

            for (int i = 0; i < numberOfInterfaces; i++)
            {
                DriveObject driveObject = new DriveObject(ignoreUnknown, alertMissing, ignoreSMART, normalIsError);

                // Position 1 is the ID column, so descriptions read like HDD followed by the ID,
                // e.g. HDD3. Positions 3, 4, 5 and 6 are the summary, SMART, temperature and spare
                // columns.
                driveObject.Description = "HDD" + disks[i, 1].Data.ToString();
                driveObject.State = disks[i, 3].Data.ToString();
                driveObject.SmartStr = disks[i, 4].Data.ToString();
                driveObject.Temperature = disks[i, 5].Data.ToString();

                try
                {

                    // Builds the legacy capacity OID from column HDD_CAP (6) plus this disk's ID.
                    // If the read or the conversion throws, Capacity is set to -1.
                    string capStr = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, ".1.3.6.1.4.1.24681.1.2.11.1.6." + disks[i, 1].Data.ToString(), qnapSNMP.Community);
                    driveObject.Capacity = QNAPTools.convertSNMPSpaceValToDouble(capStr, true);
                }
                catch (Exception)
                {
                    //old agent: set cap < 0
                    driveObject.Capacity = -1;
                }
                int spareInt = 0;
                spareInt = int.Parse(disks[i, 6].Data.ToString());

                // Any non-zero spare code marks the drive as a spare.
                driveObject.IsSpare = spareInt != 0;

                // A spare passes whatever its summary says; otherwise only the exact text Good
                // passes. For example, summary Warning with spare 0 gives IsOk false, and with
                // spare 1 gives IsOk true.
                if (driveObject.State != "Good" && spareInt == 0)
                {
                    driveObject.IsOk = false;
                }
                else
                {
                    driveObject.IsOk = true;
                }
                // Codes -1, 1 and 2 fail as Error, warning and abnormal, and 0 passes as good. Any
                // other number is unknown and passes only with IgnoreUnknown.
                switch (int.Parse(driveObject.SmartStr))
                {
                    case -1:
                        {
                            driveObject.SmartStr = "Error";
                            driveObject.IsSmartOk = false;
                            break;
                        }
                    case 0:
                        {
                            driveObject.SmartStr = "good";
                            driveObject.IsSmartOk = true;
                            break;
                        }
                    case 1:
                        {
                            driveObject.SmartStr = "warning";
                            driveObject.IsSmartOk = false;
                            break;
                        }
                    case 2:
                        {
                            driveObject.SmartStr = "abnormal";
                            driveObject.IsSmartOk = false;
                            break;
                        }
                    default:
                        {
                            if (driveObject.IgnoreUnknown)
                            {
                                driveObject.SmartStr = "unknown";
                                driveObject.IsSmartOk = true;

                            }
                            else
                            {
                                driveObject.SmartStr = "unknown";
                                driveObject.IsSmartOk = false;
                            }

                            break;
                        }
                }
                driveObjectList.Add(driveObject);
            }
            return driveObjectList;
        }
        /// <summary>
        /// Reads the QTS disk table and judges each drive by its status text and by a SMART code
        /// looked up by disk ID in diskIDToSmart. fillSmartStatus must run first, because the
        /// lookup only reads that cache. Rows whose temperature is -1 and whose type is NL-SAS are
        /// left out of the result.
        /// </summary>
        public List<DriveObject> getHDDStatusQTS(QnapSNMP qnapSNMP, bool ignoreUnknown = false, bool alertMissing = true, bool ignoreSMART = false, bool normalIsError = false)
        {
            log4.Debug("is qts HDD");
            // The cache is filled before the walk so that each row's lookup below sees the
            // extended-table SMART codes. A failure there is only logged, and any ID not in the
            // cache then falls back to -1.
            fillSmartStatus(qnapSNMP);
            // Walks columns HDD_TABLE_INDEX_QTS to HDD_TABLE_CAP_QTS, i.e. 1 to 9. An empty result
            // again triggers one 25-second wait and retry.
            Variable[,] disks = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, HDD_TABLE_QTS, qnapSNMP.Community, HDD_TABLE_INDEX_QTS, HDD_TABLE_CAP_QTS);
            int numberOfInterfaces = disks.GetLength(0);
            if (numberOfInterfaces == 0)
            {
                //Sometimes the NAS throws a timeout exception. This only occurs when the SNMPQuery is executed for the first time. 
                //The reasons for that are unclear.
                //Thus it is recommended to wait a short time and query the values again if no values were retreived.

                System.Threading.Thread.Sleep(25000);
                disks = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, HDD_TABLE_QTS, qnapSNMP.Community, HDD_TABLE_INDEX_QTS, HDD_TABLE_CAP_QTS);
                numberOfInterfaces = disks.GetLength(0);
            }

            List<DriveObject> driveObjectList = new List<DriveObject>();

            for (int currentIndex = 0; currentIndex < numberOfInterfaces; currentIndex++)
            {
                DriveObject driveObject = new DriveObject(ignoreUnknown,alertMissing,ignoreSMART, normalIsError);
               
                string currentDiskIdString;
                // The default ID is the row position plus one, so the third row gives 3. It is
                // replaced by the ID column when that cell is present.
                int numberByIndex = currentIndex + 1;
                currentDiskIdString = numberByIndex.ToString();
                try
                {
                    if (disks[currentIndex, HDD_TABLE_ID_QTS - 1] != null)
                    {
                        currentDiskIdString = disks[currentIndex, HDD_TABLE_ID_QTS - 1].Data.ToString();
                    }

                }
                catch (Exception)
                {
                    // Reached if reading the ID cell throws; restores the position-based ID.
                    log4.Debug("Setting ID fallback at i = " + currentIndex);
                    numberByIndex = currentIndex + 1;
                    currentDiskIdString = numberByIndex.ToString();
                }
                driveObject.Description = "HDD" + currentDiskIdString;
                driveObject.State = disks[currentIndex, HDD_TABLE_STATUS_QTS - 1].Data.ToString();

                driveObject.Temperature = disks[currentIndex, HDD_TABLE_TEMP_QTS - 1].Data.ToString();

                string type = disks[currentIndex, HDD_TABLE_TYPE_QTS - 1].Data.ToString();

                // A row is skipped only when both conditions hold: temperature exactly -1 and type
                // exactly NL-SAS. Any other row, such as an NL-SAS drive at 35, is processed and
                // added.
                if (driveObject.Temperature != "-1" || type != "NL-SAS")
                {
                    try
                    {
                        if (disks[currentIndex, HDD_TABLE_CAP_QTS - 1] != null)
                        {
                            //dynamic Capacity via disk_table
                            string capStr = disks[currentIndex, HDD_TABLE_CAP_QTS - 1].Data.ToString();
                            // Divides by 1024 three times and rounds to one decimal, so
                            // 4000787030016 becomes about 3726.02 and is stored as 3726.0.
                            driveObject.Capacity = Math.Round(double.Parse(capStr) / 1024 / 1024 / 1024, 1);

                        }
                        else
                        {
                            //fallback for dynamic Capacity via disk_table
                            string capStr = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, ".1.3.6.1.4.1.24681.1.2.11.1.6." + disks[currentIndex, HDD_TABLE_INDEX_QTS].Data.ToString(), qnapSNMP.Community);
                            // Used when the capacity cell is null: reads the legacy capacity
                            // column keyed by the value at position HDD_TABLE_INDEX_QTS. A failure
                            // in either branch is swallowed, and Capacity then stays 0.
                            driveObject.Capacity = QNAPTools.convertSNMPSpaceValToDouble(capStr, true);
                        }
                    }
                    catch (Exception)
                    {
                    }


                    try
                    {
                        // int.Parse throws for a non-numeric ID. That exception, or any lookup
                        // failure, lands in the catch below, which sets SmartStr to -- and leaves
                        // IsSmartOk null.
                        int smartForDiskID = getSmartStatusForDiskID(qnapSNMP, int.Parse(currentDiskIdString));


                        // Uses the same code table as getHDDStatusNew. An ID missing from the
                        // cache returns -1 and so shows as Error.
                        switch (smartForDiskID)
                        {
                            case 2:
                                {
                                    driveObject.SmartStr = "abnormal";
                                    driveObject.IsSmartOk = false;
                                    break;
                                }
                            case 1:
                                {
                                    driveObject.SmartStr = "warning";
                                    driveObject.IsSmartOk = false;
                                    break;
                                }
                            case 0:
                                {
                                    driveObject.SmartStr = "good";
                                    driveObject.IsSmartOk = true;
                                    break;
                                }
                            case -1:
                                {
                                    driveObject.SmartStr = "Error";
                                    driveObject.IsSmartOk = false;
                                    break;
                                }
                            default:
                                {
                                    if (driveObject.IgnoreUnknown)
                                    {
                                        driveObject.SmartStr = "unknown";
                                        driveObject.IsSmartOk = true;

                                    }
                                    else
                                    {
                                        driveObject.SmartStr = "unknown";
                                        driveObject.IsSmartOk = false;
                                    }

                                    break;
                                }
                        }


                    }
                    catch (Exception e)
                    {
                        log4.Debug("Single SMART state could not be obtained", e);
                        driveObject.SmartStr = "--";

                    }
                    // IsOk depends only on the exact status text Good. Unlike getHDDStatusNew,
                    // there is no exemption for spares.
                    if (driveObject.State != "Good")
                    {
                        driveObject.IsOk = false;
                    }
                    else
                    {
                        driveObject.IsOk = true;
                    }
                    driveObjectList.Add(driveObject);
                }
            }
            return driveObjectList;
        }
        /// <summary>
        /// Loads pairs of disk ID and SMART code from the extended table into diskIDToSmart.
        /// Existing keys are not overwritten, so a disk's first recorded code stays for the life of
        /// this DriveHelper. A parse failure stops the fill at that row, keeping what was already
        /// added, and is only logged.
        /// </summary>
        private void fillSmartStatus(QnapSNMP qnapSNMP)
        {
            try
            {
                Variable[,] disks = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, HDD_TABLE_EX, qnapSNMP.Community, HDD_TABLE_EX_INDEX, HDD_TABLE_EX_CAP);
                int numberOfInterfaces = disks.GetLength(0);
                foreach (var v in disks)
                {
                    for (int i = 0; i < numberOfInterfaces; i++)
                    {


                        // Positions HDD_TABLE_EX_ID - 1 and HDD_TABLE_EX_SMART - 1 are the ID and
                        // SMART columns, and both must parse as integers.
                        int dID = int.Parse(disks[i, HDD_TABLE_EX_ID - 1].Data.ToString());
                        
                            //DIDs are unique, so it can be used as a key
                            if (!diskIDToSmart.ContainsKey(dID))
                            {
                                diskIDToSmart.Add(dID, int.Parse(disks[i, HDD_TABLE_EX_SMART - 1].Data.ToString()));
                            }



                    }

                }
                
            }
            catch (Exception e)
            {
                log4.Debug("Smart for DiskID failed", e);
            }
            
        }

        /// <summary>
        /// Returns the cached SMART code for a disk ID, or -1 when the ID was never loaded, which
        /// getHDDStatusQTS shows as Error.
        /// </summary>
        private int getSmartStatusForDiskID(QnapSNMP qnapSNMP, int currentDiskID)
        {
           
            int smartForDiskID = -1;
            try
            {
                if (diskIDToSmart.ContainsKey(currentDiskID))
                {
                    smartForDiskID = diskIDToSmart[currentDiskID];
                }
                
            }
            catch (Exception e)
            {

                log4.Debug("Smart for DiskID failed", e);
            }
            return smartForDiskID;
        }
        /// <summary>
        /// Shared between fillSmartStatus, which writes it, and getSmartStatusForDiskID, which
        /// reads it. It is keyed by disk ID, with the raw SMART code as the value.
        /// </summary>
        private Dictionary<int, int> diskIDToSmart = new Dictionary<int, int>();

    }
}
