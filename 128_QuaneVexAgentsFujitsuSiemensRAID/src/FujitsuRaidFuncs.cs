/*
 * Queries a RAID management SNMP agent for overall, controller, physical-drive and logical-drive
 * status, turns each reading into OK, BAD or INFO entries on a Result supplied by the caller, and
 * builds a readable text report alongside. getFujitsuRaidInformation runs in a fixed order: an
 * initial reachability probe, then the four overall status scalars, then the controller, physical
 * and logical tables, and finally a scan of the local Windows Application event log. Every SNMP
 * read goes through getSNMPValueUniVer or getSNMPTableUniVer, which choose SNMPv3 or
 * community-based calls from the isV3 flag. getAllController and getAllDevices read the same
 * controller and physical tables to list names. The controller keys they build use the same
 * index|model format that the health check looks up in its ignore list. The snmpSuccessfull field
 * is the only state kept between calls, and it changes only how a failed initial probe is worded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agents.Helpers.OCC;
using System.Diagnostics;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.DataTypes.Enums;
using System.Net.Sockets;
using System.Threading;

namespace QuaneVex.Agents.FujitsuSiemensRAIDHealthAgent
{
    /// <summary>
    /// Apart from the snmpSuccessfull flag, every member is a constant or a per-call local, so
    /// repeated calls on one instance differ only in how an initial-probe failure is reported.
    /// </summary>
    public class FujitsuRaidFuncs
    {
        #region constants

        /// <summary>
        /// Table OID passed to the table readers for the controller list, both by the health check
        /// and by getAllController.
        /// </summary>
        private String ctrl_table = ".1.3.6.1.4.1.231.2.49.1.4.2"; //RAID SNMP Agent
        private String ctrl_table2 = ".1.3.6.1.4.1.231.2.49.1.4.2.1"; //RAID SNMP Agent

        /// <summary>
        /// Column numbers are one-based here: readers subtract one to index the zero-based
        /// Variable[,] row, so ctrlModelname 2 reads info[row, 1], and the battery and state
        /// columns read indexes 13 and 14.
        /// </summary>
        private int ctrlModelname = 2;

        private int ctrlBBUStatus = 14;

        private int ctrlStatus = 15;

        #endregion

        #region constants

        //CONTROLLER
        private const string CONTROLLER_FAILED = "Controller ({0}/{6}) has bad state : {1}";


        private const string BATTERY_STATE = "Battery State is {0}";

        //PHYSICAL DEVICES
        private const string physTable = ".1.3.6.1.4.1.231.2.49.1.5.2";

        private const string physTable2 = ".1.3.6.1.4.1.231.2.49.1.5.2.1";


        /// <summary>
        /// The physical-table constants are used both as one-based numbers (minus one) and directly
        /// as zero-based indexes in the reads further down, so check each read before changing a
        /// value here.
        /// </summary>
        private const int physDeviceName = 24;


        private const int physmartStatus = 14;
        /// <summary>
        /// phystatus is also reused as a local variable name inside the overview check, which
        /// shadows this constant there.
        /// </summary>
        private const int phystatus = 15;
        private const int devErrs = 12;
        private const int badBlocks = 13;
        private const int physMediaType = 26;
        private const int physSSDPowerOnHours = 27;
        private const int physSSDRatedWriteEndurance = 28;
        private const int physSSDRemainingSpace = 29;
        private const int physSSDEstLifetime = 30;
        private const int physSSDTotalData = 31;

        private const string PHYSICAL_DEVICE_FAILED = "Physical Devie (Name: {0}) has bad state : {1} {Bad Blocks :{2}, Errors:{3}";
        private const string PHYSICAL_DEVICE_OK = "Physical Devie (Name {3}: ,SN: {0}) is OK , State {1} , SMART :{2}";

        //LOGICAL DRIVES
        private const string logTable = ".1.3.6.1.4.1.231.2.49.1.6.2";

        /// <summary>
        /// The logical-table reads subtract one from each of these, so LogName 20 reads index 19,
        /// RaidLevel index 5 and driveStatus index 9; LogName is also passed as the element count
        /// for the table read.
        /// </summary>
        private const int LogName = 20;

        private const int RaidLevel = 6;

        private const int driveStatus = 10;
        private const string LOGICAL_DRIVE_OK = "Logical Drive ({3}, {0}) OK, State: {1} Raid Level: {2} ";
        private const string LOGICAL_DRIVE_FAILED = "Logical Drive ( {0}) is bad, State: {1} Raid Level: {2} ";

        //Overall Status
        private const string OVERALL_STATUS = ".1.3.6.1.4.1.231.2.49.1.3.4.0";

        /// <summary>
        /// OVERALL_* are scalar OIDs ending in .0, each read with a single get and parsed as an
        /// OverallStatus integer.
        /// </summary>
        private const string OVERALL_LOGICAL_DRIVES = ".1.3.6.1.4.1.231.2.49.1.3.1.0";

        private const string OVERALL_PHYSICAL_DEVICES = ".1.3.6.1.4.1.231.2.49.1.3.2.0";

        private const string OVERALL_CONTROLLER = ".1.3.6.1.4.1.231.2.49.1.3.3.0";

        #endregion

        /// <summary>
        /// The logger is keyed on the FujitsuSiemensRAIDHealthAgent type, so entries from these
        /// helpers appear under that category.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FujitsuSiemensRAIDHealthAgent));

        /// <summary>
        /// Set true once a run gets past the logical-drive section and never set back to false;
        /// after that, a failed initial probe is reported as a temporary outage instead of running
        /// the requirement diagnosis.
        /// </summary>
        private bool snmpSuccessfull;

        /// <summary>
        /// Fills the Result passed in by the caller and returns that same instance with Message,
        /// State, MeasurementValues and keyed values set. The detailed checks run only if
        /// result.State is still OK after initialisation, so the caller's starting state gates
        /// them. Each failing check sets State to BAD, and nothing in this method sets it back to
        /// OK. deviceErrorCount is an inclusive threshold, and a negative minSSDEnduranceRemain or
        /// minSSDDaysRemain turns that SSD check into INFO.
        /// </summary>
        public Result getFujitsuRaidInformation(string levelOfDetail, string community, int deviceErrorCount, bool ignoreNoLogical, bool checkBBU, int snmpVers, int minSSDEnduranceRemain, int minSSDDaysRemain, string ip, bool isV3, string snmpUser, string authentication, string authPhrase, string encryption, string privPhrase, string ignoredControllers, string ignoredHardDrivesRAW, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("Fujitsu RAID Overview");
            message.AppendLine("---------------------------------------------------------");
            IPAddress targetIp = null;
            SNMP snmp = null;

            // Controller ignore keys have the form index|model name, matching what the controller
            // loop below and getAllController build. This parse happens outside the try blocks, so
            // an exception here reaches the caller.
            List<string> ignorList = OCCRemoteListParser.parseRemoteList(ignoredControllers);

            try
            {

                // Measurement values are INFO-typed; the physical loop later records each drive's
                // Bad Blocks and Errors counts under the drive name.
                result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(MeasurementUnit.INFO);


                snmp = new SNMP(snmpVers);

                snmp.Timeout = 15000;
                snmp.Port = 161;

                // The version in use is decided by isV3 alone: 3 when set, otherwise 2.
                if (isV3)
                {
                    snmp = new SNMP(3);
                }
                else
                {
                    snmp = new SNMP(2);
                }

                // A null or empty ip falls back to the loopback address, so the agent on this
                // machine is queried.
                if (String.IsNullOrEmpty(ip))
                {
                    ip = "127.0.0.1";
                }

                targetIp = SNMP.getIPFromHostName(ip);
                try
                {
                    

                     // This probe only confirms that the agent answers; the OVERALL_STATUS value
                     // it returns is not used, and the value is read again in the detailed
                     // section.
                     if (isV3)
                    {
                        // A string switch sends null, NONE and any unrecognised name to the
                        // default, which selects no privacy encryption; plain AES means the
                        // 128-bit variant.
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
                            default: //DEFAULT and NONE
                                snmp.EncryptionV3 = SNMPV3Encryption.None;
                                break;
                        }

                        log4.Debug("authentication: " + authentication);
                        log4.Debug("Encryption: " + snmp.EncryptionV3.ToString());
                         // The v3 probe always requests the AUTHPRIV security level, whatever
                         // encryption was chosen above.
                         OctetString buffstate = new OctetString(snmp.getSNMPValueRAWVersion3(targetIp, OVERALL_STATUS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase).ToString());
                    }
                    else
                    {
                        // The v2 probe makes three attempts with a 5-second pause between them.
                        // The third call is unguarded, so its exception reaches the catch below.
                        try
                        {
                            snmp.getSNMPValue(targetIp, OVERALL_STATUS, community);
                        }
                        catch
                        {
                            Thread.Sleep(5000);
                            try
                            {
                                snmp.getSNMPValue(targetIp, OVERALL_STATUS, community);
                            }
                            catch
                            {
                                Thread.Sleep(5000);
                                snmp.getSNMPValue(targetIp, OVERALL_STATUS, community);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any probe failure marks the result BAD, which skips every later table check.
                    // Before the first successful run, the agent requirements are diagnosed to
                    // explain the failure; after one, the outage is reported as temporary.
                    log4.Error("Fujitsu RaidHealth funcs, check overall Status init", e);
                    if (!snmpSuccessfull)
                    {
                        // Each failed requirement adds a Yes flag to snmpReqErr. For example, a
                        // missing community together with a missing agent gives both comMiss and
                        // agentMiss.
                        ManagementRequirementResult requrement = snmp.isSNMPForManagementSoftwareValid("FUJITSU ServerView");
                        if (requrement.RequirementFailed)
                        {
                            message.AppendLine(requrement.Reason.ToString());
                            ResultValue val = new ResultValue(ResultState.BAD);
                            if (requrement.CommunityError) { val.addValue("comMiss", "Yes"); }
                            if (requrement.IpConfigMissing) { val.addValue("ipMiss", "Yes"); }
                            if (requrement.SnmpAgentMissing) { val.addValue("agentMiss", "Yes"); }
                            if (requrement.SvcMissing) { val.addValue("svMiss", "Yes"); }
                            result.addValue("snmpReqErr", val);
                        }
                        else
                        {
                            // Used when the diagnosis finds no failed requirement, so the cause
                            // stays unknown and only the generic unknSnmpErr flag is added.
                            message.AppendLine("Could not read Global status. Are the ServerView SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.vendor.example/support/customer.pl?Action=CustomerFAQZoom;ItemID=34");
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.BAD));
                        }
                    }
                    else
                    {
                        message.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                        result.addValue("unknSnmpErr", new ResultValue(ResultState.BAD));
                    }
                    result.State = ResultState.BAD;
                }
            }
            catch (Exception e)
            {
                log4.Error("Fujitsu Raid Health, funcs, init", e);
                message.AppendLine("An unknown error occured during the initialisation of our Fujitsu Raid Health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.BAD));
                result.State = ResultState.BAD;
            }

            // Only an OK state after initialisation lets the detailed checks run; otherwise the
            // report holds just the header and the error text.
            if (result.State == ResultState.OK)
            {
                try
                {
                    string statusBuf = string.Empty;
                    string ctrBuf = string.Empty;
                    string phyBuf = string.Empty;
                    string logBuf = string.Empty;
                    // Each of the four overall scalars gets up to three attempts 5 seconds apart.
                    // A third failure escapes to the outer catch and ends the check with
                    // unknownErr, so a dead agent can cost several timeouts plus pauses per
                    // scalar.
                    try
                    {
                        statusBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_STATUS, community, snmpUser, authentication, authPhrase, privPhrase);
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                        try
                        {
                            statusBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_STATUS, community, snmpUser, authentication, authPhrase, privPhrase);
                        }
                        catch
                        {
                            Thread.Sleep(5000);
                            statusBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_STATUS, community, snmpUser, authentication, authPhrase, privPhrase);
                        }
                    }
                    try
                    {
                        ctrBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_CONTROLLER, community, snmpUser, authentication, authPhrase, privPhrase);
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                        try
                        {
                            ctrBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_CONTROLLER, community, snmpUser, authentication, authPhrase, privPhrase);
                        }
                        catch
                        {
                            Thread.Sleep(5000);
                            ctrBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_CONTROLLER, community, snmpUser, authentication, authPhrase, privPhrase);
                        }
                    }
                    try
                    {
                        phyBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_PHYSICAL_DEVICES, community, snmpUser, authentication, authPhrase, privPhrase);
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                        try
                        {
                            phyBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_PHYSICAL_DEVICES, community, snmpUser, authentication, authPhrase, privPhrase);
                        }
                        catch
                        {
                            Thread.Sleep(5000);
                            phyBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_PHYSICAL_DEVICES, community, snmpUser, authentication, authPhrase, privPhrase);
                        }
                    }
                    try
                    {
                        logBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_LOGICAL_DRIVES, community, snmpUser, authentication, authPhrase, privPhrase);
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                        try
                        {
                            logBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_LOGICAL_DRIVES, community, snmpUser, authentication, authPhrase, privPhrase);
                        }
                        catch
                        {
                            Thread.Sleep(5000);
                            logBuf = getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_LOGICAL_DRIVES, community, snmpUser, authentication, authPhrase, privPhrase);
                        }
                    }
                    try
                    {
                        // All four values are parsed before any is judged, so one non-numeric
                        // reply skips the whole overview: the FormatException is logged with all
                        // four raw values and rethrown to the outer handler.
                        OverallStatus overallStatus = (OverallStatus)Int32.Parse(statusBuf);
                        OverallStatus ctlStatus = (OverallStatus)Int32.Parse(ctrBuf);
                        OverallStatus phystatus = (OverallStatus)Int32.Parse(phyBuf);
                        OverallStatus logstatus = (OverallStatus)Int32.Parse(logBuf);
                        // ov_rVal collects an OK or BAD state and the enum name for each of the
                        // four scopes. summaryState is BAD if any of them differs from
                        // OverallStatus.OK.
                        ResultValue ov_rVal = new ResultValue(ResultState.INFO);
                        bool errorFlag = false;
                        if (overallStatus != OverallStatus.OK)
                        {
                            message.AppendLine("--ERROR: Overall Status is " + overallStatus.ToString());
                            result.State = ResultState.BAD;
                            errorFlag = true;
                            ov_rVal.addValue("overallState", ResultState.BAD);
                        }
                        else
                        {
                            message.AppendLine("--OK: Overall Status is " + overallStatus.ToString());
                            ov_rVal.addValue("overallState", ResultState.OK);
                        }
                        ov_rVal.addValue("overallStateStr", overallStatus.ToString());

                        if (ctlStatus != OverallStatus.OK)
                        {
                            message.AppendLine("--ERROR: Controller Status is " + ctlStatus.ToString());
                            result.State = ResultState.BAD;
                            errorFlag = true;
                            ov_rVal.addValue("overallCtrState", ResultState.BAD);
                        }
                        else
                        {
                            message.AppendLine("--OK: Controller Status is " + ctlStatus.ToString());
                            ov_rVal.addValue("overallCtrState", ResultState.OK);
                        }
                        ov_rVal.addValue("overallCtrStateStr", ctlStatus.ToString());

                        if (phystatus != OverallStatus.OK)
                        {
                            message.AppendLine("--ERROR: Physical Device Status is " + phystatus.ToString());
                            result.State = ResultState.BAD;
                            errorFlag = true;
                            ov_rVal.addValue("overallPhyState", ResultState.BAD);
                        }
                        else
                        {
                            message.AppendLine("--OK: Physical Device Status is " + phystatus.ToString());
                            ov_rVal.addValue("overallPhyState", ResultState.OK);
                        }
                        ov_rVal.addValue("overallPhyStateStr", phystatus.ToString());
                        if (logstatus != OverallStatus.OK)
                        {
                            message.AppendLine("--ERROR: Logical Drive Status is " + logstatus.ToString());
                            result.State = ResultState.BAD;
                            errorFlag = true;
                            ov_rVal.addValue("overallLogState", ResultState.BAD);
                        }
                        else
                        {
                            message.AppendLine("--OK: Logical Drive Status is " + logstatus.ToString());
                            ov_rVal.addValue("overallLogState", ResultState.OK);
                        }
                        ov_rVal.addValue("overallLogStateStr", logstatus.ToString());
                        if (errorFlag)
                        {
                            ov_rVal.addValue("summaryState", ResultState.BAD);
                        }
                        else
                        {
                            ov_rVal.addValue("summaryState", ResultState.OK);
                        }
                        result.addValue("overallInfo", ov_rVal);

                    }
                    catch (FormatException ex)
                    {
                        log4.Error("Check Parsings 1:");
                        log4.ErrorFormat("overallBuff: {0}, ctrlBuff: {1}. phyBuff: {2}, logBuff: {3}", statusBuf, ctrBuf, phyBuf, logBuf);
                        throw ex;
                    }

                    //Controller
                    message.AppendLine();
                    message.AppendLine("Controller Overview");
                    message.AppendLine("---------------------------------------------------------");
                    Variable[,] info = null;
                    try
                    {
                        // The controller table is read with one index component and
                        // physSSDRatedWriteEndurance (28) as the element count, using the same
                        // three-attempt retry; rows come back as info[row, column].
                        info = getSNMPTableUniVer(snmp, isV3, targetIp, ctrl_table, community, 1, physSSDRatedWriteEndurance, snmpUser, authentication, authPhrase, privPhrase);
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                        try
                        {
                            info = getSNMPTableUniVer(snmp, isV3, targetIp, ctrl_table, community, 1, physSSDRatedWriteEndurance, snmpUser, authentication, authPhrase, privPhrase);
                        }
                        catch
                        {
                            Thread.Sleep(5000);
                            info = getSNMPTableUniVer(snmp, isV3, targetIp, ctrl_table, community, 1, physSSDRatedWriteEndurance, snmpUser, authentication, authPhrase, privPhrase);
                        }
                    }
                    int envLen = info.GetLength(0);
                    int envLen2 = info.GetLength(1);
                    bool ctrl_error = false;
                    for (int i = 0; i < envLen; i++)
                    {
                        string modelnameBuf = string.Empty;
                        string def_bbuStateBuf = string.Empty;
                        string def_stateBuf = string.Empty;
                        bool isIgnored = false;
                        // ctrl_error is reset for each controller and feeds only that controller's
                        // summaryState; each failure also sets the overall result to BAD directly.
                        ctrl_error = false;
                        try
                        {
                            DataTypes.Agents.ResultValue ctrl_rVal = new DataTypes.Agents.ResultValue(ResultState.INFO);

                            //CONTROLLER OVERALL STATUS
                            try
                            {
                                // A row whose model name can't be read is skipped with no message
                                // and no entry.
                                modelnameBuf = info[i, ctrlModelname - 1].Data.ToString();
                            }
                            catch (Exception e)
                            {
                                continue;
                            }

                            // The key uses the zero-based row index, so the same model at rows 0
                            // and 1 gives 0|name and 1|name, and each can be ignored separately.
                            string cntName = i.ToString() + "|" + modelnameBuf;

                            if (ignorList.Contains(cntName))
                            {
                                // Being on the ignore list only downgrades the battery check to
                                // INFO; the controller state is still judged.
                                isIgnored = true;
                            }



                            def_bbuStateBuf = info[i, ctrlBBUStatus - 1].Data.ToString();
                            def_stateBuf = info[i, ctrlStatus - 1].Data.ToString();


                            // Known built-in controller names are dropped, but only when the table
                            // has more than one row, so a lone controller is always checked.
                            if (ignoreInternalController(envLen, modelnameBuf))
                            {
                                continue;
                            }
                            // A non-numeric battery or state value throws FormatException. The
                            // catch below logs it and moves on to the next row without adding
                            // ctrlInfo.
                            BatteryStatus bbuState = (BatteryStatus)Int32.Parse(def_bbuStateBuf);
                            ControllerStatus ctrlState = (ControllerStatus)Int32.Parse(def_stateBuf);
                            ctrl_rVal.addValue("name", modelnameBuf);

                            message.AppendLine("--Check on controller  " + modelnameBuf);


                            if (ctrlState != ControllerStatus.OK)
                            {
                                result.State = ResultState.BAD;
                                message.AppendLine("----ERROR: State is " + ctrlState.ToString());
                                ctrl_rVal.addValue("ctrlState", ResultState.BAD);
                                ctrl_error = true;
                            }
                            else
                            {
                                message.AppendLine("----OK: State is " + ctrlState.ToString());
                                ctrl_rVal.addValue("ctrlState", ResultState.OK);
                            }

                            ctrl_rVal.addValue("ctrlStateStr", ctrlState.ToString());

                            // With checkBBU off or the controller ignored, the battery state is
                            // only reported as INFO. Otherwise Online, Discharging and Charging
                            // pass, and every other value marks the controller and the result BAD.
                            if (checkBBU && !isIgnored)
                            {
                                switch (bbuState)
                                {
                                    case BatteryStatus.Online:
                                    case BatteryStatus.Discharging:

                                    case BatteryStatus.Charging:

                                        message.AppendLine("----OK: BBU state is " + bbuState.ToString());
                                        ctrl_rVal.addValue("bbuState", ResultState.OK);
                                        break;
                                    default:
                                        ctrl_error = true;
                                        result.State = ResultState.BAD;
                                        message.AppendLine("----ERROR: BBU state is " + bbuState.ToString());
                                        ctrl_rVal.addValue("bbuState", ResultState.BAD);
                                        break;
                                }
                            }
                            else
                            {
                                message.AppendLine("----INFO: BBU state is " + bbuState.ToString());
                                ctrl_rVal.addValue("bbuState", ResultState.INFO);
                            }
                            ctrl_rVal.addValue("bbuStateStr", bbuState.ToString());
                            if (ctrl_error)
                            {
                                ctrl_rVal.addValue("summaryState", ResultState.BAD);
                            }
                            else
                            {
                                ctrl_rVal.addValue("summaryState", ResultState.OK);
                            }
                            // addValue is called with the ctrlInfo key once for each controller
                            // that was checked.
                            result.addValue("ctrlInfo", ctrl_rVal);
                        }
                        catch (FormatException ex)
                        {
                            // Unlike the other sections, a parse failure here isn't rethrown, so
                            // one unreadable controller row doesn't abort the check.
                            log4.Error("Check Parsings 2:");
                            log4.ErrorFormat("bbuStateBuf: {0}, stateBuf: {1}", def_bbuStateBuf, def_stateBuf);
                        }
                    }
                    message.AppendLine();
                    message.AppendLine("Physical Devices");
                    message.AppendLine("---------------------------------------------------------");
                    // Set once any drive yields a complete set of SSD values; it decides whether
                    // the physical results go under phyInfoSSD or phyInfo.
                    bool isSSDAvailable = false;
                    try
                    {
                        // The physical table uses four index components and physSSDTotalData (31)
                        // as the element count. It gets two attempts with a 5-second pause, and a
                        // second failure is logged and rethrown to the outer handler.
                        info = getSNMPTableUniVer(snmp, isV3, targetIp, physTable, community, 4, physSSDTotalData, snmpUser, authentication, authPhrase, privPhrase);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            Thread.Sleep(5000);
                            info = getSNMPTableUniVer(snmp, isV3, targetIp, physTable, community, 4, physSSDTotalData, snmpUser, authentication, authPhrase, privPhrase);
                            log4.Debug("tableSize: " + info.GetLength(0).ToString() + "," + info.GetLength(1).ToString());
                        }
                        catch (Exception e)
                        {
                            log4.Error("Exception getting physical devices: ", e);
                            throw e;
                        }
                    }
                    envLen = info.GetLength(0);
                    envLen2 = info.GetLength(1);
                    List<ResultValue> phys = new List<ResultValue>();

                    int physSuccCount = 0;
                    for (int i = 0; i < envLen; i++)
                    {
                        string name = string.Empty;
                        try
                        {
                            name = info[i, physDeviceName - 1].Data.ToString();
                        }
                        catch (Exception)
                        {
                            // A row whose name can't be read gets a placeholder such as NoName_3
                            // for row 3. That placeholder is then also what the drive ignore list
                            // is matched against.
                            name = "NoName_" + i.ToString();
                        }
                        // These reads use zero-based indexes 13, 14, 11 and 12: SMART from
                        // badBlocks, device state from physmartStatus, the error count from
                        // devErrs minus one, and the bad-block count from devErrs. They have no
                        // fallback, so an exception here goes straight to the outer handler.
                        string smartStateBuf = info[i, badBlocks].Data.ToString();
                        string physStateBuf = info[i, physmartStatus].Data.ToString();
                        string devErrsOBuf = info[i, devErrs - 1].Data.ToString();
                        string badBlocksOBuf = info[i, devErrs].Data.ToString();

                        // -1 and empty strings mark SSD values that were not read. They stay that
                        // way for non-SSD drives, or when an SSD read fails partway through.
                        int physMediaTypebuf = -1;
                        int physSSDHoursBuf = -1;
                        int physSSDEnduranceBuf = -1;
                        int physSSDRemainReservedBuf = -1;
                        string physSSDEstLifeBuf = string.Empty;
                        string physSSDTotalDataBuf = string.Empty;
                        ////SSD/intelligent drives
                        try
                        {
                            physMediaTypebuf = int.Parse(info[i, physMediaType - 1].Data.ToString());
                            log4.Debug("Mediatype: " + physMediaTypebuf.ToString());
                            // Media type 3 is treated as an SSD, and its extra values are read
                            // from zero-based indexes 26 to 30. A non-numeric media type is only
                            // logged, and the drive is then handled as non-SSD.
                            if (physMediaTypebuf == 3)
                            {
                                log4.Debug("SSD checks");
                                try
                                {
                                    physSSDHoursBuf = int.Parse(info[i, physMediaType].Data.ToString());
                                    physSSDEnduranceBuf = int.Parse(info[i, physSSDPowerOnHours].Data.ToString());
                                    physSSDRemainReservedBuf = int.Parse(info[i, physSSDRatedWriteEndurance].Data.ToString());
                                    physSSDEstLifeBuf = info[i, physSSDRemainingSpace].Data.ToString();
                                    physSSDTotalDataBuf = info[i, physSSDEstLifetime].Data.ToString();
                                    // The value in the endurance buffer is subtracted from 100;
                                    // for example, a reading of 12 becomes 88. The
                                    // minSSDEnduranceRemain threshold is later compared against
                                    // this result.
                                    physSSDEnduranceBuf = 100 - physSSDEnduranceBuf;
                                    log4.Debug("SSD queries done");
                                    log4.Debug("SSD-Data: " + "physSSDHoursBuf: " + physSSDHoursBuf.ToString() + "; physSSDEnduranceBuf: " +
                                        physSSDEnduranceBuf.ToString() + "; physSSDRemainReservedBuf: " + physSSDRemainReservedBuf.ToString() + "; physSSDEstLifeBuf: "
                                        + physSSDEstLifeBuf + "; physSSDTotalDataBuf: " + physSSDTotalDataBuf);

                                    // Reached only if every SSD value above parsed; a partial
                                    // failure leaves later fields at their defaults and doesn't
                                    // set the flag.
                                    isSSDAvailable = true;
                                }
                                catch (Exception e)
                                {
                                    log4.Debug("No SSD data available ", e);
                                }
                            }
                            else
                            {
                                log4.Debug("No media type 3 (no ssd)");
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("No SSD values available ", ex);
                        }



                        // The drive ignore list is parsed again for every row. Names are matched
                        // exactly against the name read above, including NoName_ placeholders.
                        List<string> ignoreList = OCCRemoteListParser.parseRemoteList(ignoredHardDrivesRAW);

                        try
                        {
                            int badBlocksO; int deverrsO;
                            // Parsing comes before the NotAHardDisk check, so non-disk rows must
                            // also hold numeric values, and their Bad Blocks and Errors
                            // measurements are still recorded.
                            SmartState smartState = (SmartState)Int32.Parse(smartStateBuf);
                            PhysicalDeviceStatus state = (PhysicalDeviceStatus)Int32.Parse(physStateBuf);
                            badBlocksO = Int32.Parse(badBlocksOBuf);
                            deverrsO = Int32.Parse(devErrsOBuf);
                            bool hasError = false;
                            result.MeasurementValues.setValue(name + " Bad Blocks", badBlocksO);
                            result.MeasurementValues.setValue(name + " Errors", deverrsO);
                            // NotAHardDisk rows leave this iteration before any message or result
                            // entry is written, so they count neither as checked nor as
                            // successful.
                            if (state == PhysicalDeviceStatus.NotAHardDisk)
                            {
                                continue;
                            }
                            message.AppendLine("--Check on " + name);

                            ResultValue phys_rVal = new ResultValue(ResultState.INFO);
                            phys_rVal.addValue("name", name);
                            // For ignored drives, the state, bad-block, error and SMART checks
                            // below report INFO and can't fail; the SSD life and endurance checks
                            // still apply to them.
                            if (!ignoreList.Contains(name))
                            {

                                // Available, both hot-spare states and
                                // usable-for-new-configuration pass; every other state fails the
                                // drive.
                                switch (state)
                                {
                                    case PhysicalDeviceStatus.AvailableAndWorking:
                                    case PhysicalDeviceStatus.HotSpareDeviceForUseInArray:
                                    case PhysicalDeviceStatus.HotSpareDeviceForUseInDedicatecArray:
                                    case PhysicalDeviceStatus.CanBeUsedForNewConfig:

                                        message.AppendLine("----OK: State is " + state.ToString() + "(Bad Blocks: " + badBlocksO.ToString()
                                                           + " DeviceErrors: " + deverrsO.ToString() + ")");
                                        phys_rVal.addValue("phyState", ResultState.OK);
                                        break;
                                    default:
                                        result.State = ResultState.BAD;
                                        hasError = true;
                                        message.AppendLine("----ERROR: State is " + state.ToString());
                                        phys_rVal.addValue("phyState", ResultState.BAD);
                                        break;
                                }
                            }
                            else
                            {
                                message.AppendLine("----INFO: State is " + state.ToString() + "(Bad Blocks: " + badBlocksO.ToString()
                                                       + " DeviceErrors: " + deverrsO.ToString() + ")");
                                phys_rVal.addValue("phyState", ResultState.INFO);
                            }
                            phys_rVal.addValue("phyStateStr", state.ToString());

                            if (!ignoreList.Contains(name))
                            {
                                // A single bad block is enough to fail a drive that isn't ignored.
                                if (badBlocksO > 0)
                                {
                                    hasError = true;
                                    result.State = ResultState.BAD;
                                    phys_rVal.addValue("badBlocksState", ResultState.BAD);
                                    message.AppendLine("---ERROR: Bad Blocks: " + badBlocksO.ToString());
                                }
                                else
                                {
                                    phys_rVal.addValue("badBlocksState", ResultState.OK);

                                }
                            }
                            else
                            {
                                phys_rVal.addValue("badBlocksState", ResultState.INFO);
                            }

                            phys_rVal.addValue("badBlocks", badBlocksO);

                            if (!ignoreList.Contains(name))
                            {
                                // The threshold is inclusive: with deviceErrorCount 5, a drive
                                // with 5 errors fails and one with 4 passes. A threshold of 0
                                // fails every drive whose error count is zero or more.
                                if (deverrsO >= deviceErrorCount)
                                {
                                    hasError = true;
                                    result.State = ResultState.BAD;
                                    message.AppendLine("---ERROR: Device errors: " + deverrsO.ToString());
                                    phys_rVal.addValue("devErrorsState", ResultState.BAD);
                                }
                                else
                                {
                                    phys_rVal.addValue("devErrorsState", ResultState.OK);
                                }
                            }
                            else
                            {
                                phys_rVal.addValue("devErrorsState", ResultState.INFO);
                            }

                            phys_rVal.addValue("devErrors", deverrsO);

                            if (!ignoreList.Contains(name))
                            {
                                // Only FailurePredicted fails; every other SMART value is reported
                                // as OK.
                                if (smartState == SmartState.FailurePredicted)
                                {
                                    hasError = true;
                                    result.State = ResultState.BAD;
                                    message.AppendLine("----ERROR: SMART State is " + smartState.ToString() + "! Please backup your device.");
                                    phys_rVal.addValue("smartState", ResultState.BAD);
                                }
                                else
                                {
                                    message.AppendLine("----OK: SMART State is " + smartState.ToString());
                                    phys_rVal.addValue("smartState", ResultState.OK);
                                }
                            }
                            else
                            {
                                message.AppendLine("----INFO: SMART State is " + smartState.ToString());
                                phys_rVal.addValue("smartState", ResultState.INFO);
                            }
                            phys_rVal.addValue("smartStateStr", smartState.ToString());
                            if (physMediaTypebuf == 3)
                            {
                                phys_rVal.addValue("ssdEstLife", physSSDEstLifeBuf);
                                try
                                {
                                    // The estimated life must be a yyyy-MM-dd date. Any other text
                                    // lands in the catch, which reports n/a days and an INFO state
                                    // without failing the drive.
                                    DateTime dt3 = DateTime.ParseExact(physSSDEstLifeBuf, "yyyy-MM-dd",
                                                           System.Globalization.CultureInfo.InvariantCulture);
                                    if (minSSDDaysRemain >= 0)
                                    {
                                        // The drive fails when today plus minSSDDaysRemain reaches
                                        // or passes the estimated end date. With 30 days required
                                        // and an end date 20 days away, checkTime lies 10 days
                                        // past it, so the drive fails.
                                        DateTime checkTime = DateTime.Now.AddDays(minSSDDaysRemain);
                                        if (DateTime.Compare(checkTime, dt3) > 0 || DateTime.Compare(checkTime, dt3) == 0)
                                        {
                                            log4.Debug(checkTime.ToString() + " later than or equal " + dt3.ToString() + " ! Errorcase");
                                            phys_rVal.addValue("ssdLifeState", ResultState.BAD);
                                            hasError = true;
                                        }
                                        else
                                        {
                                            log4.Debug(checkTime.ToString() + " earlier than or equal " + dt3.ToString());
                                            phys_rVal.addValue("ssdLifeState", ResultState.OK);
                                        }

                                    }
                                    else
                                    {
                                        phys_rVal.addValue("ssdLifeState", ResultState.INFO);
                                    }
                                    // Remaining days are the whole-day part of the span, and they
                                    // turn negative once the date has passed.
                                    var remainTime = dt3 - DateTime.Now;
                                    phys_rVal.addValue("ssdLifeRemainDays", remainTime.Days);
                                }
                                catch (Exception ex)
                                {
                                    log4.Debug("DateTimeParsing Error: " + physSSDEstLifeBuf);
                                    phys_rVal.addValue("ssdLifeRemainDays", "n/a");
                                    phys_rVal.addValue("ssdLifeState", ResultState.INFO);
                                }

                                // A negative hours value means it wasn't read, so it is shown as
                                // n/a.
                                if (physSSDHoursBuf < 0)
                                {
                                    phys_rVal.addValue("ssdHours", "n/a");
                                }
                                else
                                {
                                    phys_rVal.addValue("ssdHours", physSSDHoursBuf);
                                }

                                phys_rVal.addValue("ssdRemainReserved", physSSDRemainReservedBuf);
                                phys_rVal.addValue("ssdTotalData", physSSDTotalDataBuf);

                                int ssd_endu = physSSDEnduranceBuf;
                                phys_rVal.addValue("ssdEndurance", ssd_endu);

                                // This threshold is inclusive as well: with a minimum of 10, a
                                // drive with 10 left fails and one with 11 passes. A negative
                                // minimum only reports INFO.
                                if (minSSDEnduranceRemain >= 0)
                                {
                                    if (ssd_endu <= minSSDEnduranceRemain)
                                    {
                                        phys_rVal.addValue("ssdEnduranceState", ResultState.BAD);
                                        hasError = true;
                                    }
                                    else
                                    {

                                        phys_rVal.addValue("ssdEnduranceState", ResultState.OK);
                                    }
                                }
                                else
                                {

                                    phys_rVal.addValue("ssdEnduranceState", ResultState.INFO);
                                }

                            }
                            else
                            {
                                // Non-SSD drives report n/a for every SSD field except ssdHours,
                                // which carries the -1 default.
                                phys_rVal.addValue("ssdEstLife", "n/a");
                                phys_rVal.addValue("ssdLifeRemainDays", "n/a");
                                phys_rVal.addValue("ssdLifeState", ResultState.INFO);
                                phys_rVal.addValue("ssdHours", physSSDHoursBuf);
                                phys_rVal.addValue("ssdRemainReserved", "n/a");
                                phys_rVal.addValue("ssdTotalData", "n/a");
                                phys_rVal.addValue("ssdEndurance", "n/a");
                                phys_rVal.addValue("ssdEnduranceState", ResultState.INFO);
                            }
                            // hasError collects every failing check, including the SSD checks,
                            // which don't set result.State themselves. The count comparison after
                            // the loop turns any such failure into a BAD result.
                            if (!hasError)
                            {
                                physSuccCount++;
                            }
                            phys.Add(phys_rVal);
                        }
                        catch (FormatException ex)
                        {
                            log4.Error("Check Parsings 3:");
                            log4.ErrorFormat("smartStateBuf: {0}, phyStateBuf: {1}. devErrsOBuf: {2}, badBlocksOBuf: {3}", smartStateBuf, physStateBuf, devErrsOBuf, badBlocksOBuf);
                            throw ex;
                        }
                    }
                    ResultValue phyOVVal = null;
                    // phyInfo is BAD as soon as any drive failed a check; for example, 3 successes
                    // out of 4 gives BAD with succCnt 3. Each drive entry is added under the items
                    // key. An empty list, including one where every row was NotAHardDisk, gives
                    // noPhyInfo and a BAD result.
                    if (phys.Count > 0)
                    {
                        if (physSuccCount != phys.Count)
                        {
                            result.State = ResultState.BAD;
                            phyOVVal = new ResultValue(ResultState.BAD);
                        }
                        else
                        {
                            phyOVVal = new ResultValue(ResultState.OK);
                        }
                        phyOVVal.addValue("succCnt", physSuccCount);
                        phys.ForEach(delegate (ResultValue item)
                        {

                            phyOVVal.addValue("items", item);
                        });
                        if (isSSDAvailable)
                        {
                            result.addValue("phyInfoSSD", phyOVVal);
                        }
                        else
                        {
                            result.addValue("phyInfo", phyOVVal);
                        }
                    }
                    else
                    {
                        result.addValue("noPhyInfo", new ResultValue(ResultState.BAD));
                        result.State = ResultState.BAD;
                    }

                    //Logical
                    try
                    {

                        try
                        {
                            // For SNMPv2 the first attempt is a plain table read, and the retry
                            // forces a walk with no pause in between; with SNMPv3 both attempts
                            // walk. Two index components are used, with LogName (20) as the
                            // element count.
                            info = getSNMPTableUniVer(snmp, isV3, targetIp, logTable, community, 2, LogName, snmpUser, authentication, authPhrase, privPhrase);
                        }
                        catch
                        {
                            try
                            {
                                info = getSNMPTableUniVer(snmp, isV3, targetIp, logTable, community, 2, LogName, snmpUser, authentication, authPhrase, privPhrase, true);
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Exception getting logical devices: ", ex);
                                throw;
                            }
                        }

                        envLen = info.GetLength(0);
                        List<ResultValue> logE = new List<ResultValue>();
                        int logicSuccCount = 0;
                        message.AppendLine();
                        message.AppendLine("Logical Drives");
                        message.AppendLine("---------------------------------------------------------");
                        for (int i = 0; i < envLen; i++)
                        {
                            string logicName = string.Empty;
                            try
                            {
                                logicName = info[i, LogName - 1].Data.ToString();
                            }
                            catch (Exception)
                            {
                                logicName = "NoName_" + i.ToString();
                            }
                            // The RAID level is reported as the raw text and is never parsed.
                            string raidLvl = info[i, RaidLevel - 1].Data.ToString();
                            string logStatus = info[i, driveStatus - 1].Data.ToString();
                            try
                            {
                                // A non-numeric status is logged and rethrown, but the section's
                                // catch treats it like a missing table: drives already checked are
                                // dropped and only noLogInfo is reported.
                                LogicalDeviceStatus state = (LogicalDeviceStatus)Int32.Parse(logStatus);

                                message.AppendLine("--Check on drive: " + logicName);
                                message.AppendLine("-----Raid Level: " + raidLvl);
                                ResultValue log_rVal = new ResultValue(ResultState.INFO);
                                log_rVal.addValue("name", logicName);
                                log_rVal.addValue("raidLvl", raidLvl);


                                // Only AllDisksWorkingProperply counts as healthy; any other value
                                // fails the drive and the result.
                                if (state != LogicalDeviceStatus.AllDisksWorkingProperply)
                                {
                                    result.State = ResultState.BAD;
                                    message.AppendLine("----ERROR: State is " + state.ToString());
                                    log_rVal.addValue("logState", ResultState.BAD);
                                }
                                else
                                {
                                    message.AppendLine("----OK: State is " + state.ToString());
                                    log_rVal.addValue("logState", ResultState.OK);

                                    logicSuccCount++;
                                }
                                log_rVal.addValue("logStateStr", state.ToString());
                                logE.Add(log_rVal);


                            }
                            catch (FormatException ex)
                            {
                                log4.Error("Check Parsings 4:");
                                log4.ErrorFormat("logStatusBuf: {0}", logStatus);
                                throw ex;
                            }
                        }
                        ResultValue logOVVal = null;
                        // Same aggregation as the physical section: any failed logical drive makes
                        // logInfo BAD, and each drive goes under items.
                        if (logE.Count > 0)
                        {
                            if (logicSuccCount != logE.Count)
                            {
                                result.State = ResultState.BAD;
                                logOVVal = new ResultValue(ResultState.BAD);
                            }
                            else
                            {
                                logOVVal = new ResultValue(ResultState.OK);
                            }
                            logOVVal.addValue("succCnt", logicSuccCount);
                            logE.ForEach(delegate (ResultValue item)
                            {
                                logOVVal.addValue("items", item);
                            });
                            result.addValue("logInfo", logOVVal);
                        }
                        else
                        {
                            // Having no logical drives counts as BAD unless ignoreNoLogical is
                            // set, in which case it is reported as INFO.
                            if (ignoreNoLogical)
                            {
                                result.addValue("noLogInfo", new ResultValue(ResultState.INFO));
                            }
                            else
                            {
                                result.State = ResultState.BAD;
                                result.addValue("noLogInfo", new ResultValue(ResultState.BAD));
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        log4.Debug("Could not obtain any logical information. Setting RSM output to selected value -> ignoreNoLogical: " + ignoreNoLogical);
                        if (ignoreNoLogical)
                        {
                            result.addValue("noLogInfo", new ResultValue(ResultState.INFO));
                        }
                        else
                        {
                            result.State = ResultState.BAD;
                            result.addValue("noLogInfo", new ResultValue(ResultState.BAD));
                        }
                        // one may not get information for logical drive if none are configured
                    }


                    // Reached only when the overview, controller and physical sections ran without
                    // an escaping exception, even if they found problems.
                    snmpSuccessfull = true;
                    //events from last 24 hours
                    try
                    {
                        message.AppendLine();
                        message.AppendLine("Error Events (last 24h)");
                        message.AppendLine("---------------------------------------------------------");
                        // Reads the Windows event log of the machine running this code, not the
                        // SNMP target, and only when the named source is registered there.
                        if (System.Diagnostics.EventLog.SourceExists("ServerView RAID"))
                        {
                            // Collects Critical-level Application entries from that source over
                            // the last day. Any match makes the result BAD, with each event listed
                            // under events.
                            List<EventData> eventEntrys = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", "ServerView RAID",
                                TimeSpan.FromDays(1), new List<EventLevel> { EventLevel.Critical }, new List<int> { });
                            if (eventEntrys.Count > 0)
                            {
                                List<ResultValue> events = new List<ResultValue>();
                                foreach (EventData ev in eventEntrys)
                                {
                                    ResultValue event_rVal = new ResultValue(ResultState.INFO);
                                    event_rVal.addValue("date", ev.EventWritten.ToString());
                                    event_rVal.addValue("id", ev.EventCode);
                                    event_rVal.addValue("message", ev.FullMsg);
                                    message.AppendLine("--Date: " + ev.EventWritten.ToString());
                                    message.AppendLine("----ID: " + ev.EventCode.ToString() + ": " + ev.FullMsg);
                                    events.Add(event_rVal);
                                }
                                ResultValue eventOVVal = new ResultValue(ResultState.BAD);
                                eventOVVal.addValue("errCnt", events.Count);
                                events.ForEach(delegate (ResultValue items)
                                {
                                    eventOVVal.addValue("items", items);
                                });
                                result.addValue("events", eventOVVal);
                                result.State = ResultState.BAD;
                            }
                            else
                            {
                                result.addValue("noEvents", new ResultValue(ResultState.OK));
                                log4.Debug("No errors in eventlog found");
                                message.AppendLine("--No error events found");
                            }
                        }
                        else
                        {
                            result.addValue("noEvents", new ResultValue(ResultState.OK));
                            log4.Debug("No errors in eventlog found (source not available)");
                            message.AppendLine("--No error events or event source found");
                        }
                    }
                    catch (Exception e)
                    {
                        // Event-log failures are only logged at Debug level and leave the result
                        // as it was; the section heading is already in the report.
                        log4.Debug("Error in events ", e);
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Fujitsu Raid Status, funcs, logic", e);
                    message.AppendLine("An unknown error occured during the execution of our Fujitsu Raid Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.BAD));
                    result.State = ResultState.BAD;
                }
            }
            // Message is written on every path, so even a failed run returns the header plus
            // whatever text was gathered.
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Returns one entry per controller row, with the same index|model string as both key and
        /// value, matching what the health check looks up in its controller ignore list. Unlike
        /// that check, this method doesn't filter out built-in controllers or replace an empty ip.
        /// A row whose model name fails to read is still listed with an empty name part, for
        /// example 2|.
        /// </summary>
        public Dictionary<string, string> getAllController(string community, int snmpVers, string ip, bool isV3, string snmpUser, string authentication, string authPhrase, string encryption, string privPhrase)
        {
            Dictionary<string, string> names = new Dictionary<string, string>();

            SNMP snmp = null;

            snmp = new SNMP(snmpVers);

            snmp.Timeout = 15000;
            snmp.Port = 161;
            if (isV3)
            {
                snmp = new SNMP(3);
            }
            else
            {
                snmp = new SNMP(2);
            }

            IPAddress targetIp = SNMP.getIPFromHostName(ip);

            if (isV3)
            {
                // Same encryption mapping as the health check: NONE, null and unknown names select
                // no privacy encryption.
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
                    default: //DEFAULT and NONE
                        snmp.EncryptionV3 = SNMPV3Encryption.None;
                        break;
                }
            }

            Variable[,] info = null;
            // Three attempts 5 seconds apart; the third failure propagates to the caller.
            try
            {
                info = getSNMPTableUniVer(snmp, isV3, targetIp, ctrl_table, community, 1, physSSDRatedWriteEndurance, snmpUser, authentication, authPhrase, privPhrase);
            }
            catch
            {
                Thread.Sleep(5000);
                try
                {
                    info = getSNMPTableUniVer(snmp, isV3, targetIp, ctrl_table, community, 1, physSSDRatedWriteEndurance, snmpUser, authentication, authPhrase, privPhrase);
                }
                catch
                {
                    Thread.Sleep(5000);
                    info = getSNMPTableUniVer(snmp, isV3, targetIp, ctrl_table, community, 1, physSSDRatedWriteEndurance, snmpUser, authentication, authPhrase, privPhrase);
                }
            }
            int envLen = info.GetLength(0);

            log4.Debug("table length " + envLen.ToString());
            for (int i = 0; i < envLen; i++)
            {
                string modelnameBuf = string.Empty;
                string def_bbuStateBuf = string.Empty;
                string def_stateBuf = string.Empty;

                // Failures within a row are swallowed, so one unreadable row doesn't stop the
                // listing. The row index in each key keeps keys unique for Add.
                try
                {
                    DataTypes.Agents.ResultValue ctrl_rVal = new DataTypes.Agents.ResultValue(ResultState.INFO);


                    try
                    {
                        modelnameBuf = info[i, ctrlModelname - 1].Data.ToString();
                    }
                    catch (Exception e)
                    {
                        log4.Debug("exception because of the name");
                    }

                    string cntName = i.ToString() + "|" + modelnameBuf;
                    log4.Debug("add name " + cntName);
                    names.Add(cntName, cntName);

                }
                catch (Exception e)
                {
                }
            }

            return names;
        }


        /// <summary>
        /// Returns true only when there is more than one controller row and the name matches one of
        /// the listed names. Most comparisons are exact and case-sensitive. The virtual SAS name is
        /// compared case-insensitively, any name containing microsd matches, and any name starting
        /// with AHCI ESXI matches. With a single row, for example only PRAID EP400i, it returns
        /// false, so that controller is checked.
        /// </summary>
        private bool ignoreInternalController(int numberOfControllers, string internalName)
        {
            bool toReturn = false;
            log4.Debug("check on internal controller, current name: " + internalName + "||");
            log4.Debug("controller count:" + numberOfControllers);
            if (numberOfControllers > 1)
            {
                if (internalName == "Advanced Host Controller Interface" || internalName.ToLower() == "vmware virtual serial attached scsi (sas) controller" || internalName == "LSI Embedded MegaRAID" ||
                           internalName.StartsWith("AHCI ESXI") || internalName == "VROC" || internalName.ToLower().Contains("microsd") || internalName == "PSAS CP400e" || internalName == "PRAID EP400i" || internalName == "PDUAL CP200")
                {
                    toReturn = true;
                    log4.Debug("ignore name!");
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Single-value read used by the overview. SNMPv3 always requests AUTHPRIV with the given
        /// authentication and privacy phrases; otherwise it does a community-based get. Exceptions
        /// pass straight to the caller, which handles the retries.
        /// </summary>
        private string getSNMPValueUniVer(SNMP snmp, bool isV3, IPAddress targetIp, string oid, string community, string snmpUser, string authentication, string authPhrase, string privPhrase)
        {
            if (isV3)
            {
                return snmp.getSNMPValueVersion3(targetIp, oid, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
            }
            else
            {
                return snmp.getSNMPValue(targetIp, oid, community);
            }
        }

        /// <summary>
        /// Returns a rows-by-columns array. SNMPv3 always walks using indexCount and tableElements,
        /// whatever useViaWalk says. For community access, useViaWalk chooses a walk using those
        /// sizes; without it, a plain table read is done that doesn't take them.
        /// </summary>
        private Variable[,] getSNMPTableUniVer(SNMP snmp, bool isV3, IPAddress targetIp, string oid, string community, int indexCount, int tableElements, string snmpUser, string authentication, string authPhrase, string privPhrase, bool useViaWalk = false)
        {
            if (isV3)
            {
                return snmp.getSNMPTableViaWalkVersion3(targetIp, oid, community, indexCount, tableElements, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);

            }
            else
            {
                 if (useViaWalk)
                {
                    return snmp.getSnmpTableViaWalk(targetIp, oid, community, indexCount, tableElements);
                }
                else
                {
                    return snmp.getSNMPTable(targetIp, oid, community);
                }

            }
        }



        /// <summary>
        /// Maps each physical drive name to the name of its PhysicalDeviceStatus, reading the same
        /// table and state index as the health check. It makes two attempts 5 seconds apart, and a
        /// second failure is logged and rethrown. Rows with a non-numeric state are skipped
        /// silently. When two rows share a name, the later Add throws and is swallowed, so the
        /// first row wins. NotAHardDisk rows are listed too.
        /// </summary>
        public Dictionary<string, string> getAllDevices(string community, int snmpVers, string ip, bool isV3, string snmpUser, string authentication, string authPhrase, string encryption, string privPhrase)
        {
            Dictionary<string, string> names = new Dictionary<string, string>();

            SNMP snmp = null;



            snmp = new SNMP(snmpVers);

            snmp.Timeout = 15000;
            snmp.Port = 161;
            if (isV3)
            {
                snmp = new SNMP(3);
            }
            else
            {
                snmp = new SNMP(2);
            }

            IPAddress targetIp = SNMP.getIPFromHostName(ip);

            if (isV3)
            {
                // Same encryption mapping as the health check, so unknown or NONE settings mean no
                // privacy encryption.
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
                    default: //DEFAULT and NONE
                        snmp.EncryptionV3 = SNMPV3Encryption.None;
                        break;
                }
            }
            Variable[,] info = null;
            try
            {
                info = getSNMPTableUniVer(snmp, isV3, targetIp, physTable, community, 4, physSSDTotalData, snmpUser, authentication, authPhrase, privPhrase);
            }
            catch (Exception)
            {
                try
                {
                    Thread.Sleep(5000);
                    info = getSNMPTableUniVer(snmp, isV3, targetIp, physTable, community, 4, physSSDTotalData, snmpUser, authentication, authPhrase, privPhrase);
                    log4.Debug("tableSize: " + info.GetLength(0).ToString() + "," + info.GetLength(1).ToString());
                }
                catch (Exception e)
                {
                    log4.Error("Exception getting physical devices: ", e);
                    throw e;
                }
            }

            int envLen = info.GetLength(0);


            log4.Debug("getAllDevices - table length " + envLen.ToString());
            for (int i = 0; i < envLen; i++)
            {
                string name = string.Empty;
                try
                {
                    DataTypes.Agents.ResultValue phys_rVal = new DataTypes.Agents.ResultValue(ResultState.INFO);

                    try
                    {
                        name = info[i, physDeviceName - 1].Data.ToString();
                    }
                    catch (Exception)
                    {
                        // Same NoName_ placeholder as the health check, so the names listed here
                        // match what that check compares against the drive ignore list.
                        name = "NoName_" + i.ToString();
                    }
                    string physStateBuf = info[i, physmartStatus].Data.ToString();

                    PhysicalDeviceStatus state = (PhysicalDeviceStatus)Int32.Parse(physStateBuf);

                    log4.Debug("add name " + name);
                    names.Add(name, state.ToString());
                }
                catch (Exception e)
                {
                }
            }

            return names;
        }
    }
}
