/*
 * Reads temperature sensors from a server over SNMP and folds them into a Result: each sensor's
 * state and readings become a nested value, and the overall state and a text report are set. When
 * no IP is given, the local host is used, and one overall-status value is read first to check that
 * SNMP works. If that probe fails, the code either diagnoses the missing requirements or reports a
 * temporary outage, and the result is marked Bad. The sensor table is read only while the result
 * state is still OK, so any earlier failure skips it. The snmpSuccessfull field carries over
 * between calls on the same instance.
 */
using System;
using System.Net;
using System.Text;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using Lextm.SharpSnmpLib;
using System.Collections.Generic;



namespace QuaneVex.Agents.FujitsuSiemensTemperatureAgent
{
    public class FujitsuTemperatureFuncs
    {
        private const string OVERALL_STATUS = ".1.3.6.1.4.1.231.2.10.2.11.2.1.0";
        private const string _TEMP_TABLE = ".1.3.6.1.4.1.231.2.10.2.2.10.5.1";

        /// <summary>
        /// These are 1-based column numbers in the temperature table, and each use subtracts 1 to
        /// get the zero-based array index. For example, the status column 5 is read from index 4 of
        /// each row.
        /// </summary>
        private const int _TEMPERATUR_STATUS = 5;
        private const int _TEMPERATURE_VALUE = 6;
        private const int _TEMPERATURE_DESC = 3;
        private const int _TEMP_WRN_THRESH = 7;
        private const int _TEMP_CRIT_THRESH = 8;

        private const string TEMPERATURE_OUTPUT = "(Status {2}) {0} : {1}C";
        private const string TEMPERATURE_THRESH = "(Temperature too high/low) {0} : Current {1}C , Lower Thresh : {2}C , Upper Thresh : {3}C";

        private const string TEMPERATURE_COUNT = ".1.3.6.1.4.1.231.2.10.2.2.5.10.3.1.6.0";

        /// <summary>
        /// This flag stays false until one call reads the table and reaches the end of the success
        /// path. After that, a failed localhost probe on the same instance is reported as temporary
        /// unavailability instead of running the requirement diagnosis.
        /// </summary>
        private bool snmpSuccessfull;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(FujitsuSiemensTemperatureAgent));

        public Result getFujitsuTemperatureInformation(String ip, String community, Result result)
        {
            StringBuilder output = new StringBuilder();
            output.AppendLine("Fujitsu Power Supply Staus Overview");
            output.AppendLine("---------------------------------------------------------");

            IPAddress addr = null;
            SNMP snmp = null;
            try
            {
                snmp = new SNMP(2);
                snmp.Timeout = 15000;

                // The measurement values are replaced on every call, so sensor readings from an
                // earlier run do not carry over.
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.none);
                bool isLocalhost = false;
                // A null or empty IP means the local machine, and only that case gets the probe
                // below.
                if (string.IsNullOrEmpty(ip))
                {
                    ip = "127.0.0.1";
                    isLocalhost = true;
                }
                addr = SNMP.getIPFromHostName(ip);

                // The probe's return value is ignored. It is made only so that an exception marks
                // SNMP as not usable before the table read is tried.
                if (isLocalhost)
                {
                    //Test if suitable, then getSNMPValue throws exception
                    try
                    {
                        snmp.getSNMPValue(addr, OVERALL_STATUS, community);
                    }
                    catch (Exception e)
                    {
                        log4.Error("Fujitsu Temp funcs, check  init", e);

                        if (!snmpSuccessfull)
                        {
                            // The diagnosis turns each failed requirement into a "Yes" entry on a
                            // single Bad value, so several flags can show at once, for example
                            // both comMiss and svMiss.
                            ManagementRequirementResult check = snmp.isSNMPForManagementSoftwareValid("FUJITSU ServerView");
                            if (check.RequirementFailed)
                            {
                                output.AppendLine(check.Reason.ToString());
                                ResultValue temp = new ResultValue(ResultState.Bad);

                                if (check.CommunityError)
                                {
                                    temp.addValue("comMiss", "Yes");
                                }

                                if (check.IpConfigMissing)
                                {
                                    temp.addValue("ipMiss", "Yes");
                                }

                                if (check.SnmpAgentMissing)
                                {
                                    temp.addValue("agentMiss", "Yes");
                                }

                                if (check.SvcMissing)
                                {
                                    temp.addValue("svMiss", "Yes");
                                }

                                result.addValue("snmpReqErr", temp);
                            }
                            else
                            {
                                output.AppendLine("Could not read Global status. Are the ServerView SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.vendor.example/support/customer.pl?Action=CustomerFAQZoom;ItemID=34");
                                result.addValue("unknSnmpErr", new ResultValue(ResultState.Bad));
                            }
                        }
                        else
                        {
                            output.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.Bad));
                        }


                        // Setting Bad here blocks the table read, because that read only runs
                        // while the state is OK.
                        result.State = ResultState.Bad;
                    }
                }
            }
            catch (Exception e)
            {
                // This catches failures in setup, such as creating the SNMP object or resolving
                // the host name. It records unknownInitErr and skips the table read.
                log4.Error("Fujitsu Temp Health, funcs, init", e);
                output.AppendLine("An unknown error occured during the initialisation of our Fujitsu Temp check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Bad));
                result.State = ResultState.Bad;
            }

            //core functionallity
            if (result.State == ResultState.OK)
            {
                try
                {
                    // The result is indexed by row and then column, and each row is one sensor.
                    Variable[,] retVal = snmp.getSNMPTable(addr, _TEMP_TABLE, community);

                    int entryCnt = retVal.GetLength(0);
                    // An empty table counts as an error, not as a result with zero sensors.
                    if (entryCnt == 0)
                    {
                        output.AppendLine("--ERROR: No temperatures found");
                        result.addValue("noTemps", new ResultValue(ResultState.Bad));
                        result.State = ResultState.Bad;
                    }
                    else
                    {
                        List<ResultValue> values = new List<ResultValue>();

                        int succCnt = 0;
                        for (int i = 0; i < entryCnt; i++)
                        {
                            // The values are parsed as integers from their string form. A value
                            // that is not numeric makes int.Parse throw, and the catch below turns
                            // that into unknownErr.
                            string vName = retVal[i, _TEMPERATURE_DESC - 1].Data.ToString();
                            SensorState state = (SensorState)int.Parse(retVal[i, _TEMPERATUR_STATUS - 1].Data.ToString());
                            // NotAvailable sensors are skipped entirely. They are neither counted
                            // nor added to values, and they get no measurement.
                            if (state != SensorState.NotAvailable)
                            {
                                //Sensor is available
                                int currVal = int.Parse(retVal[i, _TEMPERATURE_VALUE - 1].Data.ToString());
                                int warnVal = int.Parse(retVal[i, _TEMP_WRN_THRESH - 1].Data.ToString());
                                int crit = int.Parse(retVal[i, _TEMP_CRIT_THRESH - 1].Data.ToString());

                                output.AppendLine("--Check on temp " + vName);
                                ResultValue temp = null;
                                // Only OK and Normal count as success. Every other state,
                                // including Unknown and integers outside the enum's defined
                                // values, falls to default and marks the result Bad.
                                switch (state)
                                {
                                    case SensorState.OK:
                                    case SensorState.Normal:
                                        succCnt++;
                                        output.AppendLine("----OK: State is " + state.ToString());
                                        temp = new ResultValue(ResultState.OK);
                                        break;
                                    default:
                                        output.AppendLine("----ERROR: State is " + state.ToString());
                                        result.State = ResultState.Bad;
                                        temp = new ResultValue(ResultState.Bad);
                                        break;
                                }

                                temp.addValue("stateStr", state.ToString());
                                temp.addValue("name", vName);
                                temp.addValue("currVal", currVal);
                                temp.addValue("warn", warnVal);
                                temp.addValue("crit", crit);
                                values.Add(temp);
                                // The measurement is keyed by the sensor's description text.
                                result.MeasurementValues.setValue(vName, currVal);
                            }
                        }

                        ResultValue tempOVVal = null;
                        // Here succCnt is compared only with the sensors that were available. For
                        // example, three available sensors with two OK gives 2 != 3, so the
                        // overall value is Bad. If every sensor is NotAvailable, this gives 0 ==
                        // 0, so the overall value is OK with no items.
                        if (succCnt != values.Count)
                        {
                            result.State = ResultState.Bad;
                            tempOVVal = new ResultValue(ResultState.Bad);
                        }
                        else
                        {
                            tempOVVal = new ResultValue(ResultState.OK);
                        }

                        tempOVVal.addValue("succCnt", succCnt);
                        // Each per-sensor value is added under the same "items" key.
                        values.ForEach(item =>
                        {
                            tempOVVal.addValue("items", item);
                        });
                        result.addValue("tempInfo", tempOVVal);
                        // The flag is set only after the whole table has been processed without an
                        // exception.
                        this.snmpSuccessfull = true;
                    }

                }
                catch (Exception e)
                {
                    // Errors in parsing or reading the table end up here. Sensor values added
                    // before the failure are not attached, because tempInfo is added only at the
                    // end of the success path.
                    log4.Error("Fujitsu temp Status, funcs, logic", e);
                    output.AppendLine("An unknown error occured during the execution of our Fujitsu Temp check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Bad));
                    result.State = ResultState.Bad;
                }
            }

            // The message is set on every path, so even a failed check returns the accumulated
            // report text.
            result.Message = output.ToString();
            return result;
        }
    }

    /// <summary>
    /// These members give names to the integers read from the status column, numbered 1 to 9. The
    /// raw integer is cast straight to this type.
    /// </summary>
    public enum SensorState
    {
        Unknown = 1,
        NotAvailable = 2,
        OK = 3,
        SensorFail = 4,
        Failed = 5,
        WarningTooHot = 6,
        CriticalTooHot = 7,
        Normal = 8,
        Warning = 9
    }
}
