/*
 * Checks the temperature sensors of HP switches and routers over SNMP and reports one result with
 * an overall state, a text message and per-sensor values. execute reads the device address, an
 * optional community (default "public") and an optional temperature limit (default 42), then
 * passes them with its Result to HPRouterTempFuncs.getHPRouterTempInfo, which fills in and returns
 * that same Result. getHPRouterTempInfo checks ping and SNMP, finds which of two sensor tables the
 * device answers, and walks that table. For the second table it also walks a name table. The
 * detected table choice is kept in a field of the HPRouterTempFuncs instance, so later runs of the
 * same agent skip detection. getConfigurations offers one configuration per discovered device
 * whose description looks like HP switch hardware.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;

using log4net;
using Lextm.SharpSnmpLib;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent;
using System.Net.Sockets;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.HpRouterTempAgent
{
    [QuaneVex.DataTypes.Agents.Agent("HpRouterTempAgent", "DA92BC5D-DB2A-4ad7-AC16-185372A44C91",
        true, Author = "John Doe", Version = "1.0", CreateDate = "18.11.2010", Category = "Network")]
    public class HpRouterTempAgent : GenericAgent
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HpRouterTempAgent));

        /// <summary>
        /// One instance per agent, so the sensor method it detects on the first run is reused by
        /// every later execute call on this agent.
        /// </summary>
        HPRouterTempFuncs funcs = new HPRouterTempFuncs();

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // The funcs checks go on only while this result's state is still Ok, so the state it
            // starts with decides whether any walk happens.
            Result res = new Result("main", 100, Guid);
            // The only required setting is "ip". Without it the result goes back as ConfigError,
            // with no "summary" value.
            if (noArgs())
            {
                res.State = ResultState.ConfigError;
                return res;
            }
            try
            {
                String ip = Parameter["ip"];
                String community = "public";
                try
                {
                    // Any failure reading the setting is swallowed, so the community stays
                    // "public".
                    if(!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch (Exception)
                {
                }

                // Default limit in degrees when "temp" is empty or missing. A value such as "abc"
                // makes int.Parse throw, the catch swallows it, and 42 is kept.
                int tmpVal = 42;
                try
                {
                    if (!isParameterEmpty("temp"))
                    {
                        tmpVal = int.Parse(Parameter["temp"]);
                    }
                }
                catch (Exception)
                {
                }

                // res is passed in, changed by the funcs call and handed back. Errors thrown
                // outside that call's own try blocks, such as when the host name is resolved, land
                // in the catch below.
                res = funcs.getHPRouterTempInfo(ip, community, tmpVal, res);
            }
            catch (Exception e)
            {
                log.Error("HP Router Temp, funcs, execute", e);
                res.Message = "An unknown error occured during the initialisation of our HP Switch/Router temp check";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                res.State = ResultState.Error;
            }
            // Added on every path except the ConfigError return, so callers see the final overall
            // state under "summary".
            res.addValue("summary", new ResultValue(res.State));

            return res;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> ret = new List<AgentConfiguration>();
            try
            {
                // Matching is case-insensitive on the device data string. "ProCurve 2810" matches,
                // and so does "HP J9019B Switch", because it holds both "hp" and "switch". "HP
                // Router" alone does not match.
                foreach (KeyValuePair<string, DiscoverInfo> entry in SNMPDiscover.getDiscoverResults())
                {
                    /* check for specific HP Hardware-Strings in Device Data string
                     */
                    if (entry.Value.Data.ToLower().Contains("procurve") ||
                        (entry.Value.Data.ToLower().Contains("hp") && entry.Value.Data.ToLower().Contains("switch")))
                    {
                        AgentConfiguration conf = new AgentConfiguration(Guid, "HP Switch Temperature (" + entry.Key + ")", 30);
                        // The discovery key is used directly as the "ip" setting that execute
                        // later requires.
                        conf.addSetting("ip", entry.Key);

                        ret.Add(conf);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Any exception during discovery is swallowed, and the configurations collected before
            // it are still returned.
            return ret;
        }

        private bool noArgs()
        {
            return (isParameterEmpty("ip"));
        }
        
    }

    /// <summary>
    /// Does the SNMP work for the agent and keeps the detected sensor method in a field between
    /// calls.
    /// </summary>
    public class HPRouterTempFuncs
    {
        /// <summary>
        /// Logs under the agent's type, so its messages show up with the agent's logger.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(HpRouterTempAgent));

        private const String HP_TEMP_OID = ".1.3.6.1.4.1.11.2.14.11.1.2.6.1.4.4";
        private const String HP_TEMP_BLADE = ".1.3.6.1.4.1.11.2.3.7.11.33.1.2.1.3.1.4";

        /// <summary>
        /// Column constants below are 1-based. The code subtracts one to index the zero-based table
        /// array, so SENS_DESC 7 reads column 6.
        /// </summary>
        private const String HP_SENSOR_TABLE = ".1.3.6.1.4.1.11.2.14.11.1.2.6";
        private const int SENS_DESC = 7;
        private const int SENS_STATE = 4;
        private const int SENS_WARN_CNT = 5;
        private const int SENS_BAD_CNT = 6;

        private const String HP_TEMP_TABLE_ALT = ".1.3.6.1.2.1.99.1.1";
        private const int HP_TEMP_TYPE = 1;
        private const int HP_TEMP_VAL = 4;
        private const int HP_TEMP_STATUS = 5;

        private const String PHYSICAL_TABLE = ".1.3.6.1.2.1.47.1.1.1.1.7";
        private const int PHY_NAME = 7;

        /// <summary>
        /// Starts Unknown. Once detection returns HP_MIB or ENTITIY_MIB, nothing resets it, so a
        /// device that later changes tables keeps the old choice.
        /// </summary>
        private Temp_Method method = Temp_Method.Unknown;

        /// <summary>
        /// Runs in two phases. Phase one checks reachability and the method, and phase two walks
        /// the sensors, but only if phase one left the state Ok. Every problem sets result.State to
        /// Error and adds a named error value. The collected text always becomes result.Message.
        /// </summary>
        public Result getHPRouterTempInfo(String ip, String community, int compareTemp, Result result)
        {
            StringBuilder sb = new StringBuilder();
             sb.AppendLine("HP Switch/Router Temp Sensor Overview");
              sb.AppendLine("----------------------------------------------------");

                     SNMP snmp = new SNMP(2);
            snmp.RetryCount = 4;
            snmp.Timeout = 25000;
            // Resolved outside the try blocks, so a failure here propagates to execute's catch.
            IPAddress address = SNMP.getIPFromHostName(ip);

            /* general error handling
             */
            try
            {
                /* CHECKS !!!
                         * -> ping works
                         * -> snmp works 
                         * -> method detection
                         */
                if (!snmp.isDeviceOnline(ip))
                {
                    log.Debug("Device not online");
                    Thread.Sleep(10000);
                    // Each reachability check is tried twice with a 10 second pause. An offline
                    // device still goes on to the SNMP check, so both errors can be recorded.
                    if (!snmp.isDeviceOnline(ip))
                    {
                        sb.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                if (!snmp.isPossible(ip, community))
                {
                    log.Debug("SNMP isPossible failed1");
                    Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

                // Detection runs only when both checks passed and no method is cached yet.
                if (result.State == ResultState.Ok)
                {
                    if (method == Temp_Method.Unknown)
                    {
                        method = detectSupportedMethod(ip, community);
                    }
                    //retry sensor detection.. silently
                    if (method == Temp_Method.Unknown)
                    {
                        Thread.Sleep(10000);
                        method = detectSupportedMethod(ip, community);
                    }

                    //return with error if no sensors could be detected
                    if (method == Temp_Method.Unknown)
                    {
                        result.State = ResultState.Error;
                        result.addValue("noSensFound", new ResultValue(ResultState.Error));
                        sb.AppendLine("--ERROR: No supported sensors found!");
                    }
                }
            }
            catch (Exception e665)
            {
                log.Error("HP Router Temp, funcs, unknown init error", e665);
                sb.AppendLine("An unknown error occured during the initialisation of our HP Switch/Router sensor check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // Skipped when any earlier check set Error. The message then holds only the reasons
            // gathered so far.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    Boolean sens = false;

                    //result vars
                    List<ResultValue> results = new List<ResultValue>();
                    // Counts sensors found healthy. It is compared with the number of listed
                    // sensors at the end.
                    int res_cnt = 0;

                    //old HP MIB style status/value tables
                    if (method == Temp_Method.HP_MIB)
                    {
                        // The HP table gives states and counters, not temperatures, so
                        // measurements here are state-based.
                        result.MeasurementValues = new MeasurementValues(MeasurementUnit.State);



                        //Begin mib walk and processing
                        Variable[,] tmpTable = null;
                        try
                        {
                            tmpTable = snmp.getSNMPTable(address, HP_SENSOR_TABLE, community);
                        }
                        catch (Exception e3)
                        {
                            Thread.Sleep(10000);
                            // One retry after 10 seconds. A second failure is thrown to the outer
                            // catch as an unknown execution error.
                            tmpTable = snmp.getSNMPTable(address, HP_SENSOR_TABLE, community);
                        }

                        for (int i = 0; i < tmpTable.GetLength(0); i++)
                        {
                            //resxult vars
                            String displayName = tmpTable[i, SENS_DESC - 1].Data.ToString();
                            // Raw column values are cast to HPTempStatus without checking. A value
                            // outside 1 to 5 is neither Good nor NotPresent, so it counts as an
                            // error.
                            HPTempStatus sensorState = (HPTempStatus)int.Parse(tmpTable[i, SENS_STATE - 1].Data.ToString());
                            int wrn_cnt = int.Parse(tmpTable[i, SENS_WARN_CNT - 1].Data.ToString());
                            int bad_cnt = int.Parse(tmpTable[i, SENS_BAD_CNT - 1].Data.ToString());


                            // NotPresent rows are skipped entirely. They add no text, no value and
                            // no measurement.
                            if (sensorState != HPTempStatus.NotPresent)
                            {
                                sens = true;
                                sb.AppendLine("---Name: " + displayName);
                                ResultValue rval = null;
                                // Unknown, Bad and Warning all count as errors. Only Good is OK.
                                if (sensorState != HPTempStatus.Good)
                                {
                                    rval = new ResultValue(ResultState.Error);
                                    result.State = ResultState.Error;
                                    sb.AppendLine("-----ERROR: State is " + sensorState.ToString());
                                }
                                else
                                {
                                    rval = new ResultValue(ResultState.Ok);
                                    sb.AppendLine("-----OK: State is " + sensorState.ToString());
                                    res_cnt++;
                                }
                                rval.addValue("name", displayName);
                                rval.addValue("stateStr", sensorState.ToString());
                                results.Add(rval);

                                // The key is the display name with the suffix joined directly to
                                // it, so a sensor named "Fan" gives "Fanwarning count".
                                result.MeasurementValues.setValue(displayName + "warning count", wrn_cnt);
                                result.MeasurementValues.setValue(displayName + "error count", bad_cnt);
                            }
                        }
                    }
                    else
                    {
                        // This path reports temperatures, so measurements are in Celsius.
                        result.MeasurementValues = new MeasurementValues(MeasurementUnit.Celsius);



                        //Begin mib walk and processing
                        Variable[,] tmpTable = null;
                        try
                        {
                            tmpTable = snmp.getSNMPTable(address, HP_TEMP_TABLE_ALT, community);
                        }
                        catch (Exception e3)
                        {
                            Thread.Sleep(10000);
                            tmpTable = snmp.getSNMPTable(address, HP_TEMP_TABLE_ALT, community);
                        }
                        // Walked separately to supply sensor names. It uses the same single retry
                        // as the table above.
                        Variable[,] tmpBase = null;
                        try
                        {
                            tmpBase = snmp.getSNMPTable(address, PHYSICAL_TABLE, community);
                        }
                        catch (Exception e3)
                        {
                            Thread.Sleep(10000);
                            tmpBase = snmp.getSNMPTable(address, PHYSICAL_TABLE, community);
                        }

                        // Names are matched by row position, so row i of the sensor table takes
                        // row i of the name table. When the name table is shorter, the lookup
                        // throws, the exception is caught, and "Generic Temp" is kept.
                        for (int i = 0; i < tmpTable.GetLength(0); i++)
                        {
                            //resxult vars
                            String displayName = "Generic Temp";
                            EntityType sensorType = (EntityType)int.Parse(tmpTable[i, HP_TEMP_TYPE - 1].Data.ToString());
                            EntityOperState operState = (EntityOperState)int.Parse(tmpTable[i, HP_TEMP_STATUS - 1].Data.ToString());


                            // This keeps only Celsius rows whose oper state is OK. Non-Celsius
                            // rows such as volts or rpm are skipped.
                            if (sensorType == EntityType.Celsius && operState == EntityOperState.OK)
                            {
                                sens = true;
                                //select correct name
                                try
                                {
                                    displayName = tmpBase[i, PHY_NAME - 1].Data.ToString();
                                }
                                catch (Exception) { }


                                // The reading is parsed as an integer, so a non-integer value
                                // throws to the outer catch.
                                int value = int.Parse(tmpTable[i, HP_TEMP_VAL - 1].Data.ToString());
                                sb.AppendLine("---Name: " + displayName);
                                ResultValue rval = null;
                                //no care about positiv/negativ temps, all should be positiv and should not be above compare value
                                if (value > 9999)
                                {
                                    value = (int)Math.Round(double.Parse(value.ToString()) / 1000, 2);
                                }
                                // Only a reading strictly above the limit fails. With the default
                                // 42, a reading of 42 is OK and 43 is an error.
                                if (value > compareTemp)
                                {
                                    result.State = ResultState.Error;
                                    rval = new ResultValue(ResultState.Error);
                                    sb.AppendLine("-----ERROR: Temperature is " + value.ToString() + " C ");
                                }
                                else
                                {
                                    rval = new ResultValue(ResultState.Ok);
                                    sb.AppendLine("-----OK: Temperature is " + value.ToString() + " C");
                                    res_cnt++;
                                }
                                rval.addValue("name", displayName);
                                rval.addValue("tempInC", value);
                                results.Add(rval);

                                result.MeasurementValues.setValue(displayName, value);

                            }
                        }
                    }




                    //Finish Stuff
                    ///////////////////
                    if (!sens)
                    {
                        sb.AppendLine("---ERROR: No sensors found. We checked all documented sensor methods, but we could not find any sensor status/value");
                        result.addValue("noSensFound", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                    else
                    {
                        ResultValue sensOVVal = null;
                        //all good
                        if (res_cnt == results.Count)
                        {
                            sensOVVal = new ResultValue(ResultState.Ok);
                        }
                        else //error (should be handled prior to this in up stuff..)
                        {
                            result.State = ResultState.Error;
                            sensOVVal = new ResultValue(ResultState.Error);
                        }
                        sensOVVal.addValue("succCnt", res_cnt);
                        // Each per-sensor value is added under the same key "items", in walk
                        // order.
                        results.ForEach(item => sensOVVal.addValue("items", item));
                        result.addValue("sensInf", sensOVVal);
                    }





                }
                catch (Exception e664)
                {
                    log.Error("HP Router Temp, funcs, unknown exec error", e664);
                    sb.AppendLine("An unknown error occured during the execution of our HP Switch/Router sensor check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
            }
            // Set on every path, including early errors, so the message always explains the state.
            result.Message = sb.ToString();
            return result;
        }

        /* check what method is supported:
         * HP table or standard table 
         */
        private Temp_Method detectSupportedMethod(String ip, String community)
        {
            // Prefers the HP sensor table and falls back to the second table only if the first
            // yields nothing. It returns Unknown when neither works. Its SNMP object uses a
            // shorter 15 second timeout and leaves the retry count unchanged.
            Temp_Method ret = Temp_Method.Unknown;
                        SNMP snmp = new SNMP(2);
            snmp.Timeout = 15000;
            IPAddress address = SNMP.getIPFromHostName(ip);
            //CHECK IF HP MIBS
            ///////////////////
            try
            {
                // Each row is parsed before the method is set. If the first row's state is not an
                // integer, ret stays Unknown, the exception is logged, and the fallback table is
                // tried.
                Variable[,] tmpTable = snmp.getSNMPTable(address, HP_SENSOR_TABLE, community);
                if (tmpTable.GetLength(0) > 0)
                {
                    for (int i = 0; i < tmpTable.GetLength(0); i++)
                    {
                        //get data
                        String displayName = tmpTable[i, SENS_DESC - 1].Data.ToString();
                        int tempVal = int.Parse(tmpTable[i, SENS_STATE - 1].Data.ToString());


                        ret = Temp_Method.HP_MIB;
                        log.Debug("sens method HP MIB ");
                    }
                }
            }
            catch (Exception e64)
            {
                log.Error("HP Router Temp, detect Method 1", e64);
            }
            //CHECK IF OTHER MIB
            ///////////////////
            if (ret == Temp_Method.Unknown)
            {

                try
                {
                    Variable[,] tmpTable = snmp.getSNMPTable(address, HP_TEMP_TABLE_ALT, community);
                    // Any row at all is enough here. Sensor type and state are filtered only
                    // later, during the walk.
                    if (tmpTable.GetLength(0) > 0)
                    {
                        ret = Temp_Method.ENTITIY_MIB;
                    }
                }
                catch (Exception e64)
                {
                    log.Error("HP Router Temp, detect Method 2", e64);
                }
            }
            return ret;
        }
    }

    /// <summary>
    /// Raw values read from the HP table's state column, cast directly by number.
    /// </summary>
    public enum HPTempStatus
    {
        Unknown = 1,
        Bad = 2,
        Warning = 3,
        Good = 4,
        NotPresent = 5
    }

    /// <summary>
    /// The Unknown value doubles as "not detected yet" in the cached method field.
    /// </summary>
    public enum Temp_Method
    {
        Unknown = 1,
        HP_MIB = 2,
        ENTITIY_MIB = 3
    }

    /// <summary>
    /// Raw sensor type values from the second table. Only Celsius is acted on, and all other types
    /// are skipped.
    /// </summary>
    public enum EntityType
    {
        Other = 1,
        Unknown = 2,
        VoltsAC = 3,
        VoltsDC = 4,
        Amperes = 5,
        Watts = 6,
        Hertz = 7,
        Celsius = 8,
        PercentRH = 9,
        Rpm = 10,
        Cmm = 11,
        Truthvalue = 12
    }
    /// <summary>
    /// Only OK rows are reported. Unavailable and NotOperational rows are skipped, not flagged as
    /// errors.
    /// </summary>
    public enum EntityOperState
    {
        OK = 1,
        Unavailable = 2,
        NotOperational = 3
    }


}
