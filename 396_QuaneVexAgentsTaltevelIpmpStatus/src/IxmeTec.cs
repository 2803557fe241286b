/*
 * Checks a server's hardware health over IPMI and reports it as an agent result. execute stops
 * with Failure when ip or serialnumber is missing. Otherwise it reads the optional parameters with
 * their defaults, hands them to TaltevelIpmiFuncs, and adds a summary value that carries the final
 * state. getRemoteData instead asks IPMIStatusFuncs for the raw sensor table and returns one text
 * line per sensor. getConfigurations offers the agent only on a matching manufacturer and a server
 * OS. All settings come from the inherited Parameter dictionary and are checked with
 * isParameterEmpty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;

using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.IpmiStatusAgent;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.TaltevelIpmpStatusAgent
{
    [QuaneVex.DataTypes.Agents.Agent("IxmeTec", "06DB07B8-6595-4342-A49C-F7BD0146EA2B", true, Author = "Jan Weber",
                                      Version = "1.0.511.0", CreateDate = "09.05.2014", Category = "Operating System")]
    public class IxmeTec : GenericAgent
    {
        /// <summary>
        /// One helper instance is created per agent object and reused by every execute call; it
        /// makes the IPMI call and fills the main result.
        /// </summary>
        private TaltevelIpmiFuncs funcs = new TaltevelIpmiFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IxmeTec));

        #region Execution code

        /// <summary>
        /// Returns a Result named main. Only a missing ip or serialnumber returns early, with
        /// Failure and no summary value; both the normal path and the exception path end by adding
        /// summary.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            try
            {
                //no_args: Check if ip and serialnumber are supplied
                if (no_args())
                {
                    result.State = ResultState.Failure;
                    return result;
                }

                // Indexed without a check because no_args has already returned false, so ip is
                // present.
                string ip = Parameter["ip"];

                string username = string.Empty;
                string password = string.Empty;

                bool highDetail = false;
                // Default for the ipmiSelSev parameter read further down, not for measurementType,
                // which fills typeOfMeasurement instead.
                string measType = "noCheck";

                string serial = string.Empty;
                if (!isParameterEmpty("serialnumber"))
                {
                    serial = Parameter["serialnumber"];
                }

                // The default is 30, but text that does not parse makes Int32.TryParse set the
                // value to 0, so for example "abc" gives 0 rather than 30.
                int minLicenseLeft = 30;
                if (!isParameterEmpty("minLicenseLeft"))
                {
                    Int32.TryParse(Parameter["minLicenseLeft"], out minLicenseLeft);
                }

                string typeOfMeasurement = "unknown";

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
                    typeOfMeasurement = Parameter["measurementType"];
                }

                if (!isParameterEmpty("highDetail"))
                {
                    // Boolean.TryParse accepts only "true" or "false" in any letter case; values
                    // such as "1" or "yes" leave highDetail false.
                    Boolean.TryParse(Parameter["highDetail"], out highDetail);
                }

                string drvType = "auto";
                if (!isParameterEmpty("drvType"))
                {
                    drvType = Parameter["drvType"];
                }

                string ignoreSensors = string.Empty;
                // Each of these optional reads has its own empty catch, so a failed lookup keeps
                // that parameter's default and the remaining parameters are still read.
                try
                {
                    if (!isParameterEmpty("ignoreSensors"))
                    {
                        ignoreSensors = Parameter["ignoreSensors"];
                    }
                }
                catch
                {
                }

                bool ignoreWarnings = false;
                try
                {
                    if (!isParameterEmpty("ignoreWarnings"))
                    {
                        Boolean.TryParse(this.Parameter["ignoreWarnings"], out ignoreWarnings);
                    }
                }
                catch
                {
                }

                try
                {
                    if (!isParameterEmpty("ipmiSelSev"))
                    {
                        measType = Parameter["ipmiSelSev"];
                    }
                }
                catch
                {
                }
                string ipmiTool = "latest";
                try
                {
                    if (!isParameterEmpty("ipmiTool"))
                    {
                        ipmiTool = this.Parameter["ipmiTool"];
                    }
                }
                catch
                {
                }
                bool noCacheFile = false;
                try
                {
                    if (!isParameterEmpty("noCacheFile"))
                    {
                        Boolean.TryParse(this.Parameter["noCacheFile"], out noCacheFile);
                    }
                }
                catch
                {
                }

                // Passes the existing result in and keeps the one returned; the helper sets state,
                // values and message and catches its own exceptions, so this outer catch mainly
                // covers the parameter reads above.
                result =
                    funcs.getTaltevelIpmiInfo(serial, minLicenseLeft, ip, username, password, highDetail, 
                    typeOfMeasurement, drvType, ignoreSensors, ignoreWarnings, measType, noCacheFile,ipmiTool, ContainerLink, result);
            }
            catch (Exception ex)
            {
                // Any exception here sets state Error and adds an unknownInitErr value, which
                // keeps this path apart from the helper's unknownErr value.
                log4.Error("Taltevel Ipmi execute", ex);
                result.Message = "Unknown error occured while gathering information via ipmi on your taltevel system!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Copies the final state into a summary value, so summary matches the result, for
            // example Error after the catch above.
            ResultValue sumTemp = new ResultValue(result.State);
            result.addValue("summary", sumTemp);

            return result;
        }

        #endregion

        #region RemoteData

        /// <summary>
        /// Errors are recorded on the RemoteData with setError instead of being thrown, and the
        /// object is marked finished before it is returned.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData(600000);
            Dictionary<string, IPMISensor> parameterFko = new Dictionary<string, IPMISensor>();
            try
            {
                string ip = String.Empty;
                string username = String.Empty;
                string password = String.Empty;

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
                string ipmiTool = "latest";
                try
                {
                    if (!isParameterEmpty("ipmiTool"))
                    {
                        ipmiTool = this.Parameter["ipmiTool"];
                    }
                }
                catch
                {
                }
                bool noCacheFile = false;
                try
                {
                    if (!isParameterEmpty("noCacheFile"))
                    {
                        Boolean.TryParse(this.Parameter["noCacheFile"], out noCacheFile);
                    }
                }
                catch
                {
                }

                try
                {
                    // Reads the sensor table directly through IPMIStatusFuncs and bypasses the
                    // Taltevel helper; an empty dictionary is reported as an error rather than as
                    // an empty list.
                    parameterFko = new IPMIStatusFuncs().getSensorDict(ip, username, password, drvType,ipmiTool);
                    if (parameterFko.Count == 0)
                    {
                        remoteData.setError("No sensor data found. Please make sure that IPMI is supported and activated");
                    }
                    else
                    {
                        foreach (KeyValuePair<string, IPMISensor> sF in parameterFko)
                        {
                            // With a reading, the line is the status, a comma and the reading, so
                            // status OK with reading 42 gives "OK, 42"; with no reading it is the
                            // status alone.
                            if (!String.IsNullOrEmpty(sF.Value.SensorValue))
                            {
                                remoteData.addValue(sF.Key, sF.Value.DetailedStatus.Value + ", " + sF.Value.SensorValue);
                            }
                            else
                            {
                                remoteData.addValue(sF.Key, sF.Value.DetailedStatus.Value);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // This inner catch reports a failed IPMI tool call; the outer catch below
                    // covers failures while reading the parameters.
                    log4.Error("TaltevelIPMI, getIPMI call", e);
                    remoteData.setError("Could not read results from ipmi tool (sensor test), Please contact support under support@monitoring-help.example");
                }
            }
            catch (Exception e)
            {
                log4.Error("TaltevelIPMI Agent RemoteData error second Part", e);
                remoteData.setError("An error has occured while reading the requested information");
            }
            // Reached after both catches, so the caller gets a finished RemoteData whether or not
            // an error was set.
            remoteData.finished();
            return remoteData;
        }

        #endregion

        /// <summary>
        /// Offers one configuration with interval 15, only when the first manufacturer string
        /// contains "taltevel" in any case and the OS is a server edition. Any exception gives an
        /// empty list.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> confs = new List<AgentConfiguration>();

            try
            {
                String[] manufacturer = SystemInfo.detectSystemManufacturer();

                // Fewer than two entries from manufacturer detection give no configuration; after
                // this check only the first entry is compared.
                if (manufacturer.Length > 1)
                {
                    string pcInfo = manufacturer[0];
                    string pcName = manufacturer[0];

                    if (pcInfo.ToLower().Contains("taltevel") || pcName.ToLower().Contains("taltevel"))
                    {
                        if (OsInformation.Instance.IsServer)
                        {
                            AgentConfiguration c = new AgentConfiguration(AgentType, "Taltevel Server Health via IPMI", 15);
                            confs.Add(c);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return confs;
        }

        #region Specific methods

        /// <summary>
        /// True when either required parameter is empty; execute then returns Failure before any
        /// IPMI call.
        /// </summary>
        private bool no_args()
        {
            return (isParameterEmpty("ip") || isParameterEmpty("serialnumber"));
        }

        #endregion
    }
}
