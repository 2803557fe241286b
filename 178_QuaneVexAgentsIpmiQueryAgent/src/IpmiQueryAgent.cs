/*
 * Runs IPMI sensor queries as a monitoring agent. It reads connection and query settings from the
 * agent's Parameter map and passes them to a shared IpmiQueryFuncs instance. execute fills a
 * "main" result through the funcs, or marks it Error if anything throws, and then adds a "summary"
 * value that mirrors the final state. getRemoteData reads the same connection settings, fetches a
 * dictionary of sensors and reports each sensor's detailed status, joined with its reading when
 * there is one.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using log4net;

namespace QuaneVex.Agents.IpmiQueryAgent
{
    [Agent("IpmiQueryAgent", "9FE0D173-6F5D-4DFF-BCC8-2D03E2F40C9A",
        true, Author = "Jane Doe, John Roe",
        Version = "1.0", CreateDate = "08.06.2016", Category = "Hardware")]
    public class IpmiQueryAgent : GenericAgent
    {
        /// <summary>
        /// A single helper instance serves both execute and getRemoteData for the lifetime of the
        /// agent object.
        /// </summary>
        private IpmiQueryFuncs funcs = new IpmiQueryFuncs();
        public override Result execute()
        {
            // The early return for missing arguments hands this result back with only its state
            // changed, so it never gets the summary value that is added at the end.
            Result result = new Result("main", 100, this.Guid);
            if (no_args())
            {
                result.State = ResultState.Uncertain;
                return result;
            }

            try
            {
                string ipAdr = string.Empty;
                string sensorList = string.Empty;
                string userName = string.Empty;
                string password = string.Empty;
                string expression = string.Empty;
                // When their parameters are empty, drvType falls back to "auto" and ipmiToolPath
                // to "latest". The other settings stay as empty strings and are passed on that
                // way.
                string drvType = "auto";
                if (!isParameterEmpty("ip"))
                {
                    ipAdr = Parameter["ip"];
                }
                if (!isParameterEmpty("username"))
                {
                    userName = Parameter["username"];
                }
                if (!isParameterEmpty("drvType"))
                {
                    drvType = Parameter["drvType"];
                }
                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }
                if (!isParameterEmpty("sensorList"))
                {
                    sensorList = Parameter["sensorList"];
                }
                if (!isParameterEmpty("expression"))
                {
                    expression = Parameter["expression"];
                }
                
                bool noCacheFile = false;
                try
                {
                    if (!isParameterEmpty("noCacheFile"))
                    {
                        // TryParse leaves noCacheFile false for text it cannot parse. For example,
                        // "yes" gives false, and only "true" in any letter case gives true.
                        bool.TryParse(Parameter["noCacheFile"], out noCacheFile);
                    }
                }
                catch { /*default is fine*/}
                
                string ipmiToolPath = "latest";
                try
                {
                    if (!isParameterEmpty("ipmiTool"))
                    {
                        ipmiToolPath = Parameter["ipmiTool"];
                    }
                }
                catch { /*default is fine*/}

                // The funcs receive the result object and return the one that execute continues
                // with, so the state of the returned result is what the summary reflects.
                result = this.funcs.getIPMIQueryResult(ipAdr, userName, password, expression, sensorList, drvType, noCacheFile, ipmiToolPath, result);
            }
            catch (Exception e)
            {
                log4.Error("IPMI Status Agent exec", e);
                result.State = ResultState.Error;
                result.Message = "Unknown IPMI error occured";
                // This catch stops the agent from throwing, and its Error state also flows into
                // the summary value below.
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // The summary copies whatever State the result ends with, whether it came from the
            // funcs or from the catch block.
            ResultValue summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);
            return result;
        }

        bool no_args()
        {
            // Only ip and sensorList are required by execute. The username, password and
            // expression settings may be empty.
            return isParameterEmpty("ip") || isParameterEmpty("sensorList");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData result = new RemoteData();
            // The dictionary is initialised here so that it is never null, even if the query below
            // throws.
            Dictionary<string, IPMISensor> sensors = new Dictionary<string, IPMISensor>();
            try
            {
                string passWord = string.Empty, userName = string.Empty, ipAdr = string.Empty;
                string drvType = "auto";
                if (!isParameterEmpty("username"))
                {
                    userName = Parameter["username"];
                }
                if (!isParameterEmpty("ip"))
                {
                    ipAdr = Parameter["ip"];
                }
                if (!isParameterEmpty("drvType"))
                {
                    drvType = Parameter["drvType"];
                }
                if (!isParameterEmpty("password"))
                {
                    passWord = Parameter["password"];
                }

                string ipmiToolPath = "latest";
                try
                {
                    if (!isParameterEmpty("ipmiTool"))
                    {
                        ipmiToolPath = Parameter["ipmiTool"];
                    }
                }
                catch { /*default is fine*/}

                try
                {
                    sensors = funcs.getSensorDict(ipAdr, userName, passWord, drvType, ipmiToolPath);
                    // An empty sensor dictionary is reported as an error rather than returned as
                    // an empty success.
                    if (sensors.Count == 0)
                    {
                        result.setError("No sensor data found. Please make sure that IPMI is supported and activated");
                        return result;
                    }
                    foreach (KeyValuePair<string, IPMISensor> sen in sensors)
                    {
                        if (!string.IsNullOrEmpty(sen.Value.SensorValue))
                        {
                            // For example, a status value "ok" with reading "42" gives "ok, 42".
                            // An empty or null reading leaves just "ok".
                            result.addValue(sen.Key, sen.Value.DetailedStatus.Value + ", " + sen.Value.SensorValue);
                        }
                        else
                        {
                            result.addValue(sen.Key, sen.Value.DetailedStatus.Value);
                        }
                    }
                }
                catch (Exception getIpmiErr)
                {
                    // Failures from the sensor query or from building values are handled here with
                    // their own message and an early return. The outer catch therefore only sees
                    // failures that happen while reading parameters.
                    log4.Error("IpmiQueryAgent, getIPMI call", getIpmiErr);
                    result.setError("Could not read results from ipmi tool (sensor test), Please contact support under support@monitoring-vendor.example");
                    return result;
                }
            }
            catch (Exception exc)
            {
                log4.Error("IPMI Query Agent RemoteData error second Part", exc);
                result.setError("An error has occured while reading the requested information");
            }
            return result;
        }
        /// <summary>
        /// One logger is shared by the error paths of both methods.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IpmiQueryAgent));
    }
}
