/*
 * Reads the local machine's hardware environment health over SNMP and turns it into a Result. One
 * probe read first checks that SNMP answers; then the combined temperature status, the temperature
 * sensor table, the combined battery status and the battery table are read, in that order. Each
 * reading becomes a ResultValue under a fixed key, while a StringBuilder collects a readable
 * report that ends up as the Result's Message. Any unhealthy reading sets the whole Result to
 * Critical, and nothing here sets it back. The snmpSuccessfull field persists between calls on the
 * same instance and changes how a failed probe is reported.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.DellOpenManageEnvironmentAgent
{
    /// <summary>
    /// All functions for  environmental agent
    /// </summary>
    public class DellEnvironmentFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent class, so entries from these functions appear under the
        /// agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DellOpenManageEnvironmentAgent));
        private const string BATTERY_TABLE = ".1.3.6.1.4.1.674.10892.1.600.50";

        /// <summary>
        /// Column constants are 1-based and are reduced by one when indexing the zero-based table
        /// array.
        /// </summary>
        private const int BATT_STATUS = 5;

        private const int BATT_READ = 6;
        private const int BATT_LOC = 7;

        public static readonly string TEMP_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.24.1";
        private const string TEMP_TABLE = ".1.3.6.1.4.1.674.10892.1.700.20";

        private const int TEMP_STATUS = 5;
        private const int TEMP_READ = 6;
        private const int TEMP_LOC = 8;
        private const int TEMP_DISC = 16;
        private const string BATT_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.52.1";

        /// <summary>
        /// Becomes true only after a full pass over all readings finishes without an exception, and
        /// it is never reset here. Because the agent keeps one instance of this class in a field,
        /// the flag carries over between executions. Once it is true, a failed probe is reported as
        /// a temporary outage instead of running the requirement diagnosis.
        /// </summary>
        private bool snmpSuccessfull = false;

        /// <summary>
        /// The Delloveral health check which checks the fan stuff
        /// </summary>
        /// <param name="ignoreRedundancyFailures"></param>
        /// <param name="community"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public Result getDellEnvironmentHealth(bool ignoreRedundancyFailures, string community, Result result)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Dell OpenManage Fan Overview");
            builder.AppendLine("--------------------------------------------------");
            SNMP snmpModule = new SNMP(2);
            snmpModule.Timeout = 25000;
            IPAddress localhost = null;
            // A failure while resolving the loopback address lands in the outer catch, which
            // reports an initialisation error. A failure of the probe read lands in the inner
            // catch, which diagnoses the SNMP setup.
            try
            {
                localhost = QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName("127.0.0.1");
                try
                {
                    // The measurement unit is set before the probe, so it is present even when the
                    // probe fails.
                    result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.RAW); //default values are just raw
                    #region "validate snmp validity"

                    // Only whether this read throws matters here; the same value is read again and
                    // parsed in the temperature section.
                    OctetString type = new OctetString(snmpModule.getSNMPValueRAW(localhost, TEMP_CMB, community).ToString());

                    #endregion "validate snmp validity"
                }
                catch (Exception e)
                {
                    log4.Error("Dell environment funcs, init", e);
                    // The requirement diagnosis runs only while no earlier call on this instance
                    // has completed a full successful pass.
                    if (!this.snmpSuccessfull)
                    {
                        // Each flag that the diagnosis reports becomes its own "Yes" entry under
                        // the snmpReqErr value, so a caller can tell the missing community, IP
                        // configuration, agent or service apart.
                        QuaneVex.Agent.Common.SnmpWrapper.ManagementRequirementResult mgmtResult = snmpModule.isSNMPForManagementSoftwareValid("DELL Open Manage");
                        if (mgmtResult.RequirementFailed)
                        {
                            builder.AppendLine(mgmtResult.Reason.ToString());
                            ResultValue snmpReq = new ResultValue(DataTypes.Agents.ResultState.Critical);
                            if (mgmtResult.CommunityError)
                            {
                                snmpReq.addValue("comMiss", "Yes");
                            }
                            if (mgmtResult.IpConfigMissing)
                            {
                                snmpReq.addValue("ipMiss", "Yes");
                            }
                            if (mgmtResult.SnmpAgentMissing)
                            {
                                snmpReq.addValue("agentMiss", "Yes");
                            }
                            if (mgmtResult.SvcMissing)
                            {
                                snmpReq.addValue("svMiss", "Yes");
                            }
                            result.addValue("snmpReqErr", snmpReq);
                        }
                        else
                        {
                            builder.AppendLine("Could not read environment status. Are the Dell OpenManage SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://helpdesk.example/support/solutions/articles/14000037614-snmp-dienst-einstellungen-f%C3%BCr-verschiedene-snmp-hersteller-tools");
                            result.addValue("unknSnmpErr", new ResultValue(DataTypes.Agents.ResultState.Critical));
                        }
                    }
                    else
                    {
                        // Reached only when an earlier call on this instance succeeded, so the
                        // failure is treated as transient.
                        builder.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                        result.addValue("unknSnmpErr", new ResultValue(DataTypes.Agents.ResultState.Critical));
                    }
                    result.State = DataTypes.Agents.ResultState.Critical;
                }
            }
            catch (Exception e)
            {
                log4.Error("Dell environment Health, funcs, init", e);
                builder.AppendLine("An unknown error occured during the initialisation of our Dell OpenManage Environment Health check");
                result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.Critical));
                result.State = DataTypes.Agents.ResultState.Critical;
            }
            // The readings run only while the state is still OK. Both catch blocks above set
            // Critical, so a failed probe or init skips all readings. The initial state of the
            // incoming result is whatever the caller set.
            if (result.State.Equals(DataTypes.Agents.ResultState.OK))
            {
                try
                {
                    #region "SNMP Temperature"
                    // int.Parse turns the returned text into a number, and the cast accepts any
                    // integer, even one outside DellState. Only OK (3) and Unknown (2) count as
                    // healthy: for example "4" becomes NonCritical and makes the result Critical.
                    // Text that is not a number throws and ends in the catch at the bottom.
                    DellState readTempState = (DellState)int.Parse(snmpModule.getSNMPValue(localhost, TEMP_CMB, community));
                    ResultValue tempOverallRes = null;

                    if (readTempState != DellState.OK && readTempState != DellState.Unknown)
                    {
                        tempOverallRes = new ResultValue(DataTypes.Agents.ResultState.Critical);
                        result.State = DataTypes.Agents.ResultState.Critical;
                        tempOverallRes.addValue("tempState", DataTypes.Agents.ResultState.Critical);
                        builder.AppendLine("--ERROR: Temperature status combined is " + readTempState.ToString());
                    }
                    else
                    {
                        tempOverallRes = new ResultValue(DataTypes.Agents.ResultState.OK);
                        tempOverallRes.addValue("tempState", DataTypes.Agents.ResultState.OK);
                        builder.AppendLine("--OK: Temperature status combined is " + readTempState.ToString());
                    }
                    tempOverallRes.addValue("tempStateStr", readTempState.ToString());
                    result.addValue("tempOverall", tempOverallRes);
                    #endregion "SNMP Temperature"


                    #region "SNMP Table"
                    //get some random var binds to receive all rows
                    Variable[,] snmpTable = snmpModule.getSNMPTable(localhost, TEMP_TABLE, community);
                    // Rows are the first array dimension. Columns are picked with the 1-based
                    // constants minus one, so TEMP_LOC 8 reads index 7 and TEMP_STATUS 5 reads
                    // index 4. With zero rows, both the report section and the tempVal entry are
                    // left out.
                    int countElements = snmpTable.GetLength(0);
                    if (countElements > 0)
                    {
                        builder.AppendLine("");
                        builder.AppendLine("Temperatures");
                        builder.AppendLine("--------------------------------------");
                        List<ResultValue> tempList = new List<ResultValue>();
                        int countSuccReads = 0;
                        for (int i = 0; i < countElements; i++)
                        {
                            String name = snmpTable[i, TEMP_LOC - 1].Data.ToString();
                            DellState currTemp = (DellState)int.Parse(snmpTable[i, TEMP_STATUS - 1].Data.ToString());
                            ResultValue tempVal = null;
                            builder.AppendLine("--Name: " + name);
                            // The same health rule as the combined status applies per sensor: any
                            // state other than OK or Unknown fails the row and the whole result.
                            if (currTemp != DellState.OK && currTemp != DellState.Unknown)
                            {
                                tempVal = new ResultValue(DataTypes.Agents.ResultState.Critical);
                                builder.AppendLine("----ERROR: Status is " + currTemp.ToString());
                                result.State = DataTypes.Agents.ResultState.Critical;
                            }
                            else
                            {
                                tempVal = new ResultValue(DataTypes.Agents.ResultState.OK);
                                builder.AppendLine("----OK: Status is " + currTemp.ToString());
                                countSuccReads++;
                            }
                            tempVal.addValue("name", name);
                            tempVal.addValue("tempStateStr", currTemp.ToString());
                            tempList.Add(tempVal);
                        }
                        //set the total summary for the temperature list
                        if (tempList.Count > 0)
                        {
                            ResultValue tempVal = null;
                            // The summary is OK only if every sensor was healthy. With three
                            // sensors of which two are OK, succCnt is 2 and the summary is
                            // Critical.
                            if (tempList.Count == countSuccReads)
                            {
                                tempVal = new ResultValue(DataTypes.Agents.ResultState.OK);
                            }
                            else
                            {
                                tempVal = new ResultValue(DataTypes.Agents.ResultState.Critical);
                            }
                            // Every row is added under the same key "items", so the summary holds
                            // the rows as repeated entries in table order.
                            tempList.ForEach(items => tempVal.addValue("items", items));
                            tempVal.addValue("succCnt", countSuccReads);
                            result.addValue("tempVal", tempVal);
                        }
                    }
                    #endregion "SNMP Table"

                    #region "SNMP Battery1"
                    builder.AppendLine();
                    builder.AppendLine("Battery Overall");
                    builder.AppendLine("--------------------------------------");
                    // Parsed and judged like the combined temperature status, with the same
                    // OK-or-Unknown rule.
                    DellState readBattState = (DellState)int.Parse(snmpModule.getSNMPValue(localhost, BATT_CMB, community));
                    ResultValue battOverall = null;

                    if (readBattState != DellState.OK && readBattState != DellState.Unknown)
                    {
                        battOverall = new ResultValue(DataTypes.Agents.ResultState.Critical);
                        result.State = DataTypes.Agents.ResultState.Critical;
                        battOverall.addValue("batState", DataTypes.Agents.ResultState.Critical);
                        builder.AppendLine("--ERROR: Battery status combined is " + readBattState.ToString());
                    }
                    else
                    {
                        battOverall = new ResultValue(DataTypes.Agents.ResultState.OK);
                        battOverall.addValue("batState", DataTypes.Agents.ResultState.OK);
                        builder.AppendLine("--OK: Battery status combined is " + readBattState.ToString());
                    }
                    // battOverall is added to the result only after the battery table has been
                    // read, so an exception in the table leaves it out.
                    battOverall.addValue("batStateStr", readBattState.ToString());

                    #endregion "SNMP Battery1"

                    #region "SNMP Table"
                    //get some random var binds to receive all rows
                    snmpTable = snmpModule.getSNMPTable(localhost, BATTERY_TABLE, community);
                    countElements = snmpTable.GetLength(0);
                    int succRead = 0;
                    List<ResultValue> valColls = new List<ResultValue>();
                    if (countElements > 0)
                    {
                        builder.AppendLine();
                        builder.AppendLine("Batteries");
                        builder.AppendLine("--------------------------------------");
                        for (int i = 0; i < countElements; i++)
                        {
                            // A row counts toward succRead only if both the status check and the
                            // reading check below pass.
                            bool eval = true;
                            String name = snmpTable[i, BATT_LOC - 1].Data.ToString();
                            DellState currBatt = (DellState)int.Parse(snmpTable[i, BATT_STATUS - 1].Data.ToString());
                            // The row's own ResultValue state always stays Warning; its health is
                            // carried by the batState and sensState entries added below.
                            ResultValue single = new ResultValue(DataTypes.Agents.ResultState.Warning);
                            single.addValue("name", name);
                            builder.AppendLine("--Name: " + name);
                            // Column BATT_READ, index 5, must equal presenceDetected (4). Any
                            // other value, such as 1 or 2, marks the row's sensor Critical and
                            // sets the whole result to Critical.
                            int discState = int.Parse(snmpTable[i, BATT_READ - 1].Data.ToString());
                            if (currBatt != DellState.OK && currBatt != DellState.Unknown)
                            {
                                single.addValue("batState", DataTypes.Agents.ResultState.Critical);
                                result.State = DataTypes.Agents.ResultState.Critical;
                                builder.AppendLine("----ERROR:  State is " + currBatt.ToString());
                                eval = false;
                            }
                            else
                            {
                                single.addValue("batState", DataTypes.Agents.ResultState.OK);
                                builder.AppendLine("----OK:  State is " + currBatt.ToString());
                            }
                            single.addValue("batStateStr", currBatt.ToString());
                            if (discState != (int)BattReading.presenceDetected)
                            {
                                result.State = DataTypes.Agents.ResultState.Critical;
                                builder.AppendLine("----ERROR:  Sensor state is " + currBatt.ToString());
                                single.addValue("sensState", DataTypes.Agents.ResultState.Critical);
                                eval = false;
                            }
                            else
                            {
                                builder.AppendLine("----OK:  Sensor state is " + currBatt.ToString());
                                single.addValue("sensState", DataTypes.Agents.ResultState.OK);
                            }
                            single.addValue("sensStateStr", currBatt.ToString());
                            if (eval)
                            {
                                succRead = succRead + 1;
                            }
                            valColls.Add(single);
                        }
                    }
                    //set the total summary for the battery list
                    if (valColls.Count > 0)
                    {
                        ResultValue batVals = null;
                        // The battery summary is OK only when every row passed both checks. For
                        // example, two batteries with one failing reading give succCnt 1 and a
                        // Critical summary.
                        if (valColls.Count == succRead)
                        {
                            batVals = new ResultValue(DataTypes.Agents.ResultState.OK);
                        }
                        else
                        {
                            batVals = new ResultValue(DataTypes.Agents.ResultState.Critical);
                        }
                        valColls.ForEach(items => batVals.addValue("items", items));
                        batVals.addValue("succCnt", succRead);
                        result.addValue("batVal", batVals);
                    }
                    #endregion "SNMP Table"
                    result.addValue("batOverall", battOverall);
                    // Set only after every reading completed, which switches later probe failures
                    // to the temporary-outage message.
                    this.snmpSuccessfull = true;
                }
                catch (Exception e)
                {
                    // Any SNMP or parse failure during the readings ends here. Entries added
                    // before the failure stay in the result, and the state becomes Critical.
                    log4.Error("Dell environment Health, funcs, exec", e);
                    builder.AppendLine("An unknown error occured during the execution of our Dell OpenManage Environment Health check");
                    result.addValue("unknownErr", new ResultValue(DataTypes.Agents.ResultState.Critical));
                    result.State = DataTypes.Agents.ResultState.Critical;
                }
            }

            // Every path, including both failure paths, falls through to here, so the report text
            // is always stored as the Message.
            result.Message = builder.ToString();
            return result;
        }
    }
}
