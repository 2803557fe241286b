/*
 * Reads fan health over SNMP version 2 and fills a caller-supplied Result with a text report,
 * per-fan values and fan-speed measurements. When no address is given, it targets the loopback
 * address and first probes a single OID. A failed probe is diagnosed through the SNMP wrapper's
 * requirement test, or reported as temporary once an earlier call on the same instance has read
 * the fan table. The table is read only while the result state is still OK, each row's status is
 * mapped to FanState and judged, and the message is written back at the end whichever path was
 * taken.
 */
using System;
using System.Net;
using System.Text;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.FujitsuSiemensFanAgent
{
    /// <summary>
    /// Holds snmpSuccessfull across calls, so one instance remembers whether any earlier table read
    /// on it completed.
    /// </summary>
    public class FujitsuFanFuncs
    {
        /// <summary>
        /// Logs under the agent class's type, so these entries share the agent's logger.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(FujitsuSiemensFanAgent));
        private const string OVERALL_STATUS = ".1.3.6.1.4.1.231.2.10.2.11.2.1.0";
        private const string FAN_TABLE = ".1.3.6.1.4.1.231.2.10.2.2.10.5.2";

        private const int FAN_DESIGN = 3;
        /// <summary>
        /// Column positions are 1-based; the code subtracts one to index the 0-based array returned
        /// by getSNMPTable, so status is read from index 4 and speed from index 5.
        /// </summary>
        private const int FAN_STATUS = 5;
        private const int FAN_SPEED = 6;
        private const String FAN_OUTPUT = "(Status {2}) {0} : {1} RPM";
        /// <summary>
        /// Set true only after a full pass over a non-empty fan table and never reset, so it
        /// persists for the life of the instance and switches later probe failures to the
        /// temporarily-unavailable message.
        /// </summary>
        private bool snmpSuccessfull = false;

        /// <summary>
        /// Checks the Fan Information for a Fujitsu Server.
        /// </summary>
        /// <param name="ip">IP to check</param>
        /// <param name="community">Community</param>
        public Result getFujitsuFanInformation(String ip, String community, Result result)
        {
            StringBuilder resultMsg = new StringBuilder();
            resultMsg.AppendLine("Fujitsu Fan Status Overview");
            resultMsg.AppendLine("---------------------------------------------------------");

            IPAddress ipAddr = null;
            SNMP snmp = null;
            try
            {

                //SNMP v2 etc
                snmp = new SNMP(2);
                snmp.Timeout = 15000;
                // Replaced on every call, so measurements from a previous run do not carry over
                // into this result.
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.COUNT);
                bool isLocal = false;

                //Validate the ip given in the parameters
                if (String.IsNullOrEmpty(ip))
                {
                    // A null or empty ip means the local machine, and only this case triggers the
                    // probe below.
                    ip = "127.0.0.1";
                    isLocal = true;
                }
                ipAddr = SNMP.getIPFromHostName(ip);

                if (isLocal)
                {
                    try
                    {
                        // The returned value is discarded; the read only tests whether SNMP
                        // answers at all, since any exception sends control to the diagnosis
                        // below.
                        snmp.getSNMPValue(ipAddr, OVERALL_STATUS, community);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Fujitsu FAN funcs, check  init", ex);

                        //SNMP read failed
                        if (!snmpSuccessfull)
                        {
                            // Asks the wrapper why SNMP for the named management software fails;
                            // each flag it sets becomes a "Yes" entry in the snmpReqErr value.
                            ManagementRequirementResult reqTest = snmp.isSNMPForManagementSoftwareValid(
                                "FUJITSU ServerView");
                            if (reqTest.RequirementFailed)
                            {
                                resultMsg.AppendLine(reqTest.Reason.ToString());
                                ResultValue rVal = new ResultValue(ResultState.ERROR);
                                if (reqTest.CommunityError)
                                {
                                    rVal.addValue("comMiss", "Yes");
                                }
                                if (reqTest.IpConfigMissing)
                                {
                                    rVal.addValue("ipMiss", "Yes");
                                }
                                if (reqTest.SnmpAgentMissing)
                                {
                                    rVal.addValue("agentMiss", "Yes");
                                }
                                if (reqTest.SvcMissing)
                                {
                                    rVal.addValue("svMiss", "Yes");
                                }
                                result.addValue("snmpReqErr", rVal);
                            }
                            else
                            {
                                resultMsg.AppendLine(
                                    "Could not read Global status. Are the ServerView SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.vendor.example/support/customer.pl?Action=CustomerFAQZoom;ItemID=34");
                                result.addValue("unknSnmpErr", new ResultValue(ResultState.ERROR));
                            }
                        }
                        else
                        {
                            resultMsg.AppendLine(
                                "Could not read Global status. SNMP information seems to be temporarely unavailable");
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.ERROR));
                        }
                        // Setting ERROR here keeps the fan table from being read below.
                        result.State = ResultState.ERROR;
                        
                    }
                }
            }

            catch (Exception ex)
            {
                // Also catches failures from creating the SNMP object or resolving the host; snmp
                // may then be null, and the ERROR state keeps the table read from using it.
                log4.Error("Fujitsu FAN Health, funcs, init", ex);
                resultMsg.AppendLine(
                    "An unknown error occured during the initialisation of our Fujitsu power supply check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }
            // Read from snmp array
            if (result.State == ResultState.OK)
            {
                try
                {
                    Lextm.SharpSnmpLib.Variable[,] retArray = snmp.getSNMPTable(ipAddr, FAN_TABLE, community);

                    // Dimension 0 holds one row per fan, and dimension 1 holds the columns.
                    Int32 rows = retArray.GetLength(0);


                    if (rows == 0)
                    {
                        resultMsg.AppendLine("--ERROR: No fans found");
                        result.addValue("noFans", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                    else
                    {
                        var fanValues = new System.Collections.Generic.List<ResultValue>();
                        int succCount = 0;
                        for (int next = 0; next < rows; next++)
                        {
                            String fanName = "Unknown fan";
                            try
                            {
                                // Column index 2 holds the name; if it cannot be read, the default
                                // label stays and the row is still processed.
                                fanName = retArray[next, 2].Data.ToString();
                            }
                            catch (Exception ex)
                            {
                            }
                            // The raw status is cast to FanState, so 3 becomes OK and 8 becomes
                            // NotInstalled; a number outside 1 to 8 still casts and falls to the
                            // default branch. A non-numeric cell makes Parse throw, which abandons
                            // the whole table in the catch below.
                            FanState fanState = (FanState)Int32.Parse(retArray[next, FAN_STATUS - 1].Data.ToString());
                            int fanSpeed = Int32.Parse(retArray[next, FAN_SPEED - 1].Data.ToString());
                            // Zero or negative speeds are kept in the per-fan value but not
                            // recorded as measurements.
                            if (fanSpeed > 0)
                            {
                                result.MeasurementValues.setValue(fanName, fanSpeed);
                            }
                            //Check if the fan is OK.
                            ResultValue actionResult = null;

                            resultMsg.AppendLine("--Check on fan " + fanName);

                            // OK, NotInstalled and NotManageable count as success; every other
                            // state, including Unknown, Disabled and PredictedFail, marks both the
                            // fan and the whole result as ERROR.
                            switch (fanState)
                            {
                                case FanState.OK:
                                    resultMsg.AppendLine("-----OK: State is " + fanState.ToString());
                                    actionResult = new ResultValue(ResultState.OK);
                                    succCount++;
                                    break;
                                case FanState.NotInstalled:
                                    resultMsg.AppendLine("-----OK: State is " + fanState.ToString());
                                    actionResult = new ResultValue(ResultState.OK);
                                    succCount++;
                                    break;
                                case FanState.NotManageable:
                                    resultMsg.AppendLine("-----OK: State is " + fanState.ToString());
                                    actionResult = new ResultValue(ResultState.OK);
                                    succCount++;
                                    break;
                                default:
                                    resultMsg.AppendLine("-----ERROR: State is " + fanState.ToString());
                                    actionResult = new ResultValue(ResultState.ERROR);
                                    result.State = ResultState.ERROR;
                                    break;
                            }
                            actionResult.addValue("stateStr", fanState.ToString());
                            actionResult.addValue("name", fanName);
                            actionResult.addValue("rpm", fanSpeed);
                            fanValues.Add(actionResult);

                        }
                        snmpSuccessfull = true;

                        ResultValue fanOVVal = null;
                        // Three fans with one Failed give succCnt 2 against a count of 3, so the
                        // overview is ERROR; it is OK only when every row passed.
                        if (succCount != fanValues.Count)
                        {
                            result.State = ResultState.ERROR;
                            fanOVVal = new ResultValue(ResultState.ERROR);
                        }
                        else
                        {
                            fanOVVal = new ResultValue(ResultState.OK);
                        }
                        fanOVVal.addValue("succCnt", succCount);
                        // Each per-fan value is added under the same key "items".
                        fanValues.ForEach(item => fanOVVal.addValue("items", item));
                        result.addValue("fanInfo", fanOVVal);
                    }
                }

                catch (Exception ex)
                {
                    log4.Error("Fujitsu FAN Status, funcs, logic", ex);
                    resultMsg.AppendLine("An unknown error occured during the execution of our Fujitsu fan check");
                    result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                }

            }
            // Reached on every path, so the message always holds the header plus whatever lines
            // were appended along the way.
            result.Message = resultMsg.ToString();
            return result;
        }

    }
    /// <summary>
    /// Numbering starts at 1 and runs in order, Disabled 2 through NotInstalled 8, and these are
    /// the integers parsed from the status column.
    /// </summary>
    public enum FanState {
      Unknown = 1, Disabled, OK
    , Failed, PredictedFail
    , RedundantFanFailed, NotManageable, NotInstalled
    }
}
