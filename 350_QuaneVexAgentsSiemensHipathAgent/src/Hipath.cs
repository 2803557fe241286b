/*
 * Polls a device over SNMP for its system state, CPU load, per-slot card states and hardware name,
 * and reports the result through success or failed execute events. action first checks that the
 * ip, maxCpuLoad and reportLevel parameters are set, then runs four independent reads, each in its
 * own try block. Each problem adds text to one result string, so a failed read does not stop the
 * reads after it. An empty result string at the end means success. getConfigurations builds
 * default settings for discovered devices whose discovery data contains "hipath".
 */
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using System;
using System.Collections.Generic;
using System.Net;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using log4net;
using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.SiemensHipathAgent
{
    [QuaneVex.DataTypes.Agents.Agent("SiemensHipathAgent", "01AA0DD7-8C74-4a16-B471-38E227E18494", true, Author = "Jane Doe", Version = "1.0", CreateDate = "13.01.2011", Category = "Network")]
    public class SiemensHipathAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private const string _SYS_STATE = ".1.3.6.1.4.1.231.7.2.9.1.1.0";
        private const string _CPU_LOAD = ".1.3.6.1.4.1.231.7.2.9.1.7.0";
        private const string _SLOT_TABEL = ".1.3.6.1.4.1.231.7.2.9.3.6.0";
        /// <summary>
        /// Column positions in the slot table are counted from 1. The code subtracts 1 from each of
        /// them to index the zero-based array.
        /// </summary>
        private const int _SLOT_CARD_STATE = 7;
        private const int _SlOT_NAME = 5;
        private const int _SLOT_TYPE = 4;
        private const string _HARDWARE = ".1.3.6.1.4.1.231.7.2.9.3.1.0";
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SiemensHipathAgent));

        /// <summary>
        /// Returns silently, with no event, when a required parameter is empty. A non-numeric
        /// maxCpuLoad or reportLevel throws into the outer catch, which fires a failed event
        /// without measurement values.
        /// </summary>
        public override void action()
        {
            try
            {
                if (no_arguments())
                {
                    return;
                }

                MeasurementValues measurementValues;
                SNMP snmp = new SNMP();
                int cpuLevel = Int32.Parse(Parameter["maxCpuLoad"]);
                // The measurement container is built from the configured CPU threshold as a
                // percent. The load read below is stored in it as "CPU Load".
                measurementValues = new MeasurementValues(cpuLevel, MeasurementUnit.PERCENT);
                
                string resultString = string.Empty;
                string ip = Parameter["ip"];
                int reportLevel = Int32.Parse(Parameter["reportLevel"].ToString());

                //sys state
                try
                {
                    // The timeout is set on the shared SNMP instance before its first read.
                    snmp.Timeout = 15000;
                    int state = Int32.Parse(snmp.getSNMPValue(ip, _SYS_STATE));
                    // A strict comparison is used here. With reportLevel 2, state 3 (MINOR) is
                    // reported and state 2 (WARNING) is not.
                    if (state > reportLevel)
                    {
                        // A state outside 1 to 5 is cast to the enum and prints as its number.
                        resultString += "Bad system status : " + ((HiPathState)state).ToString() + "</br>";
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Hipath system state", ex);
                    resultString += "Could not read system state on device";
                }

                //cpu load
                try
                {
                    int load = Int32.Parse(snmp.getSNMPValue(ip, _CPU_LOAD));
                    measurementValues.setValue("CPU Load", load);
                    if (load > cpuLevel)
                    {
                        resultString += "Bad cpu load : " + load.ToString() + "</br>";
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Hipath cpu state", ex);
                    resultString += "Could not read cpu state on device";
                }

                //slots
                int i = 1;
                // This name stays "Unknown" when the hardware read below fails, and it starts the
                // final message either way.
                string hartware = "Unknown";
                try
                {
                    Variable[,] table = snmp.getSNMPTable(IPAddress.Parse(ip), _SLOT_TABEL, "public");
                    int rows = table.GetLength(0);
                    //start with index 1, because in the first line are only the headers
                    for (i = 1; i < rows; i++)
                    {                        
                        int state = Int32.Parse(table[i, _SLOT_CARD_STATE - 1].Data.ToString());
                        // This comparison is inclusive, unlike the system-state check. With
                        // reportLevel 2, a slot in state 2 is reported as WARNING.
                        if (state >= reportLevel)
                        {
                            string name = table[i, _SlOT_NAME - 1].Data.ToString();
                            string type = table[i, _SLOT_TYPE - 1].Data.ToString();
                            resultString += "Bad slot state of " + type + "(" + name + ") , State is " + ((HiPathState)state).ToString() + "</br>";
                        }
                    }                    
                }
                catch (Exception ex)
                {
                    log4.Error("Hipath slot state", ex);
                    resultString += "Could not read state of slot nr. " + i.ToString();
                }

                try
                {
                    hartware = snmp.getSNMPValue(ip, _HARDWARE);
                }
                catch (Exception ex)
                {
                    log4.Error("Hipath hardware state", ex);
                    resultString += "Could not read hardware name of device";
                }

                // Any problem text at all, including a failed read, makes the run count as failed.
                // The measurement values are still attached to the event.
                if (resultString.Equals(string.Empty))
                {
                    FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, hartware + " status is OK", measurementValues));
                }
                else
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, hartware + " status is ERROR</br>" + resultString, measurementValues));
                }                
            }
            catch (Exception ex)
            {
                log4.Error("HiPath", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, ex.Message));

            }
        }

        /// <summary>
        /// Joins the numbers with dots, for example {1, 3, 6} gives "1.3.6". For an empty array,
        /// Substring gets length -1 and throws ArgumentOutOfRangeException.
        /// </summary>
        private string setPoints(uint[] values)
        {
            string s = string.Empty;
            foreach (uint val in values)
            {
                s += val.ToString() + ".";
            }

            //remove last .
            s = s.Substring(0, s.Length - 1);

            return s;
        }

        /// <summary>
        /// Returns true if any one of the three required parameters is empty.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("ip") || isParameterEmpty("maxCpuLoad") || isParameterEmpty("reportLevel"))
            {
                return true;
            }

            return false;
        }
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> AgentConfigurations = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // Each discovery entry is keyed by address. The match on its data ignores case
                // because the data is lowercased first.
                Dictionary<string, DiscoverInfo> devs = SNMPDiscover.getDiscoverResults();
                foreach (KeyValuePair<string, DiscoverInfo> val in devs)
                {
                    if (val.Value.Data.ToLower().Contains("hipath"))
                    {
                        // The address becomes part of the display name and the ip setting. New
                        // entries get a CPU threshold of 85 and a report level of 2.
                        QuaneVex.Agent.AgentConfiguration ac = new QuaneVex.Agent.AgentConfiguration(AgentType, "Siemens HiPath (" + val.Key + ")", 30);
                        ac.addSetting("ip", val.Key);
                        ac.addSetting("maxCpuLoad", "85");
                        ac.addSetting("reportLevel", "2");
                        AgentConfigurations.Add(ac);
                    }
                }
            }
            catch (Exception)
            {
            }
            return AgentConfigurations;
        }
    }
    /// <summary>
    /// These levels are compared as plain numbers against reportLevel, where higher means worse.
    /// </summary>
    public enum HiPathState
    {
        NORMAL = 1,
        WARNING = 2,
        MINOR = 3,
        MAJOR = 4,
        CRITICAL = 5,
        
    }
}
