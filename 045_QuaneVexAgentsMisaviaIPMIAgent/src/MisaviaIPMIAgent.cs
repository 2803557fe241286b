/*
 * Runs the agent's checks of a Misavia server through IPMI and returns the result of that check.
 * execute gathers the optional parameters, falling back to defaults where they are missing or fail
 * to parse, and passes them with a SensorDB to the long-lived funcs object, which builds the
 * health result. A summary value holding the final state is then added. getRemoteData reads only
 * the connection parameters and returns each IPMI sensor's status as text. getConfigurations
 * offers the agent only on hosts that MisaviaInformation reports as Misavia servers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Misavia;
using log4net;
using QuaneVex.Agents.IpmiStatusAgent;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.Agents.Helpers.Sensor;

namespace QuaneVex.Agents.MisaviaIPMIAgent
{
    [Agent("MisaviaIPMIAgent",
            "D0CE2CBF-32C1-49E7-9964-3BEE47B14AA1",
            false,
            Author = "Alex Miller",
            Version = "1.0.416.0",
            CreateDate = "09.12.2015", Category = "hardware")]

    public class MisaviaIPMIAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MisaviaIPMIAgent));

        /// <summary>
        /// Kept for the life of the agent instance, so the detection result, warranty date and
        /// vendor data it caches carry over between execute calls.
        /// </summary>
        private MisaviaIPMIFuncs funcs = new MisaviaIPMIFuncs();

        /// <summary>
        /// Returns Invalid when no ip is set. Otherwise it returns whatever MisaviaIPMIFuncs builds
        /// from the parameters, plus a trailing "summary" value that mirrors the final state.
        /// </summary>
        public override Result execute()
        {
            Result res = new Result("main", 100, this.Guid);

            try
            {
                // Without an ip nothing can be queried, so the method returns before opening the
                // SensorDB. On this path no summary value is added.
                if (no_args())
                {
                    res.State = ResultState.Invalid;
                    return res;
                }

                // Keyed by agent type name and Guid, so each agent instance has its own store. The
                // funcs code uses it to cache the warranty verification for 72 hours.
                SensorDB db = new SensorDB(this.GetType().Name, this.Guid);

                //Prepare parameters
                string ip = this.Parameter["ip"];

                string username = string.Empty;
                string password = string.Empty;
                bool highDetail = false;
                // Passed on as the ipmiSelSev argument. The default "noCheck" is also what the
                // shorter funcs overloads use.
                string checkSel = "noCheck";
                string measurementType = "unknown";

                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }
                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }
                if (!isParameterEmpty("measurementType"))
                {
                    measurementType = Parameter["measurementType"];
                }
                if (!isParameterEmpty("highDetail"))
                {
                    // TryParse sets the out value to false on failure, so an entry such as "yes"
                    // turns high detail off.
                    bool.TryParse(Parameter["highDetail"], out highDetail);
                }

                string drvType = "auto";
                if (!isParameterEmpty("drvType"))
                {
                    drvType = Parameter["drvType"];
                }

                string serialNumber = string.Empty;
                try
                {
                    if (!isParameterEmpty("serialNumber"))
                    {
                        serialNumber = Parameter["serialNumber"];
                    }
                }
                catch (Exception) { }

                bool useMisaviaService = false;

                try
                {
                    if (!isParameterEmpty("useMisaviaService"))
                    {
                        // Unlike the other flags this uses bool.Parse, which throws on text such
                        // as "1". The empty catch then leaves the flag false.
                        useMisaviaService = bool.Parse(Parameter["useMisaviaService"]);
                    }
                }
                catch (Exception) { }

                // The parameter is named warrantyDate but holds a number of days. The funcs code
                // raises an error when fewer days than this remain on the warranty.
                int warrantyMinDays = 30;
                try
                {
                    if (!isParameterEmpty("warrantyDate"))
                    {
                        // A failed TryParse sets the value to 0, not back to 30. In the funcs
                        // code, 0 turns the threshold check into a plain notice: "abc" gives 0,
                        // which gives a Notice.
                        int.TryParse(Parameter["warrantyDate"], out warrantyMinDays);
                    }
                }
                catch (Exception) { }

                string ignoreSensors = string.Empty;
                try
                {
                    if (!isParameterEmpty("ignoreSensors"))
                    {
                        ignoreSensors = Parameter["ignoreSensors"];
                    }
                }
                catch { }

                bool ignoreWarnings = false;
                try
                {
                    if (!isParameterEmpty("ignoreWarnings"))
                    {
                        bool.TryParse(Parameter["ignoreWarnings"], out ignoreWarnings);
                    }
                }
                catch { }

                try
                {
                    if (!isParameterEmpty("ipmiSelSev"))
                    {
                        // A set value replaces the "noCheck" default and is passed on as the
                        // ipmiSelSev argument.
                        checkSel = Parameter["ipmiSelSev"];
                    }
                }
                catch { }

                string ipmiTool = "latest";
                try
                {
                    if (!isParameterEmpty("ipmiTool"))
                    {
                        ipmiTool = Parameter["ipmiTool"];
                    }
                }
                catch { }


                bool noCacheFile = false;
                try
                {
                    if (!isParameterEmpty("noCacheFile"))
                    {
                        bool.TryParse(Parameter["noCacheFile"], out noCacheFile);
                    }
                }
                catch { }

                // The returned Result replaces res, so any state and values set before this call
                // come only from the funcs code.
                res = funcs.getMisaViaIPMIHealth(ip, username, password, highDetail, measurementType, drvType, serialNumber, useMisaviaService, warrantyMinDays, ignoreSensors, ignoreWarnings, checkSel, noCacheFile, ipmiTool, ContainerLink, db, res);
            }
            catch (Exception loopExc)
            {
                // Any error not caught by the per-parameter try blocks, or thrown out of the funcs
                // code, ends up here as an Error state.
                log4.Error("Misavia ipmi execute", loopExc);
                res.Message = "Unknown error occured while gathering information via ipmi on your Misavia system!";
                res.State = ResultState.Error;
                res.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Added on both the success path and the error path. Its state is whatever res holds
            // at this point.
            ResultValue summary = new ResultValue(res.State);
            res.addValue("summary", summary);

            return res;
        }

        /// <summary>
        /// Reads the connection parameters and loads the sensor dictionary. Each sensor becomes one
        /// value keyed by the sensor name. All failures are reported through setError instead of
        /// being thrown.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData res = new RemoteData();
            Dictionary<string, IPMISensor> ipmiSensors = new Dictionary<string, IPMISensor>();

            try
            {
                //Prepare parameters
                string ip = string.Empty;
                string username = string.Empty;
                string password = string.Empty;

                if (!isParameterEmpty("username"))
                    username = Parameter["username"];

                // Unlike execute, a missing ip does not stop the call here. An empty string is
                // passed to getSensorDict.
                if (!isParameterEmpty("ip"))
                    ip = Parameter["ip"];

                if (!isParameterEmpty("password"))
                    password = Parameter["password"];

                string drvType = "auto";

                if (!isParameterEmpty("drvType"))
                    drvType = Parameter["drvType"];

                string ipmiTool = "latest";
                try
                {
                    if (!isParameterEmpty("ipmiTool"))
                        ipmiTool = Parameter["ipmiTool"];
                }
                catch { }

                try
                {
                    //Load ipmi information
                    IPMIStatusFuncs ipmiFunc = new IPMIStatusFuncs();
                    ipmiSensors = ipmiFunc.getSensorDict(ip, username, password, drvType, ipmiTool);

                    //We may have failed if there is 0 count
                    if (ipmiSensors.Count == 0)
                    {
                        res.setError("No sensor data found. Please make sure that IPMI is supported and activated");
                    }
                    else
                    {
                        foreach (KeyValuePair<string, IPMISensor> currSensor in ipmiSensors)
                        {
                            // The value is the detailed status followed by ", " and the reading.
                            // When a sensor has no reading, only its status is added.
                            if (!string.IsNullOrEmpty(currSensor.Value.SensorValue))
                            {
                                res.addValue(currSensor.Key, currSensor.Value.DetailedStatus.Value + ", " + currSensor.Value.SensorValue);
                            }
                            else
                            {
                                res.addValue(currSensor.Key, currSensor.Value.DetailedStatus.Value);
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    log4.Error("TerraIPMI, getIPMI call", exc);
                    res.setError("Could not read results from ipmi tool (sensor test), Please contact support under support@monitoring-vendor.example");
                }
            }
            catch (Exception exc)
            {
                log4.Error("TerraIPMI Agent RemoteData error second Part", exc);
                res.setError("An error has occured while reading the requested information");
            }

            return res;
        }

        /// <summary>
        /// True when ip is missing, the one parameter the agent cannot run without.
        /// </summary>
        private bool no_args()
        {
            return (isParameterEmpty("ip"));
        }

        /// <summary>
        /// Returns one configuration when the local host is detected as a Misavia server, otherwise
        /// an empty list. A failed detection is logged at Debug level and leaves the list empty, so
        /// the agent is not offered.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                if (MisaviaInformation.isMisaViaServer())
                {
                    AgentConfiguration conf = new AgentConfiguration(this.AgentType, "Misavia Health via IPMI", 50);
                    configurations.Add(conf);
                }
            }
            catch (Exception exc)
            {
                log4.Debug("Misavia IPMI, isInstallable", exc);
            }

            return configurations;
        }
    }
}
