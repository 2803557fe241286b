/*
 * Runs an SNMP health check against a firewall and records the outcome in a Result that the caller
 * supplies. getSonicWallInfo first confirms that the host answers ping and SNMP, retrying each
 * once after a ten-second pause. It then works out which of two OID sets answers a CPU query and
 * reads CPU load, RAM load and active connections from that set. Each reading is compared with its
 * limit and written three ways: as a line in a text report that becomes Result.Message, into a
 * nested summary value, and as a graph value. Result.State acts as the shared gate, so once any
 * stage sets Error, the later stages are skipped.
 */
using System;
using System.Net;
using System.Text;
using System.Linq;
using System.Net.NetworkInformation;

using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.SonicWallHealthAgent
{
    /// <summary>
    /// The instance holds no state of its own, only constants and a static logger, and each call
    /// builds its own SNMP object, so one instance can serve repeated executions.
    /// </summary>
    class SonicWallFuncs
    {
        /// <summary>
        /// This is the primary OID set, used unless the CPU probe below fails on it. Every value
        /// read is parsed as a whole number.
        /// </summary>
        private const string CPU_USAGE_PERCENT = ".1.3.6.1.4.1.8741.1.3.1.3.0";
        private const string RAM_USAGE_PERCENT = ".1.3.6.1.4.1.8741.1.3.1.4.0";
        private const string ACTIVE_CONNECTIONS = ".1.3.6.1.4.1.8741.1.3.1.2.0";
        private const string MAX_CON = ".1.3.6.1.4.1.8741.1.3.1.1.0";

        //Versions of SonicWall Firmware that are lower than v8.0.0 => ".6" OID ranges
        private const string V8_CPU_USAGE_PERCENT = ".1.3.6.1.4.1.8741.6.2.1.3.0";
        private const string V8_RAM_USAGE_PERCENT = ".1.3.6.1.4.1.8741.6.2.1.5.0";
        private const string V8_ACTIVE_CONNECTIONS = ".1.3.6.1.4.1.8741.6.2.1.8.0";
        

        /// <summary>
        /// This overload fixes the SNMP version at 1. The agent calls the six-argument form
        /// directly, with its own default of 2.
        /// </summary>
        public Result getSonicWallInfo(string ip, int maxActiveConnections, int maxLoad, string community, Result result)
        {
            //Standard SNMP Version = 1
            return getSonicWallInfo(ip, maxActiveConnections, maxLoad, community, 1, result);
        }

        /// <summary>
        /// Fills in and returns the same Result it is given. The incoming State must be Ok for any
        /// readings to be taken, because every later stage checks for State == Ok. A
        /// maxActiveConnections of -1 asks for the device's own limit, and maxLoad is one
        /// percentage applied to both CPU and RAM.
        /// </summary>
        public Result getSonicWallInfo(string ip, int maxActiveConnections, int maxLoad, string community, int snmpVers, Result result)
        {
            StringBuilder measur_build = new StringBuilder();
            measur_build.AppendLine("Sonic Wall Health Overview");
            measur_build.AppendLine("------------------------------------------");

            IPAddress ip_obj = null;
            SNMP snmpWork = new SNMP(snmpVers);
            try
            {
                // Resolves a host name or address. If this throws, the catch below marks the
                // result with unknownInitErr.
                ip_obj = SNMP.getIPFromHostName(ip);

                //ping
                if (!snmpWork.isDeviceOnline(ip_obj))
                {
                    // A failed ping is retried once after ten seconds, and only a second failure
                    // marks the device offline. The SNMP test still runs afterwards, so pingFail
                    // and snmpFail can both be reported, and the two retries together can add
                    // twenty seconds.
                    System.Threading.Thread.Sleep(10000);
                    if (!snmpWork.isDeviceOnline(ip_obj))
                    {
                        measur_build.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

                //snmp not working -> fail
                if (!snmpWork.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmpWork.isPossible( ip, community))
                    {
                        measur_build.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                // Creates the container for the graph values written at the end. The readings can
                // only be reached after this line has run, because any exception before it sets
                // Error.
                if (result.MeasurementValues == null) result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Percent);
            }
            catch (Exception x)
            {
                log4.Error("SonicWall Health, init funcs. ", x);
                measur_build.AppendLine("An unknown error occured during the initialisation of our SonicWall check");
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // A non-Ok State from the ping, SNMP or init stage suppresses all readings, and only
            // the report lines written so far become the message.
            if(result.State == ResultState.Ok)
            {
                // The CPU probe chooses the OID set. If the primary CPU value cannot be read or
                // parsed as an integer, the V8 set is tried; if that fails too, the device is
                // rejected as unsupported and no readings are taken.
                bool v8 = false;
                //Test if we got standard oid values o try the other ones (Firmware older 8.xx)
                try
                {
                    //test CPU has a parse error if it cant be parsed
                    int.Parse(snmpWork.getSNMPValue(ip_obj, CPU_USAGE_PERCENT, community));
                }
                catch (Exception)
                {
                    try
                    {
                        int.Parse(snmpWork.getSNMPValue(ip_obj, V8_CPU_USAGE_PERCENT, community));
                        v8 = true;
                    }
                    catch (Exception)
                    {
                        result.State = ResultState.Error;
                        result.addValue("noSuppVers", new ResultValue(ResultState.Error));
                        measur_build.AppendLine("--ERROR: no supported version of SonicWall found!");
                    }
                }

                if (result.State == ResultState.Ok)
                {
                    try
                    {
                        // temp collects per-check states and raw numbers and is attached as
                        // sysSum. summaryState turns false on any failed check, and succCnt counts
                        // the passing checks from 0 to 3.
                        ResultValue temp = new ResultValue(ResultState.Info);
                        bool summaryState = true;
                        int succCnt = 0;

                        //CPU-check [SW:5]

                        int cpu = 0;
                        if (!v8)
                        {
                            cpu = int.Parse(snmpWork.getSNMPValue(ip_obj, CPU_USAGE_PERCENT, community));
                        } 
                        else
                        {
                            cpu = int.Parse(snmpWork.getSNMPValue(ip_obj, V8_CPU_USAGE_PERCENT, community));
                        }
                        
                        // The limit is exclusive: with maxLoad 90, a load of 90 passes and 91
                        // fails. A failed check sets Error, but the remaining checks still run so
                        // that the report covers all three.
                        if (cpu > maxLoad)
                        {
                            result.State = ResultState.Error;
                            measur_build.AppendLine("--ERROR: CPU load is " + cpu.ToString() + " %");
                            summaryState = false;
                            temp.addValue("cpuState", ResultState.Error);
                        } else
                        {
                            measur_build.AppendLine("--OK: CPU load is " + cpu.ToString() + " %");
                            temp.addValue("cpuState", ResultState.Ok);
                            succCnt++;
                        }
                        temp.addValue("cpuStateStr", cpu);

                        //RAM-check [SW:9]
                        int ram = 0;

                        // If the read on the chosen set fails, it is retried on the primary RAM
                        // OID. A second failure reaches the outer catch, and then no sysSum or
                        // graph values are written.
                        try
                        {
                            if (!v8)
                            {
                                ram = int.Parse(snmpWork.getSNMPValue(ip_obj, RAM_USAGE_PERCENT, community));
                            }
                            else
                            {
                                ram = int.Parse(snmpWork.getSNMPValue(ip_obj, V8_RAM_USAGE_PERCENT, community));
                            }
                        }
                        catch
                        {
                            ram = int.Parse(snmpWork.getSNMPValue(ip_obj, RAM_USAGE_PERCENT, community));
                        }

                        if (ram > maxLoad)
                        {
                            result.State = ResultState.Error;
                            measur_build.AppendLine("--ERROR: RAM load is " + ram.ToString() + " %");
                            summaryState = false;
                            temp.addValue("ramState", ResultState.Error);
                        }
                        else
                        {
                            measur_build.AppendLine("--OK: RAM load is " + ram.ToString() + " %");
                            temp.addValue("ramState", ResultState.Ok);
                            succCnt++;
                        }
                        temp.addValue("ramStateStr", ram);

                        //Connections-check [SW:10]
                        int conn_act = 0;

                        // Uses the same fallback to the primary OID as the RAM reading.
                        try
                        {
                            if(!v8)
                            {
                                conn_act = int.Parse(snmpWork.getSNMPValue(ip_obj, ACTIVE_CONNECTIONS, community));
                            } else
                            {
                                conn_act = int.Parse(snmpWork.getSNMPValue(ip_obj, V8_ACTIVE_CONNECTIONS, community));
                            }
                        } catch
                        {
                            conn_act = int.Parse(snmpWork.getSNMPValue(ip_obj, ACTIVE_CONNECTIONS, community));
                        }

                        // -1 means the limit is read from the device's own maximum-connections
                        // value. The v8 OID set has no such value here, so the first OID set is
                        // tried, and if that cannot be read no connection limit is applied.
                        if (maxActiveConnections == -1) {
                            // On the primary set, a failed MAX_CON read is not caught here and
                            // ends the check through the outer catch as unknownErr. On v8,
                            // int.MaxValue makes the comparison below always pass.
                            try
                            {
                                maxActiveConnections = int.Parse(snmpWork.getSNMPValue(ip_obj, MAX_CON, community));
                            }
                            catch (Exception) when (v8)
                            {
                                maxActiveConnections = int.MaxValue;
                            }
                        }

                        // This limit is also exclusive: with a limit of 500, 500 active
                        // connections pass and 501 fail.
                        if (conn_act > maxActiveConnections)
                        {
                            measur_build.AppendLine("--ERROR: Active connections are " + conn_act.ToString() + " ( max connections are set to " + maxActiveConnections.ToString());
                            result.State = ResultState.Error;
                            summaryState = false;
                            temp.addValue("connState", ResultState.Error);
                        }
                        else
                        {
                            succCnt++;
                            temp.addValue("connState", ResultState.Ok);
                            measur_build.AppendLine("--OK: Active connections are " + conn_act.ToString() + " ( max connections are set to " + maxActiveConnections.ToString());
                        }
                        temp.addValue("connStateStr", conn_act);
                        // Records the limit actually applied, which can be the device's value or
                        // int.MaxValue rather than the parameter.
                        temp.addValue("connMax", maxActiveConnections);

            

                        if (summaryState)
                        {
                            temp.addValue("summState", ResultState.Ok);
                        }
                        else
                        {
                            temp.addValue("summState", ResultState.Error);
                        }

                        temp.addValue("succCnt", succCnt);

                        // sysSum is added only after all three readings have been taken and
                        // compared.
                        result.addValue("sysSum", temp);

                        //graph values
                        result.MeasurementValues.setValue("CPU Load", cpu);
                        result.MeasurementValues.setValue("RAM Load", ram);
                        result.MeasurementValues.setValue("Active Connections", conn_act);
                    }
                    catch (Exception x)
                    {
                        // Any unexpected failure during the readings, including a fallback read
                        // that fails, is logged and turned into Error with unknownErr. The report
                        // keeps the lines already appended.
                        log4.Error("SonicWall Health, exec funcs. ", x);
                        measur_build.AppendLine("An unknown error occured during the execution of our SonicWall check");
                        result.State = ResultState.Error;
                        result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    }
                }
            }

            // The message holds every report line appended so far, whichever stage stopped the
            // check.
            result.Message = measur_build.ToString();
            return result;
        }

        /// <summary>
        /// The logger is keyed to the agent class, so these entries share the agent's logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SonicWallHealthAgent));
    }
}
