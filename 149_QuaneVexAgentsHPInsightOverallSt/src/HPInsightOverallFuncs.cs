/*
 * Checks the health of an HP ProLiant server over SNMP v2 or v3 and fills a Result with per-area
 * states, a text report and a correctable ECC error count. getHPInsightOverallInfo is the entry
 * point: it resets the report, sets the degraded-reporting mode, probes the agent with one read,
 * then asks detectSpecialFirmwareCase which of three readers to use. getStatusViaNewField decodes
 * one packed status array, getStatusViaOriginField decodes the older summary octets and polls five
 * components, and getStatusViaCategoryIDMethod reads each area's status OID separately. The
 * readers share the instance fields oldMessage, ignoreDeg and snmpSuccessfull, so they rely on the
 * entry point having set them first.
 */
#region using directives

using System;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using QuaneVex.DataTypes.Enums;
using System.Net;
using System.Threading;
using System.Text;
using QuaneVex.DataTypes;
using Microsoft.Win32;
using QuaneVex.Agent.Common;
using Lextm.SharpSnmpLib;
using QuaneVex.DataTypes.Agents;

#endregion

namespace QuaneVex.Agents.HPInsightOverallStatusAgent
{
    /// <summary>
    /// Holds per-run state in instance fields. Each call of getHPInsightOverallInfo overwrites
    /// ignoreDeg and oldMessage, so concurrent calls on one instance would share and mix them.
    /// </summary>
    public class HPInsightOverallFuncs
    {
        /// <summary>
        /// Static logger for the whole class. It is registered under the
        /// HPInsightOverallStatusAgent type, so its output appears under that agent's logger name
        /// rather than this class's.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HPInsightOverallStatusAgent));

        // Insight Base OIDs for Server Health Overview
        const string CPU_FAN_STATUS = ".1.3.6.1.4.1.232.6.2.6.5.0";
        /// <summary>
        /// Scalar counter read after the status checks and parsed with Int32.Parse; the result is
        /// stored as the "Correctable ECC errors" measurement.
        /// </summary>
        const string NUMBER_OF_ECC_ERRORS = ".1.3.6.1.4.1.232.6.2.3.3.0";
        const string POWER_SUPPLY_STATUS = ".1.3.6.1.4.1.232.6.2.9.1.0";
        const string RAID_MANAGE_STATUS = ".1.3.6.1.4.1.232.3.2.2.1.1.6.0";
        const string RAID_OVERALL = ".1.3.6.1.4.1.232.3.1.3.0";
        const string SYSTEM_FAN_STATUS = ".1.3.6.1.4.1.232.6.2.6.4.0";
        const string SYSTEM_TEMP_STATUS = ".1.3.6.1.4.1.232.6.2.6.1.0";
        /// <summary>
        /// Read raw as octets in three places: the reachability probe in getHPInsightOverallInfo,
        /// the group parser in getStatusViaOriginField, and the all-zeros test in
        /// detectSpecialFirmwareCase.
        /// </summary>
        const string OVERALL_STATUS_SUMMARY = ".1.3.6.1.4.1.232.11.2.10.1.0";
        /// <summary>
        /// Packed status array that getStatusViaNewField splits into two-hex-digit tokens: token 0
        /// is the overall state, token 1 the management state, and tokens 2 to 16 are per-component
        /// states.
        /// </summary>
        const string OVERALL_STATUS_ARRAY = ".1.3.6.1.4.1.232.11.2.10.7.0";
        /// <summary>
        /// Scalar overall state, read directly by getStatusViaCategoryIDMethod and by
        /// getStatusViaOriginField when the summary's first group holds 78.
        /// </summary>
        const string OVERALL_STATE = ".1.3.6.1.4.1.232.6.1.3.0";
        /// <summary>
        /// Management-log state that getStatusViaCategoryIDMethod reads twice: once as the IML part
        /// of the combined state and again as the "IML" component row.
        /// </summary>
        const string OVERALL_STATE_IML = ".1.3.6.1.4.1.232.6.2.11.2.0";
        /// <summary>
        /// Drives the component loop in getStatusViaOriginField. Its order is the order of the
        /// report lines, and each entry must match a case label there, or the loop parses an empty
        /// string and skips the entry through its catch.
        /// </summary>
        List<String> components = new List<String> { "CPU Fan", "System Fan", "System Temp", "Power Supply", "Raid Overall" };

        //New
        const string OVERALL_PROC_STATE = ".1.3.6.1.4.1.232.1.2.2.4.0";
        const string OVERALL_MEM_STATE = ".1.3.6.1.4.1.232.6.2.14.4.0";
        /// <summary>
        /// Same OID string as SYSTEM_FAN_STATUS; getStatusViaCategoryIDMethod reads the cooling row
        /// through SYSTEM_FAN_STATUS.
        /// </summary>
        const string OVERALL_COOL_STATE = ".1.3.6.1.4.1.232.6.2.6.4.0";
        const string OVERALL_TEMP_STATE = ".1.3.6.1.4.1.232.6.2.6.3.0";
        /// <summary>
        /// Same OID string as POWER_SUPPLY_STATUS, which is the constant the category reader uses
        /// for its power row.
        /// </summary>
        const string OVERALL_PS_STATE = ".1.3.6.1.4.1.232.6.2.9.1.0";
        const string OVERALL_ASR_STATE = ".1.3.6.1.4.1.232.6.2.5.17.0";
        /// <summary>
        /// Same OID string as RAID_OVERALL, which the origin and category readers use for the drive
        /// array.
        /// </summary>
        const string OVERALL_RAID_STATE = ".1.3.6.1.4.1.232.3.1.3.0";
        const string OVERALL_SCSI_STATE = ".1.3.6.1.4.1.232.5.1.3.0";
        const string OVERALL_STORENC_STATE = ".1.3.6.1.4.1.232.8.1.3.0";
        const string OVERALL_IDE_STATE = ".1.3.6.1.4.1.232.14.1.3.0";
        const string OVERALL_FC_STATE = ".1.3.6.1.4.1.232.16.1.3.0";
        const string OVERALL_NETWORKS_STATE = ".1.3.6.1.4.1.232.18.1.3.0";
        const string OVERALL_MP_STATE = ".1.3.6.1.4.1.232.9.1.3.0";
        const string OVERALL_BIOS_STATE = ".1.3.6.1.4.1.232.6.2.16.1.0";
        const string OVERALL_BATT_STATE = ".1.3.6.1.4.1.232.6.2.17.1.0";

        // Critical Error OIDs
        const string CRITICAL_ERR_LOG_SUPPORTED = ".1.3.6.1.4.1.232.6.2.2.1.0";
        const string CRITICAL_ERR_LOG_LAST_MSG = ".1.3.6.1.4.1.232.6.2.2.3.0";
        const string CRITICAL_ERR_LOG_TABLE = ".1.3.6.1.4.1.232.6.2.2.4";
        const int CRIT_ERR_STATUS = 3;
        const int CRIT_ERR_TIME = 4;
        const int CRIT_ERR_INFO = 5;
        const int CRIT_ERR_DESC = 6;

        // OID for Management Log
        const string MGMT_LOG_SUPPORTED = ".1.3.6.1.4.1.232.6.2.11.1.0";
        const string MGMT_LOG_TABLE = ".1.3.6.1.4.1.232.6.2.11.3";
        const int MGMT_SEV = 2;
        const int MGMT_UPD_TIME = 7;
        const int MGMT_DESC = 8;

        /// <summary>
        /// Set to true by any reader once at least one component value has been parsed and
        /// recorded. It is never reset, so on a reused instance a later local probe failure goes to
        /// the "temporarily unavailable" branch instead of the local requirement check.
        /// </summary>
        bool snmpSuccessfull = false;

        /// <summary>
        /// When true, DEGRADED values are reported as OK or INFO instead of ERROR in the new-field
        /// and category readers. getHPInsightOverallInfo recomputes it on each call from
        /// reportLevel.
        /// </summary>
        private Boolean ignoreDeg = false;

        /// <summary>
        /// Plain-text report built up across the whole run. The readers append to it, and
        /// getHPInsightOverallInfo copies it into result.Message just before returning.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Runs the full check and returns the same Result after mutating it: its State, values,
        /// MeasurementValues and Message are set here or by the chosen reader. Every exception is
        /// caught inside, so failures show up as ResultState.Critical plus an error key
        /// (snmpReqErr, unknSnmpErr, unknownInitErr or unknownErr) instead of propagating.
        /// </summary>
        public Result getHPInsightOverallInfo(String ip, String community, Boolean isBlade, Boolean useFallBack, Boolean ignoreIML, String reportLevel, Boolean isV3, String snmpUser, String authentication, String authPhrase, String encryption, String privPhrase, Result result)
        {
            // Starts a fresh report on every call; the readers only append, so skipping this reset
            // would carry text over from an earlier run.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("HP Server Health Overview");
            oldMessage.AppendLine("--------------------------------------------------");

            // Version 3 is chosen only by isV3. In v2 mode the community string is the only
            // credential, and the v3 user and phrase arguments are ignored.
            SNMP mySNMP = null;
            if (isV3)
            {
                mySNMP = new SNMP(3);
            }
            else
            {
                mySNMP = new SNMP(2);
            }
            // Port 161 is the standard SNMP agent port. The readers create their own SNMP objects
            // and do not reuse this one or its settings.
            mySNMP.Timeout = 25000;
            mySNMP.Port = 161;
            IPAddress address = null;
            try
            {
                // ToLower makes the test case-insensitive. Empty, null, or any level mentioning
                // "deg" or "warn" keeps degraded states reported as errors; any other text, for
                // example "crit", sets ignoreDeg so degraded states only produce OK or INFO lines.
                if (String.IsNullOrEmpty(reportLevel) || reportLevel.ToLower().Contains("deg") || reportLevel.ToLower().Contains("warn"))
                {
                    ignoreDeg = false;
                }
                else
                {
                    ignoreDeg = true;
                }
            }
            catch { }
            try
            {
                // A resolution failure here skips the inner catch and lands in the outer catch,
                // which records unknownInitErr.
                address = SNMP.getIPFromHostName(ip);
                try
                {
                    // Replaces any earlier measurement set with a new percentage-unit one. The ECC
                    // count is stored into it after the status checks, so this has to run first.
                    result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.Percentage);
                    if (isV3)
                    {

                        // Maps the configured cipher name to the wrapper's enum by exact,
                        // case-sensitive match. "AES" means AES128, and any unrecognised name,
                        // including null, falls back to the wrapper's Default.
                        switch (encryption)
                        {
                            case "DES":
                                mySNMP.EncryptionV3 = SNMPV3Encryption.DES;
                                break;

                            case "AES":
                                mySNMP.EncryptionV3 = SNMPV3Encryption.AES128;
                                break;

                            case "AES192":
                                mySNMP.EncryptionV3 = SNMPV3Encryption.AES192;
                                break;

                            case "AES256":
                                mySNMP.EncryptionV3 = SNMPV3Encryption.AES256;
                                break;
                            default:
                                mySNMP.EncryptionV3 = SNMPV3Encryption.Default;
                                break;
                        }

                        log4.Debug("authentication: " + authentication);
                        log4.Debug("Encryption: " + mySNMP.EncryptionV3.ToString());

                        // Reachability probe: the summary OID is read and the value is not used.
                        // Any exception from this read moves the run into the catch below, which
                        // marks the result Critical.
                        OctetString data = new OctetString(mySNMP.getSNMPValueRAWVersion3(address, OVERALL_STATUS_SUMMARY, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase).ToString());

                    }
                    else
                    {
                        OctetString data = new OctetString(mySNMP.getSNMPValueRAW(address, OVERALL_STATUS_SUMMARY, community).ToString());
                    }

                }
                catch (Exception ex)
                {
                    log4.Error("HP OverallStatus funcs, init", ex);
                    // A failure is inspected further only for the loopback address and only while
                    // no component has been read on this instance; every other failure is treated
                    // as a temporary SNMP outage.
                    if (!snmpSuccessfull && ip == "127.0.0.1")
                    {
                        // Checks the local SNMP prerequisites for the "HP" management software.
                        // Each missing piece becomes a "Yes" flag on the snmpReqErr value, and the
                        // reason text goes into the report.
                        ManagementRequirementResult check = mySNMP.isSNMPForManagementSoftwareValid("HP");
                        if (check.RequirementFailed)
                        {
                            oldMessage.AppendLine(check.Reason.ToString());
                            ResultValue rv = new ResultValue(ResultState.Critical);
                            if (check.CommunityError)
                            {
                                rv.addValue("comMiss", "Yes");
                            }
                            if (check.IpConfigMissing)
                            {
                                rv.addValue("ipMiss", "Yes");
                            }
                            if (check.SnmpAgentMissing)
                            {
                                rv.addValue("agentMiss", "Yes");
                            }
                            if (check.SvcMissing)
                            {
                                rv.addValue("svMiss", "Yes");
                            }
                            // Attaches the flag set to the result so the consumer can tell which
                            // prerequisite failed; the state stays Critical whatever flags were
                            // set.
                            result.addValue("snmpReqErr", rv);
                        }
                        else
                        {
                            oldMessage.AppendLine("Could not read Global status. Are the HP Insight SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://helpdesk.example/solution/articles/14000041630-snmp-dienst-einstellungen-f%C3%BCr-hp-server-manager-fujitsu-server-view-supermicro-superdoctor-und-dell");
                            // When the local prerequisites pass, the failure still has no known
                            // cause, so it is reported as unknSnmpErr with guidance text in the
                            // report.
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.Critical));
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                        result.addValue("unknSnmpErr", new ResultValue(ResultState.Critical));
                    }
                    // Any probe failure forces Critical, which also stops the status readers below
                    // from running.
                    result.State = ResultState.Critical;
                }
            }
            catch (Exception ex)
            {
                // Covers failures outside the probe, for example host resolution or creating
                // MeasurementValues.
                log4.Error("HP Overall Health, funcs, init", ex);
                oldMessage.AppendLine("An unknown error occured during the initialisation of our HP Insight Health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            // The detailed checks run only if the result's state is still Success here. A failed
            // probe or failed initialisation has set Critical, so such runs return with only the
            // error text.
            if (result.State == ResultState.Success)
            {
                try
                {
                    String sysDesc = String.Empty;
                    OctetString data = null;
                    if (isV3)
                    {
                        // Reads the standard system description OID. The value is not used later,
                        // but an exception from this read still jumps to the catch below, which
                        // retries with getStatusViaOriginField.
                        mySNMP.getSNMPValueVersion3(address, ".1.3.6.1.2.1.1.1.0", community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                    }
                    else
                    {
                        mySNMP.getSNMPValue(address, ".1.3.6.1.2.1.1.1.0", community);
                    }

                    // True only when both the packed array and the summary read back as all zeros.
                    // That case goes to the per-OID category reader, and every other case uses one
                    // of the packed-value readers.
                    Boolean useNewAPI = detectSpecialFirmwareCase(address, community, isBlade, ignoreIML, isV3, snmpUser, authentication, authPhrase, privPhrase, encryption);

                    // Use new API if it doenst cause problems
                    if (!useNewAPI)
                    {
                        // useFallBack forces the summary-based reader. Otherwise the packed-array
                        // reader is tried first, and any exception it throws falls back to the
                        // summary reader with the same result object.
                        if (useFallBack)
                        {
                            result = getStatusViaOriginField(address, community, isBlade, ignoreIML, isV3, snmpUser, authentication, authPhrase, privPhrase, encryption, result);
                        }
                        else
                        {
                            try
                            {
                                result = getStatusViaNewField(address, community, isBlade, ignoreIML, isV3, snmpUser, authentication, authPhrase, privPhrase, encryption, result);
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("HP Overall Health, new status field failed", ex);
                                result = getStatusViaOriginField(address, community, isBlade, ignoreIML, isV3, snmpUser, authentication, authPhrase, privPhrase, encryption, result);
                            }

                        }
                    }
                    else
                    {
                        // The category reader's own exceptions are not caught here; they reach the
                        // outer catch, which retries with getStatusViaOriginField.
                        result = getStatusViaCategoryIDMethod(address, community, isBlade, ignoreIML, isV3, snmpUser, authentication, authPhrase, privPhrase, encryption, result);
                    }





                    // Get ECC errors found
                    try
                    {
                        // Reading or parsing the ECC counter is optional. A non-numeric reply or
                        // an SNMP error is swallowed, so the measurement is simply absent and the
                        // state is unchanged.
                        int val = 0;
                        if (isV3)
                        {
                            val = Int32.Parse(mySNMP.getSNMPValueVersion3(address, NUMBER_OF_ECC_ERRORS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                        else
                        {
                            val = Int32.Parse(mySNMP.getSNMPValue(address, NUMBER_OF_ECC_ERRORS, community));
                        }
                        // Stored as a plain integer count, even though the measurement set was
                        // created with the percentage unit.
                        result.MeasurementValues.setValue("Correctable ECC errors", val);
                    }
                    catch (Exception)
                    {

                    }
                }
                catch (Exception ex)
                {
                    // Last resort when the detection or a reader failed: try the summary reader
                    // once more. Only if that also throws is the run marked unknownErr and
                    // Critical, and the log records the first exception, not the second.
                    try
                    {
                        result = getStatusViaOriginField(address, community, isBlade, ignoreIML, isV3, snmpUser, authentication, authPhrase, privPhrase, encryption, result);
                    }
                    catch (Exception)
                    {
                        log4.Error("HP Overall Status, funcs, logic", ex);
                        oldMessage.AppendLine("An unknown error occured during the execution of our HP Insight Health check");
                        result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }
            }
            // The message is written on every path, including the error paths, so the report lines
            // gathered so far always reach the caller.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Turns a hex string into groups of four two-character tokens. For example
        /// "000201020304050607" (18 characters) reads pairs at indexes 0 to 14 and gives
        /// ["00","02","01","02"] and ["03","04","05","06"]; the pair at index 16 is not read. A
        /// group with fewer than four tokens at the end is dropped.
        /// </summary>
        private List<String[]> getStatusInformationFromSNMPResult(String octet)
        {
            String[] currentLine = new string[4];


            List<String[]> ret = new List<string[]>();
            int count = 0;
            // Stops while fewer than three characters remain from i, which also keeps octet[i + 1]
            // inside the string; a string of two characters or fewer gives an empty list.
            for (int i = 0; i < octet.Length - 2; i += 2)
            {
                currentLine[count] = octet[i].ToString() + octet[i + 1].ToString();
                if (count == 3)
                {
                    // A new array is created after each group is added, so the groups in the list
                    // never share storage.
                    ret.Add(currentLine);
                    count = 0;
                    currentLine = new string[4];
                }
                else
                {
                    count++;
                }
            }
            return ret;


        }


        /// <summary>
        /// Returns true when the system description contains "integrated lights-out" in any letter
        /// case. A null description throws, since ToLower is called on it.
        /// </summary>
        public Boolean isRequiredILO(string sysDesc)
        {

            if (sysDesc.ToLower().Contains("integrated lights-out"))
            {

                return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes the packed status array: tokens 0 and 1 give the overall and management states,
        /// tokens 2 to 16 give the components. It adds "hpBaseNewInfo" and "compiLOInfo" to the
        /// result and appends report lines. Reading or parsing the first two tokens throws to the
        /// caller; a bad component token only skips that component.
        /// </summary>
        public Result getStatusViaNewField(IPAddress address, String community, Boolean isBlade, Boolean ignoreIML, Boolean isV3, String snmpUser, String authentication, String authPhrase, String privPhrase, String encryption, Result result)
        {
            SNMP mySNMP = null;
            if (isV3)
            {
                mySNMP = new SNMP(3);
                switch (encryption)
                {
                    case "DES":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.DES;
                        break;

                    case "AES":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.AES128;
                        break;

                    case "AES192":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.AES192;
                        break;

                    case "AES256":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.AES256;
                        break;
                    default:
                        mySNMP.EncryptionV3 = SNMPV3Encryption.Default;
                        break;
                }
            }
            else
            {
                mySNMP = new SNMP(2);
            }
            // This reader sets only the timeout; the port is whatever the wrapper uses by default.
            mySNMP.Timeout = 25000;
            ResultValue returnResultValue = new ResultValue(ResultState.Information);
            OctetString data = null;

            if (isV3)
            {
                data = new OctetString(mySNMP.getSNMPValueVersion3(address, OVERALL_STATUS_ARRAY, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase).ToString());
            }
            else
            {
                data = new OctetString(mySNMP.getSNMPValue(address, OVERALL_STATUS_ARRAY, community).ToString());
            }






            // Inserts a space before every even index of the hex text, so "0102" becomes " 01 02".
            // The token list can then be built by splitting on spaces.
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < data.ToHexString().Length; i++)
            {
                if (i % 2 == 0)
                {
                    builder.Append(' ');
                }
                builder.Append(data.ToHexString()[i]);
            }
            // Drops any "0x" token and the empty pieces, leaving one two-digit token per byte.
            // Each token is later read as a decimal integer, so "02" becomes 2.
            String[] source = builder.ToString().Replace("0x", "").Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);


            CommonStatus overallState, managementState;
            try
            {
                // Fewer than two tokens or non-decimal text throws here; the catch logs the raw
                // tokens and rethrows so that getHPInsightOverallInfo can fall back to the summary
                // reader.
                Int32 state = Convert.ToInt32(source[0]);
                Int32 management = Convert.ToInt32(source[1]);
                overallState = (CommonStatus)state;
                managementState = (CommonStatus)management;
            }
            catch (Exception ex)
            {
                log4.Error("Could not parse following values: ");
                log4.Error("OverallStatus as RAW: " + source[0]);
                log4.Error("HpManagement as RAW: " + source[1]);
                log4.Debug("Caused following exception", ex);
                // Rethrowing ex this way resets the stack trace to this line; the logged exception
                // keeps the original one.
                throw ex;
            }

            // Becomes true if either the overall or the management state is reported as an error.
            // It decides the combinedState key, which is separate from result.State.
            Boolean combinedFailed = false;

            // Process Overall State
            if (overallState != CommonStatus.OK)
            {
                // With ignoreDeg set, DEGRADED counts as OK. Any other non-OK value, such as
                // FAILED, is an error and makes the whole result Critical.
                if (ignoreDeg && overallState == CommonStatus.DEGRADED)
                {
                    oldMessage.AppendLine("--OK: Overall status is " + overallState.ToString());
                    returnResultValue.addValue("overallState", ResultState.Success);
                }
                else
                {
                    oldMessage.AppendLine("--ERROR: Overall status is " + overallState.ToString());
                    result.State = ResultState.Critical;
                    returnResultValue.addValue("overallState", ResultState.Critical);
                    combinedFailed = true;
                }
            }
            else
            {
                oldMessage.AppendLine("--OK: Overall status is " + overallState.ToString());
                returnResultValue.addValue("overallState", ResultState.Success);
            }

            returnResultValue.addValue("overallStateStr", overallState.ToString());


            // When ignoreIML is set, the management state is still shown, but only as INFO, and it
            // cannot make the result Critical or set combinedFailed.
            if (!ignoreIML)
            {
                if (managementState != CommonStatus.OK)
                {
                    if (ignoreDeg && managementState == CommonStatus.DEGRADED)
                    {
                        oldMessage.AppendLine("--OK: Overall status (with IML) status is " + managementState.ToString());
                        returnResultValue.addValue("intMgmState", ResultState.Success);
                    }
                    else
                    {
                        oldMessage.AppendLine("--ERROR: Overall status (with IML) status is " + managementState.ToString());
                        result.State = ResultState.Critical;
                        returnResultValue.addValue("intMgmState", ResultState.Critical);
                        combinedFailed = true;
                    }

                }
                else
                {
                    log4.Debug("Everything IML is fine...");
                    oldMessage.AppendLine("--OK: Overall status (with IML) status is " + managementState.ToString());
                    returnResultValue.addValue("intMgmState", ResultState.Success);
                }
            }
            else
            {
                log4.Debug("I dont care about IML...");
                oldMessage.AppendLine("--INFO: Overall status (with IML) status is " + managementState.ToString());
                returnResultValue.addValue("intMgmState", ResultState.Information);
            }

            // Summarises the two headline checks for the consumer. result.State may already have
            // been set to Critical above.
            if (combinedFailed)
            {
                returnResultValue.addValue("combinedState", ResultState.Critical);
            }
            else
            {
                returnResultValue.addValue("combinedState", ResultState.Success);
            }
            returnResultValue.addValue("intMgmStateStr", managementState.ToString());


            // This key is shared with the category reader; the summary reader writes "hpBaseInfo"
            // instead.
            result.addValue("hpBaseNewInfo", returnResultValue);




            oldMessage.AppendLine("");
            oldMessage.AppendLine("Component Overview");
            oldMessage.AppendLine("------------------------------------------");


            // currentSuceed counts rows judged good or informational, and oldMessages holds every
            // row added. They differ only when a row was marked Critical, which the check after
            // the loop relies on.
            List<ResultValue> oldMessages = new List<ResultValue>();
            int currentSuceed = 0;
            // Process other components
            for (int i = 2; i < 17; i++)
            {
                // Covers indexes 2 to 16. A missing or non-decimal token throws into the catch at
                // the end, so that component is skipped without changing either counter.
                try
                {
                    CommonStatus currentStatus;
                    try
                    {
                        currentStatus = (CommonStatus)Convert.ToInt32(source[i]);
                    }
                    catch (Exception exc)
                    {
                        log4.Error("Could not parse value " + i.ToString() + ", RAW: " + source[i].ToString());
                        throw exc;
                    }

                    ResultValue myStatus = new ResultValue(ResultState.Information);
                    // Update Component Overview bar
                    String currentName = String.Empty;
                    switch (i)
                    {
                        case 2:
                            myStatus.addValue("isProc", 1);
                            myStatus.addValue("help", "proc");
                            currentName = "Processors";
                            break;
                        case 3:
                            myStatus.addValue("isMem", 1);
                            myStatus.addValue("help", "mem");
                            currentName = "Memory";
                            break;
                        case 4:
                            myStatus.addValue("isCooling", 1);
                            myStatus.addValue("help", "cool");
                            currentName = "Cooling";
                            break;
                        case 5:
                            myStatus.addValue("isTemp", 1);
                            currentName = "Temperature";
                            myStatus.addValue("help", "temp");
                            break;
                        case 6:
                            // On blades index 6, the power supply, is skipped entirely: no row, no
                            // count and no report line.
                            if (isBlade) { continue; }
                            myStatus.addValue("isPower", 1);
                            currentName = "Power Supply";
                            myStatus.addValue("help", "psupply");
                            break;
                        case 7:
                            myStatus.addValue("isEventLog", 1);
                            currentName = "ProLiant Logs (IML)";
                            myStatus.addValue("help", "event");
                            break;
                        case 8:
                            myStatus.addValue("isASR", 1);
                            currentName = "Automatic System Recovery (ASR)";
                            myStatus.addValue("help", "asr");
                            break;
                        case 9:
                            myStatus.addValue("isRAID", 1);
                            currentName = "Drive Array";
                            myStatus.addValue("help", "raid");
                            break;
                        case 10:
                            myStatus.addValue("isSCSI", 1);
                            currentName = "SCSI";
                            myStatus.addValue("help", "scsi");
                            break;
                        case 11:
                            myStatus.addValue("isStorEnc", 1);
                            currentName = "Storage Enclosures";
                            myStatus.addValue("help", "storEnc");
                            break;
                        case 12:
                            myStatus.addValue("isIDE", 1);
                            currentName = "IDE";
                            myStatus.addValue("help", "ide");
                            break;
                        case 13:
                            myStatus.addValue("isFC", 1);
                            currentName = "Fiber Channel Array";
                            myStatus.addValue("help", "fc");
                            break;
                        case 14:
                            myStatus.addValue("isNetwork", 1);
                            currentName = "Networks";
                            myStatus.addValue("help", "network");
                            break;
                        case 15:
                            myStatus.addValue("isILO", 1);
                            currentName = "Remote Insight/ Integrated Lights-Out";
                            myStatus.addValue("help", "ilo");
                            break;
                        case 16:
                            myStatus.addValue("isHW", 1);
                            currentName = "HW/BIOS";
                            myStatus.addValue("help", "bios");
                            break;
                        case 17:
                            myStatus.addValue("isBat", 1);
                            currentName = "Battery";
                            myStatus.addValue("help", "bat");
                            break;
                    }
                    // UNKNOWN and any unlisted status are skipped without a row. DEGRADED and
                    // FAILED count as errors only while the overall state is not OK; with overall
                    // OK they become INFO rows and are counted as good. For example, overall OK
                    // with Memory FAILED gives an INFO row and the result stays Success.
                    switch (currentStatus)
                    {
                        case CommonStatus.UNKNOWN:
                            //Ignore unknown :)
                            continue;

                        case CommonStatus.OK:
                            myStatus.addValue("compState", ResultState.Success);
                            currentSuceed++;

                            oldMessage.AppendLine("--OK: " + currentName + " state is " + currentStatus.ToString());
                            break;
                        case CommonStatus.DEGRADED:

                            if (ignoreDeg)
                            {
                                myStatus.addValue("compState", ResultState.Information);
                                currentSuceed++;
                                oldMessage.AppendLine("--INFO: " + currentName + " state is " + currentStatus.ToString());
                            }
                            else
                            {
                                // The same rule as FAILED below, reached only when ignoreDeg is
                                // false.
                                if (overallState != CommonStatus.OK)
                                {
                                    result.State = ResultState.Critical;

                                    myStatus.addValue("compState", ResultState.Critical);
                                    oldMessage.AppendLine("--ERROR: " + currentName + " state is " + currentStatus.ToString());
                                }
                                else
                                {
                                    currentSuceed++;
                                    myStatus.addValue("compState", ResultState.Information);
                                    oldMessage.AppendLine("--INFO: " + currentName + " state is " + currentStatus.ToString());
                                }
                            }
                            break;
                        case CommonStatus.FAILED:
                            // A failed component turns the result Critical only while the overall
                            // state is not OK.
                            if (overallState != CommonStatus.OK)
                            {
                                result.State = ResultState.Critical;

                                myStatus.addValue("compState", ResultState.Critical);
                                oldMessage.AppendLine("--ERROR: " + currentName + " state is " + currentStatus.ToString());
                            }
                            else
                            {
                                currentSuceed++;
                                myStatus.addValue("compState", ResultState.Information);
                                oldMessage.AppendLine("--INFO: " + currentName + " state is " + currentStatus.ToString());
                            }
                            break;

                        default:
                            continue;
                    }
                    // Only rows that reach this point are sent to the consumer and mark the agent
                    // as answering.
                    oldMessages.Add(myStatus);
                    // Got answers? -> Agents was found
                    snmpSuccessfull = true;

                }
                catch (Exception ex)
                {
                    // Logged only at debug level, and the loop carries on with the next index.
                    log4.Debug("Failed on element " + i.ToString() + " ", ex);
                    continue;
                }
            }
            ResultValue compOVVal = null;
            // A mismatch means at least one Critical row. For example, 12 rows with 11 counted
            // give a Critical component summary and a Critical result.
            if (currentSuceed != oldMessages.Count)
            {
                result.State = ResultState.Critical;
                compOVVal = new ResultValue(ResultState.Critical);
            }
            else
            {
                compOVVal = new ResultValue(ResultState.Success);
            }

            compOVVal.addValue("succCnt", currentSuceed);


            // Each collected row is attached under the same "items" key, in index order.
            oldMessages.ForEach(item => compOVVal.addValue("items", item));

            // This key is shared with the category reader; the summary reader writes "compInfo".
            result.addValue("compiLOInfo", compOVVal);

            return result;

        }

        /// <summary>
        /// Summary-based reader: the overall state comes from the second token of the first group
        /// and the management state from the second token of the seventh group. Then five
        /// components are polled one by one. It adds "hpBaseInfo" and "compInfo" and appends report
        /// lines. A summary shorter than seven complete groups throws an index exception to the
        /// caller.
        /// </summary>
        public Result getStatusViaOriginField(IPAddress address, String community, Boolean isBlade, Boolean ignoreIML, Boolean isV3, String snmpUser, String authentication, String authPhrase, String privPhrase, String encryption, Result result)
        {
            SNMP mySNMP = null;
            if (isV3)
            {
                mySNMP = new SNMP(3);
                switch (encryption)
                {
                    case "DES":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.DES;
                        break;

                    case "AES":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.AES128;
                        break;

                    case "AES192":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.AES192;
                        break;

                    case "AES256":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.AES256;
                        break;
                    default:
                        mySNMP.EncryptionV3 = SNMPV3Encryption.Default;
                        break;
                }
            }
            else
            {
                mySNMP = new SNMP(2);
            }
            mySNMP.Timeout = 25000;
            ResultValue returnResultValue = new ResultValue(ResultState.Information);
            OctetString data = null;
            Int32 overallStateStatus;
            if (isV3)
            {
                String snmpOut = mySNMP.getSNMPValueRAWVersion3(address, OVERALL_STATUS_SUMMARY, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase).ToString();
                log4.Debug("test result output snmpv3 " + snmpOut);
                data = new OctetString(snmpOut);

            }
            else
            {
                data = new OctetString(mySNMP.getSNMPValueRAW(address, OVERALL_STATUS_SUMMARY, community).ToString());
            }
            // The summary is parsed into four-token groups with
            // getStatusInformationFromSNMPResult, and only the second token of chosen groups is
            // used.
            List<String[]> values = getStatusInformationFromSNMPResult(data.ToHexString());
            // The two hex characters are read as a decimal number, so a token such as "02" gives
            // 2.
            overallStateStatus = Convert.ToInt32(values[0][1]);
            // A first-group status of 78 is not treated as a status. Instead, the plain
            // overall-state value is read and used. That follow-up read uses the SNMP version
            // chosen by the isV3 setting.
            if (overallStateStatus == 78)
            {
                log4.Debug("Result Code 78 found, using fallback.");
                if (isV3)
                {
                    overallStateStatus = Convert.ToInt32(mySNMP.getSNMPValueVersion3(address, OVERALL_STATE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                }
                else
                {
                    overallStateStatus = Convert.ToInt32(mySNMP.getSNMPValue(address, OVERALL_STATE, community));
                }

            }





            Boolean combinedFailed = false;
            // The integer is cast without range checks, so a value outside the enum still prints
            // as its number and counts as not OK.
            CommonStatus overallState = (CommonStatus)overallStateStatus;
            CommonStatus managementState = (CommonStatus)Convert.ToInt32(values[6][1]);

            // Process Overall State
            if (overallState != CommonStatus.OK)
            {
                // This reader does not consult ignoreDeg, so any non-OK overall value, DEGRADED
                // included, makes the result Critical.
                oldMessage.AppendLine("--ERROR: Overall status is " + overallState.ToString());
                result.State = ResultState.Critical;
                combinedFailed = true;
                returnResultValue.addValue("overallState", ResultState.Critical);
            }
            else
            {
                oldMessage.AppendLine("--OK: Overall status is " + overallState.ToString());
                returnResultValue.addValue("overallState", ResultState.Success);
            }

            returnResultValue.addValue("overallStateStr", overallState.ToString());


            // ignoreIML downgrades the management log to an INFO line in the same way as the other
            // readers, but here DEGRADED is never softened.
            if (!ignoreIML)
            {
                if (managementState != CommonStatus.OK)
                {
                    oldMessage.AppendLine("--ERROR: Integrated ManagementLog status is " + managementState.ToString());
                    result.State = ResultState.Critical;
                    combinedFailed = true;
                    returnResultValue.addValue("intMgmState", ResultState.Critical);
                }
                else
                {
                    oldMessage.AppendLine("--OK: Integrated ManagementLog status is " + managementState.ToString());
                    returnResultValue.addValue("intMgmState", ResultState.Success);
                }
            }
            else
            {
                oldMessage.AppendLine("--INFO: Integrated ManagementLog status is " + managementState.ToString());
                returnResultValue.addValue("intMgmState", ResultState.Information);
            }

            if (combinedFailed)
            {
                returnResultValue.addValue("combinedState", ResultState.Critical);
            }
            else
            {
                returnResultValue.addValue("combinedState", ResultState.Success);
            }
            returnResultValue.addValue("intMgmStateStr", managementState.ToString());


            // Uses a key distinct from the other readers, so the consumer can tell which decoding
            // produced the headline states.
            result.addValue("hpBaseInfo", returnResultValue);




            oldMessage.AppendLine("");
            oldMessage.AppendLine("Component Overview");
            oldMessage.AppendLine("------------------------------------------");


            List<ResultValue> oldMessages = new List<ResultValue>();
            int currentSuceed = 0;
            // Process other components
            foreach (String currentComponentName in components)
            {
                // Each component is read with its own SNMP request. An empty or non-numeric reply
                // makes the parse throw, and the catch logs the raw text and moves on.
                String current = String.Empty;
                CommonStatus currentState;
                String type = String.Empty;
                ResultValue currentValue = null;
                try
                {
                    switch (currentComponentName)
                    {

                        case "CPU Fan":
                            if (isV3)
                            {
                                current = mySNMP.getSNMPValueVersion3(address, CPU_FAN_STATUS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                current = mySNMP.getSNMPValue(address, CPU_FAN_STATUS, community);
                            }
                            type = "CPU Fans";
                            break;
                        case "System Fan":
                            if (isV3)
                            {
                                current = mySNMP.getSNMPValueVersion3(address, SYSTEM_FAN_STATUS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                current = mySNMP.getSNMPValue(address, SYSTEM_FAN_STATUS, community);
                            }
                            type = "System Fans";
                            break;
                        case "System Temp":
                            if (isV3)
                            {
                                current = mySNMP.getSNMPValueVersion3(address, SYSTEM_TEMP_STATUS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                current = mySNMP.getSNMPValue(address, SYSTEM_TEMP_STATUS, community);
                            }
                            type = "System Temp";
                            break;
                        // On blades the power supply is skipped before any request is made.
                        case "Power Supply":
                            // Skip if this is a blade system
                            if (isBlade) { continue; }

                            if (isV3)
                            {
                                current = mySNMP.getSNMPValueVersion3(address, POWER_SUPPLY_STATUS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                current = mySNMP.getSNMPValue(address, POWER_SUPPLY_STATUS, community);
                            }
                            type = "Power Supply";
                            break;
                        case "Raid Overall":
                            if (isV3)
                            {
                                current = mySNMP.getSNMPValueVersion3(address, RAID_OVERALL, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                current = mySNMP.getSNMPValue(address, RAID_OVERALL, community);
                            }
                            type = "RAID";
                            break;
                    }
                    // Int32.Parse needs plain decimal text. The enum cast keeps out-of-range
                    // numbers as they are, and they count as not OK below.
                    currentState = (CommonStatus)int.Parse(current);

                    // Check every state
                    if (currentState != CommonStatus.OK)
                    {
                        // New: Report Raid & Power Failure

                        if (currentComponentName.Contains("Overall") || currentComponentName.Contains("Raid Overall") || currentComponentName.Contains("Power Supply"))
                        {
                            // Only RAID and Power Supply are reported when they are not OK; fans
                            // and temperature in a non-OK state are skipped without a row. A
                            // non-OK power supply becomes INFO and counts as good when the overall
                            // state is OK.
                            if (overallState == CommonStatus.OK && currentComponentName.Contains("Power Supply"))
                            {
                                oldMessage.AppendLine("--INFO: " + type + " status is " + currentState.ToString());
                                currentValue = new ResultValue(ResultState.Information);
                                currentSuceed++;

                            }
                            else
                            {
                                // An UNKNOWN RAID state is skipped instead of raising an error, as
                                // on controllers that do not report it.
                                if (currentComponentName.Contains("Raid Overall") && currentState == CommonStatus.UNKNOWN)
                                {
                                    log4.Debug("Ignoring Raid because state UNKNOWN");
                                    continue;
                                }
                                result.State = ResultState.Critical;
                                oldMessage.AppendLine("--ERROR: " + type + " status is " + currentState.ToString());
                                currentValue = new ResultValue(ResultState.Critical);
                            }
                        }
                        else
                        {
                            // Non-OK fan and temperature readings leave no row, no count and no
                            // report line.
                            continue;
                        }

                    }
                    else
                    {
                        oldMessage.AppendLine("--OK: " + type + " status is " + currentState.ToString());
                        currentValue = new ResultValue(ResultState.Success);
                        currentSuceed++;
                    }
                    // Rows carry the display name and state text so the consumer can list them
                    // without the report text.
                    currentValue.addValue("name", type);
                    currentValue.addValue("stateStr", currentState.ToString());
                    oldMessages.Add(currentValue);











                    // Got answers? -> Agents was found

                    snmpSuccessfull = true;
                }
                catch (Exception ex)
                {
                    // A failed component read does not touch the counters, so it cannot by itself
                    // turn the component summary Critical.
                    log4.Error("HpInside " + currentComponentName + " State, raw " + current, ex);
                }
            }

            ResultValue compOVVal = null;
            // The counters differ only when a RAID or power row was marked Critical.
            if (currentSuceed != oldMessages.Count)
            {
                result.State = ResultState.Critical;
                compOVVal = new ResultValue(ResultState.Critical);
            }
            else
            {
                compOVVal = new ResultValue(ResultState.Success);
            }

            compOVVal.addValue("succCnt", currentSuceed);


            oldMessages.ForEach(item => compOVVal.addValue("items", item));

            // The component summary key of this reader; the other two readers use "compiLOInfo".
            result.addValue("compInfo", compOVVal);



            return result;
        }

        /// <summary>
        /// Reads every state from its own scalar OID instead of a packed value. It reads the
        /// overall and IML states first, then up to sixteen component OIDs, and writes the same
        /// keys as getStatusViaNewField. Any failure of the two headline reads reaches the caller.
        /// </summary>
        Result getStatusViaCategoryIDMethod(IPAddress address, String community, Boolean isBlade, Boolean ignoreIML, Boolean isV3, String snmpUser, String authentication, String authPhrase, String privPhrase, String encryption, Result result)
        {
            SNMP mySNMP = null;
            if (isV3)
            {
                mySNMP = new SNMP(3);
                switch (encryption)
                {
                    case "DES":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.DES;
                        break;

                    case "AES":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.AES128;
                        break;

                    case "AES192":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.AES192;
                        break;

                    case "AES256":
                        mySNMP.EncryptionV3 = SNMPV3Encryption.AES256;
                        break;
                    default:
                        mySNMP.EncryptionV3 = SNMPV3Encryption.Default;
                        break;
                }
            }
            else
            {
                mySNMP = new SNMP(2);
            }

            // UNKNOWN is only an initial value here; both headline reads either replace it or
            // throw.
            CommonStatus overallState = CommonStatus.UNKNOWN;
            CommonStatus managementState = CommonStatus.UNKNOWN;

            // The two headline reads are wrapped only to rethrow, so a parse or SNMP failure still
            // reaches getHPInsightOverallInfo, whose catch retries with the summary reader.
            try
            {
                if (isV3)
                {
                    overallState = (CommonStatus)Int32.Parse(mySNMP.getSNMPValueVersion3(address, OVERALL_STATE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                }
                else
                {
                    overallState = (CommonStatus)Int32.Parse(mySNMP.getSNMPValue(address, OVERALL_STATE, community));
                }

                if (isV3)
                {
                    managementState = (CommonStatus)Int32.Parse(mySNMP.getSNMPValueVersion3(address, OVERALL_STATE_IML, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                }
                else
                {
                    managementState = (CommonStatus)Int32.Parse(mySNMP.getSNMPValue(address, OVERALL_STATE_IML, community));
                }
            }
            catch (Exception exs)
            {
                // As in the new-field reader, this rethrow resets the stack trace to this line.
                throw exs;
            }

            Boolean combinedFailed = false;
            ResultValue returnResultValue = new ResultValue(ResultState.Information);
            // Process Overall State
            if (overallState != CommonStatus.OK)
            {
                // Same degraded handling as getStatusViaNewField: with ignoreDeg, DEGRADED is OK,
                // and every other non-OK value is Critical.
                if (ignoreDeg && overallState == CommonStatus.DEGRADED)
                {
                    oldMessage.AppendLine("--OK: Overall status is " + overallState.ToString());
                    returnResultValue.addValue("overallState", ResultState.Success);
                }
                else
                {
                    oldMessage.AppendLine("--ERROR: Overall status is " + overallState.ToString());
                    result.State = ResultState.Critical;
                    returnResultValue.addValue("overallState", ResultState.Critical);
                    combinedFailed = true;
                }

            }
            else
            {
                oldMessage.AppendLine("--OK: Overall status is " + overallState.ToString());
                returnResultValue.addValue("overallState", ResultState.Success);
            }
            returnResultValue.addValue("overallStateStr", overallState.ToString());

            // IML is judged from OVERALL_STATE_IML, the same OID as the "IML" component row below,
            // so one bad value can show up in both places.
            if (!ignoreIML)
            {
                if (managementState != CommonStatus.OK)
                {
                    if (ignoreDeg && managementState == CommonStatus.DEGRADED)
                    {
                        oldMessage.AppendLine("--OK: Overall status (with IML) status is " + managementState.ToString());
                        returnResultValue.addValue("intMgmState", ResultState.Success);
                    }
                    else
                    {
                        oldMessage.AppendLine("--ERROR: Overall status (with IML) status is " + managementState.ToString());
                        result.State = ResultState.Critical;
                        returnResultValue.addValue("intMgmState", ResultState.Critical);
                        combinedFailed = true;
                    }

                }
                else
                {
                    log4.Debug("Everything IML is fine...");
                    oldMessage.AppendLine("--OK: Overall status (with IML) status is " + managementState.ToString());
                    returnResultValue.addValue("intMgmState", ResultState.Success);
                }
            }
            else
            {
                log4.Debug("I dont care about IML...");
                oldMessage.AppendLine("--INFO: Overall status (with IML) status is " + managementState.ToString());
                returnResultValue.addValue("intMgmState", ResultState.Information);
            }

            if (combinedFailed)
            {
                returnResultValue.addValue("combinedState", ResultState.Critical);
            }
            else
            {
                returnResultValue.addValue("combinedState", ResultState.Success);
            }
            returnResultValue.addValue("intMgmStateStr", managementState.ToString());


            // Written under the same key as the new-field reader, so the consumer treats both
            // outputs alike.
            result.addValue("hpBaseNewInfo", returnResultValue);




            oldMessage.AppendLine("");
            oldMessage.AppendLine("Component Overview");
            oldMessage.AppendLine("------------------------------------------");


            List<ResultValue> oldMessages = new List<ResultValue>();
            int currentSuceed = 0;
            // Process other components
            foreach (String part in new List<string> { "PROC", "MEM", "FANS", "TEMP", "PS", "IML", "ASR", "RAID", "SCSI", "STORENC", "IDE", "FC", "NETWORKS", "MP", "BIOS", "BATTERY" })
            {
                // Each part gets its own SNMP request. A failed read or parse is logged by name
                // and rethrown to the catch at the end of the loop body, which skips that part.
                try
                {

                    ResultValue myStatus = new ResultValue(ResultState.Information);
                    // Update Component Overview bar
                    String currentName = String.Empty;
                    String statusOID = String.Empty;

                    switch (part)
                    {
                        case "PROC":
                            statusOID = OVERALL_PROC_STATE;
                            myStatus.addValue("isProc", 1);
                            myStatus.addValue("help", "proc");
                            currentName = "Processors";
                            break;
                        case "MEM":
                            statusOID = OVERALL_MEM_STATE;
                            myStatus.addValue("isMem", 1);
                            myStatus.addValue("help", "mem");
                            currentName = "Memory";
                            break;
                        case "FANS":
                            // Cooling is read through the system fan OID, whose text is identical
                            // to OVERALL_COOL_STATE.
                            statusOID = SYSTEM_FAN_STATUS;
                            myStatus.addValue("isCooling", 1);
                            myStatus.addValue("help", "cool");
                            currentName = "Cooling";
                            break;
                        case "TEMP":
                            statusOID = OVERALL_TEMP_STATE;
                            myStatus.addValue("isTemp", 1);
                            currentName = "Temperature";
                            myStatus.addValue("help", "temp");
                            break;
                        case "PS":
                            // On blades the power supply is skipped before a request is sent.
                            if (isBlade) { continue; }
                            statusOID = POWER_SUPPLY_STATUS;
                            myStatus.addValue("isPower", 1);
                            currentName = "Power Supply";
                            myStatus.addValue("help", "psupply");
                            break;
                        // Reuses the IML OID from the headline check, as a separate component row.
                        case "IML":
                            statusOID = OVERALL_STATE_IML;
                            myStatus.addValue("isEventLog", 1);
                            currentName = "ProLiant Logs (IML)";
                            myStatus.addValue("help", "event");
                            break;
                        case "ASR":
                            statusOID = OVERALL_ASR_STATE;
                            myStatus.addValue("isASR", 1);
                            currentName = "Automatic System Recovery (ASR)";
                            myStatus.addValue("help", "asr");
                            break;
                        case "RAID":
                            statusOID = RAID_OVERALL;
                            myStatus.addValue("isRAID", 1);
                            currentName = "Drive Array";
                            myStatus.addValue("help", "raid");
                            break;
                        case "SCSI":
                            statusOID = OVERALL_SCSI_STATE;
                            myStatus.addValue("isSCSI", 1);
                            currentName = "SCSI";
                            myStatus.addValue("help", "scsi");
                            break;
                        case "STORENC":
                            statusOID = OVERALL_STORENC_STATE;
                            myStatus.addValue("isStorEnc", 1);
                            currentName = "Storage Enclosures";
                            myStatus.addValue("help", "storEnc");
                            break;
                        case "IDE":
                            statusOID = OVERALL_IDE_STATE;
                            myStatus.addValue("isIDE", 1);
                            currentName = "IDE";
                            myStatus.addValue("help", "ide");
                            break;
                        case "FC":
                            statusOID = OVERALL_FC_STATE;
                            myStatus.addValue("isFC", 1);
                            currentName = "Fiber Channel Array";
                            myStatus.addValue("help", "fc");
                            break;
                        case "NETWORKS":
                            statusOID = OVERALL_NETWORKS_STATE;
                            myStatus.addValue("isNetwork", 1);
                            currentName = "Networks";
                            myStatus.addValue("help", "network");
                            break;
                        case "MP":
                            statusOID = OVERALL_MP_STATE;
                            myStatus.addValue("isILO", 1);
                            currentName = "Remote Insight/ Integrated Lights-Out";
                            myStatus.addValue("help", "ilo");
                            break;
                        case "BIOS":
                            statusOID = OVERALL_BIOS_STATE;
                            myStatus.addValue("isHW", 1);
                            currentName = "HW/BIOS";
                            myStatus.addValue("help", "bios");
                            break;
                        case "BATTERY":
                            statusOID = OVERALL_BATT_STATE;
                            myStatus.addValue("isBat", 1);
                            currentName = "Battery";
                            myStatus.addValue("help", "bat");
                            break;
                    }
                    CommonStatus currentStatus;
                    // The v3 reply goes through Int32.Parse and the v2 reply through
                    // Convert.ToInt32; in both cases non-numeric text throws.
                    try
                    {
                        if (isV3)
                        {
                            currentStatus = (CommonStatus)Convert.ToInt32(Int32.Parse(mySNMP.getSNMPValueVersion3(address, statusOID, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase)));

                        }
                        else
                        {
                            currentStatus = (CommonStatus)Convert.ToInt32(mySNMP.getSNMPValue(address, statusOID, community));
                        }
                    }
                    catch (Exception exc)
                    {
                        log4.Error("Could not parse value for " + part);
                        throw exc;
                    }

                    // Same row rules as getStatusViaNewField: UNKNOWN and unlisted values add no
                    // row, and DEGRADED or FAILED turn Critical only while the overall state is
                    // not OK.
                    switch (currentStatus)
                    {
                        case CommonStatus.UNKNOWN:
                            //Ignore unknown :)
                            continue;

                        case CommonStatus.OK:
                            myStatus.addValue("compState", ResultState.Success);
                            currentSuceed++;

                            oldMessage.AppendLine("--OK: " + currentName + " state is " + currentStatus.ToString());
                            break;
                        case CommonStatus.DEGRADED:
                            if (ignoreDeg)
                            {
                                myStatus.addValue("compState", ResultState.Information);
                                currentSuceed++;

                                oldMessage.AppendLine("--INFO: " + currentName + " state is " + currentStatus.ToString());

                            }
                            else
                            {
                                if (overallState != CommonStatus.OK)
                                {
                                    result.State = ResultState.Critical;
                                    myStatus.addValue("compState", ResultState.Critical);
                                    oldMessage.AppendLine("--ERROR: " + currentName + " state is " + currentStatus.ToString());

                                }
                                else
                                {
                                    currentSuceed++;
                                    myStatus.addValue("compState", ResultState.Information);
                                    oldMessage.AppendLine("--INFO: " + currentName + " state is " + currentStatus.ToString());
                                }
                            }
                            break;
                        case CommonStatus.FAILED:
                            if (overallState != CommonStatus.OK)
                            {
                                result.State = ResultState.Critical;
                                myStatus.addValue("compState", ResultState.Critical);
                                oldMessage.AppendLine("--ERROR: " + currentName + " state is " + currentStatus.ToString());

                            }
                            else
                            {
                                currentSuceed++;
                                myStatus.addValue("compState", ResultState.Information);
                                oldMessage.AppendLine("--INFO: " + currentName + " state is " + currentStatus.ToString());
                            }
                            break;

                        default:
                            continue;
                    }
                    // Reaching here means the agent answered for at least one part, which the
                    // local probe check in getHPInsightOverallInfo reads on later runs.
                    oldMessages.Add(myStatus);
                    // Got answers? -> Agents was found
                    snmpSuccessfull = true;

                }
                catch (Exception ex)
                {
                    // A failed part leaves no row and no count, so it cannot make the component
                    // summary Critical.
                    log4.Debug("Failed on comp " + part + " ", ex);
                }
            }

            ResultValue compOVVal = null;
            // For example, if 14 rows were added and 13 counted, one part was Critical, so the
            // summary and the result become Critical.
            if (currentSuceed != oldMessages.Count)
            {
                result.State = ResultState.Critical;
                compOVVal = new ResultValue(ResultState.Critical);
            }
            else
            {
                compOVVal = new ResultValue(ResultState.Success);
            }

            compOVVal.addValue("succCnt", currentSuceed);


            oldMessages.ForEach(item => compOVVal.addValue("items", item));

            // Same key as getStatusViaNewField, holding the success count and every row.
            result.addValue("compiLOInfo", compOVVal);

            return result;

        }

        #region Error Helper

        /// <summary>
        /// Returns true only when both the packed array and the summary octets read back as all
        /// zeros. Any SNMP or conversion failure is logged at debug level and returns false, which
        /// sends the caller to the packed-value readers.
        /// </summary>
        Boolean detectSpecialFirmwareCase(IPAddress address, String community, Boolean isBlade, Boolean ignoreIML, Boolean isV3, String snmpUser, String authentication, String authPhrase, String privPhrase, String encryption)
        {
            // New Method
            Boolean useNewAPI = false;
            try
            {

                SNMP mySNMP = null;
                if (isV3)
                {
                    mySNMP = new SNMP(3);
                    switch (encryption)
                    {
                        case "DES":
                            mySNMP.EncryptionV3 = SNMPV3Encryption.DES;
                            break;

                        case "AES":
                            mySNMP.EncryptionV3 = SNMPV3Encryption.AES128;
                            break;

                        case "AES192":
                            mySNMP.EncryptionV3 = SNMPV3Encryption.AES192;
                            break;

                        case "AES256":
                            mySNMP.EncryptionV3 = SNMPV3Encryption.AES256;
                            break;
                        default:
                            mySNMP.EncryptionV3 = SNMPV3Encryption.Default;
                            break;
                    }
                }
                else
                {
                    mySNMP = new SNMP(2);
                }
                // The array is read with the plain value call, while the summary below uses the
                // raw call, matching the way each reader fetches its own OID.
                OctetString data = null;
                if (isV3)
                {

                    data = new OctetString(mySNMP.getSNMPValueVersion3(address, OVERALL_STATUS_ARRAY, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase).ToString());
                }
                else
                {
                    data = new OctetString(mySNMP.getSNMPValue(address, OVERALL_STATUS_ARRAY, community).ToString());
                }





                // The v3 summary text is logged before it is converted, to help compare what the
                // agent returned.
                OctetString newData = null;
                if (isV3)
                {
                    String snmpOut = mySNMP.getSNMPValueRAWVersion3(address, OVERALL_STATUS_SUMMARY, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase).ToString();
                    log4.Debug("test result output snmpv3 " + snmpOut);
                    newData = new OctetString(snmpOut);


                }
                else
                {
                    newData = new OctetString(mySNMP.getSNMPValueRAW(address, OVERALL_STATUS_SUMMARY, community).ToString());
                }


                // "0x" is removed before the test so a prefixed hex string can still match. ^0+$
                // needs at least one character, so an empty reply counts as not all zeros.
                Boolean newIsZerosArray = Regex.IsMatch(data.ToHexString().Replace("0x", ""), @"^0+$");
                // Unlike the array, this hex text is tested without removing "0x", so any prefix
                // stops the match.
                Boolean oldAreZerosOverview = Regex.IsMatch(newData.ToHexString(), @"^0+$");

                log4.Debug("New, all zeros: " + newIsZerosArray.ToString());
                log4.Debug("Legacy, all zeros: " + oldAreZerosOverview.ToString());

                // Use new API?
                useNewAPI = newIsZerosArray && oldAreZerosOverview;







            }
            catch (Exception ex)
            {
                log4.Debug("SPecial Bug Case detection failed", ex);
            }

            // Stays false unless both zero tests passed within the try block.
            return useNewAPI;




        }

        #endregion
    }
}
