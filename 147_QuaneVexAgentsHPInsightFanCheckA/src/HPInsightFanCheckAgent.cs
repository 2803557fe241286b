/*
 * Checks fan health on an HP server over SNMP v2 and reports it as a Result. execute reads
 * optional ip and community parameters, falling back to loopback and "public", and passes them to
 * HPInsightFanFuncs.getHPInsightFanInfo. That method probes the agent, reads the overall CPU and
 * system fan states, then the thermal fan table and the fault-tolerant fan table, and fills the
 * Result with per-fan values, speed measurements and a text report. A status other than OK or
 * UNKNOWN marks the whole result Error. The helper keeps one flag across calls, which decides how
 * a failed first probe is diagnosed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using System.Net;

namespace QuaneVex.Agents.HPInsightFanCheckAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("HPInsightFanCheckAgent", "24BE370D-310E-4a65-849F-862996366486", true, Author = "Alex Sample", Version = "1.0", CreateDate = "10.05.2010", Category = "Operating System")]
    public class HPInsightFanCheckAgent : GenericAgent
    {

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HPInsightFanCheckAgent));
        /// <summary>
        /// One helper instance lives as long as this agent, so its snmpSuccessfull flag carries
        /// over from one execute call to the next.
        /// </summary>
        private HPInsightFanFuncs funcs = new HPInsightFanFuncs();        

        //-----------Implementation of the abstract class GenericAgent---------------------------------------------
        public override Result execute()
        {
            // getHPInsightFanInfo reads fans only while the state is still Ok, so nothing may
            // lower the state before that call.
            Result result = new Result("main", 100, Guid);
            try
            {
                String community = "public";
                String ip = "127.0.0.1";
                // A missing or unreadable parameter is swallowed and the default stays. Each
                // parameter has its own try, so a failure on ip does not stop community from being
                // read.
                try
                {
                    if (!this.isParameterEmpty("ip"))
                        ip = Parameter["ip"];
                }
                catch (Exception)
                { }

                try
                {
                    if (!this.isParameterEmpty("community"))
                        community = Parameter["community"];
                }
                catch (Exception)
                { }

                // The same Result instance goes in and comes back, so values added here and in the
                // helper end up on one object.
                result = this.funcs.getHPInsightFanInfo(ip, community, result);
            }
            catch (Exception e)
            {
                // This catch only sees failures that escape the helper, which already catches its
                // own errors.
                log4.Error("HP Insight Fan Health, init", e);
                result.Message = "An unknown error occured during the initialisation of our HP Insight Fan check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            // Added on every path and after all state changes, so "summary" carries the final
            // state. Moved earlier, it would keep a state that later steps could still change.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        //-----------Abstract Members------------------------------------------------------------------------------
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> reString = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // Probes the local agent by reading the overall system fan OID with the wrapper's
                // default community. The value is never inspected; only whether the call throws
                // matters. On an exception the list comes back empty and the check is not offered;
                // otherwise exactly one configuration is returned.
                SNMP snmp = new SNMP(2);
                IPAddress IPadressIP = SNMP.getIPFromHostName("127.0.0.1");
                string cimomVersion = snmp.getSNMPValue(IPadressIP, ".1.3.6.1.4.1.232.6.2.6.4.0");
                QuaneVex.Agent.AgentConfiguration agentC = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "HP Insight Fan", 5);
                reString.Add(agentC);
            }
            catch (Exception e)
            {
                log4.Error("HPInsightFanCheckAgent isInstallable" + e);
            }
            return reString;
        }
    }

    //-----------HPInsightFanFuncs---------------------------------------------------------------------------------
    class HPInsightFanFuncs
    {
        /// <summary>
        /// Logs under the agent's type, so helper messages appear under the same logger as the
        /// agent.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HPInsightFanCheckAgent));
        //-------Members-------------------------------------------------------------
        Boolean snmpSuccessfull = false;
        //------HP Insight Fan MIB OIDs
        private const string SYSTEM_FAN_OVERALL = ".1.3.6.1.4.1.232.6.2.6.4.0";
        private const string CPU_FAN_OVERALL = ".1.3.6.1.4.1.232.6.2.6.5.0";
        private const string FAN_THERMAL_TABLE = ".1.3.6.1.4.1.232.6.2.6.6";
        /// <summary>
        /// Table column numbers are 1-based and are turned into array indices by subtracting 1. For
        /// example, location column 6 reads table[i, 5].
        /// </summary>
        private const Int32 FAN_THERM_LOC = 6;
        private const Int32 FAN_THERM_STATUS = 5;
        private const Int32 FAN_THERM_SPEED = 7;
        private const string FAN_TABLE = ".1.3.6.1.4.1.232.6.2.6.7";
        /// <summary>
        /// Columns of the fault-tolerant fan table, 1-based like the thermal ones.
        /// </summary>
        private const Int32 FAN_LOC = 3;
        private const Int32 FAN_SPEED = 6;
        private const Int32 FAN_STATE = 9;
        private const Int32 FAN_PRESENT = 4;

        //--------Public Methods----------------------------------------------------------------------------
        public Result getHPInsightFanInfo(String ip, String community, Result result)
        {
            // The report is built across every step and is only written to result.Message at the
            // end, including on error paths.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("HP Insight Fan Check");
            sb.AppendLine("--------------------------------------------------");

            //Form the SNMP-Object and set the timeout to 35 seconds
            //SNMP-Object: Takes Snmp Version as param
            SNMP snmp = new SNMP(2);
            snmp.Timeout = 35000;
            IPAddress IPadressIP = null;

            try
            {
                // Must exist before the thermal loop writes fan speeds into it.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Default);
                }
                //Convert hostname to IP adress
                IPadressIP = SNMP.getIPFromHostName(ip);

                //Test Cim-Om verion
                try
                {
                    // The value read here is discarded. Only an exception matters, and it leads to
                    // the diagnosis below.
                    OctetString cimomVersion = new OctetString(snmp.getSNMPValueRAW(IPadressIP, ".1.3.6.1.4.1.232.11.2.10.1.0", community).ToString());
                }
                catch (Exception e)
                {
                    log4.Error("HP Fan funcs, init", e);
                    if (!snmpSuccessfull && (ip == "127.0.0.1"))
                    {
                        // Each failed prerequisite becomes a "Yes" sub-value, so consumers can
                        // tell which one was missing.
                        ManagementRequirementResult mgmResult = snmp.isSNMPForManagementSoftwareValid("HP");
                        if (mgmResult.RequirementFailed)
                        {
                            sb.AppendLine(mgmResult.Reason.ToString());
                            ResultValue snmpReqVal = new ResultValue(ResultState.Error);
                            if (mgmResult.CommunityError) snmpReqVal.addValue("comMiss", "Yes");
                            if (mgmResult.IpConfigMissing) snmpReqVal.addValue("ipMiss", "Yes");
                            if (mgmResult.SnmpAgentMissing) snmpReqVal.addValue("agentMiss", "Yes");
                            if (mgmResult.SvcMissing) snmpReqVal.addValue("svMiss", "Yes");
                            result.addValue("snmpReqErr", snmpReqVal);
                        }
                        else
                        {
                            sb.AppendLine("Could not read Global status. Are the HP Insight SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.vendor.example/support/customer.pl?Action=CustomerFAQZoom;ItemID=34");
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.Error));
                        }
                    }
                    else
                    {
                        sb.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                        result.addValue("unknSnmpErr", new ResultValue(ResultState.Error));
                    }
                    // Setting Error here makes the later State test skip all fan reads.
                    result.State = ResultState.Error;
                }                
            }
            catch (Exception e)
            {
                // Also catches a failure to resolve the host name.
                log4.Error("HP Insight fan, funcs, init", e);
                sb.AppendLine("An unknown error occured during the initialisation of our HP Fan Health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // Fan data is read only when initialisation left the state Ok.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    //get System Fan status
                    CommonStatus sysStatus = (CommonStatus)Int32.Parse(snmp.getSNMPValue(IPadressIP, SYSTEM_FAN_OVERALL, community));
                    //get CPU Fan status
                    CommonStatus cpuStatus = (CommonStatus)Int32.Parse(snmp.getSNMPValue(IPadressIP, CPU_FAN_OVERALL, community));
                    // Created as Unknown. The combined verdict is kept in the "summaryState"
                    // sub-value instead.
                    ResultValue overallVal = new ResultValue(ResultState.Unknown);
                    Boolean overallFailed = false;


                    // UNKNOWN counts as healthy, so only DEGRADED, FAILED or an undefined code
                    // raise an error. A code such as 5 casts without error and prints as "5".
                    if ((cpuStatus != CommonStatus.OK) && (cpuStatus != CommonStatus.UNKNOWN))
                    {
                        result.State = ResultState.Error;
                        sb.AppendLine("--ERROR: Overall CPU Fan state is " + cpuStatus.ToString());
                        overallVal.addValue("cpuState", ResultState.Error);
                        overallFailed = true;
                    }
                    else
                    {
                        sb.AppendLine("--OK: Overall CPU Fan state is " + cpuStatus.ToString());
                        overallVal.addValue("cpuState", ResultState.Ok);
                    }
                    overallVal.addValue("cpuStateStr", cpuStatus.ToString());

                    // Same rule as for the CPU fans. The sub-value keys are "syState" and
                    // "syStateStr".
                    if ((sysStatus != CommonStatus.OK) && (sysStatus != CommonStatus.UNKNOWN))
                    {
                        result.State = ResultState.Error;
                        sb.AppendLine("--ERROR: Overall System Fan state is " + sysStatus.ToString());
                        overallVal.addValue("syState", ResultState.Error);
                        overallFailed = true;
                    }
                    else
                    {
                        sb.AppendLine("--OK: Overall System Fan state is " + sysStatus.ToString());
                        overallVal.addValue("syState", ResultState.Ok);
                    }
                    overallVal.addValue("syStateStr", sysStatus.ToString());
                    if (overallFailed)
                        overallVal.addValue("summaryState", ResultState.Error);
                    else
                        overallVal.addValue("summaryState", ResultState.Ok);
                    result.addValue("overallInf", overallVal);

                    //get Thermal Fan table
                    Variable[,] table = null;
                    try
                    {
                        // A walk is tried first. On any exception the table is fetched with
                        // getSNMPTable instead. If that also throws, the outer catch reports
                        // "unknownErr", and values already added stay on the result.
                        table = snmp.getSnmpTableViaWalk(IPadressIP, FAN_THERMAL_TABLE, community, 1, 7);                        
                    }
                    catch (Exception) {
                        table = snmp.getSNMPTable(IPadressIP, FAN_THERMAL_TABLE, community);
                    }

                    // Rows are the first dimension. An empty thermal table adds no "fanInfo" and
                    // raises no error, unlike the fault-tolerant table below.
                    Int32 count = table.GetLength(0);
                    if (count > 0)
                    {
                        sb.AppendLine();
                        sb.AppendLine("Fan Overview");
                        sb.AppendLine("--------------------------------------------------");
                        List<ResultValue> fItems = new List<ResultValue>(); 
                        Int32 succCnt = 0;
                        for (Int32 i = 0; i < count; i++)
                        {
                            String loc = table[i, FAN_THERM_LOC - 1].Data.ToString();
                            // Int32.Parse throws on a non-numeric cell. That aborts every
                            // remaining read through the outer catch.
                            Int32 speed = Int32.Parse(table[i, FAN_THERM_SPEED - 1].Data.ToString());
                            // SimpleStatus has no value 3. A cell holding 3 prints as "3" and is
                            // counted as a failure.
                            SimpleStatus state = (SimpleStatus)Int32.Parse(table[i, FAN_THERM_STATUS - 1].Data.ToString());
                            ResultValue fOverval = null;
                            if ((state != SimpleStatus.OK) && (state != SimpleStatus.UNKNOWN))
                            {
                                result.State = ResultState.Error;
                                // The label uses the zero-based row number i, not an SNMP index,
                                // so the first row reads "Fan 0,<location>".
                                sb.AppendLine("----ERROR: Fan " + i.ToString() + "," + loc + " state is " + state.ToString());
                                fOverval = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                sb.AppendLine("----OK: Fan " + i.ToString() + "," + loc + " state is " + state.ToString());
                                fOverval = new ResultValue(ResultState.Ok);
                                succCnt++;
                            }
                            fOverval.addValue("loc", i.ToString() + "," + loc);
                            fOverval.addValue("speed", speed);
                            fOverval.addValue("stateStr", state.ToString());
                            fItems.Add(fOverval);
                            sb.AppendLine();
                            // The measurement key uses only the location text, not the row number.
                            result.MeasurementValues.setValue("Fan " + loc, speed);
                        }

                        ResultValue fanOVVal = null;
                        // succCnt counts OK and UNKNOWN rows, so a mismatch means at least one fan
                        // failed. For example, 3 rows with 2 OK give succCnt 2 and an Error
                        // "fanInfo".
                        if (succCnt != fItems.Count)
                        {
                            result.State = ResultState.Error;
                            fanOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            fanOVVal = new ResultValue(ResultState.Ok);
                        }
                        fanOVVal.addValue("succCnt", succCnt);
                        // Each per-fan value is added under the same key "items".
                        fItems.ForEach(delegate(ResultValue item)
                        {
                            fanOVVal.addValue("items", item);
                        });
                        result.addValue("fanInfo", fanOVVal);
                    }

                    //get Fan Health table
                    try
                    {
                        // Reuses the table variable, with the same walk-then-fallback pattern as
                        // the thermal table.
                        table = snmp.getSnmpTableViaWalk(IPadressIP, FAN_TABLE, community, 2, 12);                        
                    }
                    catch (Exception) {
                        table = snmp.getSNMPTable(IPadressIP, FAN_TABLE, community);
                    }

                    // The section header is printed even when the table is empty. In that case the
                    // noFan error follows.
                    count = table.GetLength(0);
                    sb.AppendLine();
                    sb.AppendLine("Fault-Tolerant Fan Overview");
                    sb.AppendLine("--------------------------------------------------");

                    Boolean fanFound = false;
                    List<ResultValue> tfItems = new List<ResultValue>();
                    Int32 ftSccCnt = 0;
                    for (Int32 i = 0; i < count; i++)
                    {
                        // All four columns are parsed before presence is checked, so a bad cell in
                        // an absent row still aborts the check.
                        FanLocation loc = (FanLocation)Int32.Parse(table[i, FAN_LOC - 1].Data.ToString());
                        CommonStatus state = (CommonStatus)Int32.Parse(table[i, FAN_STATE - 1].Data.ToString());
                        SpeedState speed = (SpeedState)Int32.Parse(table[i, FAN_SPEED - 1].Data.ToString());
                        FanPresent present = (FanPresent)Int32.Parse(table[i, FAN_PRESENT - 1].Data.ToString());
                        // Rows reported as absent or other are skipped entirely. They add no value
                        // and do not affect the state.
                        if (present == FanPresent.present)
                        {
                            ResultValue fanOv = null;
                            fanFound = true;
                            if ((state != CommonStatus.OK) && (state != CommonStatus.UNKNOWN))
                            {
                                result.State = ResultState.Error;
                                sb.AppendLine("----ERROR: Fan " + i.ToString() + "," + loc.ToString() + " state is " + state.ToString());
                                fanOv = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                sb.AppendLine("----OK: Fan " + i.ToString() + "," + loc.ToString() + " state is " + state.ToString());
                                fanOv = new ResultValue(ResultState.Ok);
                                ftSccCnt++;
                            }
                            fanOv.addValue("stateStr", state.ToString());
                            fanOv.addValue("speed", speed.ToString());
                            fanOv.addValue("loc", i.ToString() + "," + loc.ToString());
                            tfItems.Add(fanOv);

                            sb.AppendLine("------------Speed: " + speed.ToString());
                            sb.AppendLine();
                        }
                    }
                    // With no present fan, including an empty table, the result is marked Error.
                    if (!fanFound)
                    {
                        result.State = ResultState.Error;
                        result.addValue("noFan", new ResultValue(ResultState.Error));
                        sb.AppendLine("--ERROR: no present fan found!");
                    }

                    // "fanTolInfo" is added only when at least one present fan was evaluated.
                    if (tfItems.Count > 0)
                    {
                        ResultValue fanOVVal = null;
                        if (ftSccCnt != tfItems.Count)
                        {
                            result.State = ResultState.Error;
                            fanOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            fanOVVal = new ResultValue(ResultState.Ok);
                        }
                        fanOVVal.addValue("succCnt", ftSccCnt);
                        tfItems.ForEach(delegate(ResultValue item)
                        {
                            fanOVVal.addValue("items", item);
                        });
                        result.addValue("fanTolInfo", fanOVVal);
                    }
                    
                    // Set only after both tables were processed without an exception. From then
                    // on, probe failures on this instance are reported as temporary.
                    snmpSuccessfull = true;
                }
                catch (Exception e)
                {
                    log4.Error("HP Fan Health, funcs, exec", e);
                    sb.AppendLine("An unknown error occured during the execution of our HP Fan Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
            }
            // Assigned on every path, including initialisation errors, and replaces any message
            // set earlier on this Result.
            result.Message = sb.ToString();
            return result;
        }

    }

    //--------SnmpDataTypes 
    public enum CommonStatus
    {
        /// <summary>
        /// Codes are read as numbers through Int32.Parse and a cast. OK and UNKNOWN are treated as
        /// healthy.
        /// </summary>
        UNKNOWN = 1,
        OK = 2,
        DEGRADED = 3,
        FAILED = 4
    }
    
    /// <summary>
    /// Used only for its name in labels. Codes that are not listed print as plain numbers.
    /// </summary>
    public enum FanLocation
    {
        OTHER = 1,
        UNKNOWN = 2,
        SYSTEM = 3,
        SYSTEM_BOARD = 4,
        IO_BOARD = 5,
        CPU = 6,
        MEMORY = 7,
        STORAGE = 8,
        REMOVABLE_MEDIA = 9,
        POWER_SUPPLY = 10,
        AMBIENT = 11,
        CHASSIS = 12,
        BRIDGE_CARD = 13
    }

    /// <summary>
    /// Only rows equal to present are evaluated.
    /// </summary>
    public enum FanPresent
    {
        other = 1,
        absent = 2,
        present = 3
    }

    /// <summary>
    /// Status type for the thermal table rows.
    /// </summary>
    public enum SimpleStatus
    {
        UNKNOWN = 1,
        OK = 2,
        FAILED = 4
    }

    /// <summary>
    /// Reported as text only. Speed never changes the state.
    /// </summary>
    public enum SpeedState 
    {
        OTHER = 1,
        NORMAL = 2,
        HIGH = 3
    }

}
