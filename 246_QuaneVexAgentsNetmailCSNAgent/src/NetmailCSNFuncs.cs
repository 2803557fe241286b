/*
 * Gathers health data from one device over SNMP and writes it to the passed-in Result twice: as a
 * readable text report and as structured values. getNetmailCSNHealth first checks the address
 * format, whether the device is online and whether SNMP answers. Only if the result state is still
 * OK does it read cluster scalars, then the node table, then the volume table. Each of those three
 * sections has its own try/catch, so a failure in one still lets the later ones run. The collected
 * text becomes the result message.
 */
using Lextm.SharpSnmpLib;
using log4net;
using System.Net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.SnmpWrapper;
using System;
using System.Text;

namespace QuaneVex.Agents.NetmailCSNAgent
{
    class NetmailCSNFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so these entries appear under the same logger
        /// name as NetmailCSNAgent's.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetmailCSNAgent));

        private const string CLUSTER_STATE = ".1.3.6.1.4.1.24659.10.1.1";
        private const string CLUSTER_STATE_TOTAL_AVAIL_GB = ".1.3.6.1.4.1.24659.10.1.2";
        private const string CLUSTER_STATE_TOTAL_CAPAC_GB = ".1.3.6.1.4.1.24659.10.1.3";

        private const string CLUSTER_STATE_LAST_ERR_MSG = ".1.3.6.1.4.1.24659.10.1.6.0";
        private const string CLUSTER_STATE_LAST_CRIT_MSG = ".1.3.6.1.4.1.24659.10.1.5.0";

        /// <summary>
        /// Root OIDs of the node and volume tables. The CL_ and CS_ constants are 1-based column
        /// numbers, and each read subtracts 1 to get the index into the array that getSNMPTable
        /// returns.
        /// </summary>
        private const string CLUSTER_NODE_TABLE = ".1.3.6.1.4.1.24659.10.3.2";
        private const int CL_NODE_IP = 4;
        private const int CL_NODE_UPTIME = 6;
        private const int CL_NODE_STATE = 7;
        private const int CL_NODE_VERSION = 9;
        private const int CL_NODE_INDEX = 1;

        private const string CASTOR_VOL_TABLE = ".1.3.6.1.4.1.24659.10.4.2";
        private const int CS_VOL_NAME = 3;
        private const int CS_VOL_STATE = 4;
        private const int CS_VOL_SIZE_MB = 5;
        private const int CS_VOL_USED_MB = 6;
        /// <summary>
        /// Column 11 is the highest column read. A volume table with fewer columns makes the array
        /// access throw, and the whole volume section then falls into its catch.
        /// </summary>
        private const int CS_VOL_FREE_MB = 11;
        private const int CS_VOL_USED_STREAMS = 8;
        private const int CS_VOL_NODE_INDEX = 1;

        /// <summary>
        /// Changes the given Result and returns that same object. If parsing fails, ipvar stays
        /// null, but that sets SCRIPT_ERROR, so the sections that use ipvar never run.
        /// </summary>
        public Result getNetmailCSNHealth(string ip, string community, Result result)
        {
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.UNDEFINED);
            IPAddress ipvar = null;

            SNMP snmp = new SNMP(2);
            // Timeout is in milliseconds. It applies to every SNMP call below.
            snmp.Timeout = 10000; // 10 seconds

            StringBuilder output = new StringBuilder();
            output.AppendLine("Netmail CSN Overview");
            output.AppendLine("--------------------------------------");

            // Install Check //
            try
            {
                // The checks are ordered so that a malformed address stops before any network
                // call, and the community-based SNMP probe runs only on a device that answered the
                // online check. Each failure sets SCRIPT_ERROR and adds its own key.
                if (!IPAddress.TryParse(ip, out ipvar))
                {
                    result.State = ResultState.SCRIPT_ERROR;
                    output.AppendLine("IP Address has not the correct format");
                    result.addValue("ipAddNoVal", new ResultValue(ResultState.SCRIPT_ERROR));
                }
                else if (!snmp.isDeviceOnline(ipvar))
                {
                    output.AppendLine("Device seems to be offline");
                    result.State = ResultState.SCRIPT_ERROR;
                    result.addValue("devOff", new ResultValue(ResultState.SCRIPT_ERROR));
                }
                else if (!snmp.isPossible(ipvar.ToString(),community))
                {
                    result.State = ResultState.SCRIPT_ERROR;
                    output.AppendLine("Standard information from snmp could not be received. Please make sure snmp is working properly. Other possible reasons could be networking problems.");
                    result.addValue("snmpProb", new ResultValue(ResultState.SCRIPT_ERROR));
                }
            }
            catch (Exception e)
            {
                // An exception during the checks sets SCRIPT_ERROR and adds a message line, but
                // adds no result value key.
                log4.Error("NetmailCSN checkAvailability", e);
                output.AppendLine("NetMail CSN device could not be contacted. Please make sure the ip is correct and snmp is activated.");
                result.State = ResultState.SCRIPT_ERROR;
            }


            // Cluster Info //
            if(result.State == ResultState.OK){
            output.AppendLine("--IP: " + ip);
            try
            {
                string clState = snmp.getSNMPValue(ipvar, CLUSTER_STATE);
                ResultValue rV = null;
                // The comparison trims and lowercases the state, so "OK " and "Idle" pass. Any
                // other value, for example "degraded", marks both rV and the result SCRIPT_ERROR.
                // Capacity is still collected afterwards.
                if (clState.ToLower().Trim() != "ok" && clState.ToLower().Trim() != "idle")
                { 
                    output.AppendLine("Error: Cluster state is " + clState);
                    rV = new ResultValue(ResultState.SCRIPT_ERROR);
                    result.State = ResultState.SCRIPT_ERROR;
                }
                else
                {
                    output.AppendLine("OK: Cluster state is " + clState); 
                    rV = new ResultValue(ResultState.OK);                     
                }
                // int.Parse throws on a reply that is not a number. That sends control to the
                // catch below, and the partly built rV is discarded.
                int gbSize = int.Parse(snmp.getSNMPValue(ipvar, CLUSTER_STATE_TOTAL_CAPAC_GB));
                int gbAvail = int.Parse(snmp.getSNMPValue(ipvar, CLUSTER_STATE_TOTAL_AVAIL_GB));
                string criticalMsg = string.Empty;
                string errorMsg = string.Empty;
                errorMsg = snmp.getSNMPValue(ipvar, CLUSTER_STATE_LAST_ERR_MSG);
                criticalMsg = snmp.getSNMPValue(ipvar, CLUSTER_STATE_LAST_CRIT_MSG);

                errorMsg = errorMsg.Replace("\"", "");
                criticalMsg = criticalMsg.Replace("\"", "");

                // Usage is the used share of total capacity, rounded to one decimal. For example,
                // gbSize 1000 and gbAvail 250 give (750 / 1000) * 100 = 75.0.
                double clusterUsage = Math.Round(((double)(gbSize - gbAvail) / (double)gbSize) * 100, 1);

                output.AppendLine("--Usage: " + clusterUsage.ToString() + " % ( " + gbAvail.ToString() + "  of " + gbSize.ToString() + " GB available )");
                // Error and critical messages are written and stored only when they are non-blank
                // after trimming.
                if (errorMsg.Trim() != string.Empty)
                {
                    output.AppendLine("--Last error message: " + errorMsg);
                    rV.addValue("errMsg",errorMsg);
                }

                if (criticalMsg.Trim() != string.Empty)
                {
                    output.AppendLine("--Last critical message: " + criticalMsg);
                    rV.addValue("critMsg",criticalMsg);
                }

                rV.addValue("ip", ip);
                rV.addValue("clState",clState);
                rV.addValue("percUsage", clusterUsage);
                rV.addValue("gbSize", gbSize);
                rV.addValue("gbAvail", gbAvail);

                // The cluster value carries its own state, OK or SCRIPT_ERROR, which is decided by
                // the cluster state string above.
                result.addValue("clusterOverview", rV);

            }
            catch (Exception e)
            {
                // A cluster failure marks the whole result SCRIPT_ERROR, but the node and volume
                // sections below still run.
                log4.Error("NetmailCSN clusterInfo", e);
                output.AppendLine("--ERROR: Custer information not available");
                result.State = ResultState.SCRIPT_ERROR;
                result.addValue("noCLOv", new ResultValue(ResultState.SCRIPT_ERROR));
            }

            //nodetable
            try
            {
                output.AppendLine();
                output.AppendLine("Cluster Nodes"); 
                output.AppendLine("--------------------------------------");
                // The table is indexed as rows by columns. Zero rows is reported as INFO, not as
                // an error.
                Variable[,] table = snmp.getSNMPTable(ipvar, CLUSTER_NODE_TABLE,community);
                int rows = table.GetLength(0);

                if (rows == 0)
                {
                    output.AppendLine("--Info: No cluster nodes available");
                    result.addValue("noClNodes", new ResultValue(ResultState.INFO));
                }
                else
                {
                    for (int i = 0; i < rows; i++)
                    {
                        // Every cell is rendered with ToString. The uptime text may be replaced in
                        // the next step.
                        string ip_node = table[i, CL_NODE_IP - 1].Data.ToString();
                        string uptime = table[i, CL_NODE_UPTIME - 1].Data.ToString();
                        string version= table[i, CL_NODE_VERSION - 1].Data.ToString();
                        string nodeState = table[i, CL_NODE_STATE - 1].Data.ToString();
                        string index = table[i, CL_NODE_INDEX - 1].Data.ToString();

                        try
                        {
                            // If the uptime cell is a TimeTicks, it becomes minutes rounded to one
                            // decimal: 9000 ticks are 90 seconds, which gives "1.5". Any other
                            // type makes the cast throw, the exception is swallowed, and the raw
                            // text stays.
                            uptime = System.Math.Round(((TimeTicks)table[i, CL_NODE_UPTIME - 1].Data).ToTimeSpan().TotalMinutes, 1).ToString();
                        }
                        catch (Exception) {}

                        output.AppendLine("--Check on Node "+ip_node);
                        output.AppendLine("---------Uptime  : "+uptime);
                        output.AppendLine("---------Version : "+version);
                        output.AppendLine("---------Status  : "+nodeState);

                        ResultValue rVTemp = new ResultValue(ResultState.INFO);
                        rVTemp.addValue("ip", ip_node);
                        rVTemp.addValue("uptime", uptime);
                        rVTemp.addValue("vers", version);
                        rVTemp.addValue("nState", nodeState);
                        rVTemp.addValue("index", index);
                        // Each node row makes its own addValue call under the same "nodeTable"
                        // key.
                        result.addValue("nodeTable", rVTemp);
                    }
                }
            }
            catch (Exception e)
            {
                // A node failure adds an INFO value and leaves the result state as it was, unlike
                // the cluster section.
                log4.Error("NetmailCSN nodeInfo", e);
                output.AppendLine("--INFO: Node information not available");
                result.addValue("noNodeInfo", new ResultValue(ResultState.INFO));
            }

            //Volume table
            try
            {
                output.AppendLine();
                output.AppendLine("Castor Volumes");
                output.AppendLine("--------------------------------------");
                // Reads the volume table the same way as the node table. Sizes stay as the strings
                // the device returned, with no arithmetic on them.
                Variable[,] table = snmp.getSNMPTable(ipvar, CASTOR_VOL_TABLE, community);
                int rows = table.GetLength(0);

                if (rows == 0)
                {
                    output.AppendLine("--Info: No castor volumes available");
                    result.addValue("noVolumes",new ResultValue(ResultState.INFO));
                }
                else
                {
                    for (int i = 0; i < rows; i++)
                    {
                        string volName = table[i, CS_VOL_NAME - 1].Data.ToString();
                        string size_mb = table[i, CS_VOL_SIZE_MB - 1].Data.ToString();
                        string used_mb = table[i, CS_VOL_USED_MB - 1].Data.ToString();
                        string free_mb = table[i, CS_VOL_FREE_MB - 1].Data.ToString();
                        string stream_cnt = table[i, CS_VOL_USED_STREAMS - 1].Data.ToString();
                        string state = table[i, CS_VOL_STATE - 1].Data.ToString();
                        string index = table[i, CS_VOL_NODE_INDEX - 1].Data.ToString();

                        output.AppendLine("--Check on Volume "+volName);
                        output.AppendLine("---------Status       : "+state);
                        output.AppendLine("---------Used streams : "+stream_cnt);
                        output.AppendLine("---------Used space   : "+used_mb+" of "+size_mb+" MB");
                        output.AppendLine("---------Free space   : "+free_mb+" of "+size_mb+" MB");

                        ResultValue rVTemp = new ResultValue(ResultState.INFO);
                        rVTemp.addValue("name", volName);
                        rVTemp.addValue("vState", state);
                        rVTemp.addValue("usStreams", stream_cnt);
                        rVTemp.addValue("sizeMB", size_mb);
                        rVTemp.addValue("freeMB", free_mb);
                        rVTemp.addValue("usedMB", used_mb);
                        rVTemp.addValue("index", index);

                        // Each volume row makes its own addValue call under the shared "volTable"
                        // key.
                        result.addValue("volTable", rVTemp);
                    }
                }
            }
            catch (Exception e)
            {
                // A volume failure adds an INFO value and does not change the result state.
                log4.Error("NetmailCSN volInfo", e);
                output.AppendLine("--INFO: Volume information not available");
                result.addValue("noVolInfo", new ResultValue(ResultState.INFO));
            }

            }
            // The message is set on every path, including validation failures, because this line
            // sits outside the OK gate.
            result.Message = output.ToString();
            return result;
        }
    }
}
