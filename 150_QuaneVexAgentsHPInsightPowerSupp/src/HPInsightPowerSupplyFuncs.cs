/*
 * Reads power supply health from an SNMP agent and writes it into a Result as a text report, keyed
 * values and per-supply capacity measurements. The public method first resolves the host and
 * probes a raw value. If that probe fails, it records diagnostics, chooses between a
 * local-requirements report and a temporarily-unavailable message, and marks the result failed.
 * Only a result still in Success state goes on to read the overall power status and walk the
 * supply table. Every failure path sets Failure, and the accumulated report becomes result.Message
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

using log4net;

using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.HPInsightPowerSupplyCheckAgent
{
    class HPInsightPowerSupplyFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPInsightPowerSupplyCheckAgent));

        private const string POWER_OVERALL = ".1.3.6.1.4.1.232.6.2.9.1.0";
        private const string FAULT_TOLERANT_OVERALL = ".1.3.6.1.4.1.232.6.2.9.2.0";
        private const string POWER_TABLE = ".1.3.6.1.4.1.232.6.2.9.3";

        private const int POWER_BAY = 2;
        private const int SPARE_NR = 16;
        private const int CAP_USED = 7;
        private const int CAP_MAX = 8;
        private const int POWER_CON = 4;

        private const int POWER_PRESENT = 3;
        private const int POWER_STAT = 5;

        /// <summary>
        /// Set only after a full table read completes; because the instance outlives a single call,
        /// a later local probe failure then reports temporary unavailability instead of running the
        /// requirements check.
        /// </summary>
        bool snmpSuccessfull = false;

        /// <summary>
        /// Mutates and returns the caller's Result; both phases catch every exception and turn it
        /// into a Failure value instead of letting it escape.
        /// </summary>
        public Result getHPInsightPowerSupplyInfo(string ip, string community, Result result)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine("HP Insight Power Supply Overview");
            sb.AppendLine("--------------------------------------------------");

            SNMP snmp = new SNMP(2);
            snmp.Timeout = 25000;

            System.Net.IPAddress addr = null;

            try
            {
                //create new value list for overall values for our measurement charts
                if (result.MeasurementValues == null)
                {
                    // Created only when absent, so measurements the caller already attached are
                    // kept and capacity values are added to them.
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.None);
                }

                //check for systemip
                addr = QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName(ip);

                //get snmp state
                var snmpState = snmp.getSNMPValueRAW(addr, ".1.3.6.1.4.1.232.11.2.10.1.0", community);

                //if this equals null, then snmpagents are running on local machine but there are no subagents anymore. guides to the support area in our kb
                try
                {
                    // Acts as a probe only: when the raw value is null, ToString throws here and
                    // control moves to the diagnostic branch; the OctetString itself is discarded.
                    OctetString ocSnmp = new OctetString(snmpState.ToString());
                }catch(Exception ex)
                {
                    log4.Error("HP PS funcs, init", ex);

                    // The requirements check runs only for the literal loopback address and only
                    // before any run has succeeded; remote hosts and previously working local
                    // hosts get the unavailable message instead.
                    if (!snmpSuccessfull && ip == "127.0.0.1")
                    {
                        ManagementRequirementResult snmpMgmt = snmp.isSNMPForManagementSoftwareValid("HP");

                        // Each missing requirement adds its own Yes flag, so several flags can
                        // appear together under snmpReqErr.
                        if (snmpMgmt.RequirementFailed)
                        {
                            sb.AppendLine(snmpMgmt.Reason.ToString());
                            ResultValue resVal = new ResultValue(ResultState.Failure);

                            if (snmpMgmt.CommunityError)
                                resVal.addValue("comMiss", "Yes");

                            if (snmpMgmt.IpConfigMissing)
                                resVal.addValue("ipMiss", "Yes");

                            if (snmpMgmt.SnmpAgentMissing)
                                resVal.addValue("agentMiss", "Yes");

                            if (snmpMgmt.SvcMissing)
                                resVal.addValue("svMiss", "Yes");

                            result.addValue("snmpReqErr", resVal);

                        }
                        else
                        {
                            sb.AppendLine("Could not read Global status. Are the HP Insight SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.example/support/customer.pl?Action=CustomerFAQZoom;ItemID=34");
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.Failure));
                        }
                    }
                    else
                    {
                        sb.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                        result.addValue("unknSnmpErr", new ResultValue(ResultState.Failure));
                    }

                    // Set on every branch of this catch so the table phase below is skipped.
                    result.State = ResultState.Failure;

                }
            }
            catch (Exception genErr) {
                log4.Error("HP Insight PS, funcs, init", genErr);
                sb.AppendLine("An unknown error occured during the initialisation of our HP PS Health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
                result.State = ResultState.Failure;
            }

            // The table phase runs only while the state is still Success; either catch above sets
            // Failure and skips it, leaving just the setup messages in the report.
            if (result.State == ResultState.Success) {

                try
                {
                    // The reply is parsed as an integer and cast without a range check; for
                    // example 99 becomes CommonStatus value 99, prints as 99 and, not being OK,
                    // fails the result. A non-numeric reply throws and lands in the catch at the
                    // end.
                    CommonStatus overall = (CommonStatus)(int.Parse(snmp.getSNMPValue(addr, POWER_OVERALL, community)));
                    ResultValue overallVal = null;

                    //check common overall state
                    if (overall != CommonStatus.OK)
                    {
                        result.State = ResultState.Failure;
                        sb.AppendLine("--ERROR: Overall Power state is " + overall.ToString());
                        overallVal = new ResultValue(ResultState.Failure);
                    }
                    else
                    {
                        sb.AppendLine("--OK: Overall Power state is " + overall.ToString());
                        overallVal = new ResultValue(ResultState.Success);
                    }
                    
                    overallVal.addValue("stateStr", overall.ToString());
                    result.addValue("overallInf", overallVal);

                    //snmptable
                    Lextm.SharpSnmpLib.Variable[,] psTable = snmp.getSnmpTableViaWalk(addr, POWER_TABLE, community,2,18);

                    // Rows are supplies; within a row, column 1 holds the location, 2 presence, 3
                    // common status, 4 power status, 6 used and 7 maximum capacity, as read below.
                    int psLen = psTable.GetLength(0);

                    sb.AppendLine();
                    sb.AppendLine("Power Supply Overview");
                    sb.AppendLine("--------------------------------------------------");

                    bool psPresentFound = false;

                    List<ResultValue> overallPs = new List<ResultValue>();

                    int okPs = 0;

                    log4.Debug("Power Supply Length:" + psLen.ToString());

                    for (int i = 0; i < psLen; i++)
                    {

                        //check if present
                        int present = int.Parse(psTable[i, 2].Data.ToString());
                        String location = psTable[i,1].Data.ToString();

                        // Rows with any other presence code are skipped entirely: no report line,
                        // measurement or psInfo item.
                        if (present == 3)
                        {
                            psPresentFound = true;

                            PowerSupplyStatus powerState = (PowerSupplyStatus)int.Parse(psTable[i, 4].Data.ToString());
                            CommonStatus commonState = (CommonStatus)int.Parse(psTable[i, 3].Data.ToString());
                            int cap_used = int.Parse(psTable[i, 6].Data.ToString());
                            int cap_max = int.Parse(psTable[i, 7].Data.ToString());

                            ResultValue psVal = new ResultValue(ResultState.Undefined);

                            // Records whether either status check failed, so this supply is left
                            // out of the okPs count.
                            bool skipOk = false;

                            //check state of ps
                            if (powerState != PowerSupplyStatus.NO_ERROR)
                            {
                                result.State = ResultState.Failure;
                                sb.AppendLine("----ERROR: PS " + location.ToString() + " power state is " + powerState.ToString());
                                psVal.addValue("powState", ResultState.Failure);
                                skipOk = true;
                            }
                            else
                            {

                                sb.AppendLine("----OK: PS " + location.ToString() +" power state is " + powerState.ToString());
                                psVal.addValue("powState", ResultState.Success);
                            }

                            psVal.addValue("powStateStr", powerState.ToString());

                            //check Common State
                            if (commonState != CommonStatus.OK)
                            {
                                result.State = ResultState.Failure;

                                skipOk = true;

                                // Unlike the power-state line, this one prints the row index i
                                // before the location.
                                sb.AppendLine("----ERROR: PS " + i.ToString() + "," + location.ToString() + " state is " + commonState.ToString());
                                psVal.addValue("nState", ResultState.Failure);
                            }
                            else
                            {
                                sb.AppendLine("----OK: PS " + i.ToString() + "," + location.ToString() + " state is " + commonState.ToString());
                                psVal.addValue("nState", ResultState.Success);
                            }

                            // Charted under the location name with the used capacity only; the
                            // maximum goes only into the item values.
                            result.MeasurementValues.setValue("PS " + location.ToString(), cap_used);

                            if (skipOk == false)
                            {
                                okPs = okPs + 1;
                            }

                            psVal.addValue("nStateStr", commonState.ToString());
                            psVal.addValue("capUsed", cap_used);
                            psVal.addValue("capMax", cap_max);
                            psVal.addValue("loc", location);

                            overallPs.Add(psVal);

                        }
                    }

                    if (!psPresentFound)
                    {
                        result.State = ResultState.Failure;
                        result.addValue("noPS", new ResultValue(ResultState.Failure));
                        sb.AppendLine("--ERROR: no present power supply found!");
                    }
                    else
                    {
                        ResultValue psOVVal = null;

                        // For example, three present supplies with one reporting FAN_FAILURE give
                        // okPs 2 against a count of 3, so psInfo and the whole result become
                        // Failure with succCnt 2.
                        if (okPs != overallPs.Count)
                        {
                            result.State = ResultState.Failure;
                            psOVVal = new ResultValue(ResultState.Failure);
                        }
                        else
                        {
                            psOVVal = new ResultValue(ResultState.Success);
                        }

                        psOVVal.addValue("succCnt", okPs);

                        // Each per-supply value is passed to addValue under the same key items,
                        // one call per supply.
                        overallPs.ForEach(item => psOVVal.addValue("items" ,item));

                        result.addValue("psInfo", psOVVal);
                    }


                    // Reached only if no step above threw.
                    snmpSuccessfull = true;


                }catch(Exception exErrex)
                {
                    // Any parse or SNMP error in this phase ends up here, after whatever rows were
                    // already added to the report and result.
                    log4.Error("HP PS Health, funcs, exec", exErrex);
                    sb.AppendLine("An unknown error occured during the execution of our HP PS Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Failure));
                    result.State = ResultState.Failure;
                }
               
            }
            
            //console output
            result.Message = sb.ToString();

            // Message is assigned just before this on every path, including both failure phases.
            return result;
        }
    }
}
