/*
 * Agent with two entry points that share one IPMIStatusFuncs instance. execute requires an "ip"
 * parameter and reads credentials and option parameters, falling back to fixed defaults. It then
 * hands everything, together with its Result, to getIPMIResultsV2 and appends a "summary" value
 * that copies the final state. getRemoteData acknowledges the incoming message, reads connection
 * parameters, and fetches a sensor dictionary. It writes one value per sensor into a RemoteData
 * and calls finished before returning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.IpmiStatusAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;

namespace QuaneVex.Agents.IpmiStatusAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("IpmiStatusAgent", "308892F0-D7E7-4a29-A994-E89FF4C0A6F5", true, Author = "Alex Example", Version = "1.0.511.0", CreateDate = "13.05.2013", Category = "Hardware")]
    public class IpmiStatusAgent : GenericAgent
    {
        /// <summary>
        /// Logger is named after the declaring type, resolved through reflection once for the
        /// class.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One helper object per agent instance, used by both execute and getRemoteData.
        /// </summary>
        private IPMIStatusFuncs funcs = new IPMIStatusFuncs();

        public override Result execute()
        {
            Result res = new Result("main", 100, Guid);
            // When "ip" is empty the method returns Invalid at once, so this path carries no
            // "summary" value, unlike every other return.
            if (no_args())
            {
                res.State = ResultState.Invalid;
                return res;
            }
            // get values back from the IPMITool
            try
            {
                // Read without an emptiness check because no_args has just confirmed "ip" is
                // present.
                String ipmiIP = Parameter["ip"];
                String ipmiUser = string.Empty;
                String ipmiPass = string.Empty;

                // Defaults used when a parameter is empty: highDetail false, measurementType
                // "unknown", ignoreSensors empty, ipmiSelSev "noCheck"; they are passed on
                // unchanged.
                bool highDetail = false;
                String measurementType = "unknown";
                string ignoreSensors = string.Empty;
                string ipmiSelSev = "noCheck";

                #region parse parameters
                if (!isParameterEmpty("username"))
                {
                    ipmiUser = Parameter["username"];
                }
                if (!isParameterEmpty("password"))
                {
                    ipmiPass = Parameter["password"];
                }
                if (!isParameterEmpty("measurementType"))
                {
                    measurementType = Parameter["measurementType"];
                }
                if (!isParameterEmpty("highDetail"))
                {
                    // bool.TryParse writes false on an unparsable value, so "yes" or "1" leaves
                    // highDetail false; "true" in any letter case gives true.
                    bool.TryParse(Parameter["highDetail"], out highDetail);
                }
                String drvType = "auto";
                if (!isParameterEmpty("drvType"))
                {
                    drvType = Parameter["drvType"];
                }

                #region optional parameters
                // sensors to ignore
                try
                {
                    // Each optional parameter sits in its own try with an empty catch, so a
                    // failing lookup keeps that one default and the remaining parameters are still
                    // read.
                    if (!isParameterEmpty("ignoreSensors"))
                    {
                        ignoreSensors = Parameter["ignoreSensors"];
                    }
                }
                catch { }

                // ignoring warnings
                bool ignoreWarnings = false;
                try
                {
                    if (!isParameterEmpty("ignoreWarnings"))
                    {
                        bool.TryParse(Parameter["ignoreWarnings"], out ignoreWarnings);
                    }
                }
                catch { }

                // alert on initialization errors
                bool alertInitError = true;
                try
                {
                    if (!isParameterEmpty("alertInitError"))
                    {
                        // alertInitError defaults to true, but TryParse writes false on failure,
                        // so a malformed value such as "1" turns this alert off rather than
                        // keeping the default.
                        bool.TryParse(Parameter["alertInitError"], out alertInitError);
                    }
                }
                catch { }

                // do not save ipmi output to cache file
                bool noCacheFile = false;
                try
                {
                    if (!isParameterEmpty("noCacheFile"))
                    {
                        bool.TryParse(Parameter["noCacheFile"], out noCacheFile);
                    }
                }
                catch { }

                // ignore the default chassis states
                bool ignoreChassisSetting = false;
                try
                {
                    if (!isParameterEmpty("ignoreChassisSetting"))
                    {
                        bool.TryParse(Parameter["ignoreChassisSetting"], out ignoreChassisSetting);
                    }
                }
                catch { }

                // event log severity to check
                try
                {
                    if (!isParameterEmpty("ipmiSelSev"))
                    {
                        ipmiSelSev = Parameter["ipmiSelSev"];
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
                #endregion
                #endregion

                // The Result passed in is replaced by the returned one; the arguments are
                // positional, so their order must match the method's parameter order exactly.
                res = funcs.getIPMIResultsV2(ipmiIP, ipmiUser, ipmiPass, highDetail, measurementType, drvType, ignoreSensors, ignoreWarnings, noCacheFile, 
                    ignoreChassisSetting, ipmiSelSev, ipmiTool, alertInitError, res);

            }
            catch (Exception e)
            {
                // Any exception from parameter reading or the call lands here; if getIPMIResultsV2
                // threw, res is still the object created at the start, and it is marked Error with
                // an "unknownInitErr" value.
                log4.Error("IPMI Status Agent exec", e);
                res.State = ResultState.Error;
                res.Message = "Unknown IPMI error occured";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // add the summed up state!
            ResultValue sumState = new ResultValue(res.State);
            // Added after the try/catch so the summary reflects the state after an exception as
            // well, for example Error with "unknownInitErr".
            res.addValue("summary", sumState);

            return res;
        }

        private bool no_args()
        {
            return (isParameterEmpty("ip"));
        }

        /// <summary>
        /// Unlike execute, a missing "ip" is not rejected here; an empty string is passed on to
        /// getSensorDict.
        /// </summary>
        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData rem = new RemoteData(600000);
            Dictionary<string, IPMISensor> ipmiSensors = new Dictionary<string, IPMISensor>();

            try
            {

                string ip = string.Empty;
                string username = string.Empty;
                string password = string.Empty;
                // The acknowledgement is sent before any parameter is read; if it throws, the
                // outer catch sets the generic error message.
                ContainerLink.ackMessageProcessing(messageId, Guid, rem);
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
                string drvType = "auto";
                if (!isParameterEmpty("drvType"))
                {
                    drvType = Parameter["drvType"];
                }
                String ipmiTool = "latest";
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
                    // An empty dictionary is reported as an error with no values added; a
                    // non-empty one adds one value per sensor key.
                    ipmiSensors = funcs.getSensorDict(ip, username, password, drvType, ipmiTool);
                    if (ipmiSensors.Count == 0)
                    {
                        rem.setError("No sensor data found. Please make sure that IPMI is supported and activated");
                    }
                    else
                    {
                        // Each value is DetailedStatus.Value, followed by ", " and SensorValue
                        // when that is non-empty; for example, status "ok" with sensor value "35"
                        // gives "ok, 35", and an empty sensor value gives just "ok".
                        foreach (var sensor in ipmiSensors)
                        {
                            // Write all values, if available
                            if (!string.IsNullOrEmpty(sensor.Value.SensorValue))
                            {
                                rem.addValue(sensor.Key, sensor.Value.DetailedStatus.Value + ", " + sensor.Value.SensorValue);
                            }
                            else
                            {
                                rem.addValue(sensor.Key, sensor.Value.DetailedStatus.Value);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // This inner catch covers only the sensor fetch and the value writing; values
                    // added before the failure stay in rem alongside the error.
                    log4.Error("IpmiQueryAgent, getIPMI call", e);
                    rem.setError("Could not read results from ipmi tool (sensor test), Please contact support under support@monitoring-vendor.example");
                }
            }
            catch (Exception e)
            {
                log4.Error("IPMI Query Agent RemoteData error second Part",e);
                rem.setError("An error has occured while reading the requested information");
            }

            // Reached on every path, including both catch blocks, so the caller always receives a
            // finished RemoteData.
            rem.finished();
            return rem;
        }
    }
}
