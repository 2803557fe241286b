/*
 * Polls a server's hardware health agent over SNMP v2 or v3 and turns the readings into one
 * Result: a text report in Result.Message plus keyed ResultValue entries marked OK, NotOK or Info.
 * getSystemHealthInformation builds one SNMP wrapper and resolves the target. For the loopback
 * target it probes the agent first. It then reads the overall, boot, power, fan, temperature,
 * voltage, memory and CPU statuses and the subsystem table, and walks the component tables only
 * once something is already NotOK; optional update and message-log sections follow. Every read
 * goes through getSNMPValueUniVer or getSNMPTableUniVer, which choose the v3 or community call
 * from isV3, and isReportLevelValid filters log entries by severity. The instance field
 * snmpSuccessfull persists between calls on the same instance and changes how a later loopback
 * probe failure is reported.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Net;
using QuaneVex.DataTypes;
namespace QuaneVex.Agents.FujitsuSiemensSystemhealthAgent
{
    /// <summary>
    /// Apart from the static logger, its only state is the snmpSuccessfull flag, so one instance
    /// can serve repeated polls; the flag then records whether an earlier poll on this instance got
    /// past the component stage.
    /// </summary>
    public class FujitsuSystemHealthFuncs
    {
        /// <summary>
        /// Static logger named after the agent type rather than this class, so these entries appear
        /// under the agent's logger.
        /// </summary>
        private static readonly log4net.ILog log4 =
                 LogManager.GetLogger(typeof(FujitsuSiemensSystemhealthAgent));

        #region Const
        /// <summary>
        /// Plain string OIDs are read with one value request each. Table OIDs are walked into a
        /// Variable[,], and the int constants after each table are 1-based column numbers, read
        /// from the array at column minus one.
        /// </summary>
        private const string OVERALL_SUBSYSTEM_STATUS = ".1.3.6.1.4.1.231.2.10.2.11.2.1.0";
        private const string LAST_ERROR = ".1.3.6.1.4.1.231.2.10.2.11.2.2.0";
        private const string SUBSYSTEM_TABLE = ".1.3.6.1.4.1.231.2.10.2.11.3.1";
        /// <summary>
        /// Subsystem table columns, 1-based: SUB_NAME 2 reads array column 1 and SUB_Display 6
        /// reads column 5, so every row must have at least six columns.
        /// </summary>
        private const int SUB_NAME = 2;
        private const int SUB_Status = 3;
        private const int SUB_LastErr = 4;
        private const int SUB_Display = 6;
        /// <summary>
        /// Component table columns, used the same 1-based way; CMP_LAST_ERR is read without a
        /// guard, unlike the subsystem last error.
        /// </summary>
        private const string COMP_TABLE = ".1.3.6.1.4.1.231.2.10.2.11.4.1";
        private const int CMP_NAME = 2;
        private const int CMP_STATUS = 3;
        private const int CMP_LAST_ERR = 4;
        private const int CMP_DISP_NAME = 5;
        /// <summary>
        /// Per-area status values, each parsed as an integer, cast to OverallSystemStatus and
        /// judged by the same OK-or-Unknown rule in getSystemHealthInformation.
        /// </summary>
        private const string OVERALL_STATUS = ".1.3.6.1.4.1.231.2.10.2.2.10.8.1.0";
        private const string BOOT_STATUS = ".1.3.6.1.4.1.231.2.10.2.2.10.8.2.1.3.1";
        private const string POWER_SUPPLY_STATUS = ".1.3.6.1.4.1.231.2.10.2.2.10.8.2.1.4.1";
        private const string TEMPERATURE_STATUS = ".1.3.6.1.4.1.231.2.10.2.2.10.8.2.1.5.1";
        private const string FAN_STATUS = ".1.3.6.1.4.1.231.2.10.2.2.10.8.2.1.6.1";
        private const string VOLTAGE_STATUS = ".1.3.6.1.4.1.231.2.10.2.2.10.8.2.1.7.1";
        private const string CPU_STATUS = ".1.3.6.1.4.1.231.2.10.2.2.10.8.2.1.8.1";
        private const string MEMORY_MODULE = ".1.3.6.1.4.1.231.2.10.2.2.10.8.2.1.9.1";
        /// <summary>
        /// Security component table: device name from column 3 and status from column 8, walked
        /// only when the result is already NotOK.
        /// </summary>
        private const string COMP_SEC_TABLE = ".1.3.6.1.4.1.231.2.10.2.2.10.8.3";
        private const int COMP_SEC_Device_Name = 3;
        private const int COMP_SEC_Status = 8;
        private const string MODEL = ".1.3.6.1.4.1.231.2.10.2.2.10.2.3.1.5.1";
        /// <summary>
        /// Update-section scalars; each is parsed with int.Parse, so a non-numeric reply throws and
        /// sends the whole update section to its catch.
        /// </summary>
        private const string UPD_SRV_STATE = ".1.3.6.1.4.1.231.2.10.2.12.1.3.1";
        private const string UPD_CFG_STATE = ".1.3.6.1.4.1.231.2.10.2.12.1.3.3.0";
        private const string UPD_LAST_CHECK_DATE = ".1.3.6.1.4.1.231.2.10.2.12.1.3.2.0";
        private const string UPD_LOGFILE_CNT = ".1.3.6.1.4.1.231.2.10.2.12.1.3.4.0";
        private const string UPD_LAST_CHECK_STATE = ".1.3.6.1.4.1.231.2.10.2.12.1.3.5.0";
        private const string UPD_LAST_CHECK_CODE = ".1.3.6.1.4.1.231.2.10.2.12.1.3.6.0";

        /// <summary>
        /// Update component table, read only when the update server state is bad.
        /// </summary>
        private const string UPDATE_CMP_TABLE = ".1.3.6.1.4.1.231.2.10.2.12.1.2.2";
        /// <summary>
        /// Column numbers for the update table, used exactly like the constants: 1-based, minus one
        /// when indexing the array.
        /// </summary>
        private int UPDATE_CMP_REP_VERS = 5;
        private int UPDATE_CMP_INSTALLED_VERSION = 6;
        private int UPDATE_CMP_NAME = 2;
        private int UPDATE_CMP_REPOS2InstRanking = 8;



        /// <summary>
        /// Message log table; timestamp, text, code and severity sit in 1-based columns 4 to 7, so
        /// array columns 3 to 6.
        /// </summary>
        private const string MESSAGELOG_TABLE = ".1.3.6.1.4.1.231.2.10.2.2.10.7.4";
        private const int MESSAGELOG_TIMESTAMP = 4;
        private const int MESSAGELOG_MSG = 5;
        private const int MESSAGELOG_CODE = 6;
        private const int MESSAGELOG_SEV = 7;


        #endregion

        /// <summary>
        /// Get overview about server systemstatus
        /// </summary>
        /// <param name="ip">System ip address</param>
        /// <param name="checkForUpdates">Check for updates yes/no</param>
        /// <param name="community">SNMP community</param>
        /// <param name="reportLevel">Minor/Major/Critical</param>
        /// <param name="alertSpan">Alert events last x hours</param>
        /// <param name="result">Result container</param>
        /// <returns>Result self</returns>
        #region SNMP3
        bool snmpSuccessfull = false;
        /// <summary>
        /// Runs the whole poll and returns the same result instance with Message set, whatever
        /// fails. The reading section runs only if result.State is OK after initialisation, so a
        /// caller passing in a result already NotOK gets the header and no readings. Any bad
        /// reading sets result.State to NotOK, and nothing in this method sets it back to OK.
        /// Exceptions are caught at initialisation, inside optional sections, and by an outer catch
        /// that adds unknownErr and skips every section not yet reached.
        /// </summary>
        public Result getSystemHealthInformation(string ip, bool checkForUpdates, string community, string reportLevel, string alertSpan, bool isV3, string snmpUser, string authentication, string authPhrase, string encryption, string privPhrase, Result result)
        {
            // Every section appends here in order; the text becomes result.Message at the end,
            // even after errors.
            StringBuilder message = new StringBuilder();
            message.AppendLine("Fujitsu Server Status Overview");

            message.AppendLine("---------------------------------------------------------");
            IPAddress targetIp = null;

            // Declared outside the try so the reading section reuses this wrapper with the
            // timeout, port and encryption already set on it.
            SNMP snmp = null;
            #region snmpSupport
            #region init

            try
            {
                // The wrapper is built for version 3 on v3 polls and version 2 otherwise; no path
                // selects version 1.
                if (isV3)
                {
                    snmp = new SNMP(3);
                }
                else
                {
                    snmp = new SNMP(2);
                }
                #region applySettings
                // Set once, before any request, and shared by every value read and table walk in
                // this call.
                snmp.Timeout = 45000;
                snmp.Port = 161;
                #endregion

                #region getIP224
                bool localhost = false;
                log4.Debug("Logging IP-Address: " + ip);
                // A null or empty ip means the local machine: the loopback address is used and the
                // localhost flag enables the requirement probe below.
                if (String.IsNullOrEmpty(ip))
                {
                    log4.Debug("IP is empty, using 127.0.0.1");
                    ip = "127.0.0.1";
                    localhost = true;
                }

                // Resolved once for all reads; if resolution throws, the init catch marks the
                // result NotOK and every reading is skipped.
                targetIp = SNMP.getIPFromHostName(ip);
                #endregion

                if (isV3)
                {
                    // Exact, case-sensitive match on the encryption text: "AES" maps to AES128,
                    // and any unlisted value such as "aes" or an empty string falls to Default.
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
                            snmp.EncryptionV3 = SNMPV3Encryption.Default;
                            break;
                    }

                    log4.Debug("authentication: " + authentication);
                    log4.Debug("Encryption: " + snmp.EncryptionV3.ToString());
                }

                // The early global-status probe runs only when no IP was given, so only the
                // loopback target gets the requirement diagnosis. A remote
                // target that fails is handled by the outer catch of the detail block instead.
                if (localhost)
                {
                    log4.Debug("Checking requirements");
                    #region requirementCheck
                    try
                    {

                        // check global status 
                        getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_SUBSYSTEM_STATUS, community, snmpUser, authentication, authPhrase, privPhrase);
                    }
                    catch (Exception e)
                    {

                        log4.Error("Fujitsu Systemhealth funcs, check subsystem Status init", e);
                        // snmpSuccessfull stays false until a poll on this instance gets past the
                        // component stage, so only an instance that has never succeeded runs the
                        // requirement diagnosis; one that worked before reports a temporary outage
                        // instead.
                        if (!this.snmpSuccessfull)
                        {


                            #region handleError
                            // Asks the wrapper to check the local SNMP setup for the named
                            // management software; each failed flag becomes a Yes entry under
                            // snmpReqErr, e.g. a missing community and a missing agent give
                            // comMiss and agentMiss together.
                            ManagementRequirementResult requirementResult = snmp.isSNMPForManagementSoftwareValid("FUJITSU ServerView");
                            if (requirementResult.RequirementFailed)
                            {
                                message.AppendLine(requirementResult.Reason.ToString());
                                ResultValue SNMPReqErr = new ResultValue(ResultState.NotOK);



                                if (requirementResult.CommunityError)
                                {
                                    SNMPReqErr.addValue("comMiss", "Yes");
                                }
                                if (requirementResult.IpConfigMissing)
                                {
                                    SNMPReqErr.addValue("ipMiss", "Yes");

                                }
                                if (requirementResult.SnmpAgentMissing)
                                {
                                    SNMPReqErr.addValue("agentMiss", "Yes");
                                }
                                if (requirementResult.SvcMissing)
                                {
                                    SNMPReqErr.addValue("svMiss", "Yes");
                                }


                                result.addValue("snmpReqErr", SNMPReqErr);
                            }
                            else
                            {
                                // The diagnosis found no failed requirement, so the probe error
                                // stays unexplained and only a generic hint is reported under
                                // unknSnmpErr.
                                message.AppendLine("Could not read Global status. Are the ServerView SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.vendor.example/support/customer.pl?Action=CustomerFAQZoom;ItemID=34");
                                result.addValue("unknSnmpErr", new ResultValue(ResultState.NotOK));

                            }
                            #endregion
                        }
                        else
                        {
                            message.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.NotOK));
                        }




                        // NotOK here makes the gate below skip all readings, so a failed loopback
                        // probe ends the poll with just the diagnosis.
                        result.State = ResultState.NotOK;
                    }
                    #endregion

                }



            }
            catch (Exception e)
            {
                // Covers wrapper creation, host resolution and option setup; any failure ends the
                // poll with unknownInitErr and an otherwise empty report.
                log4.Error("Fujitsu System Health, funcs, init", e);
                message.AppendLine("An unknown error occured during the initialisation of our Fujitsu System Health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.NotOK));
                result.State = ResultState.NotOK;
            }

            #endregion
            #endregion

            #region detailInfo
            // Gate for all readings: only an OK state after initialisation and the loopback probe
            // lets the poll continue.
            if (result.State == ResultState.OK)
            {
                try
                {
                    OverallSystemStatus globalStatus;
                    OverallSystemStatus globalSubStatus;
                    string systemModel;
                    try
                    {
                        // The model is optional: any failure, including a failed read, is
                        // swallowed and modelInf is simply left out.
                        systemModel= getSNMPValueUniVer(snmp, isV3, targetIp, MODEL, community,snmpUser, authentication, authPhrase, privPhrase);
                        message.AppendLine("--Model: " + systemModel);
                        message.AppendLine();

                        ResultValue modelVal = new ResultValue(ResultState.Info);
                        modelVal.addValue("model", systemModel);
                        result.addValue("modelInf", modelVal);
                    }
                    catch (Exception )
                    { 
                    }
               

                    #region globalStatus


                    // Both global values are parsed and cast; a non-numeric reply throws to the
                    // outer catch, which adds unknownErr and skips all later sections. An integer
                    // the enum does not name still casts and falls into the default branch, so it
                    // counts as an error.
                    globalStatus = (OverallSystemStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_STATUS, community, snmpUser, authentication, authPhrase, privPhrase));
                    globalSubStatus = (OverallSystemStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, OVERALL_SUBSYSTEM_STATUS, community, snmpUser, authentication, authPhrase, privPhrase));


                    // create result for overall state
                    ResultValue GlobalStatus = new ResultValue(ResultState.Info);
                    // Records whether any of the nine readings was outside OK or Unknown; it
                    // decides summaryState once all of them are judged.
                    bool alert = false;

                    // Unknown is treated like OK, so an unreported value never raises an alert;
                    // every other value marks the result NotOK.
                    switch (globalStatus)
                    {
                        case OverallSystemStatus.OK:
                        case OverallSystemStatus.Unknown:
                            {
                                GlobalStatus.addValue("overallState", ResultState.OK);
                                message.AppendLine("--OK: Overall status is " + globalStatus.ToString());
                                break;
                            }
                        default:
                            {
                                result.State = ResultState.NotOK;
                                GlobalStatus.addValue("overallState", ResultState.NotOK);
                                alert = true;
                                message.AppendLine("--ERROR: Overall status is " + globalStatus.ToString());
                                // get last error message
                                string lastErr = string.Empty;
                                try
                                {
                                    lastErr = getSNMPValueUniVer(snmp, isV3, targetIp, LAST_ERROR, community, snmpUser, authentication, authPhrase, privPhrase);
                                    if (!(String.IsNullOrEmpty(lastErr) || lastErr.Contains("not supported")))
                                    {
                                        GlobalStatus.addValue("overallLastErr", lastErr);
                                    }
                                }
                                catch (Exception)
                                { }

                                message.AppendLine("-----Last error: " + lastErr);
                                break;
                            }
                    }

                    // create global state
                    GlobalStatus.addValue("overallStateStr", globalStatus.ToString());
                    switch (globalSubStatus)
                    {
                        case OverallSystemStatus.OK:
                        case OverallSystemStatus.Unknown:
                            {
                                GlobalStatus.addValue("overallSubState", ResultState.OK);
                                message.AppendLine("--OK: Overall Subsystem status is " + globalSubStatus.ToString());
                                break;
                            }
                        default:
                            {
                                result.State = ResultState.NotOK;
                                alert = true;
                                GlobalStatus.addValue("overallSubState", ResultState.NotOK);
                                message.AppendLine("--ERROR: Overall Subsystem status is " + globalSubStatus.ToString());
                                break;
                            }
                    }
                    GlobalStatus.addValue("overallSubStateStr", globalSubStatus.ToString());




                    // All seven area statuses are read before any is judged, and GlobalStatus
                    // joins the result only after them, so one failing read drops overallInfo
                    // entirely while the report lines already written remain.
                    OverallSystemStatus bootStatus = (OverallSystemStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, BOOT_STATUS, community, snmpUser, authentication, authPhrase, privPhrase));
                    OverallSystemStatus psStatus = (OverallSystemStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, POWER_SUPPLY_STATUS, community, snmpUser, authentication, authPhrase, privPhrase));
                    OverallSystemStatus fanStatus = (OverallSystemStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, FAN_STATUS, community, snmpUser, authentication, authPhrase, privPhrase));
                    OverallSystemStatus tempStatus = (OverallSystemStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, TEMPERATURE_STATUS, community, snmpUser, authentication, authPhrase, privPhrase));
                    OverallSystemStatus voltStatus = (OverallSystemStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, VOLTAGE_STATUS, community, snmpUser, authentication, authPhrase, privPhrase));
                    OverallSystemStatus memStatus = (OverallSystemStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, MEMORY_MODULE, community, snmpUser, authentication, authPhrase, privPhrase));
                    OverallSystemStatus cpuStatus = (OverallSystemStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, CPU_STATUS, community, snmpUser, authentication, authPhrase, privPhrase));

                    // Each area repeats one pattern: OK or Unknown gives an OK entry, anything
                    // else sets result NotOK and alert, and a Str key keeps the status name.
                    switch (bootStatus)
                    {
                        case OverallSystemStatus.OK:
                        case OverallSystemStatus.Unknown:
                            {
                                GlobalStatus.addValue("bootState", ResultState.OK);
                                message.AppendLine("--OK: Boot status is " + bootStatus.ToString());
                                break;
                            }
                        default:
                            {
                                result.State = ResultState.NotOK;
                                alert = true;
                                GlobalStatus.addValue("bootState", ResultState.NotOK);
                                message.AppendLine("--ERROR: Boot status is " + bootStatus.ToString());
                                break;
                            }
                    }
                    GlobalStatus.addValue("bootStateStr", bootStatus.ToString());

                    switch (psStatus)
                    {
                        case OverallSystemStatus.OK:
                        case OverallSystemStatus.Unknown:
                            {
                                GlobalStatus.addValue("psState", ResultState.OK);
                                message.AppendLine("--OK: Power Supply status is " + psStatus.ToString());
                                break;
                            }
                        default:
                            {
                                result.State = ResultState.NotOK;
                                alert = true;
                                GlobalStatus.addValue("psState", ResultState.NotOK);
                                message.AppendLine("--ERROR: Power Supply status is " + psStatus.ToString());
                                break;
                            }
                    }
                    GlobalStatus.addValue("psStateStr", psStatus.ToString());

                    switch (fanStatus)
                    {
                        case OverallSystemStatus.OK:
                        case OverallSystemStatus.Unknown:
                            {
                                GlobalStatus.addValue("fanState", ResultState.OK);
                                message.AppendLine("--OK: Fan status is " + fanStatus.ToString());
                                break;
                            }
                        default:
                            {
                                result.State = ResultState.NotOK;
                                alert = true;
                                GlobalStatus.addValue("fanState", ResultState.NotOK);
                                message.AppendLine("--ERROR: Fan status is " + fanStatus.ToString());
                                break;
                            }
                    }
                    GlobalStatus.addValue("fanStateStr", fanStatus.ToString());

                    switch (tempStatus)
                    {
                        case OverallSystemStatus.OK:
                        case OverallSystemStatus.Unknown:
                            {
                                GlobalStatus.addValue("tempState", ResultState.OK);
                                message.AppendLine("--OK: Temperature status is " + tempStatus.ToString());
                                break;
                            }
                        default:
                            {
                                result.State = ResultState.NotOK;
                                alert = true;
                                GlobalStatus.addValue("tempState", ResultState.NotOK);
                                message.AppendLine("--ERROR: Temperature status is " + tempStatus.ToString());
                                break;
                            }
                    }
                    GlobalStatus.addValue("tempStateStr", tempStatus.ToString());

                    switch (voltStatus)
                    {
                        case OverallSystemStatus.OK:
                        case OverallSystemStatus.Unknown:
                            {
                                GlobalStatus.addValue("voltState", ResultState.OK);
                                message.AppendLine("--OK: Voltage status is " + voltStatus.ToString());
                                break;
                            }
                        default:
                            {
                                result.State = ResultState.NotOK;
                                alert = true;
                                GlobalStatus.addValue("voltState", ResultState.NotOK);
                                message.AppendLine("--ERROR: Voltage status is " + voltStatus.ToString());
                                break;
                            }
                    }
                    GlobalStatus.addValue("voltStateStr", voltStatus.ToString());

                    switch (memStatus)
                    {
                        case OverallSystemStatus.OK:
                        case OverallSystemStatus.Unknown:
                            {
                                GlobalStatus.addValue("memState", ResultState.OK);
                                message.AppendLine("--OK: Memory module status is " + memStatus.ToString());
                                break;
                            }
                        default:
                            {
                                result.State = ResultState.NotOK;
                                alert = true;
                                GlobalStatus.addValue("memState", ResultState.NotOK);
                                message.AppendLine("--ERROR: Memory module status is " + memStatus.ToString());
                                break;
                            }
                    }
                    GlobalStatus.addValue("memStateStr", memStatus.ToString());

                    switch (cpuStatus)
                    {
                        case OverallSystemStatus.OK:
                        case OverallSystemStatus.Unknown:
                            {
                                GlobalStatus.addValue("cpuState", ResultState.OK);
                                message.AppendLine("--OK: CPU status is " + cpuStatus.ToString());
                                break;
                            }
                        default:
                            {
                                result.State = ResultState.NotOK;
                                alert = true;
                                GlobalStatus.addValue("cpuState", ResultState.NotOK);
                                message.AppendLine("--ERROR: CPU status is " + cpuStatus.ToString());
                                break;
                            }
                    }
                    GlobalStatus.addValue("cpuStateStr", cpuStatus.ToString());


                    // NotOK if any one of the nine readings was bad, e.g. a fan failure alone
                    // makes summaryState NotOK even when every other area is OK.
                    if (alert)
                    {
                        GlobalStatus.addValue("summaryState", ResultState.NotOK);
                    }
                    else
                    {
                        GlobalStatus.addValue("summaryState", ResultState.OK);
                    }


                    result.addValue("overallInfo", GlobalStatus);
                    #endregion

                    // get table elements

                    int tableElements = 0;
                    // sub systemstuff
                    #region subComponents

                    try
                    {
                        // Subsystem errors are contained: the catch below records subSystemInfoErr
                        // and the poll carries on.
                        Variable[,] subSystemTable = null;

                        try
                        {
                            // Passes 1 and 15 as indexCount and tableElements, which only the v3
                            // path of getSNMPTableUniVer uses.
                            subSystemTable = getSNMPTableUniVer(snmp, isV3, targetIp, SUBSYSTEM_TABLE, community, 1, 15, snmpUser, authentication, authPhrase, privPhrase);
                        }
                        catch
                        {
                            // One retry after a pause of 10000 ms; a second failure goes to this
                            // block's catch.
                            System.Threading.Thread.Sleep(10000);
                            subSystemTable = getSNMPTableUniVer(snmp, isV3, targetIp, SUBSYSTEM_TABLE, community, 1, 15, snmpUser, authentication, authPhrase, privPhrase);
                        }
                        // GetLength(0) is the row count; with zero rows the whole section is
                        // skipped and no subCmpOvInfo is added.
                        tableElements = subSystemTable.GetLength(0);


                        bool alertSubSys = false;
                        List<ResultValue> subResults = new List<ResultValue>();
                        int successCnt = 0;
                        if (tableElements > 0)
                        {
                            message.AppendLine();
                            message.AppendLine("SubSystem Overall Status");
                            message.AppendLine("----------------------------------------------");



                            for (int i = 0; i < tableElements; i++)
                            {
                                // SUB_NAME 2 reads array column 1. A missing name, status or
                                // display cell throws to the block catch, while the last error
                                // alone may be absent and then stays empty.
                                string name = subSystemTable[i, SUB_NAME - 1].Data.ToString();
                                OverallSubSystemStatus statusSub = (OverallSubSystemStatus)int.Parse(subSystemTable[i, SUB_Status - 1].Data.ToString());
                                string lastErr = string.Empty;
                                try
                                {
                                    lastErr = subSystemTable[i, SUB_LastErr - 1].Data.ToString();
                                }
                                catch (Exception)
                                { }
                                string dispName = subSystemTable[i, SUB_Display - 1].Data.ToString();

                                ResultValue resultVal = null;
                                // Unknown counts as a success just like OK; successCnt is compared
                                // with the row count after the loop.
                                switch (statusSub)
                                {
                                    case OverallSubSystemStatus.OK:
                                    case OverallSubSystemStatus.Unknown:
                                        {
                                            successCnt++;
                                            resultVal = new ResultValue(ResultState.OK);
                                            break;
                                        }
                                    default:
                                        {
                                            message.AppendLine("--ERROR: " + name + " state is " + statusSub.ToString());
                                            result.State = ResultState.NotOK;

                                            resultVal = new ResultValue(ResultState.NotOK);
                                            // Reported only when non-empty and free of "not
                                            // supported", so placeholder text never reaches the
                                            // result.
                                            if (!string.IsNullOrEmpty(lastErr))
                                            {
                                                if (!lastErr.Contains("not supported"))
                                                {
                                                    resultVal.addValue("lastErr", lastErr);
                                                    message.AppendLine("-----Last error: " + lastErr);
                                                }
                                            }

                                            break;
                                        }
                                }
                                // Name and status string are added to every row's value, good or
                                // bad, after the branch has chosen its state.
                                resultVal.addValue("name", name);


                                resultVal.addValue("stateStr", statusSub.ToString());
                                subResults.Add(resultVal);
                            }
                            if (!alertSubSys)
                            {
                                message.AppendLine("--All subsystem components overall status is OK");
                            }

                            ResultValue compOVVal = null;

                            // Any row outside OK or Unknown makes the counts differ, e.g. 5 rows
                            // with 4 successes give a NotOK subCmpOvInfo with succCnt 4.
                            if (successCnt != subResults.Count)
                            {
                                result.State = ResultState.NotOK;

                                compOVVal = new ResultValue(ResultState.NotOK);
                            }
                            else {
                                compOVVal = new ResultValue(ResultState.OK);
                            }
                            compOVVal.addValue("succCnt", successCnt);
                            // Each row's value is added under items in table order, so consumers
                            // see healthy and failed subsystems together.
                            subResults.ForEach(item =>
                            {
                                compOVVal.addValue("items", item);
                            });
                            result.addValue("subCmpOvInfo", compOVVal);

                        }


                    }
                    catch (Exception e)
                    {
                        // The failure is recorded without stopping the poll; because the state is
                        // now NotOK, the component tables below are walked next.
                        tableElements = 0;
                        result.addValue("subSystemInfoErr", new ResultValue(ResultState.NotOK));
                        result.State = ResultState.NotOK;
                        log4.Debug("Subsystem information not available", e);
                    }
                    #endregion

                    #endregion

                    #region failedTableItems
                    // Collects the lines for failed components from both tables so they print
                    // under a single heading.
                    StringBuilder failedElements = new StringBuilder();

                    // Component tables are walked only when something is already NotOK, e.g. a bad
                    // fan reading or a missing subsystem table; a fully healthy poll skips both
                    // walks.
                    if (result.State == ResultState.NotOK)
                    {
                        #region getfailedcomponents

                        #region normal components
                        Variable[,] cmpTable = null;

                        // Unlike the subsystem table, a second failure here has no local catch: it
                        // reaches the outer catch, so unknownErr is added and the update and alert
                        // sections are skipped.
                        try
                        {
                            cmpTable = getSNMPTableUniVer(snmp, isV3, targetIp, COMP_TABLE, community, 1, 15, snmpUser, authentication, authPhrase, privPhrase);

                        }
                        catch (Exception)
                        {
                            System.Threading.Thread.Sleep(10000);
                            cmpTable = getSNMPTableUniVer(snmp, isV3, targetIp, COMP_TABLE, community, 1, 15, snmpUser, authentication, authPhrase, privPhrase);
                        }

                        tableElements = cmpTable.GetLength(0);


                        for (int i = 0; i < tableElements; i++)
                        {
                            string name = cmpTable[i, CMP_NAME - 1].Data.ToString();
                            // OK and Unknown are silent, and in the default branch NotPresent and
                            // NotManageable are skipped too, so only the remaining statuses count
                            // as failures.
                            SubComponentStatus status = (SubComponentStatus)int.Parse(cmpTable[i, CMP_STATUS - 1].Data.ToString());
                            string lastErr = cmpTable[i, CMP_LAST_ERR - 1].Data.ToString();
                            switch (status)
                            {

                                case SubComponentStatus.OK:
                                case SubComponentStatus.Unknown:
                                    {
                                        break;
                                    }
                                default:
                                    {
                                        if (status != SubComponentStatus.NotPresent)
                                        {
                                            if (status != SubComponentStatus.NotManageable)
                                            {
                                                result.State = ResultState.NotOK;

                                                failedElements.AppendLine("--ERROR: " + name + " status is " + status.ToString());
                                                ResultValue comp = new ResultValue(ResultState.NotOK);

                                                if (!string.IsNullOrEmpty(lastErr))
                                                {
                                                    if (!lastErr.Contains("not supported"))
                                                    {
                                                        comp.addValue("lastErr", lastErr);
                                                        failedElements.AppendLine("-----Last error: " + lastErr);
                                                    }
                                                }
                                                comp.addValue("name", name);
                                                comp.addValue("stateStr", status.ToString());
                                                // Each failed component is added under failedCmps;
                                                // failures from the security table below use the
                                                // same key.
                                                result.addValue("failedCmps", comp);
                                            }
                                        }


                                        break;
                                    }
                            }

                        }

                        #endregion

                        #region security identify components
                        try
                        {
                            // Reuses cmpTable for the security table, with the same retry and the
                            // same uncaught second failure.
                            cmpTable = getSNMPTableUniVer(snmp, isV3, targetIp, COMP_SEC_TABLE, community, 1, 15, snmpUser, authentication, authPhrase, privPhrase);
                        }
                        catch (Exception)
                        {
                            System.Threading.Thread.Sleep(10000);
                            cmpTable = getSNMPTableUniVer(snmp, isV3, targetIp, COMP_SEC_TABLE, community, 1, 15, snmpUser, authentication, authPhrase, privPhrase);
                        }
                        tableElements = cmpTable.GetLength(0);

                        for (int i = 0; i < tableElements; i++)
                        {
                            string compName = cmpTable[i, COMP_SEC_Device_Name - 1].Data.ToString();
                            ComponentStatus compStatus = (ComponentStatus)int.Parse(cmpTable[i, COMP_SEC_Status - 1].Data.ToString());
                            // OK, NotPresent, Identify and Unknown are all ignored; every other
                            // value is a failure. These entries carry no last error.
                            switch (compStatus)
                            {
                                case ComponentStatus.OK:
                                    {
                                        break;
                                    }
                                case ComponentStatus.NotPresent:
                                    {
                                        break;
                                    }
                                default:
                                    {

                                        if (compStatus != ComponentStatus.Identify)
                                        {
                                            if (compStatus != ComponentStatus.Unknown)
                                            {
                                                result.State = ResultState.NotOK;
                                                ResultValue comp = new ResultValue(ResultState.NotOK);


                                                failedElements.AppendLine("--ERROR: " + compName + " status is " + compStatus.ToString());
                                                comp.addValue("name", compName);
                                                comp.addValue("stateStr", compStatus.ToString());
                                                result.addValue("failedCmps", comp);
                                            }
                                        }
                                        break;
                                    }
                            }

                        }

                        #endregion
                        // The heading is printed only when at least one failed line was collected.
                        if (failedElements.ToString() != string.Empty)
                        {
                            message.AppendLine();
                            message.AppendLine("Failed Components");
                            message.AppendLine("-------------------------------------------");
                            message.AppendLine(failedElements.ToString());
                        }
                        #endregion

                    }
                    #endregion

                    // Reached only when the status and component stages ran without hitting the
                    // outer catch; from then on this instance reports loopback probe failures as
                    // temporary instead of diagnosing requirements.
                    snmpSuccessfull = true;
                    #region update


                    // Optional and self-contained: any failure appends "--not supported" after the
                    // lines already written and the poll goes on to the alerts.
                    if (checkForUpdates)
                    {
                        try
                        {
                            message.AppendLine();
                            message.AppendLine("Update Overview");
                            message.AppendLine("-------------------------------------------");
                            // All five values are read before any status line, so one failed read
                            // leaves only the heading followed by the catch's text.
                            UpdateServerStatus updSrvState = (UpdateServerStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, UPD_SRV_STATE, community, snmpUser, authentication, authPhrase, privPhrase));
                            UpdateConfigStatus updCfgStatus = (UpdateConfigStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, UPD_CFG_STATE, community, snmpUser, authentication, authPhrase, privPhrase));
                            UpdateStatus updateStatus = (UpdateStatus)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, UPD_LAST_CHECK_STATE, community, snmpUser, authentication, authPhrase, privPhrase));
                            // The check date counts seconds from the epoch start built here, e.g.
                            // 86400 adds one day. The value has Unspecified kind, which
                            // ToLocalTime treats as UTC.
                            DateTime lastUpdDate = new DateTime(1970, 1, 1).AddSeconds(int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, UPD_LAST_CHECK_DATE, community, snmpUser, authentication, authPhrase, privPhrase)));

                            UpdateLastUpdErr lastUpdErr = (UpdateLastUpdErr)int.Parse(getSNMPValueUniVer(snmp, isV3, targetIp, UPD_LAST_CHECK_CODE, community, snmpUser, authentication, authPhrase, privPhrase));

                            ResultValue updInfo = new ResultValue(ResultState.Info);
                            bool updateAlert = false;
                            // Only a server state outside OK or Unknown raises updateAlert and
                            // reports the last update code; this section never changes
                            // result.State.
                            switch (updSrvState)
                            {
                                case UpdateServerStatus.OK:
                                case UpdateServerStatus.Unknown:
                                    {
                                        updInfo.addValue("updSrvState", ResultState.OK);
                                        message.AppendLine("--OK: Update Server Status is " + updSrvState.ToString());
                                        break;
                                    }
                                default:
                                    {
                                        updInfo.addValue("updSrvState", ResultState.NotOK);
                                        updateAlert = true;
                                        message.AppendLine("--ERROR: Update Server Status is " + updSrvState.ToString());
                                        message.AppendLine("--Last update code is " + lastUpdErr.ToString());
                                        updInfo.addValue("code", lastUpdErr.ToString());
                                        break;
                                    }
                            }
                            updInfo.addValue("updSrvStateStr", updSrvState.ToString());

                            message.AppendLine("--Config Status is " + updCfgStatus.ToString());
                            message.AppendLine("--Last update state is " + updateStatus.ToString());
                            message.AppendLine("--Last update time is " + lastUpdDate.ToLocalTime().ToString());


                            updInfo.addValue("updCfgState", updCfgStatus.ToString());
                            updInfo.addValue("lastUpdState", updateStatus.ToString());
                            updInfo.addValue("lastUpdeDate", lastUpdDate.ToLocalTime().ToString());

                            result.addValue("updInfo", updInfo);
                            #region updateComponenten
                            // Component versions are listed only when the update server state is
                            // bad.
                            if (updateAlert)
                            {
                                Variable[,] cmpTable = null;
                                try
                                {
                                    // Same one retry after 10000 ms; a second failure lands in the
                                    // update catch, so the earlier update lines stay and "--not
                                    // supported" follows.
                                    cmpTable = getSNMPTableUniVer(snmp, isV3, targetIp, UPDATE_CMP_TABLE, community, 1, 15, snmpUser, authentication, authPhrase, privPhrase);
                                }
                                catch (Exception)
                                {
                                    System.Threading.Thread.Sleep(10000);
                                    cmpTable = getSNMPTableUniVer(snmp, isV3, targetIp, UPDATE_CMP_TABLE, community, 1, 15, snmpUser, authentication, authPhrase, privPhrase);

                                }

                                tableElements = cmpTable.GetLength(0);

                                StringBuilder failed = new StringBuilder();



                                // Every row is read, so a missing or non-numeric ranking cell
                                // sends the update section to its catch.
                                for (int i = 0; i < tableElements; i++)
                                {

                                    string cmpName = cmpTable[i, UPDATE_CMP_NAME - 1].Data.ToString();
                                    string repVers = cmpTable[i, UPDATE_CMP_REP_VERS - 1].Data.ToString();
                                    string locVers = cmpTable[i, UPDATE_CMP_INSTALLED_VERSION - 1].Data.ToString();
                                    Repo2InstallStatus insStatus = (Repo2InstallStatus)int.Parse(cmpTable[i, UPDATE_CMP_REPOS2InstRanking - 1].Data.ToString());

                                    // Only components whose repository is newer or newest are
                                    // listed, as Info entries under updCmpInfo; any other ranking
                                    // is ignored.
                                    if ((insStatus == Repo2InstallStatus.RepositoryIsNewer) || (insStatus == Repo2InstallStatus.RepositoryIsNewest))
                                    {
                                        ResultValue updCmp = new ResultValue(ResultState.Info);
                                        updCmp.addValue("name", cmpName);
                                        updCmp.addValue("repVers", repVers);
                                        updCmp.addValue("locVers", locVers);
                                        updCmp.addValue("insState", insStatus.ToString());
                                        result.addValue("updCmpInfo", updCmp);

                                        failed.AppendLine("--INFO: " + cmpName + " local version is " + locVers + " repository version is " + repVers + " Install State is " + insStatus);
                                    }


                                }

                                // The details heading is printed only when at least one component
                                // qualified.
                                if (failed.ToString() != String.Empty)
                                {
                                    message.AppendLine();
                                    message.AppendLine("Update Componenten Details");
                                    message.AppendLine("--------------------------------------------------");
                                    message.AppendLine(failed.ToString());
                                }


                            }
                            #endregion
                        }
                        catch (Exception e)
                        {
                            log4.Error("Fujitsu System Health, update check", e);
                            message.AppendLine("--not supported");
                        }
                    }
                    #endregion

                    #region message
                    // If alert is being checked
                    if (reportLevel != "noLevel")
                    {
                        message.AppendLine();
                        message.AppendLine("Alert Overview");
                        message.AppendLine("-------------------------------------------");
                        try
                        {
                            // This walk uses 3 and 8, with the v3 credentials when the poll is v3
                            // and the community-based call otherwise.
                            Variable[,] msgTable = isV3 ? snmp.getSNMPTableViaWalkVersion3(targetIp, MESSAGELOG_TABLE, community, 3, 8, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase) : snmp.getSnmpTableViaWalk(targetIp, MESSAGELOG_TABLE, community, 3, 8);
                            // GenericTime turns alertSpan into an hour count used as the look-back
                            // window for log entries.
                            GenericTime timespan = new GenericTime(alertSpan);

                            tableElements = msgTable.GetLength(0);
                            int colElems = msgTable.GetLength(1);

                            bool alertOccoured = false;
                            int cnt = 0;

                            for (int i = 0; i < tableElements; i++)
                            {

                              

                                // The timestamp column holds a Unix time converted by DateTools;
                                // older entries are skipped, e.g. with a 24-hour window an entry
                                // from 30 hours ago is ignored.
                                DateTime msgTs = DateTools.UnixTimeStampToDateTime(int.Parse(msgTable[i, MESSAGELOG_TIMESTAMP - 1].Data.ToString()));
                                if ((DateTime.Now - msgTs).TotalHours < timespan.getAsHours())
                                {
                                    string msg = msgTable[i, MESSAGELOG_MSG - 1].Data.ToString();
                                    int code = int.Parse(msgTable[i, MESSAGELOG_CODE - 1].Data.ToString());
                                    // Code is parsed even though it is not reported, so a
                                    // non-numeric code cell still throws to the alert catch.
                                    MessageSeverity sev = (MessageSeverity)int.Parse(msgTable[i, MESSAGELOG_SEV - 1].Data.ToString());

                                    if (isReportLevelValid(sev, reportLevel))
                                    {
                                        alertOccoured = true;
                                        cnt++;

                                        // Only the first 10 matching entries are stored and
                                        // printed, and any match marks the result NotOK; with 12
                                        // matches there are still just 10 alerts entries.
                                        if (cnt <= 10)
                                        {
                                            ResultValue alerts = new ResultValue(ResultState.NotOK);
                                            result.State = ResultState.NotOK;
                                            message.AppendLine("---ERROR: Alert occured on " + msgTs.ToString());
                                            message.AppendLine("----------Message: " + msg);
                                            message.AppendLine("----------Severity: " + sev.ToString());

                                            alerts.addValue("date", msgTs.ToString());
                                            alerts.addValue("sev", sev.ToString());
                                            alerts.addValue("msg", msg);
                                            result.addValue("alerts", alerts);
                                        }
                                    }
                                }

                            }
                            // noAlerts is added only when no entry passed both the time and
                            // severity filters, including an empty table.
                            if (!alertOccoured)
                            {
                                message.AppendLine("--OK: No alerts found matching your criteria!");
                                result.addValue("noAlerts", new ResultValue(ResultState.OK));
                            }




                        }
                        catch (Exception e)
                        {

                            // Alert failures are only logged: the header stays with no line under
                            // it, and the state keeps whatever the loop already set.
                            log4.Error("Fujitsu System Health, alert check", e);

                        }
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    // Catches any uncaught failure in the reading section, e.g. a non-numeric
                    // status or a second failed component walk; later sections are skipped but the
                    // text written so far is kept.
                    log4.Error("Fujitsu System Status, funcs, logic", e);
                    message.AppendLine("An unknown error occured during the execution of our Fujitsu System Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.NotOK));
                    result.State = ResultState.NotOK;
                }
            }
            // Assigned on every path, so callers get the report text even after errors.
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// True when the event is at or above the threshold: Minor accepts all three severities,
        /// Major accepts Major and Critical, and Critical accepts only Critical. E.g. a Major event
        /// with reportLevel "Critical" returns false; any other severity or level text also returns
        /// false.
        /// </summary>
        private bool isReportLevelValid(MessageSeverity evtLevel, string reportLevel)
        {
            switch (evtLevel)
            {
                case MessageSeverity.Minor:
                    {
                        if (reportLevel == "Minor")
                        {
                            return true;
                        }
                        break;
                    }
                case MessageSeverity.Major:
                    {
                        if (reportLevel == "Minor" || reportLevel == "Major")
                        {
                            return true;

                        }
                        break;
                    }
                case MessageSeverity.Critical:
                    {
                        if (reportLevel == "Minor" || reportLevel == "Major" || reportLevel == "Critical")
                        {
                            return true;
                        }
                        break;
                    }
            }
            return false;
        }


        /// <summary>
        /// Single place that picks the protocol for value reads: v3 uses the user, auth and privacy
        /// settings at security level AUTHPRIV, v2 uses only the community. The encryption chosen
        /// earlier travels on the snmp object, not as an argument.
        /// </summary>
        private string getSNMPValueUniVer(SNMP snmp, bool isV3, IPAddress targetIp, string oid, string community, string snmpUser, string authentication, string authPhrase, string privPhrase)
        {



            if (isV3)
            {
                log4.Debug("isV3");



                return snmp.getSNMPValueVersion3(targetIp, oid, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);

            }
            else
            {
                return snmp.getSNMPValue(targetIp, oid, community);
            }

        }
        /// <summary>
        /// Table counterpart: v3 walks with indexCount and tableElements, while the v2 path calls
        /// getSNMPTable with only the OID and community, so those two arguments have no effect
        /// there.
        /// </summary>
        private Variable[,] getSNMPTableUniVer(SNMP snmp, bool isV3, IPAddress targetIp, string oid, string community, int indexCount, int tableElements, string snmpUser, string authentication, string authPhrase, string privPhrase)
        {
            if (isV3)
            {
                return snmp.getSNMPTableViaWalkVersion3(targetIp, oid, community, indexCount, tableElements, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);

            }
            else
            {
                return snmp.getSNMPTable(targetIp, oid, community);
            }
        }
        #endregion
    }
}
