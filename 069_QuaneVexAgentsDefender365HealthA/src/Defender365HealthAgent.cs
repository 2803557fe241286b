/*
 * Windows Defender health agent. `execute` checks the three credential parameters, reads optional
 * day, percentage, ignore-list and report-level settings over built-in defaults, and hands them to
 * `Defender365Funcs.getDefender365Health`, which returns the filled result. `getRemoteData` uses
 * the same credentials to list every endpoint with its last signature update. `Endpoint`, `Alert`,
 * `Recommendation` and `Vulnerability` are plain holders whose only logic is in their derived
 * properties.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.Defender365HealthAgent
{
    [Agent("Defender365HealthAgent", "114A2E9D-E63E-466F-BA28-CC0D964B3EC6",true, Author = "Alex Example", Version = "1.0", CreateDate = "23.05.2023", Category = "Operating System")]

    public class Defender365HealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Defender365HealthAgent));
        /// <summary>
        /// One instance per agent object, shared by `execute` and `getRemoteData`.
        /// </summary>
        private Defender365Funcs funcs = new Defender365Funcs();
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            //No Parameters
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                string tenantID = Parameter["tenantID"];
                string appID = Parameter["appID"];
                string clientSecret = Parameter["clientSecret"];

                // Defaults of 2 and 4 days apply only when the matching parameter is empty.
                int windowsEndpointTime = 2;
                int serverEndpointTime = 4;
                if (!isParameterEmpty("daysServer"))
                {
                    // `TryParse` writes 0 on failure, so a non-numeric value replaces the default
                    // with 0 rather than keeping it.
                    Int32.TryParse(Parameter["daysServer"], out windowsEndpointTime);
                    
                }
                if (!isParameterEmpty("daysClient"))
                {
                    Int32.TryParse(Parameter["daysClient"], out serverEndpointTime);
                }

                // Defaults to 20; an unparsable value also becomes 0 here.
                double maxPercentFailedEndpoints = 20;
                if (!isParameterEmpty("maxPercentageFailedClients"))
                {
                    Double.TryParse(Parameter["maxPercentageFailedClients"], out maxPercentFailedEndpoints);
                }

                // Handed on as the raw parameter string, unsplit.
                string ignoreEndpoints = string.Empty;
                if (!isParameterEmpty("ignoredEndpoints"))
                {
                    ignoreEndpoints =Parameter["ignoredEndpoints"];
                }

                // Report levels default to Medium for general findings and Critical for CVEs.
                string defender365Level = "Medium";
                if (!isParameterEmpty("reportLevel"))
                {
                    defender365Level = Parameter["reportLevel"];

                }
                string defender365LevelCVE = "Critical";
                if (!isParameterEmpty("reportLevelCVE"))
                {
                    defender365LevelCVE = Parameter["reportLevelCVE"];

                }

                // The returned object replaces `result`, so everything after this line works on
                // what `getDefender365Health` produced.
                result = funcs.getDefender365Health(tenantID, appID, clientSecret, windowsEndpointTime, serverEndpointTime, maxPercentFailedEndpoints, ignoreEndpoints, defender365Level, defender365LevelCVE, result);

               
            }
            catch (Exception ex)
            {
                // Any exception from reading parameters or from the health check lands here and
                // turns the whole run into Error with a fixed message.
                result.State = ResultState.Error;
                log4.Error("Defende365 init failure", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.Message = "--An unknown error occured during the initialisation of our Defender365 check"; 
            }

            // Runs on both the success and error paths and copies the final state, so summary is
            // Error after a caught exception.
            result.addValue("summary", new ResultValue(result.State));

            log4.Debug("JSON: "+result.ToString());
            return result;
        }

        /// <summary>
        /// True when any one of the three credentials is empty; both entry points refuse to contact
        /// the tenant in that case.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("tenantID") || isParameterEmpty("appID") || isParameterEmpty("clientSecret");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData rd = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    rd.setError("Not all arguments filled out!");
                    return rd;
                }

                string tenantID = Parameter["tenantID"];
                string appID = Parameter["appID"];
                string clientSecret = Parameter["clientSecret"];
                List<Endpoint> allEndpoints = funcs.getAllEndpoints(tenantID, appID, clientSecret);
                // An empty list is reported as an error rather than returned as empty data.
                if (allEndpoints.Count == 0)
                {
                    rd.setError("No endpoints found!!");
                    return rd;
                }
                foreach (Endpoint endpoint in allEndpoints)
                {
                    // Endpoints whose signature update was never set show `DateTime.MinValue` as
                    // text.
                    rd.addValue(endpoint.DnsName, endpoint.lastSigUpdate.ToString());
                }

            }
            catch (Exception ex)
            {
                // The error is set on the same object that may already hold some endpoint values,
                // and it is still returned.
                rd.setError("Could not receive endpoint data");
                log4.Error("Remote Data error", ex);
            }
            return rd;

        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            return base.getConfigurations();
        }

       
    }

    public class Endpoint
    {
        public string Id { get; set; } = string.Empty;
        public string DnsName { get; set; } = string.Empty;
        public DateTime LastSeen { get; set; } = DateTime.MinValue;
        public string OsName { get; set; } = string.Empty;
        public DateTime lastSigUpdate { get; set; } = DateTime.MinValue;
        public DateTime lastEnginUpdate { get; set; } = DateTime.MinValue;
        public DateTime lastPlatformUpdate { get; set; } = DateTime.MinValue;
        public bool isSigUpToDate { get; set; } = false;
        public bool isEngUpToDate { get; set; } = false;
        public bool isPlatUpToDate { get; set; } = false;
        /// <summary>
        /// Case-insensitive substring test on `OsName`, e.g. "Windows Server" gives true, "Windows
        /// 11" false and an empty name false.
        /// </summary>
        public bool isServer
        {
            get
            {
                if (OsName.ToLower().Contains("server"))
                {
                    return true;
                }
                return false;
            }
        }

    }

    public class Alert
    {
        public string Id { get; set; } = string.Empty;
        public string Severity { get; set; } = "UnSpecified";
        public string ThreatName { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime LastUpdate { get; set; } = DateTime.MinValue;
        public string DnsName { get; set; } = string.Empty;
        public DateTime ResolveDate { get; set; } = DateTime.MinValue;
        /// <summary>
        /// `DateTime.MinValue` marks an unresolved alert, so only an explicitly set `ResolveDate`
        /// counts as resolved.
        /// </summary>
        public bool isResolved
        {
            get
            {
                if (ResolveDate == DateTime.MinValue)
                {
                    return false;
                }
                return true;
            }
        }

    }
    public class Recommendation
    {
        public string Name { get; set; } = string.Empty;
        public bool ActiveAlert { get; set; }
        public int SeverityScore { get; set; }
        public int exposedMachines { get; set; } 
        public int totalMachines { get; set; }
        public double exposurePercentage
        {
            get
            {
                // Rounds the ratio to one decimal before scaling, e.g. 3 of 7 gives 0.4286, then
                // 0.4, then 40. With `totalMachines` at 0 the double division yields NaN or
                // infinity instead of throwing.
                return Math.Round((double)exposedMachines / (double)totalMachines,1)*100;
            }
        }
    }
    public class Vulnerability
    {
       public double CVSScore { get; set; } 
       public string Name { get; set; } = string.Empty;
       public string Severity { get; set; } = string.Empty;
       public string Description { get; set; } = string.Empty;
    }

}
