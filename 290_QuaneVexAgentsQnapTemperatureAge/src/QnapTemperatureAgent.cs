/*
 * Runs a temperature check on a QNAP device over SNMP. QnapTemperatureAgent.execute reads the IP,
 * the two temperature limits and an optional community string, then passes them with its Result to
 * QnapTempFuncs.getQnapTempInfo. That method runs three checks in order: ping, SNMP access, then
 * temperatures. Each check runs only while the result state is still Ok. Readings above a limit,
 * failed checks and exceptions all set the state to UnknownDefined, and a text report built along
 * the way becomes the result message.
 */
using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.QnapTemperatureAgent
{
    [Agent("QnapTemperatureAgent", "E67BFB90-040F-4655-8307-962780B4F7E9", true, Author = "Jordan Sample", Version = "1.0", CreateDate = "21.03.2011", Category = "Network")]
    public class QnapTemperatureAgent : GenericAgent
    {
        /// <summary>
        /// Used only in execute's outer catch; exceptions inside getQnapTempInfo are logged by its
        /// own logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(QnapTemperatureAgent));
        private QnapTempFuncs funcs = new QnapTempFuncs();

        #region Local OIDs

        private const string MODEL_NAME = ".1.3.6.1.4.1.24681.1.2.12.0";
        private const string CPU_TEMP = ".1.3.6.1.4.1.24681.1.2.5.0";
        private const string SYSTEM_TEMP = ".1.3.6.1.4.1.24681.1.2.6.0";
        private const string HDD_TEMP = ".1.3.6.1.4.1.24681.1.2.11.1.3";
        private const string NUMBER_HDDS = ".1.3.6.1.4.1.24681.1.2.10.0";
        private const string HDD_DESCRIPTION = ".1.3.6.1.4.1.24681.1.2.11.1.2";
        private const string HDD_STATUS = ".1.3.6.1.4.1.24681.1.2.11.1.4";

        #endregion

        public override Result execute()
        {
            // The result is named "main" and carries the agent's Guid. The same object is handed
            // to getQnapTempInfo, which fills it in and returns it.
            Result result = new Result("main", 100, Guid);
            // Returning here skips the "summary" value that every other path adds at the end.
            if (no_arguments())
            {
                result.State = ResultState.FatalError;
                return result;
            }
            try
            {
                /*Pflichtvariablen*/
                string ip = Parameter["ip"];

                /*Optionale Variablen, mit Standartwert*/
                int maxTemp = 40;
                int maxHDDTemp = 52;
                string community = "public";

                // A numeric parameter overrides the defaults above; any other value keeps them.
                if (!int.TryParse(Parameter["hardwareTemp"], out maxTemp))
                    maxTemp = 40;
                if (!int.TryParse(Parameter["maxHDDTemp"], out maxHDDTemp))
                    maxHDDTemp = 52;
                try
                {
                    // Any exception while reading the community parameter is swallowed, so the
                    // default "public" stays in use.
                    if (!isParameterEmpty("community")) community = Parameter["community"];
                }catch(Exception ex){}

                // The int limits widen to double for the comparisons inside getQnapTempInfo.
                result = funcs.getQnapTempInfo(ip, community, maxTemp, maxHDDTemp, result);
            }
            catch (Exception ex)
            {
                // This catch covers exceptions that escape getQnapTempInfo, such as a missing "ip"
                // key. The message is set directly here because the report builder lives inside
                // the funcs object.
                log4.Error("Qnap Temperature main", ex);
                result.State = ResultState.UnknownDefined;
                result.Message = "An unknown error occured during the initalisation QNAP temperature check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.UnknownDefined));
            }

            // Added on every path that reaches here, including the catch, so "summary" always
            // mirrors the final state.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        #region Helper Methods
        /// <summary>
        /// Returns true if any of hardwareTemp, maxHDDTemp or ip is empty. Because both limits
        /// count as mandatory, execute's defaults of 40 and 52 only apply when a limit is present
        /// but not numeric, e.g. "abc".
        /// </summary>
        public bool no_arguments() // überprüft die Pflichtvariablen
        {
            if (isParameterEmpty("hardwareTemp") || isParameterEmpty("maxHDDTemp") || isParameterEmpty("ip"))
            {
                return true;
            }
            return false;
        }
        #endregion

    }

    public class QnapTempFuncs
    {
        /// <summary>
        /// Logs under the agent class's logger name, so entries from both classes appear under one
        /// logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(QnapTemperatureAgent));

        #region local OIDs

        private const string MODEL_NAME = ".1.3.6.1.4.1.24681.1.2.12.0";
        private const string CPU_TEMP = ".1.3.6.1.4.1.24681.1.2.5.0";
        private const string SYSTEM_TEMP = ".1.3.6.1.4.1.24681.1.2.6.0";
        /// <summary>
        /// Root of the disk table walked in the temperature check. The three column constants below
        /// are 1-based column numbers within its rows, read as index minus one.
        /// </summary>
        private const string HDD_TABLE = ".1.3.6.1.4.1.24681.1.2.11";
        private const int HDD_DESC = 2;
        private const int HDD_STATUS = 4;
        private const int HDD_TEMP = 3;   
        #endregion

        /// <summary>
        /// Appends to result and returns the same object. The caller's result must still be Ok on
        /// entry, because every check is gated on result.State == Ok.
        /// </summary>
        public Result getQnapTempInfo(string ip, string community, double maxTemp, double maxHDDTemp, Result result)
        {
            StringBuilder sBuilder = new StringBuilder();
            sBuilder.AppendLine("QNAP Temperature Overview");
            sBuilder.AppendLine("--------------------------------------------");

            SNMP snmp = new SNMP(2);
            snmp.Timeout = 25000; //diese Agent ist manchmal langsam beim SNMP einächst

            // Stays null if host resolution throws. In that case the catch sets UnknownDefined,
            // the temperature block is skipped, and the null is never passed to getSNMPValue.
            System.Net.IPAddress ipAddress = null;

            try { 
                // Created before the checks so that later setValue calls have a Celsius container,
                // even if a check fails.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Celsius);
                ipAddress = SNMP.getIPFromHostName(ip);
                //1. Check: Pings
                if (!snmp.isDeviceOnline(ipAddress))
                {
                    // A single failed ping gets one retry after 10 seconds. The device counts as
                    // offline only after two failures, and then the SNMP step is skipped.
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ipAddress))
                    {
                        sBuilder.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.UnknownDefined));
                        result.State = ResultState.UnknownDefined;
                    }
                }

                //2. Check: SNMP Zugriff
                if (result.State == ResultState.Ok)
                {
                    // Takes the host string rather than the resolved address. It is also retried
                    // once after a 10 second pause.
                    if (!snmp.isPossible(ip, community))
                    {
                        System.Threading.Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community))
                        {
                            sBuilder.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.UnknownDefined));
                            result.State = ResultState.UnknownDefined;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Qnap Temperature funcs, init", ex);
                result.State = ResultState.UnknownDefined;
                sBuilder.AppendLine("An unknown error occured during the initalisation of our QNAP temperature check!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.UnknownDefined));
            }

            //3. Check: Temperaturen
            if (result.State == ResultState.Ok)
            {
                try { 
                    //Hardware - Temp
                    string rawCpu = snmp.getSNMPValue(ipAddress, CPU_TEMP, community);
                    string rawSys = snmp.getSNMPValue(ipAddress, SYSTEM_TEMP, community);

                    // A return of -1 marks a reading that could not be parsed; the branches below
                    // then record the state Unknown without comparing.
                    int cpu = getTempFromRawString(rawCpu);
                    int sys = getTempFromRawString(rawSys);

                    // Recorded before the limit checks, so an unparsed reading is stored as -1.
                    result.MeasurementValues.setValue("CPU Temp", cpu, maxTemp);
                    result.MeasurementValues.setValue("System Temp", sys, maxTemp);

                    ResultValue hardInfos = new ResultValue(ResultState.Unknown); //Main Structure for Hardware Temps
                    bool isError = false;

                    if (cpu != -1)
                    {
                        // The comparison is strict: with maxTemp 40, a reading of 40 is OK and 41
                        // is an error.
                        if (cpu > maxTemp)
                        {
                            sBuilder.AppendLine("--ERROR: CPU Temp is " + cpu + " C");
                            result.State = ResultState.UnknownDefined;
                            hardInfos.addValue("cpuState", ResultState.UnknownDefined);
                            isError = true;
                        }
                        else
                        {
                            sBuilder.AppendLine("--OK: CPU Temp is " + cpu + " C");
                            hardInfos.addValue("cpuState", ResultState.Ok);
                        }
                        // Stores the numeric reading next to the state, and only when it parsed.
                        hardInfos.addValue("cpuStateStr", cpu);
                    }else
                    {
                        hardInfos.addValue("cpuState", ResultState.Unknown);
                    }

                    if (sys != -1)
                    {
                        if (sys > maxTemp)
                        {
                            sBuilder.AppendLine("--ERROR: System Temp is " + sys + " C");
                            result.State = ResultState.UnknownDefined;
                            hardInfos.addValue("sysState", ResultState.UnknownDefined);
                            isError = true;
                        }
                        else
                        {
                            sBuilder.AppendLine("--OK: System Temp is " + sys + " C");
                            hardInfos.addValue("sysState", ResultState.Ok);
                        }
                        hardInfos.addValue("sysStateStr", sys);
                    }else
                    {
                        hardInfos.addValue("sysState", ResultState.Unknown);
                    }

                    // The summary is UnknownDefined if either reading exceeded the limit; Unknown
                    // readings do not count as errors.
                    if (isError)
                    {
                        hardInfos.addValue("summaryState", ResultState.UnknownDefined);
                    }else
                    {
                        hardInfos.addValue("summaryState", ResultState.Ok);
                    }

                    result.addValue("envInfo", hardInfos);

                    //HDD Temperaturen (Nur wenn es dort welche gibt)
                    Variable[,] hddVals = snmp.getSnmpTableViaWalk(ipAddress, HDD_TABLE, community, 1, 7);

                    // With zero rows, no HDD section is written and no "hddInfo" value is added.
                    int itemCnt = hddVals.GetLength(0);
                    if (itemCnt > 0)
                    {
                        sBuilder.AppendLine();
                        sBuilder.AppendLine("HDD Temperatures");
                        sBuilder.AppendLine("---------------------------------");

                        List<ResultValue> hddResultValues = new List<ResultValue>();
                        int succCnt = 0;

                        for (int i = 0; i < itemCnt; i++)
                        {
                            try
                            {
                                string name = hddVals[i, HDD_DESC - 1].Data.ToString();
                                // A non-numeric status makes int.Parse throw. The empty catch
                                // below then drops that disk from the report and from the counts.
                                int status = int.Parse(hddVals[i, HDD_STATUS - 1].Data.ToString());
                                if (status.Equals(-5)) continue; //Wenn der HDD-Status "empty" => Keine Überwachung
                                string sTemp = hddVals[i, HDD_TEMP - 1].Data.ToString();
                                int temp = getTempFromRawString(sTemp);

                                ResultValue hddVal = null;
                                // Same strict comparison as for the CPU: with maxHDDTemp 52, a
                                // disk at 52 passes and one at 53 fails.
                                if (temp > maxHDDTemp)
                                {
                                    hddVal = new ResultValue(ResultState.UnknownDefined);
                                    result.State = ResultState.UnknownDefined;
                                    sBuilder.AppendLine("--ERROR: HDD " + name + " temp is " + temp + "C");
                                }
                                else
                                {
                                    sBuilder.AppendLine("--OK: HDD " + name + " temp is " + temp + "C");
                                    hddVal = new ResultValue(ResultState.Ok);
                                    succCnt++;
                                }
                                // Written for every disk kept in the list, whether it passed or
                                // failed.
                                result.MeasurementValues.setValue("HDD " + name, temp, maxHDDTemp);

                                hddVal.addValue("name", name);
                                hddVal.addValue("temp", temp);
                                hddResultValues.Add(hddVal);
                            }catch(Exception ex) { }
                        }

                        ResultValue tempOVVal = null;
                        // The count check works because succCnt counts only disks that passed,
                        // while the list also holds failed ones. For example, 4 disks with one
                        // over the limit gives succCnt 3 against a count of 4, so the result is
                        // UnknownDefined.
                        if(succCnt != hddResultValues.Count)
                        {
                            result.State = ResultState.UnknownDefined;
                            tempOVVal = new ResultValue(ResultState.UnknownDefined);
                        }else
                        {
                            tempOVVal = new ResultValue(ResultState.Ok);
                        }
                        tempOVVal.addValue("succCnt", succCnt);
                        // Every disk value is added under the same key "items", after "succCnt".
                        hddResultValues.ForEach((ResultValue item) => { tempOVVal.addValue("items", item); });

                        result.addValue("hddInfo", tempOVVal);
                    }
                }catch(Exception ex)
                {
                    // Any exception in the temperature phase lands here. Values added before the
                    // throw remain on the result.
                    log4.Error("Qnap Temperature funcs, exec", ex);
                    result.State = ResultState.UnknownDefined;
                    sBuilder.AppendLine("An unknown error occured during the execution of our QNAP temperature check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.UnknownDefined));
                }
            }

            // Replaces any earlier message with the full report, including error lines appended in
            // the catch blocks.
            result.Message = sBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Cuts the string at the first "C", then at the first "?", trims it and parses an int. For
        /// example, "38 C" becomes "38" and then 38, while "abc" or an empty string gives -1. A
        /// null input throws at Contains, and the caller's catch handles that.
        /// </summary>
        private int getTempFromRawString(string rawTemp)
        {
            int temp = -1;

            if (rawTemp.Contains("C")) rawTemp = rawTemp.Substring(0, rawTemp.IndexOf("C")).Trim();
            if (rawTemp.Contains("?")) rawTemp = rawTemp.Substring(0, rawTemp.IndexOf("?")).Trim(); //kommt irgendwie manchmal vor => FRAGEZEICHEN Problem

            // A failed TryParse sets temp to 0, so -1 is restored to keep the "no reading" marker
            // the callers check for.
            if (!int.TryParse(rawTemp, out temp)) temp = -1; //Fallback

            return temp;
        }
    }
}
