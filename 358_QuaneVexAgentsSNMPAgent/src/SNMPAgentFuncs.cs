/*
 * Fetches SNMP values from one device, substitutes them into a condition and evaluates it with
 * RpnParser to decide the result state and message. A call first requires an "[oid]" tag in
 * single-OID mode. It then checks the device with up to four online probes and branches on version
 * (1 or 2, versus every other number as v3) and on single versus multiple OIDs. Fetched values are
 * formatted for the expression: numbers plain, most other text in double quotes. Any failure sets
 * CRITICAL, which skips evaluation, and all report text collects in a StringBuilder that becomes
 * result.Message at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using log4net;

using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.SNMPAgent
{
    using QuaneVex.Agent.Common.SnmpWrapper;
    using QuaneVex.DataTypes.Agents;
    using QuaneVex.DataTypes.Enums;

    using static System.Convert;
    using static System.Text.RegularExpressions.Regex;

    /// <summary>
    /// Each call creates its own SNMP client and collections, and the only fields are static
    /// readonly, so calls share no state.
    /// </summary>
    public class SNMPAgentFuncs
    {
        /// <summary>
        /// Logs under the SNMPAgent type, so entries from both classes share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SNMPAgent));
        /// <summary>
        /// Appended to the message when RpnParser reports an error; the parser's own text goes only
        /// to the log.
        /// </summary>
        private static readonly string rpnParserErr = "An error has occured. Please check your expression, if the used operators are supported or a character is missing";
        private static readonly string oidTagMissing = "tag [oid] is missing. Please check your expression, if it contains [oid] before operators.";

        /// <summary>
        /// Gets the SNMP information from the defined device.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="oid">The oid.</param>
        /// <param name="community">The community.</param>
        /// <param name="ip">The ip.</param>
        /// <param name="originCondition">The condition.</param>
        /// <param name="version">The version.</param>
        /// <param name="successMessage">The success message.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="username">Username of SNMPv3</param>
        /// <param name="authentication">Authentication of SNMPv3</param>
        /// <param name="phrase">Phrase for authentication of SNMPv3</param>
        /// <param name="privatephrase">PrivatePhrase for authentication of SNMPv3</param>
        /// <param name="securityMode">SecurityMode of SNMPv3</param>
        /// <param name="encryption">Encryption of SNMPv3</param>
        /// <param name="multipleOids">Flag if multiple OIDs are defined in condition</param>
        /// <returns></returns>
        public Result getSNMPInformation(
            int      port,
            string   oid,
            string   community,
            string   ip,
            string   originCondition,
            int      version,
            string   successMessage,
            string   errorMessage,
            string   username,
            string   authentication,
            string   phrase,
            string   privatephrase,
            string   securityMode,
            string   encryption,
            bool     multipleOids,
            Result   result)
        {
            // A new client per call; Timeout and Port are set below, before the first request.
            SNMP snmp = new SNMP(version);
            StringBuilder messages = new StringBuilder();
            string condition = string.Empty;

            // Maps each fetched OID (without its label) to its formatted value; a repeated OID
            // keeps its first value.
            Dictionary<string, string> oids = new Dictionary<string, string>();
            // OIDs whose fetch threw; each one later marks the result CRITICAL.
            List<string> failedOids = new List<string>();
            Dictionary<string, string> labels = new Dictionary<string, string>();

            string temp = string.Empty;
            // Raw bracket contents in match order, labels included; used later to rebuild the
            // exact bracket text of a labelled OID.
            List<string> tempOids = new List<string>();

            messages.AppendLine("SNMP Overview");
            messages.AppendLine("---------------------------");

            // Single-OID mode needs the literal "[oid]" tag to substitute into. Without it nothing
            // is fetched, and the result goes straight to CRITICAL with "missingOIDTag".
            if (!originCondition.Contains("[oid]") && !multipleOids)
            {
                log4.Error("tag [oid] is missing");
                messages.AppendLine(oidTagMissing);
                result.State = ResultState.CRITICAL;
                result.addValue("missingOIDTag", new ResultValue(ResultState.CRITICAL));
            }
            else
            {
                try
                {
                    // Created here only for single-OID v1/v2, where setValue is called below; the
                    // v3 branch creates its own.
                    if (!multipleOids && result.MeasurementValues == null)
                    {
                        result.MeasurementValues = new MeasurementValues(MeasurementUnit.Number);
                    }
                    snmp.Timeout = 20000;

                    string resultString = string.Empty;
                    // The host name is resolved once, so the probes and every request use the same
                    // address.
                    IPAddress deviceIP = SNMP.getIPFromHostName(ip);
                    snmp.Port = port;
                    bool deviceOffline = false;
                    // Up to four probes, with a 3500 ms sleep after each of the first three
                    // failures, so an offline device costs at least 10.5 s before "pingFail" is
                    // recorded.
                    if (!snmp.isDeviceOnline(deviceIP))
                    {
                        log4.Debug("First ping failed");
                        Thread.Sleep(3500);
                        if (!snmp.isDeviceOnline(deviceIP))
                        {
                            log4.Debug("Second ping failed");
                            Thread.Sleep(3500);
                            if (!snmp.isDeviceOnline(deviceIP))
                            {
                                log4.Debug("Third ping failed");
                                Thread.Sleep(3500);
                                if (!snmp.isDeviceOnline(deviceIP))
                                {
                                    log4.Debug("Fourth and last ping failed");
                                    deviceOffline = true;
                                    log4.Error("Device seems to be offline");
                                    messages.AppendLine("Device seems to be offline");
                                    result.State = ResultState.CRITICAL;
                                    result.addValue("pingFail", new ResultValue(ResultState.CRITICAL));
                                }
                            }
                        }
                    }
                    if (!deviceOffline)
                    {
                        // Versions 1 and 2 share this path; any other number, such as 3 or an
                        // out-of-range 4, goes to the v3 branch.
                        if (version == 1 || version == 2)
                        {
                            try
                            {
                                // Parameter oid has been defined and used
                                if (!multipleOids)
                                {
                                    // The value is fetched twice: once as the formatted string for
                                    // the expression, and once as raw data used only for its SNMP
                                    // type code.
                                    resultString = snmp.getSNMPValue(deviceIP, oid, community);
                                    ISnmpData snmpData = snmp.getSNMPValueRAW(deviceIP, oid, community);

                                    // Numeric values shouldn't be doublequoted in rpn
                                    double numberValue = 0;
                                    // Parsed with the invariant culture but printed back with the
                                    // current culture, so 3.5 may become "3,5". RpnParser turns
                                    // commas back into points before evaluating.
                                    if (double.TryParse(resultString, NumberStyles.Float, CultureInfo.InvariantCulture, out numberValue))
                                    {
                                        resultString = numberValue.ToString();

                                        result.MeasurementValues.setValue("Result", numberValue);
                                    }
                                    else
                                    {
                                        // TimeTicks and Counter32 text is left unquoted so it
                                        // compares as a number.
                                        if (snmpData.TypeCode == SnmpType.TimeTicks || snmpData.TypeCode == SnmpType.Counter32)
                                        {
                                            if (resultString.Contains("("))
                                            {
                                                // Cuts at one character before "(", dropping the
                                                // space too: in "12345 (0:02:03.45)" the "(" is at
                                                // index 6, so Substring(0, 5) gives "12345".
                                                resultString = resultString.Substring(0, resultString.IndexOf('(') - 1);
                                            }
                                        }
                                        else
                                        {
                                            // Other text is quoted so the expression treats it as
                                            // a string literal, e.g. up becomes "up".
                                            resultString = String.Format("\"{0}\"", resultString);
                                        }
                                    }

                                    // If success- or error-messages contain a OID, replace it with the corresponding result
                                    if (successMessage.Contains(oid))
                                    {
                                        // The raw OID string is replaced wherever it appears in
                                        // the custom success text.
                                        successMessage = successMessage.Replace(oid, resultString);
                                    }

                                    // If success- or error-messages contain a [oid], replace it with the corresponding result
                                    if (successMessage.Contains("[oid]"))
                                    {
                                        // Only the letters oid are replaced, so the brackets stay:
                                        // "Load [oid]" with value 42 becomes "Load [42]".
                                        successMessage = successMessage.Replace("oid", resultString);
                                    }

                                    // If success- or error-messages contain an OID, replace it with the corresponding result
                                    if (errorMessage.Contains(oid))
                                    {
                                        errorMessage = errorMessage.Replace(oid, resultString);
                                    }

                                    // If success- or error-messages contain a [oid], replace it with the corresponding result
                                    if (errorMessage.Contains("[oid]"))
                                    {
                                        errorMessage = errorMessage.Replace("oid", resultString);
                                    }
                                }
                                // Multiple OIDs have been used. They will be extracted through Regex and fetched
                                else
                                {
                                    Regex regex = new Regex(@"\[(.*?)\]");

                                    // Content between brackets is recognized as an OID and extracted
                                    string[] match = regex.Matches(originCondition).Cast<Match>().Select(p => p.Value).ToArray();

                                    foreach (var str in match)
                                    {
                                        // Trim removes every leading and trailing bracket, leaving
                                        // the inner text.
                                        temp = str.Trim('[', ']');

                                        tempOids.Add(temp);

                                        string value = string.Empty;
                                        string hashOid = string.Empty;

                                        // Labels are extracted
                                        try
                                        {
                                            if (temp.Contains("="))
                                            {
                                                log4.Debug("input: " + originCondition);

                                                // Splits at the first "="; only the OID part is
                                                // trimmed, so the label keeps any spaces after "=".
                                                int sep = temp.IndexOf("=");
                                                value = temp.Substring(sep + 1, temp.Length - sep - 1);
                                                hashOid = (temp.Substring(0, sep)).Trim();
                                                // A second labelled use of the same OID makes Add
                                                // throw. hashOid is already set at that point, so
                                                // the fetch below still runs.
                                                labels.Add(hashOid, value);
                                            }
                                            else
                                            {
                                                hashOid = temp;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            log4.Debug("Error while getting value: OID: " + oid + ", Exception: ", ex);
                                        }

                                        try
                                        {
                                            // Unlike single-OID mode, numeric values are not
                                            // written to MeasurementValues here.
                                            resultString = snmp.getSNMPValue(deviceIP, hashOid, community);
                                            ISnmpData snmpData = snmp.getSNMPValueRAW(deviceIP, hashOid, community);

                                            // Numeric values shouldn't be doublequoted in rpn
                                            double numberValue = 0;
                                            if (double.TryParse(resultString, NumberStyles.Float, CultureInfo.InvariantCulture, out numberValue))
                                            {
                                                resultString = numberValue.ToString();
                                            }
                                            else {

                                                if (snmpData.TypeCode == SnmpType.TimeTicks || snmpData.TypeCode == SnmpType.Counter32)
                                                {
                                                    if (resultString.Contains("("))
                                                    {
                                                        resultString = resultString.Substring(0, resultString.IndexOf('(') - 1);
                                                    }
                                                }
                                                else
                                                {
                                                    resultString = String.Format("\"{0}\"", resultString);
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            log4.Debug("exception:"+e.Message.ToString() );

                                            // Recorded for the failure report below, and the loop
                                            // moves on to the next OID.
                                            failedOids.Add(hashOid);
                                            log4.Error(hashOid);
                                        }

                                        // Add cleaned OID to internal Dictionary. Format in Dictionary is <OID, Result of GET>
                                        if (!oids.ContainsKey(hashOid))
                                        {
                                            oids.Add(hashOid, resultString);
                                        }
                                    }

                                    // If success- or error-messages contain an oid, replace it with the corresponding result
                                    foreach (var hashAndResult in oids)
                                    {
                                        // Plain OID text in the custom messages is replaced
                                        // wherever it occurs, and surrounding brackets are kept.
                                        if (successMessage.Contains(hashAndResult.Key))
                                        {
                                            successMessage = successMessage.Replace(hashAndResult.Key, hashAndResult.Value);
                                        }

                                        if (errorMessage.Contains(hashAndResult.Key))
                                        {
                                            errorMessage = errorMessage.Replace(hashAndResult.Key, hashAndResult.Value);
                                        }
                                    }

                                    // Each failed OID adds its own "snmpErr" value labelled "OID
                                    // 1", "OID 2" and so on, and sets CRITICAL, which later skips
                                    // condition evaluation.
                                    if (failedOids.Any())
                                    {
                                        log4.Error("Error while getting snmp data of following oids: ");
                                        messages.AppendLine("Error while getting snmp data of following oids: ");

                                        int index = 1;
                                        foreach (var item in failedOids)
                                        {
                                            ResultValue failedOIDValue = new ResultValue(ResultState.CRITICAL);
                                            log4.Error("Failed OID: " + item);

                                            result.State = ResultState.CRITICAL;

                                            string label = "OID " + index.ToString();
                                            messages.AppendLine(label + ": " + item);

                                            failedOIDValue.addValue("label", label);
                                            failedOIDValue.addValue("oid", item);

                                            result.addValue("snmpErr", failedOIDValue);

                                            index++;
                                        }
                                    }

                                    // A condition with no brackets is only logged; resultString
                                    // stays empty, so the empty-value check below reports
                                    // "nullValue".
                                    if (match.Length == 0)
                                    {
                                        log4.Debug("SNMPAgent: no OIDs found in condition with format: [.*]!");
                                    }
                                }
                            }
                            catch (Exception exc1)
                            {
                                log4.Error("SNMP Agent, v1 or v2 call", exc1);
                                // Cleared so that, if the state is still OK_RESULT, the
                                // empty-value check reports the failure.
                                resultString = string.Empty;
                            }
                        }
                        else
                        {
                            // Needed here because the v3 multi-OID loop also calls setValue,
                            // unlike the v1/v2 one.
                            if (result.MeasurementValues == null)
                            {
                                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Number);
                            }

                            // username has not been defined
                            if (string.IsNullOrEmpty(username))
                            {
                                log4.Debug("SNMPv3 requires specifying an username");
                                messages.AppendLine("SNMPv3 requires specifying an username");
                                result.State = ResultState.CRITICAL;
                                result.addValue("missingUsername", new ResultValue(ResultState.CRITICAL));
                            }
                            else
                            {
                                try
                                {
                                    // Names are matched case-sensitively; anything else, such as
                                    // "aes", falls back to Default.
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
                                            snmp.EncryptionV3 = SNMPV3Encryption.Default;
                                            break;
                                    }

                                    // Parameter oid has been defined and used
                                    if (!multipleOids)
                                    {
                                        // No raw type is fetched on v3, so TimeTicks and Counter32
                                        // text is quoted like any other string.
                                        resultString = snmp.getSNMPValueVersion3(deviceIP, oid, community, username, securityMode, authentication, phrase, privatephrase);

                                        // Numeric values shouldn't be doublequoted in rpn
                                        double numberValue = 0;
                                        if (double.TryParse(resultString, NumberStyles.Float, CultureInfo.InvariantCulture, out numberValue))
                                        {
                                            resultString = numberValue.ToString();

                                            result.MeasurementValues.setValue("Result", numberValue);
                                        }
                                        else
                                        {
                                            resultString = String.Format("\"{0}\"", resultString);
                                        }
                                    }
                                    // Multiple OIDs have been used. They will be extracted through Regex and fetched
                                    else
                                    {
                                        Regex regex = new Regex(@"\[(.*?)\]");

                                        // Content between brackets is recognized as an OID and extracted
                                        string[] match = regex.Matches(originCondition).Cast<Match>().Select(p => p.Value).ToArray();

                                        foreach (var str in match)
                                        {
                                            temp = str.Trim('[', ']');

                                            tempOids.Add(temp);

                                            string value = string.Empty;
                                            string hashOid = string.Empty;

                                            // Labels are extracted
                                            try
                                            {
                                                if (temp.Contains("="))
                                                {
                                                    log4.Debug("input: " + originCondition);

                                                    int sep = temp.IndexOf("=");
                                                    value = temp.Substring(sep + 1, temp.Length - sep - 1);
                                                    hashOid = (temp.Substring(0, sep)).Trim();
                                                    // Same label split as in the v1/v2 loop; a repeated
                                                    // labelled OID throws here and is caught.
                                                    labels.Add(hashOid, value);
                                                }
                                                else
                                                {
                                                    hashOid = temp;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                log4.Debug("Error while getting value: OID: " + oid + ", Exception: ", ex);
                                            }

                                            try
                                            {
                                                resultString = snmp.getSNMPValueVersion3(deviceIP, hashOid, community, username, securityMode, authentication, phrase, privatephrase);

                                                // Numeric values shouldn't be doublequoted in rpn
                                                double numberValue = 0;
                                                if (double.TryParse(resultString, NumberStyles.Float, CultureInfo.InvariantCulture, out numberValue))
                                                {
                                                    resultString = numberValue.ToString();

                                                    // Every numeric value in this loop is written under
                                                    // the same "Result" key.
                                                    result.MeasurementValues.setValue("Result", numberValue);
                                                }
                                                else
                                                {
                                                    resultString = String.Format("\"{0}\"", resultString);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                failedOids.Add(hashOid);
                                                log4.Error(hashOid + ", MEssage: " + e.Message, e);
                                            }

                                            // Add cleaned OID to internal Dictionary. Format in Dictionary is <OID, Result of GET>
                                            if (!oids.ContainsKey(hashOid))
                                            {
                                                oids.Add(hashOid, resultString);
                                            }
                                        }

                                        // Same per-OID failure report as on the v1/v2 path.
                                        if (failedOids.Any())
                                        {
                                            log4.Error("Error while getting snmp data of following oids: ");
                                            messages.AppendLine("Error while getting snmp data of following oids: ");

                                            int index = 1;
                                            foreach (var item in failedOids)
                                            {
                                                ResultValue failedOIDValue = new ResultValue(ResultState.CRITICAL);
                                                log4.Error("Failed OID: " + item);

                                                result.State = ResultState.CRITICAL;

                                                string label = "OID " + index.ToString();
                                                messages.AppendLine(label + ": " + item);

                                                failedOIDValue.addValue("label", label);
                                                failedOIDValue.addValue("oid", item);

                                                result.addValue("snmpErr", failedOIDValue);

                                                index++;
                                            }
                                        }

                                        if (match.Length == 0)
                                        {
                                            log4.Debug("SNMPAgent: no OIDs found in condition with format: [.*]!");
                                        }
                                    }
                                }
                                catch (Exception exc1)
                                {
                                    log4.Error("SNMP Agent, v3 call", exc1);
                                    resultString = string.Empty;
                                }
                            }
                        }
                        // Evaluation runs only if no earlier step set CRITICAL.
                        if (result.State == ResultState.OK_RESULT)
                        {
                            // In multi-OID mode resultString holds the last fetched value, so only
                            // that value is checked for emptiness here.
                            if (string.IsNullOrEmpty(resultString))
                            {
                                log4.Debug("Value is null or empty. You have the following possibilities: Check if: - oid is right and exists, - snmp service is active, - you have chosen the right version, - port is correct");
                                messages.AppendLine("Value is null or empty. You have the following possibilities: Check if: - oid is right and exists, - snmp service is active, - you have chosen the right version, - port is correct");
                                result.State = ResultState.CRITICAL;
                                result.addValue("nullValue", new ResultValue(ResultState.CRITICAL));
                            }
                            else
                            {
                                // Starts as OK and is replaced by a CRITICAL value if parsing
                                // fails or the condition is false.
                                ResultValue resultValues = new ResultValue(ResultState.OK_RESULT);

                                // Parameter oid has been defined and used
                                if (!multipleOids)
                                {
                                    // Collect information for message later on
                                    ResultValue valueInfo = new ResultValue(ResultState.INFORMATION);
                                    // Recorded so the report shows which OID produced which value.
                                    valueInfo.addValue("oid", oid);
                                    valueInfo.addValue("value", resultString);

                                    result.addValue("valueInfo", valueInfo);

                                    // Every "[oid]" is replaced: "[oid] > 80" with value 93
                                    // becomes "93 > 80".
                                    condition = originCondition.Replace("[oid]", resultString);
                                }
                                // Multiple OIDs have been used. Condition has to be analysed a secondary time
                                else
                                {
                                    condition = originCondition;

                                    // Each OID adds its own "valueInfo" entry with oid and value,
                                    // plus name when it is labelled.
                                    foreach (var item in oids)
                                    {
                                        // Collect information for message later on
                                        ResultValue valueInfo = new ResultValue(ResultState.INFORMATION);

                                        // Label specified
                                        if (labels.Count != 0)
                                        {
                                            // tempOids holds the raw bracket contents in match
                                            // order, including "=label". The raw entry for this
                                            // labelled OID is looked up by its OID part.
                                            if (labels.ContainsKey(item.Key))
                                            {
                                                valueInfo.addValue("name", labels[item.Key]);

                                                Regex replacer = new Regex(Escape("[" + tempOids.First(t => t.Contains("=") && t.Substring(0, t.IndexOf("=")).Trim() == item.Key) + "]"));
                                                condition = replacer.Replace(condition, item.Value);
                                            }
                                            else
                                            {
                                                // A labelled condition can still contain unlabelled
                                                // OIDs, which appear as plain "[OID]".
                                                Regex replacer = new Regex(Escape("[" + item.Key + "]"));
                                                condition = replacer.Replace(condition, item.Value);
                                            }

                                        }
                                        else
                                        {
                                            // With no labels at all, every bracket holds just the
                                            // OID.
                                            Regex replacer = new Regex(Escape("[" + item.Key + "]"));
                                            condition = replacer.Replace(condition, item.Value);
                                        }

                                        valueInfo.addValue("oid", item.Key);
                                        valueInfo.addValue("value", item.Value);

                                        result.addValue("valueInfo", valueInfo);
                                    }
                                    // Strips any brackets left after substitution so none reach
                                    // the parser.
                                    condition = condition.Replace("[", "").Replace("]", "");
                                }

                                string evalStr = condition;
                                // The parser rewrites the operators and evaluates the condition at
                                // construction.
                                RpnParser rpnParser = new RpnParser(evalStr);

                                // Convert.ToBoolean returns false for the null left by a parse
                                // error and treats a nonzero number as true. It throws on text
                                // other than true or false, which the general catch reports as
                                // "unknownError".
                                bool conditionTrue = ToBoolean(rpnParser.getConditionValue());

                                // Negated asymmetric Error, because there could be a parsing error message
                                if (rpnParser.getErrorMessage() != null || !conditionTrue)
                                {
                                    result.State = ResultState.CRITICAL;
                                    resultValues = new ResultValue(ResultState.CRITICAL);

                                    if (rpnParser.getErrorMessage() != null)
                                    {
                                        log4.Error("rpn parsing error:" + rpnParser.getErrorMessage());
                                        messages.AppendLine(rpnParserErr);
                                        result.State = ResultState.CRITICAL;
                                        result.addValue("rpnParsingErr", new ResultValue(ResultState.CRITICAL));
                                    }
                                    else
                                    {
                                        // Without a custom message, a default one embeds the
                                        // substituted condition, e.g. "Error: Condition 93 > 80
                                        // does not match", and "condFalse" gets -1. A custom
                                        // message is stored under "message" instead.
                                        if (string.IsNullOrEmpty(errorMessage))
                                        {
                                            resultValues.addValue("condFalse", -1);
                                            errorMessage = "Error: Condition {0} does not match";
                                            errorMessage = String.Format(errorMessage, condition);
                                        }
                                        else
                                        {
                                            resultValues.addValue("message", errorMessage);
                                        }
                                        messages.AppendLine(errorMessage);
                                    }
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(successMessage))
                                    {
                                        // Mirrors the failure branch: "condTrue" gets 1, and the
                                        // default text shows the substituted condition.
                                        resultValues.addValue("condTrue", 1);
                                        successMessage = "OK: Condition {0} is true";
                                        successMessage = String.Format(successMessage, condition);
                                    }
                                    else
                                    {
                                        resultValues.addValue("message", successMessage);
                                    }
                                    messages.AppendLine(successMessage);
                                }
                                // The evaluated condition is stored in every outcome of this
                                // branch, parse errors included.
                                resultValues.addValue("condition", condition);
                                result.addValue("conditionInfo", resultValues);
                            }
                        }
                    }
                }
                catch (NullReferenceException exc1)
                {
                    log4.Error("Value is null or empty.", exc1);
                    messages.AppendLine("Value is null or empty. You have the following possibilities: Check if: - oid is right and exists, - snmp service is active, - you have chosen the right version");
                    result.State = ResultState.CRITICAL;
                    result.addValue("nullValue", new ResultValue(ResultState.CRITICAL));
                }
                catch (Exception exc2)
                {
                    log4.Error("unknown Exception", exc2);
                    messages.AppendLine("An error has occured while getting SNMP information.");
                    result.State = ResultState.CRITICAL;
                    result.addValue("unknownError", new ResultValue(ResultState.CRITICAL));
                }
            }
            // Set on every path, the missing-tag case included, so the message always starts with
            // the "SNMP Overview" header.
            result.Message = messages.ToString();
            return result;
        }
    }
}
