/*
 * Runs an IPMI health check for one host as a monitoring agent, and answers remote requests for
 * raw sensor status. execute reads the agent's named parameters and fills defaults for any left
 * empty. It hands them all to a shared WelreTixIPMIFuncs instance, which fills and returns the
 * Result. getRemoteData instead queries the sensor table through IPMIStatusFuncs and flattens each
 * sensor into one text entry. getConfigurations offers the agent only when the helper recognises
 * the local machine's manufacturer or model.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agents.IpmiStatusAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using log4net;

namespace QuaneVex.Agents.MelroZa
{
    [QuaneVex.DataTypes.Agents.Agent("MelroZa", "C02577B5-4A53-41A0-98B3-3681B53CC8AA", true, Author = "Alex Sample", Version = "1.0.0.367", CreateDate = "24.04.2015", Category = "Operating System")]
    public class MelroZa : GenericAgent
    {
        /// <summary>
        /// Logs errors from both methods; the helper class logs under this same type, so its
        /// messages appear under this logger name too.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MelroZa));
        /// <summary>
        /// Lives as long as the agent, so the yes/no hardware answer it caches after its first
        /// clean check carries over to later execute calls.
        /// </summary>
        private WelreTixIPMIFuncs funcs = new WelreTixIPMIFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            ResultValue resultValue;

            // Extrakomp IPMI Agent Daten bilden
            // ----------
            try
            {
                // Without an ip there is nothing to query, so the result returns as NoData at
                // once, without the summary value added at the end.
                if (no_args())
                {
                    result.State = ResultState.NoData;
                    return result;
                }

                string ip = Parameter["ip"];

                string username = string.Empty;
                string password = string.Empty;
                bool highDetail = false;

                string measurementType = "noCheck";

                string drvType = "unknown";


                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }


                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }


                // The measurementType parameter lands in the local drvType, and the drvType
                // parameter below lands in ipmitool. The call further down passes them in that
                // order, so each reaches the measurement-type and driver-type slot of
                // getWelreTixIPMIInfo. When unset they stay "unknown" and "auto".
                if (!isParameterEmpty("measurementType"))
                {
                    drvType = Parameter["measurementType"];
                }


                if (!isParameterEmpty("highDetail"))
                {
                    // TryParse leaves highDetail false for any text other than true or false, in
                    // any letter case; "yes" or "1" give false.
                    bool.TryParse(Parameter["highDetail"], out highDetail);
                }

                string ipmitool = "auto";

                if (!isParameterEmpty("drvType"))
                {
                    ipmitool = Parameter["drvType"];
                }

                string ignoredSensors = string.Empty;
                try
                {
                    if (!isParameterEmpty("ignoreSensors"))
                    {
                        // Passed through as raw text, unparsed here.
                        ignoredSensors = Parameter["ignoreSensors"];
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

                // Set Severity for SEL error checking
                try
                {
                    // The ipmiSelSev parameter goes into the local measurementType, which the call
                    // passes into the SEL-severity slot; when unset it stays "noCheck".
                    if (!isParameterEmpty("ipmiSelSev"))
                    {
                        measurementType = Parameter["ipmiSelSev"];
                    }
                }
                catch { }

                // Set ipmitool version. Defaults to latest version.
                string ipmiTool = "latest";
                try
                {
                    if (!isParameterEmpty("ipmiTool"))
                    {
                        ipmiTool = Parameter["ipmiTool"];
                    }
                }
                catch { }

                // Set noCache for sensor table Check
                bool noCacheFile = false;
                try
                {
                    if (!isParameterEmpty("noCacheFile"))
                    {
                        // An unparsable value leaves noCacheFile false, just as an absent one
                        // does.
                        bool.TryParse(Parameter["noCacheFile"], out noCacheFile);
                    }
                }
                catch { }

                // The helper writes into the same result and returns it, replacing its message
                // with the report it builds.
                result = funcs.getWelreTixIPMIInfo(ip, username, password, highDetail, drvType, ipmitool, ignoredSensors, ignoreWarnings, measurementType, noCacheFile, ipmiTool, result);

            }
            catch (Exception e)
            {
                // Any exception while reading parameters or running the check turns the whole
                // result into an error with an unknownErr entry, so the summary below also reports
                // Error.
                log4.Error("Extra Computer ipmi execute", e);
                result.Message = "Unknown error occured while gathering information via ipmi on your Extra Computer system!";
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }
            // ----------

            resultValue = new ResultValue(result.State);

            // summary mirrors the final overall state; a failed hardware check that set Error
            // gives an Error summary.
            result.addValue("summary", resultValue);

            return result;
        }

        public override RemoteData getRemoteData(string information)
        {
            // Unlike execute, an empty ip is not rejected here: the empty string is passed on to
            // the sensor query.
            RemoteData rData = new RemoteData(600000);
            Dictionary<string, IPMISensor> sensorData = new Dictionary<string, IPMISensor>();
            try
            {
                string ip = string.Empty;
                string username = string.Empty;
                string password = string.Empty;

                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }


                if (!isParameterEmpty("ip"))
                {
                    ip = Parameter["ip"];
                }

                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }

                // Set Drivertype
                string drvType = "auto";
                if (!isParameterEmpty("drvType"))
                {
                    drvType = Parameter["drvType"];
                }

                // Set ipmitool version. Defaults to latest version.
                string ipmiTool = "latest";
                try
                {
                    if (!isParameterEmpty("ipmiTool"))
                    {
                        ipmiTool = Parameter["ipmiTool"];
                    }
                }
                catch { }


                try
                {
                    // An empty dictionary is reported as an error rather than as an empty answer.
                    sensorData = new IPMIStatusFuncs().getSensorDict(ip, username, password, drvType, ipmiTool);
                    // No Data Returned
                    if (sensorData.Count == 0)
                    {
                        rData.setError("No sensor data found. Please make sure that IPMI is supported and activated");
                    }
                    else
                    {
                        foreach (var item in sensorData)
                        {
                            // Include Sensor Value if set
                            if (!string.IsNullOrEmpty(item.Value.SensorValue))
                            {
                                // Each entry reads status then value; a status "ok" with value
                                // "42" becomes "ok, 42". Sensors without a value get the status
                                // alone.
                                rData.addValue(item.Key, item.Value.DetailedStatus.Value + ", " + item.Value.SensorValue);
                            }
                            else
                            {
                                rData.addValue(item.Key, item.Value.DetailedStatus.Value);
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // Failures in the sensor query or while flattening its entries get the support
                    // text. Anything thrown outside this inner block gets the generic message
                    // below.
                    log4.Error("TaltevelIPMI, getIPMI call", e);
                    rData.setError("Could not read results from ipmi tool (sensor test), Please contact support under support@monitoring-vendor.example");
                }
            }
            catch (Exception e)
            {
                log4.Error("TaltevelIPMI Agent RemoteData error second Part", e);
                rData.setError("An error has occured while reading the requested information");
            }
            // Reached on every path, after success or either error, so the answer is always marked
            // finished before it is returned.
            rData.finished();
            return rData;
        }


        private bool no_args()
        {
            // ip is the only parameter execute requires; everything else has a default.
            return isParameterEmpty("ip");
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configurations = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // One configuration is offered when the local machine matches, otherwise the list
                // comes back empty. isServerWelreTixuter swallows its own errors and returns
                // false.
                if (funcs.isServerWelreTixuter())
                {
                    QuaneVex.Agent.AgentConfiguration configuration = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "Extra Computer Health via IPMI", 50);
                    configurations.Add(configuration);
                }
            }
            catch (Exception e)
            {
                log4.Debug("Welretix IPMI, isInstallable", e);
            }
            return configurations;
        }
    }
}
