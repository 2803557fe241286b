/*
 * Runs an SNMP health check of Fujitsu power supply units and fills the caller's Result with
 * per-unit states, load measurements and a text report. The method first sets up the SNMP client
 * and, only when no ip is given, probes the overall-status value on the loopback address; a failed
 * probe is diagnosed and marks the result as an error. If the result is still ok afterwards, the
 * power supply table is walked row by row to build the per-unit values and the summary. The
 * snmpSuccessfull field persists across calls on the same instance and changes how a later probe
 * failure is reported.
 */
using log4net;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Text;
using Lextm.SharpSnmpLib;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;

namespace QuaneVex.Agents.FujitsuSiemensPowerSupplyAgent
{
    /// <summary>
    /// Getting Siemens PS information
    /// </summary>
	public class FujitsuPowerSupplyFuncs
	{
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FujitsuPowerSupplyFuncs));
        #region variables
        private const string OVERALL_STATUS = ".1.3.6.1.4.1.231.2.10.2.11.2.1.0"; 
        private const string POWER_TABLE = ".1.3.6.1.4.1.231.2.10.2.2.10.6.2";
        private const int PW_DESIGN = 3;
        private const int PW_STATUS = 5;
        private const int PW_LOAD = 6;
        #endregion

        /// <summary>
        /// Becomes true after the first completed table read and stays true; once set, a failed
        /// local probe is reported as a temporary outage instead of running the management software
        /// validation.
        /// </summary>
        private bool snmpSuccessfull = false;

        #region Methods

        /// <summary>
        /// collects information about fujitsu powersupply unit
        /// </summary>
        /// <param name="result"></param>
        /// <returns>Result value</returns>

        public Result getFujitsuPowerSupplyInformation(String ip, String community, Result result)
		{
            // Collects the human-readable report; every branch, including failures, appends to it,
            // and it is copied to result.Message just before returning.
            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.AppendLine("Fujitsu Power Supply Staus Overview");
            messageBuilder.AppendLine("---------------------------------------------------------");

            IPAddress  ipAddress = null;
            SNMP snmp = null;

            try
            {
                 snmp = new SNMP(2);
                 snmp.Timeout = 15000;
                 result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.none);
                 var isLocal = false;
                 // An empty or null ip means the local machine, and only then is the
                 // overall-status probe run; a remote ip goes straight to the table read.
                 if (String.IsNullOrEmpty(ip)){
                     ip = "127.0.0.1";
                     isLocal = true;

                 }
                 ipAddress = SNMP.getIPFromHostName(ip);

                if (isLocal)
                {
                    try
                    {
                        // The returned value is ignored; the call only shows whether SNMP answers
                        // at all, and an exception sends control to the diagnosis below.
                        snmp.getSNMPValue(ipAddress, OVERALL_STATUS, community);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Fujitsu PowerSupply funcs, check  init", ex);
                        if (!this.snmpSuccessfull)
                        {
                            // Each failed requirement adds its own "Yes" flag to a single error
                            // value, so several causes can be reported together under
                            // "snmpReqErr".
                            ManagementRequirementResult validation = snmp.isSNMPForManagementSoftwareValid("FUJITSU ServerView");
                            if (validation.RequirementFailed)
                            {
                                messageBuilder.AppendLine(validation.Reason.ToString());
                                ResultValue val = new ResultValue(DataTypes.Agents.ResultState.error);
                                if (validation.CommunityError)
                                {
                                    val.addValue("comMiss", "Yes");
                                }

                                if (validation.IpConfigMissing)
                                {
                                    val.addValue("ipMiss", "Yes");
                                }

                                if (validation.SnmpAgentMissing)
                                {
                                    val.addValue("agentMiss", "Yes");
                                }

                                if (validation.SvcMissing)
                                {
                                    val.addValue("svMiss", "Yes");
                                }
                                result.addValue("snmpReqErr", val);
                            }
                            else
                            {
                                messageBuilder.AppendLine("Could not read Global status. Are the ServerView SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.example/support/customer.pl?Action=CustomerFAQZoom;ItemID=34");
                                result.addValue("unknSnmpErr", new ResultValue(DataTypes.Agents.ResultState.error));
                            }
                        }
                        else
                        {
                            messageBuilder.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                            result.addValue("unknSnmpErr", new ResultValue(DataTypes.Agents.ResultState.error));
                        }
                        result.State = DataTypes.Agents.ResultState.error;
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("Fujitsu PowerSupply Health, funcs, init", ex);
                messageBuilder.AppendLine("An unknown error occured during the initialisation of our Fujitsu power supply check");
                result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.error));
                result.State = DataTypes.Agents.ResultState.error;
            }
            // The table is read only if no earlier step has set an error state, so a failed probe
            // or setup skips it and the method just returns the report.
            if (result.State.Equals(DataTypes.Agents.ResultState.ok))
            {
                try
                {
                    Variable[,] snmpResultTable = snmp.getSNMPTable(ipAddress, POWER_TABLE, community);
                    // The first dimension is the number of rows, one per power supply; zero rows
                    // is treated as an error, not as an empty success.
                    var cnt = snmpResultTable.GetLength(0);
                    if (cnt == 0)
                    {
                        messageBuilder.AppendLine("--ERROR: No power supplies found");
                        result.addValue("noPS", new ResultValue(DataTypes.Agents.ResultState.error));
                        result.State = DataTypes.Agents.ResultState.error;
                    }
                    else
                    {                       
                        var prescanResults = new List<ResultValue>();
                        var fails = 0;
                        for (int i = 0; i < cnt; i++)
                        {
                             // Column 2 holds the unit name; a blank name gets a fixed label so
                             // the report and the measurement key are never empty.
                             var psName = snmpResultTable[i, 2].Data.ToString();
                             if (psName.Equals(String.Empty))
                             {
                                 psName = "Unknown Power Supply";
                             }

                                // Column 4 is cast straight to the enum without range checks, so a
                                // value such as 9 prints as "9" and counts as a failure; a
                                // non-numeric value makes int.Parse throw, and the whole check
                                // ends in the generic error below.
                                PowerSupplyState state = (PowerSupplyState)int.Parse(snmpResultTable[i, 4].Data.ToString());
                                var loadInPercent = int.Parse(snmpResultTable[i, 5].Data.ToString());
                                ResultValue val = null;
                                messageBuilder.AppendLine("--Check on " + psName);
                                // Only OK and NotPresent count as healthy: a reading of 3 passes,
                                // while 5 (AcFail) appends an ERROR line and increments fails.
                                if (state.Equals(PowerSupplyState.OK) || state.Equals(PowerSupplyState.NotPresent))
                                {
                                    messageBuilder.AppendLine("-----OK: State is " + state.ToString());
                                    val = new ResultValue(DataTypes.Agents.ResultState.ok);
                                }
                                else
                                {
                                    messageBuilder.AppendLine("-----ERROR: State is " + state.ToString());
                                    val = new ResultValue(DataTypes.Agents.ResultState.error);
                                    fails++;
                                }
                                val.addValue("name", psName);
                                val.addValue("stateStr", state.ToString());
                                prescanResults.Add(val);
                                // Column 5 is the load in percent; a load of 0 is not recorded, so
                                // idle or absent units add no measurement.
                                if (loadInPercent != 0)
                                {
                                    result.MeasurementValues.setValue(psName, loadInPercent);
                                }
                        }

                        ResultValue psOVVal = null;
                        // A single failing unit is enough to mark both the summary value and the
                        // whole result as an error.
                        if (fails > 0 )
                        {
                            result.State = DataTypes.Agents.ResultState.error;
                            psOVVal = new ResultValue(DataTypes.Agents.ResultState.error);
                        }
                        else
                        {
                            psOVVal = new ResultValue(DataTypes.Agents.ResultState.ok);
                        }

                        // For example, 4 rows with 1 failure give succCnt = 3; units that are not
                        // present count as successes here.
                        psOVVal.addValue("succCnt", cnt - fails);
                        // Every per-unit value is attached to the summary under the same key
                        // "items", in table order.
                        prescanResults.ForEach(item =>
                       {
                           psOVVal.addValue("items", item);
                       });

                        result.addValue("psInfo", psOVVal);

                    }
                    // Set even when no power supplies were found, because the SNMP read itself
                    // worked.
                    this.snmpSuccessfull = true;
                }
                catch (Exception ex)
                {
                    log4.Error("Fujitsu PS Status, funcs, logic", ex);
                    messageBuilder.AppendLine("An unknown error occured during the execution of our Fujitsu power supply check");
                    result.addValue("unknownErr", new ResultValue(DataTypes.Agents.ResultState.error));
                    result.State = DataTypes.Agents.ResultState.error;
                }
            }
            // The report is written last, so it contains every line appended by whichever path
            // ran.
            result.Message = messageBuilder.ToString();
            return result;
		}


		#endregion
	}
}
