/*
 * Reads a host's temperature sensors over SNMP and turns them into a Result with a text report,
 * per-sensor values and measurement points in degrees. The public method first makes one probe
 * get. If that get throws, the result becomes Critical, and for the local address before any
 * successful walk the SNMP setup is checked to report what is missing. The sensor table is walked
 * only while the state stays Successfull, and each row is parsed by fixed column positions and
 * graded by its condition code. The report text is written to the result's Message at the end.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.HPInsightTemperatureCheckAgent
{
    class HPInsightTempFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPInsightTemperatureCheckAgent));

        /// <summary>
        /// Set when a table walk finishes without an exception and never reset, so it outlives a
        /// single call. While it is false, a failed probe against the local address runs the setup
        /// diagnosis.
        /// </summary>
        private bool snmpSuccessfull = false;
        private const String TEMP_TABLE = ".1.3.6.1.4.1.232.6.2.6.8";
        /// <summary>
        /// Column positions are one-based, and each is reduced by one to index the zero-based
        /// second dimension of the walked table, so TEMP_LOC selects variables[i, 2].
        /// </summary>
        private const int TEMP_LOC = 3;
        private const int TEMP = 4;
        private const int THRESH = 5;
        private const int TEMP_CON = 6;

        public Result getHPInsightTempInfo(string ip, string community, int maxTemp, Result result)

        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("HP Insight Temperature Check");
            builder.AppendLine("--------------------------------------------------");

            SNMP snmp = new SNMP(2);
            snmp.Timeout = 25000;
            IPAddress ip_addr = null;

            try
            {
                // Measurement values the caller already attached are reused; a set is created, in
                // degrees, only when none exists.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Degree);
                }

                ip_addr = SNMP.getIPFromHostName(ip);
                // A failing probe get is caught here and marks the result Critical, which skips
                // the table walk. Errors from resolving the address fall to the outer catch
                // instead.
                try
                {
                    OctetString flr_cpq = new OctetString(snmp.getSNMPValueRAW(ip_addr, ".1.3.6.1.4.1.232.11.2.10.1.0", community).ToString());
                }
                catch (Exception exp)
                {
                    log4.Error("HP Temp funcs, init", exp);

                    if (!snmpSuccessfull && ip.Equals("127.0.0.1"))
                    {
                        ManagementRequirementResult usm2 = snmp.isSNMPForManagementSoftwareValid("HP");
                        if (usm2.RequirementFailed)
                        {
                            builder.AppendLine(usm2.Reason.ToString());

                            // Each failed requirement adds a Yes flag under its own key, so
                            // several flags can appear on the one Critical value stored as
                            // snmpReqErr.
                            ResultValue agentMissing = new ResultValue(ResultState.Critical);
                            if (usm2.CommunityError)
                                agentMissing.addValue("comMiss", "Yes");

                            if (usm2.IpConfigMissing)
                                agentMissing.addValue("ipMiss", "Yes");

                            if (usm2.SnmpAgentMissing)
                                agentMissing.addValue("agentMiss", "Yes");

                            if (usm2.SvcMissing)
                                agentMissing.addValue("svMiss", "Yes");

                            result.addValue("snmpReqErr", agentMissing);
                        }
                        else
                        {
                            builder.AppendLine("Could not read Global status. Are the HP Insight SNMP Agents on your system available? Is SNMP activated plus configured? " +
                                "Help : https://support.vendor.example/support/customer.pl?Action=CustomerFAQZoom;ItemID=34");

                            result.addValue("unknSnmpErr", new ResultValue(ResultState.Critical));
                        }
                    }
                    else
                    {
                        builder.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                        result.addValue("unknSnmpErr", new ResultValue(ResultState.Critical));
                    }

                    result.State = ResultState.Critical;
                }
            }
            catch (Exception exp)
            {
                log4.Error("HP Insight Temp, funcs, init", exp);
                builder.AppendLine("An unknown error occured during the initialisation of our HP Temp Health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // The walk runs only when the state still equals Successfull, so any Critical set
            // above skips it. The state on entry comes from the caller.
            if (result.State == ResultState.Successfull)
            {
                try
                {
                    global::Lextm.SharpSnmpLib.Variable[,] variables = snmp.getSnmpTableViaWalk(ip_addr, TEMP_TABLE, community, 2, 8);
                    int cnt = variables.GetLength(0);

                    var valueList = new System.Collections.Generic.List<ResultValue>();
                    var cnt_ok = 0;

                    // An empty walk counts as a failure, not as a healthy host.
                    if (cnt == 0)
                    {
                        result.State = ResultState.Critical;
                        builder.AppendLine("--ERROR: No temperatures found!");
                        result.addValue("noTemp", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        for (int i = 0; i < cnt; i++)
                        {
                            // int.Parse throws on non-numeric data, which lands in the catch below
                            // as unknownErr. A number outside the enum's defined values still
                            // casts and prints as the bare number.
                            TempLocation temp_loc = (TempLocation)int.Parse(variables[i, TEMP_LOC - 1].Data.ToString());
                            CommonStatus temp_condition = (CommonStatus)(int.Parse(variables[i, TEMP_CON - 1].Data.ToString()));
                            int temp = int.Parse(variables[i, TEMP - 1].Data.ToString());
                            int tempThresh = int.Parse(variables[i, THRESH - 1].Data.ToString());

                            ResultValue rv_temp = null;

                            // Only OK counts as healthy. UNKNOWN, DEGRADED, FAILED or any other
                            // code makes both the row and the whole result Critical.
                            if (temp_condition != CommonStatus.OK)
                            {
                                result.State = ResultState.Critical;
                                builder.AppendLine("----ERROR: Temp " + i + "," + temp_loc + " state is " + temp_condition);
                                rv_temp = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                builder.AppendLine("----OK: Temp " + i + "," + temp_loc + " state is " + temp_condition);
                                rv_temp = new ResultValue(ResultState.Successfull);
                                cnt_ok++;
                            }

                            builder.AppendLine("--------Temperature: " + temp + " C (Thresh is " + tempThresh + " )");

                            rv_temp.addValue("desc", i + "," + temp_loc);
                            rv_temp.addValue("stateStr", temp_condition.ToString());
                            rv_temp.addValue("temp", temp);
                            rv_temp.addValue("thresh", tempThresh);

                            valueList.Add(rv_temp);

                            // The key joins the location and the row index, so a CPU sensor at row
                            // 0 reading 45 becomes "CPU 0" = 45.0, and two sensors at one location
                            // stay distinct.
                            result.MeasurementValues.setValue(temp_loc + " " + i, (double)temp);
                        }

                        ResultValue rv_tempOV = null;

                        // With 3 rows of which 2 are OK, cnt_ok is 2, which differs from Count 3,
                        // so the overview is Critical. The overview stays Successfull only when
                        // every row is OK.
                        if (cnt_ok != valueList.Count)
                        {
                            result.State = ResultState.Critical;
                            rv_tempOV = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            rv_tempOV = new ResultValue(ResultState.Successfull);
                        }

                        rv_tempOV.addValue("succCnt", cnt_ok);
                        // Every row's value is added under the same items key, in table order.
                        valueList.ForEach(delegate (ResultValue item)
                        {
                            rv_tempOV.addValue("items", item);
                        });

                        result.addValue("tempInfo", rv_tempOV);
                    }

                    // Also reached when the table is empty, since only an exception skips this
                    // line.
                    snmpSuccessfull = true;

                }
                catch (Exception exp)
                {
                    // Covers walk failures and parse errors. Measurement points already set for
                    // rows before the failing one stay in the result.
                    log4.Error("HP Insight Temp Health, funcs, exec", exp);
                    builder.AppendLine("An unknown error occured during the execution of our HP Temp Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }

            result.Message = builder.ToString();
            return result;
        }
    }
}
