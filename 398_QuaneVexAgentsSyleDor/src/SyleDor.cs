/*
 * Runs an agent that checks server health. execute reads the serial number, a remaining-license
 * threshold and five ignore flags from Parameter, then passes them, the container link and its own
 * Result to TaltevelServerFuncs, which adds health values and sets the message. Any exception
 * becomes a FATAL result, and every path that reaches the end adds a "summary" value carrying the
 * final state. getConfigurations offers one configuration only on a server OS whose detected
 * manufacturer matches.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.IntelServerHealthAgent;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVex.Agents.SyleDor
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("SyleDor", "CF4F005C-FEA8-4b89-8A28-7F3907D744FA",
        true, Author = "Alex Example", Version = "1.0", CreateDate = "09.01.2013",
        Category="Operating System")]
    public class SyleDor : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SyleDor));

        private IntelServerHealthFuncs serverHealth = new IntelServerHealthFuncs();
 
        private TaltevelServerFuncs funcs = new TaltevelServerFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            try
            {
                // Without a serial number the agent stops here with ERROR and, unlike the other
                // paths, adds no "summary" value.
                if ( no_arguments( ) )
                {
                    result.State = ResultState.ERROR;
                    return result;
                }


                int minLicense = 30;
                string serialnumber = string.Empty;

                if (!isParameterEmpty("serialnumber"))
                {
                    serialnumber = Parameter["serialnumber"];
                }

                if ( !isParameterEmpty( "minLicenseLeft" ) )
                {
                    // If the text doesn't parse, TryParse sets minLicense to 0, not the default
                    // 30.
                    int.TryParse( Parameter[ "minLicenseLeft" ], out minLicense );
                }

                // The five flags are required: a value bool.Parse can't read as true or false
                // (case-insensitively) throws, and the catch below turns that into FATAL.
                bool ignoreChassis = bool.Parse(Parameter["ignoreChassisStatus"]);
                bool ignorePower = bool.Parse(Parameter["ignorePowerStatus"]);
                bool ignoreTemp = bool.Parse(Parameter["ignoreTemperatureStatus"]);
                bool ignoreProc = bool.Parse(Parameter["ignoreProcessorStatus"]);
                bool ignoreMem = bool.Parse(Parameter["ignoreMemoryStatus"]);

                // The callee adds health values to the same object it receives, replaces its
                // Message and returns it.
                result = funcs.getTaltevelServerInformation(serialnumber, minLicense, ignoreTemp, ignoreChassis, ignoreMem, ignorePower, ignoreProc, this.ContainerLink, result);
            }
            catch (Exception ex)
            {
                // Logs the exception, then overwrites any message the callee set and marks the run
                // FATAL with the "unknownErr" marker value.
                log4.Error("Taltevel Server Status execute", ex);

                result.Message = "Unknown error occured while gathering information of your taltevel server!";
                result.State = ResultState.FATAL;
                result.addValue("unknownErr", new ResultValue(ResultState.FATAL));
            }

            // Built after the try/catch, so the summary mirrors whichever state result ended with:
            // OK, a health state or FATAL.
            var newValue = new ResultValue(result.State);

            result.addValue("summary", newValue);

            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> confList = new List<AgentConfiguration>();

            try
            {
                // Any exception from detection is swallowed below, which leaves the list empty, so
                // no configuration is offered.
                string[] systemManufacturer = SystemInfo.detectSystemManufacturer();

                // Needs at least two entries; the test below is a case-insensitive substring match
                // for "taltevel".
                if (systemManufacturer.Length > 1)
                {
                    string partNumber = systemManufacturer[0];
                    string systemName = systemManufacturer[0];

                    if (partNumber.ToLower().Contains("taltevel") || systemName.ToLower().Contains("taltevel"))
                    {
                        if (OsInformation.Instance.IsServer)
                        {
                            var config = new AgentConfiguration(this.AgentType, "Taltevel Server Health via SNMP", 15);
                            confList.Add(config);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            

            return confList;
        }

        #region Date2Timestamp
        /// <summary>
        /// 
        /// gibt aktuellem Datum entsprechenden Unix Timestamp zurueck
        /// 
        /// </summary>
        /// <returns>Timestamp in Sekunden</returns>
        private int conv_Date2Timestam()
        {
            // Counts seconds from the Unix epoch to local DateTime.Now, so the local UTC offset is
            // included; Convert.ToInt32 rounds, e.g. 5400.6 seconds becomes 5401.
            DateTime start = new DateTime(1970, 1, 1);
            DateTime dEnd = DateTime.Now;
            TimeSpan ts = new TimeSpan(dEnd.Ticks - start.Ticks);
            return Convert.ToInt32(ts.TotalSeconds);
        }
        #endregion

        /// <summary>
        /// True when the serialnumber parameter is empty; execute treats that as an ERROR.
        /// </summary>
        public bool no_arguments( )
        {
            return isParameterEmpty("serialnumber");

        }
    }
}
