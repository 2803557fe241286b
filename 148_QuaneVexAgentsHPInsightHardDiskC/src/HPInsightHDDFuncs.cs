/*
 * Reads a server's disk-controller health over SNMP v2 or v3 and turns it into a Result with
 * per-item states and a text report. getHPInsightHardDiskInfo sets up the shared SNMP client,
 * address and community, then probes one scalar OID. If result.State is still Ok afterwards, it
 * gets a storage type from getStorageType and hands off to at most one of the IDA, IDE or SCSI
 * readers. Each reader walks a controller table, a physical-disk table and a logical-drive table,
 * parses numeric codes into enums, appends to the shared oldMessage builder and adds one summary
 * value per non-empty section.
 */
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.HPInsightHardDiskCheckAgent
{
    /// <summary>
    /// Keeps per-instance state across calls: the SNMP client, target address, community, cached
    /// storage type and report builder. getHPInsightHardDiskInfo sets the client, address and
    /// community before any private reader runs, and the readers depend on those fields, so they
    /// must not be called on their own. Calls on one instance share all of this state.
    /// </summary>
    class HPInsightHDDFuncs
    {
        /// <summary>
        /// checks if SNMP was successful
        /// </summary>
        private bool snmpSuccessfull = false;

        // OIDs for the ctrl table IDA
        private const string CONTROLLER_TABLE_IDA = ".1.3.6.1.4.1.232.3.2.2.1"; //InsightMgmt v 9.30 or lower, mostly older servers
        /// <summary>
        /// getStorageType reports IDA2 when this table returns rows after CONTROLLER_TABLE_IDA
        /// returned none or threw. The IDA reader reads rows from either table with the same column
        /// constants below.
        /// </summary>
        private const string CONTROLLER_TABLE_IDA2 = ".1.3.6.1.4.1.232.3.2.2.2"; //newer servers, newer InsightMgmt versions
        /// <summary>
        /// Column constants are read from each walked row at array index constant − 1; for example,
        /// CTRL_STAT_IDA 6 is read as res[i, 5]. Every IDA controller walk passes CTRL_INDEX_IDA as
        /// its start argument and CTRL_BOARD_STATE_IDA + 33 = 43 as its last argument.
        /// </summary>
        private const int CTRL_INDEX_IDA = 1;
        private const int CTRL_MODEL_IDA = 2;
        private const int CTRL_STAT_IDA = 6; //status common cnd
        private const int CTRL_BOARD_STATE_IDA = 10; //status ida_board cnd

        // OIDs for the ctrl table IDE
        private const string CONTROLLER_TABLE_IDE = ".1.3.6.1.4.1.232.14.2.3.1";
        /// <summary>
        /// The IDE controller walk passes CTRL_INDEX_IDE as its start argument and CTRL_COND_IDE +
        /// 1 = 8 as its last, in both the reader and the detector. The model column is taken as raw
        /// text; the other three columns are parsed as integers.
        /// </summary>
        private const int CTRL_INDEX_IDE = 1;
        private const int CTRL_STAT_IDE = 2;
        private const int CTRL_MODEL_IDE = 3;
        /// <summary>
        /// Read by the IDE controller check as the SimpleStatus host status. CTRL_STAT_IDE is
        /// read as the overall CommonStatus.
        /// </summary>
        private const int CTRL_STATE_IDE = 6; //status common cnd
        private const int CTRL_COND_IDE = 7; //status ida_board cnd

        // OIDs for the ctrl table SCSI
        private const string CONTROLLER_TABLE_SCSI = ".1.3.6.1.4.1.232.5.2.2.1";
        /// <summary>
        /// The SCSI controller walk passes CTRL_STAT_SCSI + 1 = 8 in the reader but 16 in the
        /// detector. Model is read at index 2 and status at index 6. Both are parsed with
        /// Int32.Parse, so non-numeric text sends the reader to its catch.
        /// </summary>
        private const int CTRL_INDEX_SCSI = 1;
        private const int CTRL_STAT_SCSI = 7;
        private const int CTRL_MODEL_SCSI = 3;

        //oids to IDA logical disk table
        private const string LOGICAL_IDA_DRIVE_TABLE = ".1.3.6.1.4.1.232.3.2.3.1";
        /// <summary>
        /// The IDA logical loop reads LOGICAL_IDA_STAT − 1 as CommonStatus, LOGICAL_IDA_COND − 1 as
        /// IDALogicalDriveStatus and LOGICAL_IDA_NAME − 1 as text. Its walk passes the literal
        /// bounds 2 and 25.
        /// </summary>
        private const int LOGICAL_IDA_STAT = 4; //status common cnd
        private const int LOGICAL_IDA_NAME = 14; //status phys cnd
        private const int LOGICAL_IDA_COND = 11; //status controller cnd
        private const int LOGICAL_IDA_SPACE = 9; //space in MB

        //oids to IDE logical disk table
        private const string LOGICAL_IDE_DRIVE_TABLE = ".1.3.6.1.4.1.232.14.2.6";
        /// <summary>
        /// In the IDE logical loop, the drive's CommonStatus comes from LOGICAL_IDE_STAT and its
        /// IDELogicalDriveStatus comes from LOGICAL_IDE_COND. The walk passes the literal bounds 2
        /// and 11 instead of these constants.
        /// </summary>
        private const int LOGICAL_IDE_STAT = 5; //status common cnd
        private const int LOGICAL_IDE_NAME = 11; //status phys cnd
        private const int LOGICAL_IDE_COND = 6; //status controller cnd
        private const int LOGICAL_IDE_SPACE = 8; //space in MB

        //oids to SCSI logical disk table
        private const string LOGICAL_SCSI_DRIVE_TABLE = ".1.3.6.1.4.1.232.5.2.3.1";
        /// <summary>
        /// The SCSI logical loop parses LOGICAL_SCSI_STAT as SCSILogicalDriveStatus and
        /// LOGICAL_SCSI_COND as CommonStatus. It walks with the literal bounds 2 and 11.
        /// </summary>
        private const int LOGICAL_SCSI_STAT = 5; //status common cnd
        private const int LOGICAL_SCSI_NAME = 12; //status phys cnd
        private const int LOGICAL_SCSI_COND = 8; //status controller cnd
        private const int LOGICAL_SCSI_SPACE = 9; //space in MB

        //oids to IDA physical disk table
        private const string PHSYSICAl_DRIVE_IDA_TABLE = ".1.3.6.1.4.1.232.3.2.5.1";
        /// <summary>
        /// PHYS_IDA_INDEX is the walk's start argument and 80 is its last. PHYS_IDA_STAT is parsed
        /// twice, once as CommonNewIDAStatus and once as IDAPhsyicalDriveStatus. PHYS_IDA_SMART 57
        /// is read at index 56.
        /// </summary>
        private const int PHYS_IDA_INDEX = 2;
        private const int PHYS_IDA_SERIAL = 51; //status phys cnd
        private const int PHYS_IDA_STAT = 6; //status common cnd
        private const int PHYS_IDA_CON = 37; //status ida_physical cnd
        private const int PHYS_IDA_SPACE = 45; //space in MB
        private const int PHYS_IDA_SMART = 57; //condition SMART

        //oids to ATA physical disk table
        private const string ATA_DISK_TABLE = ".1.3.6.1.4.1.232.5.2.4.1.1.9";
        private const int PHYS_ATA_INDEX = 2;
        private const int PHYS_ATA_SERIAL = 5; //status phys cnd
        /// <summary>
        /// Read by the ATA loop as the ATAPhysicalDriveStatus. The CommonStatus is parsed from
        /// PHYS_ATA_CON.
        /// </summary>
        private const int PHYS_ATA_STAT = 6; //status common cnd
        private const int PHYS_ATA_CON = 7; //status
        private const int PHYS_ATA_SPACE = 8; //space in MB
        private const int PHYS_ATA_LIFE = 21; //life

        //oids to SCSI physical disk table
        private const string PHSYSICAl_DRIVE_SCSI_TABLE = ".1.3.6.1.4.1.232.5.2.4.1";
        private const int PHYS_SCSI_INDEX = 2;
        private const int PHYS_SCSI_SERIAL = 30; //status phys cnd
        private const int PHYS_SCSI_STAT = 9; //status physdrv (getPhysDrvTexT())
        private const int PHYS_SCSI_CON = 26; //status common cnd (getTextT()
        private const int PHYS_SCSI_SPACE = 7; //space in MB

        /// <summary>
        /// getHPInsightHardDiskInfo sets these before any reader runs, and all three readers read
        /// them. getStorageType does not use them: it takes its own address and builds a separate
        /// client.
        /// </summary>
        private QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp;
        private System.Net.IPAddress address;
        private String community;

        /// <summary>
        /// this function checks the raid status of an HP server.
        /// </summary>
        /// <param name="ip">IP address of the server</param>
        /// <param name="community">community string, necessary to read OIDs</param>
        /// <returns></returns>
        public Result getHPInsightHardDiskInfo(String ip, String community, bool isV3, String snmpUser, String authentication, String authPhrase, String encryption, String privPhrase, bool ignoreOther, Result result)
        {
            // The builder is a field shared with the readers. Recreating it here drops the
            // previous call's report, and every line the readers append lands under this header.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("HP Insight Hard Disk Overview");
            oldMessage.AppendLine("--------------------------------------------------");

            // Protocol version for the shared client: 3 when isV3, otherwise 2. The readers choose
            // the matching walk method from the same isV3 flag, so the two stay in step only
            // because both come from this one parameter.
            if (isV3)
            {
                this.snmp = new SNMP(3);
            }
            else
            {
                this.snmp = new SNMP(2);
            }
            // Per-request timeout for the shared client, which the probe and all reader walks use.
            // The detector's separate client is not given this value here.
            this.snmp.Timeout = 25000;

            this.community = community;
            try
            {
                // Name resolution runs inside the outer try. An exception from it skips the probe
                // and is reported as unknownInitErr, not through the SNMP error branches below.
                this.address = SNMP.getIPFromHostName(ip);
                try
                {
                    // A null address is only logged, and execution continues into the probe with
                    // that null value.
                    if (this.address == null)
                    {
                        log4.Debug("address is null, ip is:" + ip + "||");
                    }

                    // The measurement container is set before the probe, so it is present on the
                    // result even when the probe fails.
                    result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.NumberU_Absolute);
                    if (isV3)
                    {
                        // Maps the encryption text to the client setting. Null or any unrecognised
                        // text, including other casing such as "aes", falls to DefaultEncryption.
                        // getStorageType repeats this mapping for its own client.
                        switch (encryption)
                        {
                            case "DES":
                                this.snmp.EncryptionV3 = SNMPV3Encryption.DES;
                                break;
                            case "AES":
                                this.snmp.EncryptionV3 = SNMPV3Encryption.AES;
                                break;
                            case "AES192":
                                this.snmp.EncryptionV3 = SNMPV3Encryption.AES192;
                                break;
                            case "AES256":
                                this.snmp.EncryptionV3 = SNMPV3Encryption.AES256;
                                break;
                            default:
                                this.snmp.EncryptionV3 = SNMPV3Encryption.DefaultEncryption;
                                break;
                        }
                        // Probes a single scalar OID as a reachability check with the security
                        // level fixed to "AUTHPRIV". The returned value is not used further. Any
                        // exception from the request lands in the catch below, which marks the
                        // result Critical.
                        var res = this.snmp.getSNMPValueVersion3(this.address, ".1.3.6.1.4.1.232.11.2.10.1.0", community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        res.ToString();
                    }
                    else
                    {
                        // v2 probe of the same OID. As with v3, the only thing that matters is
                        // whether it throws.
                        this.snmp.getSNMPValue(address, ".1.3.6.1.4.1.232.11.2.10.1.0", community);
                    }
                }
                catch (Exception e)
                {
                    log4.Error("HP HDD funcs, init", e);
                    if (!this.snmpSuccessfull && ip == "127.0.0.1")
                    {
                        // Asks the client to diagnose local prerequisites. Each failed
                        // prerequisite becomes a "Yes" flag on one Critical value stored under
                        // snmpReqErr, and the reason text goes into the report.
                        ManagementRequirementResult res = this.snmp.isSNMPForManagementSoftwareValid("HP");

                        if (res.RequirementFailed)
                        {
                            oldMessage.AppendLine(res.Reason.ToString());
                            ResultValue val = new ResultValue(ResultState.Critical);
                            // The four flags are checked independently, so one value can carry
                            // several of them. For example, a missing agent and a missing service
                            // produce both agentMiss and svMiss.
                            if (res.CommunityError)
                            {
                                val.addValue("comMiss", "Yes");
                            }
                            if (res.IpConfigMissing)
                            {
                                val.addValue("ipMiss", "Yes");
                            }
                            if (res.SnmpAgentMissing)
                            {
                                val.addValue("agentMiss", "Yes");
                            }
                            if (res.SvcMissing)
                            {
                                val.addValue("svMiss", "Yes");
                            }
                            result.addValue("snmpReqErr", val);
                        }
                        else
                        {
                            // The prerequisites pass but the probe still failed, so the result
                            // gets the generic unknSnmpErr key.
                            oldMessage.
                                AppendLine("Could not read Global status. Are the HP Insight SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.example/faq?ItemID=34");
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.Critical));
                        }
                    }
                    else
                    {
                        oldMessage.
                            AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                        result.addValue("unknSnmpErr", new ResultValue(ResultState.Critical));
                    }
                    // Setting Critical here also blocks detection below, because that step runs
                    // only while result.State is still Ok.
                    result.State = ResultState.Critical;
                }
            }
            catch (Exception e)
            {
                // Reached by exceptions thrown outside the inner try, such as from name
                // resolution. It reports unknownInitErr, and the Critical state it sets likewise
                // skips detection.
                log4.Error("HP HDD Health, funcs, init", e);
                oldMessage.
                    AppendLine("An unknown error occured during the initialisation of our HP HDD Health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            //if snmp request and type detection are successfull
            if (result.State == ResultState.Ok)
            {
                // Detection and reading run only when the state is still Ok after init. A caller
                // that passes in a result already in another state gets no disk data.
                try
                {

                    // Detection runs until a type is found. A type found on an earlier call is reused
                    // even if the target or credentials change.
                    if (this.detectedStor == DetectedStorage.NotDetected || this.detectedStor == DetectedStorage.UNKNOWN)
                    {
                        this.detectedStor = getStorageType(this.address,
                        this.community, isV3, snmpUser, authentication, authPhrase, privPhrase, encryption);
                    }
                    // Either sentinel means no table answered. The result is marked Critical under
                    // noStorType and no reader runs.
                    if (this.detectedStor == DetectedStorage.UNKNOWN || this.detectedStor == DetectedStorage.NotDetected)
                    {
                        oldMessage.
                            AppendLine(
                            "---Could not detect storage type (IDA,IDE,SCSI,etc). Please contact our support!");
                        result.State = ResultState.Critical;
                        result.addValue("noStorType", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        // IDA and IDA2 share one reader, which walks the controller tables in its
                        // own fallback order and never reads detectedStor. Any other value reaches
                        // the empty default and adds nothing.
                        switch (this.detectedStor)
                        {
                            case DetectedStorage.IDA:
                            case DetectedStorage.IDA2:
                                result = getStorageStatusIDA(isV3, snmpUser, authentication, authPhrase, privPhrase, ignoreOther, result);
                                break;
                            case DetectedStorage.IDE:
                                result = getStorageStatusIDE(isV3, snmpUser, authentication, authPhrase, privPhrase, ignoreOther, result);
                                break;
                            case DetectedStorage.SCSI:
                                result = getStorageStatusSCSI(isV3, snmpUser, authentication, authPhrase, privPhrase, ignoreOther, result);
                                break;
                            default:
                                break;
                        }

                    }
                }
                catch (Exception e)
                {
                    // Catches exceptions from detection or from dispatching to a reader. Each
                    // reader catches its own exceptions, so a parse error inside a reader is
                    // handled by that reader's catch, not this one.
                    log4.Error("HP HDD Health, funcs, exec", e);
                    oldMessage.
                        AppendLine("An unknown error occured during the execution of our HP HDD Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
            }
            // Written after every path above, so Message holds the header plus whatever the chosen
            // reader appended.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// checks for storage related condition/status in the property scsi
        /// because this is actually a sub property of storage it is not sure that it is actually there.
        /// If it is there, it is going to be checked
        /// </summary>
        /// <param name="isV3"></param>
        /// <param name="snmpUser"></param>
        /// <param name="authentication"></param>
        /// <param name="authPhrase"></param>
        /// <param name="privPhrase"></param>
        /// <param name="ignoreOther"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private Result getStorageStatusSCSI(bool isV3, String snmpUser, String authentication, String authPhrase, String privPhrase, bool ignoreOther, Result result)
        {
            // The SCSI reader checks controllers, then physical disks, then logical drives. Any
            // failure stops the remaining sections, adds unknownErr and sets result.State to
            // Critical.
            try
            {
                Variable[,] res = null;
                // Walks the controller table from CTRL_INDEX_SCSI with CTRL_STAT_SCSI + 1 as the
                // last argument. v3 walks pass the fixed "AUTHPRIV" level and the credentials
                // given to the entry method.
                if (isV3)
                {
                    res = snmp.getSNMPTableViaWalkVersion3(address, CONTROLLER_TABLE_SCSI, community, CTRL_INDEX_SCSI, CTRL_STAT_SCSI + 1, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    res = snmp.getSnmpTableViaWalk(address, CONTROLLER_TABLE_SCSI, community, CTRL_INDEX_SCSI, CTRL_STAT_SCSI + 1);
                }
                // Rows are the first dimension of the returned array. Zero rows skip the
                // controller section, leaving no scsciCtrl key, and the method continues with
                // physical disks.
                int rowCount = res.GetLength(0);

                if (rowCount > 0)
                {
                    List<ResultValue> ctrlList = new List<ResultValue>();
                    int succ = 0;
                    for (int i = 0; i < rowCount; i++)
                    {
                        // Both codes go through Int32.Parse and a cast to an enum. The cast also
                        // accepts numbers that have no named member; those print as the bare
                        // number in the report and in ctrlStateStr.
                        SCSIControllerModel model = (SCSIControllerModel)Int32.Parse(res[i, CTRL_MODEL_SCSI - 1].Data.ToString());
                        SimpleStatus status = (SimpleStatus)Int32.Parse(res[i, CTRL_STAT_SCSI - 1].Data.ToString());
                        oldMessage.AppendLine("-Check on controller " + model.ToString());
                        ResultValue val = new ResultValue();
                        val.addValue("model", model.ToString());
                        val.addValue("ctrlStateStr", status.ToString());
                        // Any status other than OK is Critical, unless ignoreOther is set and the
                        // status is exactly UNKNOWN. That case yields a Warning item and leaves
                        // result.State untouched.
                        if (status != SimpleStatus.OK)
                        {
                            if (ignoreOther && status == SimpleStatus.UNKNOWN)
                            {
                                oldMessage.AppendLine("---INFO: Status is " + status.ToString());
                                val.addValue("ctrlState", ResultState.Warning);
                            }
                            else
                            {
                                result.State = ResultState.Critical;
                                oldMessage.AppendLine("---ERROR: Status is " + status.ToString());
                                val.addValue("ctrlState", ResultState.Critical);
                            }
                        }
                        else
                        {
                            oldMessage.AppendLine("---OK: Status is " + status.ToString());
                            val.addValue("ctrlState", ResultState.Ok);
                            // Only OK controllers count toward succ. A Warning controller does
                            // not, so with ignoreOther an UNKNOWN controller still makes the
                            // summary below Critical.
                            succ++;
                        }
                        ctrlList.Add(val);
                        //for spacing
                        oldMessage.AppendLine();
                    }
                    if (ctrlList.Count > 0)
                    {
                        ResultValue ctrlOVVal = null;
                        // Example: three controllers, two OK and one UNKNOWN under ignoreOther,
                        // give succ 2 of 3. The summary is Critical and result.State becomes
                        // Critical here, even though the item itself is only a Warning.
                        if (succ != ctrlList.Count)
                        {
                            result.State = ResultState.Critical;
                            ctrlOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            ctrlOVVal = new ResultValue(ResultState.Ok);
                        }
                        // Every section uses the same summary shape: an overall state, succCnt,
                        // and each item added under the repeated "items" key in row order.
                        ctrlOVVal.addValue("succCnt", succ);
                        //add list to result
                        ctrlList.ForEach(delegate (ResultValue item)
                        {
                            ctrlOVVal.addValue("items", item);
                        });
                        result.addValue("scsciCtrl", ctrlOVVal);
                    }
                }

                oldMessage.AppendLine("Physical Disk Overview (SCSI)");
                oldMessage.AppendLine("--------------------------------------------------");
                //do physical drives (all 3 same oid offset)
                if (isV3)
                {
                    // Physical disks are walked with the literal bounds 3 and 39. The new array
                    // replaces the controller table in res.
                    res = snmp.getSNMPTableViaWalkVersion3(address, PHSYSICAl_DRIVE_SCSI_TABLE,
                        community, 3, 39, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    res = snmp.getSnmpTableViaWalk(address, PHSYSICAl_DRIVE_SCSI_TABLE,
                        community, 3, 39);
                }
                rowCount = res.GetLength(0);
                List<ResultValue> phyList = new List<ResultValue>();
                int phySucc = 0;
                for (int i = 0; i < rowCount; i++)
                {
                    // The serial is used as raw text with no trimming or default, so a blank
                    // serial prints as an empty disk name.
                    String serial = res[i, PHYS_SCSI_SERIAL - 1].Data.ToString();
                    int space = -1;
                    // space starts at −1, but Int32.TryParse writes 0 into it when the text does
                    // not parse. In that case sizeMB is 0, not −1.
                    Int32.TryParse(res[i, PHYS_SCSI_SPACE - 1].Data.ToString(), out space);
                    SCSIPhysicalDriveStatus stat =
                        (SCSIPhysicalDriveStatus)Int32.Parse(res[i, PHYS_SCSI_STAT - 1].Data.ToString());
                    CommonStatus con =
                        (CommonStatus)Int32.Parse(res[i, PHYS_SCSI_CON - 1].Data.ToString());
                    oldMessage.AppendLine("--Check on Disk " + serial);
                    ResultValue diskValue = new ResultValue();
                    diskValue.addValue("serial", serial);
                    diskValue.addValue("sizeMB", space);
                    bool detectedProblem = false;
                    // Each disk is judged on two codes. Either code failing outright sets
                    // detectedProblem. An ignored "other" status or an UNKNOWN condition gives a
                    // Warning, and the disk still counts toward phySucc.
                    if (stat != SCSIPhysicalDriveStatus.ok)
                    {
                        if (ignoreOther && stat == SCSIPhysicalDriveStatus.other)
                        {
                            oldMessage.AppendLine("---INFO: Status is " + stat.ToString());
                            diskValue.addValue("phyState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Status is " + stat.ToString());
                            diskValue.addValue("phyState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Status is " + stat.ToString());
                        diskValue.addValue("phyState", ResultState.Ok);
                    }
                    diskValue.addValue("phyStateStr", stat.ToString());
                    //check condition
                    if (con != CommonStatus.OK)
                    {
                        // ignoreOther softens the condition only when it is exactly UNKNOWN. Any
                        // other non-OK condition is Critical and marks the disk as a problem.
                        if (ignoreOther && con == CommonStatus.UNKNOWN)
                        {
                            oldMessage.AppendLine("---INFO: Condition is " + con.ToString());
                            diskValue.addValue("condState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Condition is " + con.ToString());
                            diskValue.addValue("condState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Condition is " + con.ToString());
                        diskValue.addValue("condState", ResultState.Ok);
                    }
                    if (!detectedProblem)
                    {
                        phySucc++;
                    }
                    diskValue.addValue("condStateStr", con.ToString());
                    phyList.Add(diskValue);
                    //for spacing
                    oldMessage.AppendLine();
                }
                // Example: four disks, one with a Critical condition, give phySucc 3 of 4. The
                // scsciPhy summary is Critical and result.State becomes Critical.
                if (phyList.Count > 0)
                {
                    ResultValue phyOVVal = null;
                    if (phySucc != phyList.Count)
                    {
                        result.State = ResultState.Critical;
                        phyOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        phyOVVal = new ResultValue(ResultState.Ok);
                    }
                    phyOVVal.addValue("succCnt", phySucc);
                    //add list to result
                    phyList.ForEach(delegate (ResultValue item)
                    {
                        phyOVVal.addValue("items", item);
                    });
                    result.addValue("scsciPhy", phyOVVal);
                }

                oldMessage.AppendLine("Logical Drive Overview (SCSI)");
                oldMessage.AppendLine("--------------------------------------------------");
                //do logical drives (all 3 same oid offset)
                if (isV3)
                {
                    // Logical drives are walked with the literal bounds 2 and 11, and the array
                    // again replaces res.
                    res = snmp.getSNMPTableViaWalkVersion3(address, LOGICAL_SCSI_DRIVE_TABLE,
                       community, 2, 11, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    res = snmp.getSnmpTableViaWalk(address, LOGICAL_SCSI_DRIVE_TABLE,
                       community, 2, 11);
                }
                rowCount = res.GetLength(0);
                List<ResultValue> logList = new List<ResultValue>();
                int count = 0;
                for (int i = 0; i < rowCount; i++)
                {
                    String name = res[i, LOGICAL_SCSI_NAME - 2].Data.ToString();
                    //if no name, make it nice
                    if (name.Trim() == "")
                    {
                        name = "N/A";
                    }
                    // Condition and status come from separate columns and are checked separately
                    // below. Either outright failure excludes the drive from count.
                    CommonStatus con = (CommonStatus)Int32.Parse(res[i, LOGICAL_SCSI_COND - 1].Data.ToString());
                    SCSILogicalDriveStatus stat = (SCSILogicalDriveStatus)Int32.Parse(res[i, LOGICAL_SCSI_STAT - 1].Data.ToString());
                    ResultValue driveVal = new ResultValue();
                    oldMessage.AppendLine("--Check on Drive " + name);
                    bool detectedProblem = false;
                    //check condition
                    if (stat != SCSILogicalDriveStatus.ok)
                    {
                        // Only the "other" status is softened under ignoreOther. Every other
                        // non-ok status is Critical.
                        if (ignoreOther && stat == SCSILogicalDriveStatus.other)
                        {
                            oldMessage.AppendLine("---INFO: Status is " + stat.ToString());
                            driveVal.addValue("logState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Status is " + stat.ToString());
                            driveVal.addValue("logState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Status is " + stat.ToString());
                        driveVal.addValue("logState", ResultState.Ok);
                    }
                    driveVal.addValue("logStateStr", stat.ToString());
                    //check condition
                    if (con != CommonStatus.OK)
                    {
                        if (ignoreOther && con == CommonStatus.UNKNOWN)
                        {
                            oldMessage.AppendLine("---INFO: Condition is " + con.ToString());
                            driveVal.addValue("logDrvState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Condition is " + con.ToString());
                            driveVal.addValue("logDrvState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Condition is " + con.ToString());
                        driveVal.addValue("logDrvState", ResultState.Ok);
                    }
                    // A drive with only Warning checks still counts as successful here, unlike the
                    // SCSI controller loop, where only OK counts.
                    if (!detectedProblem)
                    {
                        count++;
                    }
                    driveVal.addValue("logDrvStateStr", con.ToString());
                    driveVal.addValue("name", name);
                    logList.Add(driveVal);
                    //for spacing
                    oldMessage.AppendLine();
                }
                // No rows means no scsiLog key. Otherwise the summary is Ok only when every drive
                // counted toward count.
                if (logList.Count > 0)
                {
                    ResultValue logOVVal = null;
                    if (count != logList.Count)
                    {
                        result.State = ResultState.Critical;
                        logOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        logOVVal = new ResultValue(ResultState.Ok);
                    }
                    logOVVal.addValue("succCnt", count);
                    //add list to result
                    logList.ForEach(delegate (ResultValue item)
                    {
                        logOVVal.addValue("items", item);
                    });
                    result.addValue("scsiLog", logOVVal);
                }
            }
            catch (Exception e)
            {
                // Any exception ends up here, including Int32.Parse on non-numeric text or a
                // column index beyond the returned array. The sections finished before the failure
                // stay in result.
                log4.Error("HP HDD Health, funcs, SCSI", e);
                result.State = ResultState.Critical;
                oldMessage.
                    AppendLine("An unknown error occured during the execution of our HP HDD Health check");
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }
            // This reader sets the message itself. The entry method later overwrites it from the
            // same builder, so the text is the same.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// checks for storage related condition/status in the property ide
        /// because this is actually a sub property of storage it is not sure that it is actually there.
        /// If it is there, it is going to be checked
        /// </summary>
        /// <param name="isV3"></param>
        /// <param name="snmpUser"></param>
        /// <param name="authentication"></param>
        /// <param name="authPhrase"></param>
        /// <param name="privPhrase"></param>
        /// <param name="ignoreOther"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private Result getStorageStatusIDE(bool isV3, String snmpUser, String authentication, String authPhrase, String privPhrase, bool ignoreOther, Result result)
        {
            // Checks IDE controllers, then ATA physical disks, then IDE logical drives. Any
            // exception stops the remaining sections, adds unknownErr and sets result.State to
            // Critical.
            try
            {
                Variable[,] res = null;
                if (isV3)
                {
                    res = snmp.getSNMPTableViaWalkVersion3(address, CONTROLLER_TABLE_IDE, community, CTRL_INDEX_IDE, CTRL_COND_IDE + 1, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    res = snmp.getSnmpTableViaWalk(address, CONTROLLER_TABLE_IDE, community, CTRL_INDEX_IDE, CTRL_COND_IDE + 1);
                }
                int rowCount = res.GetLength(0);

                // No controller rows means no ideCtrl key, and the method still goes on to the ATA
                // and logical tables.
                if (rowCount > 0)
                {
                    List<ResultValue> ctrlList = new List<ResultValue>();
                    int ctrlSucc = 0;
                    for (int i = 0; i < rowCount; i++)
                    {
                        // A row whose model cell cannot be read is skipped with continue, so it is
                        // neither reported nor counted. For example, three rows with one
                        // unreadable give a summary over two controllers.
                        string model = string.Empty;
                        try
                        {
                            model = res[i, CTRL_MODEL_IDE - 1].Data.ToString();
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        // con is parsed from CTRL_STAT_IDE and host from CTRL_STATE_IDE.
                        var con = (CommonStatus)Int32.Parse(res[i, CTRL_STAT_IDE - 1].Data.ToString());
                        SimpleStatus host =
                            (SimpleStatus)Int32.Parse(res[i, CTRL_STATE_IDE - 1].Data.ToString());

                        CommonStatus cond =
                            (CommonStatus)Int32.Parse(res[i, CTRL_COND_IDE - 1].Data.ToString());
                        oldMessage.AppendLine("-Check on controller " + model);
                        ResultValue val = new ResultValue();
                        val.addValue("model", model);
                        bool detectedProblem = false;
                        //check overall
                        if (con != CommonStatus.OK)
                        {
                            if (ignoreOther && con == CommonStatus.UNKNOWN)
                            {
                                oldMessage.AppendLine("---INFO: Overall Status is " + con.ToString());
                                val.addValue("ctrlState", ResultState.Warning);
                            }
                            else
                            {
                                result.State = ResultState.Critical;
                                oldMessage.AppendLine("---ERROR: Overall Status is " + con.ToString());
                                val.addValue("ctrlState", ResultState.Critical);
                                detectedProblem = true;
                            }
                        }
                        else
                        {
                            oldMessage.AppendLine("---OK: Overall Status is " + con.ToString());
                            val.addValue("ctrlState", ResultState.Ok);
                        }
                        val.addValue("ctrlStateStr", con.ToString());
                        // Host status has no ignoreOther exception: anything other than OK is
                        // Critical.
                        if (host != SimpleStatus.OK)
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Host Status is " + host.ToString());
                            val.addValue("hostState", ResultState.Critical);
                            detectedProblem = true;
                        }
                        else
                        {
                            oldMessage.AppendLine("---OK: Host Status is " + host.ToString());
                            val.addValue("hostState", ResultState.Ok);
                        }
                        val.addValue("hostStateStr", host.ToString());
                        // The condition is softened only when it is exactly UNKNOWN and
                        // ignoreOther is set.
                        if (cond != CommonStatus.OK)
                        {
                            if (ignoreOther && cond == CommonStatus.UNKNOWN)
                            {
                                oldMessage.AppendLine("---INFO: Condition is " + cond.ToString());
                                val.addValue("condState", ResultState.Warning);
                            }
                            else
                            {
                                result.State = ResultState.Critical;
                                oldMessage.AppendLine("---ERROR: Condition is " + cond.ToString());
                                val.addValue("condState", ResultState.Critical);
                                detectedProblem = true;
                            }
                        }
                        else
                        {
                            oldMessage.AppendLine("---OK: Condition is " + cond.ToString());
                            val.addValue("condState", ResultState.Ok);
                        }
                        // Warnings do not set detectedProblem, so a controller whose checks are
                        // all OK or Warning still counts toward ctrlSucc.
                        if (!detectedProblem)
                        {
                            ctrlSucc++;
                        }
                        val.addValue("condStateStr", cond.ToString());
                        ctrlList.Add(val);
                        //for spacing
                        oldMessage.AppendLine();
                    }
                    // ctrlList can be shorter than rowCount because of skipped rows. The summary
                    // compares ctrlSucc only against the rows that were kept.
                    if (ctrlList.Count > 0)
                    {
                        ResultValue ctrlOVVal = null;
                        if (ctrlSucc != ctrlList.Count)
                        {
                            result.State = ResultState.Critical;
                            ctrlOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            ctrlOVVal = new ResultValue(ResultState.Ok);
                        }
                        ctrlOVVal.addValue("succCnt", ctrlSucc);
                        //add list to result
                        ctrlList.ForEach(delegate (ResultValue item)
                        {
                            ctrlOVVal.addValue("items", item);
                        });
                        result.addValue("ideCtrl", ctrlOVVal);
                    }
                }
                //do physical drives (all 3 same oid offset)
                if (isV3)
                {
                    // The ATA table walk uses v3 when requested.
                    res = snmp.getSNMPTableViaWalkVersion3(address, ATA_DISK_TABLE,
                    community, PHYS_ATA_INDEX, PHYS_ATA_LIFE + 1, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    // Same ATA walk over v2, with bounds PHYS_ATA_INDEX and PHYS_ATA_LIFE + 1.
                    res = snmp.getSnmpTableViaWalk(address, ATA_DISK_TABLE,
                    community, PHYS_ATA_INDEX, PHYS_ATA_LIFE + 1);
                }
                rowCount = res.GetLength(0);

                List<ResultValue> phyList = new List<ResultValue>();
                int phySucc = 0;
                // The header is appended even when the walk returned no rows.
                oldMessage.AppendLine("ATA Disk Overview");
                oldMessage.AppendLine("--------------------------------------------------");
                for (int i = 0; i < rowCount; i++)
                {
                    String serial = res[i, PHYS_ATA_SERIAL - 1].Data.ToString();
                    int space = -1;
                    Int32.TryParse(res[i, PHYS_ATA_SPACE - 1].Data.ToString(), out space);
                    // life starts at a marker value, but Double.TryParse writes 0 into it when the
                    // text does not parse, and it parses with the current culture. An unparsable
                    // life is therefore recorded as 0.
                    double life = 4294967.295;
                    Double.TryParse(res[i, PHYS_ATA_LIFE - 1].Data.ToString(), out life);
                    // con is parsed from PHYS_ATA_CON and stat from PHYS_ATA_STAT.
                    CommonStatus con =
                        (CommonStatus)Int32.Parse(res[i, PHYS_ATA_CON - 1].Data.ToString());
                    ATAPhysicalDriveStatus stat =
                        (ATAPhysicalDriveStatus)Int32.Parse(res[i, PHYS_ATA_STAT - 1].Data.ToString());
                    oldMessage.AppendLine("--Check on Disk " + serial);
                    ResultValue diskValue = new ResultValue();
                    diskValue.addValue("serial", serial);
                    diskValue.addValue("sizeMB", space);
                    bool detectedProblem = false;
                    // Only the exact Other status is softened under ignoreOther. Any other non-OK
                    // status is Critical.
                    if (stat != ATAPhysicalDriveStatus.OK)
                    {
                        if (ignoreOther && stat == ATAPhysicalDriveStatus.Other)
                        {
                            oldMessage.AppendLine("---INFO: Status is " + stat.ToString());
                            diskValue.addValue("phyState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Status is " + stat.ToString());
                            diskValue.addValue("phyState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Status is " + stat.ToString());
                        diskValue.addValue("phyState", ResultState.Ok);
                    }
                    diskValue.addValue("phyStateStr", stat.ToString());
                    //check condition
                    if (con != CommonStatus.OK)
                    {
                        if (ignoreOther && con == CommonStatus.UNKNOWN)
                        {
                            oldMessage.AppendLine("---INFO: Condition is " + con.ToString());
                            diskValue.addValue("condState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Condition is " + con.ToString());
                            diskValue.addValue("condState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Condition is " + con.ToString());
                        diskValue.addValue("condState", ResultState.Ok);
                    }
                    // Life is informational only. It goes into the item and the report but never
                    // changes detectedProblem or result.State.
                    if (life != 4294967.295)
                    {
                        diskValue.addValue("life", life);
                        oldMessage.AppendLine("---INFO: Life is " + life.ToString());
                    }
                    if (!detectedProblem)
                    {
                        phySucc++;
                    }
                    diskValue.addValue("condStateStr", con.ToString());
                    phyList.Add(diskValue);
                    //for spacing
                    oldMessage.AppendLine();
                }
                // The idePhy summary is Critical when any disk set detectedProblem. Warning disks
                // count as successful.
                if (phyList.Count > 0)
                {
                    ResultValue phyOVVal = null;
                    if (phySucc != phyList.Count)
                    {
                        result.State = ResultState.Critical;
                        phyOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        phyOVVal = new ResultValue(ResultState.Ok);
                    }
                    phyOVVal.addValue("succCnt", phySucc);
                    //add list to result
                    phyList.ForEach(delegate (ResultValue item)
                    {
                        phyOVVal.addValue("items", item);
                    });
                    result.addValue("idePhy", phyOVVal);
                }

                oldMessage.AppendLine("Logical Drive Overview (IDE)");
                oldMessage.AppendLine("--------------------------------------------------");
                //do logical drives (all 3 same oid offset)
                if (isV3)
                {
                    // IDE logical drives are walked with the literal bounds 2 and 11.
                    res = snmp.getSNMPTableViaWalkVersion3(address, LOGICAL_IDE_DRIVE_TABLE,
                    community, 2, 11, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    res = snmp.getSnmpTableViaWalk(address, LOGICAL_IDE_DRIVE_TABLE,
                    community, 2, 11);
                }
                rowCount = res.GetLength(0);

                List<ResultValue> logList = new List<ResultValue>();
                int count = 0;
                for (int i = 0; i < rowCount; i++)
                {
                    String name = res[i, LOGICAL_IDE_NAME - 1].Data.ToString();
                    //if no name, make it nice
                    if (name.Trim() == "")
                    {
                        name = "N/A";
                    }
                    CommonStatus con =
                        (CommonStatus)Int32.Parse(res[i, LOGICAL_IDE_STAT - 1].Data.ToString());
                    // The CommonStatus check below writes the logState keys, and the
                    // IDELogicalDriveStatus check writes the logDrvState keys.
                    IDELogicalDriveStatus stat = (IDELogicalDriveStatus)Int32.Parse(res[i, LOGICAL_IDE_COND - 1].Data.ToString());
                    ResultValue driveVal = new ResultValue();
                    oldMessage.AppendLine("--Check on Drive " + name);
                    bool detectedProblem = false;
                    //check status
                    if (con != CommonStatus.OK)
                    {
                        if (ignoreOther && con == CommonStatus.UNKNOWN)
                        {
                            oldMessage.AppendLine("---INFO: Status is " + con.ToString());
                            driveVal.addValue("logState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Status is " + con.ToString());
                            driveVal.addValue("logState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Status is " + con.ToString());
                        driveVal.addValue("logState", ResultState.Ok);
                    }
                    driveVal.addValue("logStateStr", con.ToString());

                    //check condition
                    if (stat != IDELogicalDriveStatus.OK)
                    {
                        // Only the exact Other drive status is softened under ignoreOther. Every
                        // other non-OK value marks the drive as a problem.
                        if (ignoreOther && stat == IDELogicalDriveStatus.Other)
                        {
                            oldMessage.AppendLine("---INFO: Drive Status is " + stat.ToString());
                            driveVal.addValue("logDrvState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Drive Status is " + stat.ToString());
                            driveVal.addValue("logDrvState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Drive Status is " + stat.ToString());
                        driveVal.addValue("logDrvState", ResultState.Ok);
                    }
                    if (!detectedProblem)
                    {
                        count++;
                    }
                    driveVal.addValue("logDrvStateStr", stat.ToString());
                    driveVal.addValue("name", name);
                    logList.Add(driveVal);
                    //for spacing
                    oldMessage.AppendLine();
                }
                // No rows means no ideLog key. Otherwise the summary is Critical whenever count is
                // below the number of drives.
                if (logList.Count > 0)
                {
                    ResultValue logOVVal = null;
                    if (count != logList.Count)
                    {
                        result.State = ResultState.Critical;
                        logOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        logOVVal = new ResultValue(ResultState.Ok);
                    }
                    logOVVal.addValue("succCnt", count);
                    //add list to result
                    logList.ForEach(delegate (ResultValue item)
                    {
                        logOVVal.addValue("items", item);
                    });
                    result.addValue("ideLog", logOVVal);
                }
            }
            catch (Exception e)
            {
                // Unlike the SCSI reader's catch, this one does not set result.Message. The entry
                // method sets it after this returns.
                log4.Error("HP HDD Health, funcs, IDE", e);
                oldMessage.
                    AppendLine("An unknown error occured during the execution of our HP HDD Health check");
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            // Returns the same Result instance that was passed in, with keys added and possibly
            // State changed.
            return result;
        }

        /// <summary>
        /// checks the storage status for IDA/IDA2
        /// </summary>
        /// <param name="isV3"></param>
        /// <param name="snmpUser"></param>
        /// <param name="authentication"></param>
        /// <param name="authPhrase"></param>
        /// <param name="privPhrase"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private Result getStorageStatusIDA(bool isV3, String snmpUser, String authentication, String authPhrase, String privPhrase, bool ignoreOther, Result result)
        {
            // Checks IDA controllers, then physical disks, then logical drives. Any exception
            // stops the remaining sections, adds unknownErr and sets result.State to Critical.
            try
            {
                log4.Debug("do ida / ida2 check");
                Variable[,] res = null;
                if (isV3)
                {
                    // First of up to four controller walks, each with the bounds CTRL_INDEX_IDA
                    // and 43.
                    res = snmp.getSNMPTableViaWalkVersion3(address, CONTROLLER_TABLE_IDA, community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    res = snmp.getSnmpTableViaWalk(address, CONTROLLER_TABLE_IDA, community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33);
                }
                int rowCount = res.GetLength(0);
                log4.Debug("table res length " + rowCount);

                // Fallback order while earlier walks return no rows: CONTROLLER_TABLE_IDA, then
                // the same OID with ".1", then CONTROLLER_TABLE_IDA2, then IDA2 with ".1". The
                // first walk that returns rows is used and the later ones are skipped.
                if (rowCount == 0)
                {
                    // IDA tests
                    log4.Debug("Checking for IDA+.1");
                    if (isV3)
                    {
                        res = snmp.getSNMPTableViaWalkVersion3(address, CONTROLLER_TABLE_IDA + ".1", community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                    }
                    else
                    {
                        res = snmp.getSnmpTableViaWalk(address, CONTROLLER_TABLE_IDA + ".1", community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33);
                    }
                    rowCount = res.GetLength(0);
                    log4.Debug("table res length " + rowCount + " going back to old code");
                }
                if (rowCount == 0)
                {
                    if (isV3)
                    {
                        res = snmp.getSNMPTableViaWalkVersion3(address, CONTROLLER_TABLE_IDA2, community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                    }
                    else
                    {
                        res = snmp.getSnmpTableViaWalk(address, CONTROLLER_TABLE_IDA2, community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33);
                    }
                    rowCount = res.GetLength(0);
                    log4.Debug("table res length " + rowCount + " do new table");
                    if (rowCount == 0)
                    {
                        // last try new IDA2 
                        if (isV3)
                        {
                            res = snmp.getSNMPTableViaWalkVersion3(address, CONTROLLER_TABLE_IDA2 + ".1", community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        }
                        else
                        {
                            res = snmp.getSnmpTableViaWalk(address, CONTROLLER_TABLE_IDA2 + ".1", community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33);
                        }
                        rowCount = res.GetLength(0);
                    }
                }
                
                // If all four walks are empty, the loop does nothing, no idaCtrl key is added and
                // the method continues with physical disks.
                List<ResultValue> ctrlList = new List<ResultValue>();
                int ctrlSucc = 0;
                for (int i = 0; i < rowCount; i++)
                {
                    // Status, board state and model are all parsed as integers. A non-numeric cell
                    // in any of them sends the whole reader to its catch.
                    CommonStatus con =
                    (CommonStatus)Int32.Parse(res[i, CTRL_STAT_IDA - 1].Data.ToString());
                    ControllerIDABoardStatus board =
                        (ControllerIDABoardStatus)Int32.Parse(res[i, CTRL_BOARD_STATE_IDA - 1].Data.ToString());
                    IDAControllerModel model =
                        (IDAControllerModel)Int32.Parse(res[i, CTRL_MODEL_IDA - 1].Data.ToString());
                    oldMessage.AppendLine("-Check on controller " + model.ToString());
                    ResultValue val = new ResultValue();
                    bool detectedProblem = false;
                    //check comon condition
                    if (con != CommonStatus.OK)
                    {
                        // Here ignoreOther compares numeric enum values. Every CommonStatus whose
                        // value is at or below UNKNOWN's becomes a Warning, not only UNKNOWN
                        // itself as in the other readers.
                        if (ignoreOther && (int)con <= (int)CommonStatus.UNKNOWN)
                        {
                            oldMessage.AppendLine("---INFO: Status is " + con.ToString());
                            val.addValue("ctrlState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Status is " + con.ToString());
                            val.addValue("ctrlState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Status is " + con.ToString());
                        val.addValue("ctrlState", ResultState.Ok);
                    }
                    val.addValue("ctrlStateStr", con.ToString());
                    //check ida_board condition
                    switch (board)
                    {
                        // These four board states are treated as healthy.
                        case ControllerIDABoardStatus.OK:
                        case ControllerIDABoardStatus.ENABLED:
                        case ControllerIDABoardStatus.STANDBY_OFFLINE:
                        case ControllerIDABoardStatus.STANDBY_SPARE:
                            {
                                oldMessage.AppendLine("---OK: Board Status is " + board.ToString());
                                val.addValue("boardState", ResultState.Ok);
                            }
                            break;
                        default:
                            {
                                // With ignoreOther, OTHER and NOT_DEFINED are reported as Ok, not
                                // Warning; the status checks elsewhere use Warning.
                                if (ignoreOther && (board == ControllerIDABoardStatus.OTHER || board == ControllerIDABoardStatus.NOT_DEFINED)) // Error code is "0" for unexpected outcome.
                                {
                                    oldMessage.AppendLine("---OK: Board Status is " + board.ToString());
                                    val.addValue("boardState", ResultState.Ok);
                                }
                                else
                                {
                                    result.State = ResultState.Critical;
                                    oldMessage.AppendLine("---ERROR: Board Status is " + board.ToString());
                                    val.addValue("boardState", ResultState.Critical);
                                    detectedProblem = true;
                                }
                            }
                            break;
                    }
                    if (!detectedProblem)
                    {
                        ctrlSucc++;
                    }
                    val.addValue("boardStateStr", board.ToString());
                    // The model is added after the checks, so it appears last among the item's
                    // values.
                    val.addValue("model", model.ToString());
                    ctrlList.Add(val);
                    //for spacing
                    oldMessage.AppendLine();
                }
                if (ctrlList.Count > 0)
                {
                    ResultValue ctrlOVVal = null;
                    if (ctrlSucc != ctrlList.Count)
                    {
                        result.State = ResultState.Critical;
                        ctrlOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        ctrlOVVal = new ResultValue(ResultState.Ok);
                    }
                    ctrlOVVal.addValue("succCnt", ctrlSucc);
                    //add list to result
                    ctrlList.ForEach(delegate (ResultValue item)
                    {
                        ctrlOVVal.addValue("items", item);
                    });
                    result.addValue("idaCtrl", ctrlOVVal);
                }

                //do physical drives (all 3 same oid offset)
                if (isV3)
                {
                    // Physical disks are walked from PHYS_IDA_INDEX to the literal 80.
                    res = snmp.getSNMPTableViaWalkVersion3(address, PHSYSICAl_DRIVE_IDA_TABLE, community, PHYS_IDA_INDEX, 80, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    res = snmp.getSnmpTableViaWalk(address, PHSYSICAl_DRIVE_IDA_TABLE, community, PHYS_IDA_INDEX, 80);
                }
                rowCount = res.GetLength(0);

                oldMessage.AppendLine("Physical Disk Overview (IDA)");
                oldMessage.AppendLine("--------------------------------------------------");

                List<ResultValue> phyList = new List<ResultValue>();
                int phySucc = 0;
                for (int i = 0; i < rowCount; i++)
                {
                    String serial = res[i, PHYS_IDA_SERIAL - 1].Data.ToString();
                    int space = -1;
                    // The same status cell is cast to two enums, stat1 and stat. Each is judged by
                    // its own switch below, writing phyState and phyDiskState respectively.
                    CommonNewIDAStatus stat1 = (CommonNewIDAStatus)Int32.Parse(res[i, PHYS_IDA_STAT - 1].Data.ToString());
                    IDAPhsyicalDriveStatus stat =
                        (IDAPhsyicalDriveStatus)Int32.Parse(res[i, PHYS_IDA_STAT - 1].Data.ToString());
                    // SMART is parsed before the skip test below. A non-numeric SMART cell
                    // therefore throws even for a row that would have been skipped.
                    SMARTStatus smart = (SMARTStatus)Int32.Parse(res[i, PHYS_IDA_SMART - 1].Data.ToString());
                    Int32.TryParse(res[i, PHYS_IDA_SPACE - 1].Data.ToString(), out space);
                    // A row is reported only if it has a serial or a nonzero status code. For
                    // example, an empty serial with status 0 is skipped and is counted in neither
                    // phyList nor phySucc.
                    if (!string.IsNullOrEmpty(serial) || (int)stat1 != 0)
                    {


                        oldMessage.AppendLine("--Check on Disk " + serial);
                        ResultValue diskValue = new ResultValue();
                        diskValue.addValue("serial", serial);
                        diskValue.addValue("sizeMB", space);
                        bool detectedProblem = false;
                        // OK and HOTSPARE are healthy. Under ignoreOther, only UNKNOWN is softened
                        // to Warning.
                        switch (stat1)
                        {
                            case CommonNewIDAStatus.OK:
                            case CommonNewIDAStatus.HOTSPARE:
                                oldMessage.AppendLine("---OK: Status is " + stat1.ToString());
                                diskValue.addValue("phyState", ResultState.Ok);
                                break;
                            default:
                                if (ignoreOther && stat1 == CommonNewIDAStatus.UNKNOWN)
                                {
                                    oldMessage.AppendLine("---INFO: Status is " + stat1.ToString());
                                    diskValue.addValue("phyState", ResultState.Warning);
                                }
                                else
                                {
                                    result.State = ResultState.Critical;
                                    oldMessage.AppendLine("---ERROR: Status is " + stat1.ToString());
                                    diskValue.addValue("phyState", ResultState.Critical);
                                    detectedProblem = true;
                                }
                                break;
                        }
                        diskValue.addValue("phyStateStr", stat1.ToString());
                        //check condition ida physical states
                        switch (stat)
                        {
                            // Under the second mapping, OK and HOTSPARE are again healthy, and
                            // only OTHER is softened under ignoreOther.
                            case IDAPhsyicalDriveStatus.OK:
                            case IDAPhsyicalDriveStatus.HOTSPARE:

                                oldMessage.AppendLine("---OK: Disk Status is " + stat.ToString());
                                diskValue.addValue("phyDiskState", ResultState.Ok);
                                break;
                            default:
                                if (ignoreOther && stat == IDAPhsyicalDriveStatus.OTHER)
                                {
                                    oldMessage.AppendLine("---INFO: Disk Status is " + stat.ToString());
                                    diskValue.addValue("phyDiskState", ResultState.Warning);
                                }
                                else
                                {
                                    result.State = ResultState.Critical;
                                    oldMessage.AppendLine("---ERROR: Disk Status is " + stat.ToString());
                                    diskValue.addValue("phyDiskState", ResultState.Critical);
                                    detectedProblem = true;
                                }
                                break;
                        }
                        diskValue.addValue("phyDiskStateStr", stat.ToString());
                        //check smart
                        if (smart != SMARTStatus.OK)
                        {
                            // SMART has no ignoreOther exception: any value other than OK is
                            // Critical.
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: SMART Status is " + smart.ToString());
                            diskValue.addValue("phySMState", ResultState.Critical);
                            detectedProblem = true;
                        }
                        else
                        {
                            oldMessage.AppendLine("---OK: SMART Status is " + smart.ToString());
                            diskValue.addValue("phySMState", ResultState.Ok);
                        }
                        // A disk counts as successful only if neither status mapping nor SMART set
                        // detectedProblem.
                        if (!detectedProblem)
                        {
                            phySucc++;
                        }
                        diskValue.addValue("phySMStateStr", smart.ToString());
                        phyList.Add(diskValue);
                        //for spacing
                        oldMessage.AppendLine();
                    }
                }
                // phyList excludes skipped rows, so succCnt and the summary state describe only
                // the disks that were reported.
                if (phyList.Count > 0)
                {
                    ResultValue phyOVVal = null;
                    if (phySucc != phyList.Count)
                    {
                        result.State = ResultState.Critical;
                        phyOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        phyOVVal = new ResultValue(ResultState.Ok);
                    }
                    phyOVVal.addValue("succCnt", phySucc);
                    //add list to result
                    phyList.ForEach(delegate (ResultValue item)
                    {
                        phyOVVal.addValue("items", item);
                    });
                    result.addValue("idaPhy", phyOVVal);
                }

                //do logical drives (all 3 same oid offset)
                if (isV3)
                {
                    // Logical drives are walked with the literal bounds 2 and 25.
                    res = snmp.getSNMPTableViaWalkVersion3(
                    address, LOGICAL_IDA_DRIVE_TABLE, community, 2, 25, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    res = snmp.getSnmpTableViaWalk(
                    address, LOGICAL_IDA_DRIVE_TABLE, community, 2, 25);
                }
                rowCount = res.GetLength(0);

                oldMessage.AppendLine("Logical Drive Overview (IDA)");
                oldMessage.AppendLine("--------------------------------------------------");

                List<ResultValue> logList = new List<ResultValue>();
                int count = 0;
                for (int i = 0; i < rowCount; i++)
                {
                    String name = res[i, LOGICAL_IDA_NAME - 1].Data.ToString();
                    //if no name, make it nice
                    if (name.Trim() == "")
                    {
                        name = "N/A";
                    }
                    // The common status and the IDA logical status come from different columns.
                    // Each writes its own pair of keys below.
                    CommonStatus con =
                        (CommonStatus)Int32.Parse(res[i, LOGICAL_IDA_STAT - 1].Data.ToString());
                    IDALogicalDriveStatus stat = (IDALogicalDriveStatus)Int32.Parse(res[i, LOGICAL_IDA_COND - 1].Data.ToString());
                    oldMessage.AppendLine("--Check on Drive " + name);
                    ResultValue driveVal = new ResultValue();
                    bool detectedProblem = false;
                    //check com condition
                    if (con != CommonStatus.OK)
                    {
                        if (ignoreOther && con == CommonStatus.UNKNOWN)
                        {
                            oldMessage.AppendLine("---INFO: Status is " + con.ToString());
                            driveVal.addValue("logState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Status is " + con.ToString());
                            driveVal.addValue("logState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Status is " + con.ToString());
                        driveVal.addValue("logState", ResultState.Ok);
                    }
                    driveVal.addValue("logStateStr", con.ToString());
                    //check ida logical condition
                    if (stat != IDALogicalDriveStatus.OK)
                    {
                        // Only the exact OTHER status is softened under ignoreOther. Every other
                        // non-OK value is Critical.
                        if (ignoreOther && stat == IDALogicalDriveStatus.OTHER)
                        {
                            oldMessage.AppendLine("---INFO: Drive Status is " + stat.ToString());
                            driveVal.addValue("logDrvState", ResultState.Warning);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("---ERROR: Drive Status is " + stat.ToString());
                            driveVal.addValue("logDrvState", ResultState.Critical);
                            detectedProblem = true;
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: Drive Status is " + stat.ToString());
                        driveVal.addValue("logDrvState", ResultState.Ok);
                    }
                    if (!detectedProblem)
                    {
                        count++;
                    }
                    driveVal.addValue("logDrvStateStr", stat.ToString());
                    driveVal.addValue("name", name);
                    logList.Add(driveVal);
                    //for spacing
                    oldMessage.AppendLine();
                }
                // No rows means no idaLog key. Otherwise the summary is Ok only when every drive
                // counted toward count.
                if (logList.Count > 0)
                {
                    ResultValue logOVVal = null;
                    if (count != logList.Count)
                    {
                        result.State = ResultState.Critical;
                        logOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        logOVVal = new ResultValue(ResultState.Ok);
                    }
                    logOVVal.addValue("succCnt", count);
                    //add list to result
                    logList.ForEach(delegate (ResultValue item)
                    {
                        logOVVal.addValue("items", item);
                    });
                    result.addValue("idaLog", logOVVal);
                }
            }
            catch (Exception e)
            {
                // Sections finished before the exception stay in result alongside unknownErr.
                log4.Error("HP HDD Health, funcs, IDA", e);
                result.State = ResultState.Critical;
                oldMessage.
                    AppendLine("An unknown error occured during the execution of our HP HDD Health check");
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }
            return result;
        }

        /// <summary>
        /// Detects the kind of Storage the system has
        /// </summary>
        /// <param name="address">the host address of the machine</param>
        /// <param name="community">the community of the snmp should normally be public</param>
        /// <returns></returns>
        public DetectedStorage getStorageType(IPAddress address, String community, bool isV3, String snmpUser, String authentication, String authPhrase, String privPhrase, String encryption)
        {
            // Every path below ends with stor set to a detected type or to UNKNOWN, since each
            // stage's exceptions are caught.
            DetectedStorage stor = DetectedStorage.NotDetected;
            log4.Debug("check storage type");
            // Local client that shadows the field. Detection uses its own version and encryption
            // settings and leaves the readers' client untouched.
            SNMP snmp;
            if (isV3)
            {
                snmp = new SNMP(3);
                // Same text-to-encryption mapping as the entry method. "Default" and any
                // unrecognised text share the default branch.
                switch (encryption)
                {
                    case "DES":
                        snmp.EncryptionV3 = SNMPV3Encryption.DES;
                        break;
                    case "AES":
                        snmp.EncryptionV3 = SNMPV3Encryption.AES;
                        break;
                    case "AES192":
                        snmp.EncryptionV3 = SNMPV3Encryption.AES192;
                        break;
                    case "AES256":
                        snmp.EncryptionV3 = SNMPV3Encryption.AES256;
                        break;
                    case "Default":
                    default:
                        snmp.EncryptionV3 = SNMPV3Encryption.DefaultEncryption;
                        break;
                }
            }
            else
            {
                snmp = new SNMP(2);
            }

            // Detection treats an empty table as a signal to try the next type, and this client is
            // told not to retry on empty results. The readers' field client is not given this
            // setting here.
            snmp.RetryOnEmptyTableResult = false;
            // doNext carries "keep probing" from stage to stage. A stage runs only while it is
            // true, and a thrown exception counts the same as an empty table.
            bool doNext = false;
            try
            {
                Variable[,] res = null;
                if (isV3)
                {
                    res = snmp.getSNMPTableViaWalkVersion3(address, CONTROLLER_TABLE_IDA, community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                }
                else
                {
                    res = snmp.getSnmpTableViaWalk(address, CONTROLLER_TABLE_IDA, community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33);
                }
                // Rows found in the first table give IDA, and doNext stays false, so every later
                // stage is skipped.
                if (res.GetLength(0) == 0)
                {
                    doNext = true;
                }
                else
                {
                    stor = DetectedStorage.IDA;
                }
            }
            catch (Exception e)
            {
                log4.Debug("HPInsight HDD, ida detect failed", e);
                doNext = true;
            }

            try
            {
                if (doNext)
                {
                    Variable[,] res = null;
                    if (isV3)
                    {
                        res = snmp.getSNMPTableViaWalkVersion3(address, CONTROLLER_TABLE_IDA2, community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                    }
                    else
                    {
                        res = snmp.getSnmpTableViaWalk(address, CONTROLLER_TABLE_IDA2, community, CTRL_INDEX_IDA, CTRL_BOARD_STATE_IDA + 33);
                    }
                    if (res.GetLength(0) == 0)
                    {
                        doNext = true;
                    }
                    else
                    {
                        // Clearing doNext here keeps the IDE and SCSI stages from running after an
                        // IDA2 hit.
                        stor = DetectedStorage.IDA2;
                        doNext = false;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("HPInsight HDD, ida detect failed", e);
                doNext = true;
            }

            log4.Debug("do next check");
            try
            {
                if (doNext)
                {
                    // Reset before the IDE walk so that a hit leaves it false. An empty result or
                    // an exception sets it back to true.
                    doNext = false;
                    Variable[,] res = null;
                    if (isV3)
                    {
                        res = snmp.getSNMPTableViaWalkVersion3(address, CONTROLLER_TABLE_IDE, community, CTRL_INDEX_IDE, CTRL_COND_IDE + 1, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                    }
                    else
                    {
                        res = snmp.getSnmpTableViaWalk(address, CONTROLLER_TABLE_IDE, community, CTRL_INDEX_IDE, CTRL_COND_IDE + 1);
                    }
                    if (res.GetLength(0) == 0)
                    {
                        doNext = true;
                    }
                    else
                    {
                        stor = DetectedStorage.IDE;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("HPInsight HDD, ide detect failed", e);
                doNext = true;
            }
            //scsi wal might take so long, due to no data in table!
            try
            {
                if (doNext)
                {
                    Variable[,] res = null;
                    log4.Debug("do next check SCSI");
                    if (isV3)
                    {
                        // SCSI detection passes 16 as the last argument, not the 8 the SCSI reader
                        // uses.
                        res = snmp.getSNMPTableViaWalkVersion3(address, CONTROLLER_TABLE_SCSI, community, CTRL_INDEX_SCSI, 16, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                    }
                    else
                    {
                        res = snmp.getSnmpTableViaWalk(address, CONTROLLER_TABLE_SCSI, community, CTRL_INDEX_SCSI, 16);
                    }
                    if (res.GetLength(0) == 0)
                    {
                        doNext = true;
                    }
                    else
                    {
                        stor = DetectedStorage.SCSI;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("HPInsight HDD, scsi detect failed", e);
                doNext = true;
            }

            // If doNext is still true at this point, the returned value becomes UNKNOWN.
            if (doNext)
            {
                stor = DetectedStorage.UNKNOWN;
            }
            return stor;
        }

        /// <summary>
        /// The initial NotDetected makes the first call of the entry method run detection.
        /// </summary>
        private DetectedStorage detectedStor = DetectedStorage.NotDetected;

        /// <summary>
        /// Report text shared by the entry method and the readers. Each reader appends its section
        /// headers and per-item lines here.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Static logger shared by all instances and named after the agent type, not this class.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HPInsightHardDiskCheckAgent));
    }
}
