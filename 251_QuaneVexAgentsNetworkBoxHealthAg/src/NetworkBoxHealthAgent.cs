/*
 * Runs a health check on a network box and answers discovery lookups, with both paths handing the
 * actual queries to the shared NetworkBoxFuncs instance. execute reads credentials, box ids and
 * tuning options from Parameter, applying defaults for any left empty. It opens a SensorDB and
 * passes everything, along with the initial Result, to getNetworkBoxResult, whose return value
 * becomes the reported result. getRemoteData reads a subset of the same parameters, maps one
 * requested information key to a single lookup, and copies the returned pairs into a RemoteData.
 * The db field keeps whatever SensorDB was last created on this agent instance.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.NetworkBoxHealthAgent
{
    /// <summary>
    /// The attribute registers the agent under its name and GUID, with metadata such as category.
    /// </summary>
    [Agent("NetworkBoxHealthAgent", "250B5546-754F-4911-8EC0-1097E6A13DC1", true,
        Author = "Alex Example", Version = "1.0.0.0", CreateDate = "14.02.2019", Category = "Network")]
    public class NetworkBoxHealthAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(NetworkBoxHealthAgent));
        private SensorDB db;
        /// <summary>
        /// Created once per agent, so execute and getRemoteData reuse the same helper instance on
        /// every call.
        /// </summary>
        private NetworkBoxFuncs funcs = new NetworkBoxFuncs();

        public override Result execute()
        {
            Result res = new Result("main", 100, Guid);

            // Any of the four required parameters being empty stops the run here, and this early
            // return skips the summary value added at the end.
            if (no_arguments())
            {
                res.State = ResultState.NOT_SUPPORTED;
                return res;
            }

            try
            {
                // Defaults apply whenever the matching parameter is empty: V2 mode on, no token or
                // VPN and service filters, and a 30-day licence threshold.
                bool isV2 = true;
                String username = String.Empty;
                String password = String.Empty;
                String token = String.Empty;
                String masterBoxId = String.Empty;
                String boxId = String.Empty;
                String selectedVpns = String.Empty;
                String ignoredServices = String.Empty;
                int minLicenseDays = 30;

                username = Parameter["username"];
                password = Parameter["password"];

                if (!isParameterEmpty("isV2"))
                {
                    // Boolean.Parse throws on text other than true or false (any casing), so the
                    // outer catch reports UNKNOWN instead.
                    isV2 = Boolean.Parse(Parameter["isV2"]);
                }

                if (!isParameterEmpty("token"))
                {
                    token = Parameter["token"];
                }

                if (!isParameterEmpty("gms_master_boxid"))
                {
                    masterBoxId = Parameter["gms_master_boxid"];
                }
                
                if (!isParameterEmpty("gms_boxid"))
                {
                    boxId = Parameter["gms_boxid"];
                }

                if (!isParameterEmpty("minLicenseDays"))
                {
                    // Non-numeric text throws here, which also ends in the UNKNOWN result.
                    minLicenseDays = Int32.Parse(Parameter["minLicenseDays"]);
                }

                if (!isParameterEmpty("selectedVPNs"))
                {
                    selectedVpns = Parameter["selectedVPNs"];
                }

                if (!isParameterEmpty("ignoredServices"))
                {
                    ignoredServices = Parameter["ignoredServices"];
                }

                //ignoreWarnings
                bool ignoreWarnings = false;
                if (!isParameterEmpty("ignoreWarnings"))
                {
                    // Unlike isV2, this uses TryParse: unparsable text such as "yes" leaves
                    // ignoreWarnings false instead of failing the run.
                    Boolean.TryParse(Parameter["ignoreWarnings"], out ignoreWarnings);
                }
                    
                try
                {
                    // A failure here is swallowed, so db keeps its earlier value, which is null on
                    // an agent's first run, and that value is passed on.
                    db = new SensorDB(GetType().Name, Guid);
                }
                catch (Exception)
                {
                }

                // The returned Result replaces res, so its state and message decide what the
                // summary below records.
                res = funcs.getNetworkBoxResult(username, password, masterBoxId, boxId, selectedVpns, ignoredServices, minLicenseDays, ignoreWarnings, token, isV2, db, res);
            }
            catch (Exception e)
            {
                log4.Error("Network Box Agent, execute", e);
                res.Message = "Unknown error occured while initalizing our Network Box check!";
                res.State = ResultState.UNKNOWN;
                // Reached for parse failures and for anything getNetworkBoxResult throws; the
                // error is logged and the state becomes UNKNOWN.
                res.addValue("unknownInitErr", new ResultValue(ResultState.UNKNOWN));
            }

            // Added on both the success and error paths, always carrying the state res holds at
            // this point.
            res.addValue("summary", new ResultValue(res.State));

            log4.Debug("NetworkBox JSON: " + res);

            return res;
        }
        #region methods

        /// <summary>
        /// Returns true if any one of the required parameters is empty; execute treats that as
        /// NOT_SUPPORTED.
        /// </summary>
        public bool no_arguments()
        {
            return (isParameterEmpty("username") ||
                    isParameterEmpty("password") ||
                    isParameterEmpty("gms_master_boxid") ||
                    isParameterEmpty("gms_boxid"));
        }

        #endregion methods

        #region configurations

        public override List<AgentConfiguration> getConfigurations()
        {
            // A new empty list on every call, so the agent offers no configuration entries.
            List<AgentConfiguration> list = new List<AgentConfiguration>();
            return list;
        }

        #endregion configurations

        #region remote

        /// <summary>
        /// Fills a RemoteData for one lookup named by information; an unmatched key returns it
        /// empty, with no error set.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                // Box ids are optional here, so the vpn and service lookups can run with empty
                // ids.
                bool isV2 = true;
                String token = String.Empty;
                String username = Parameter["username"];
                String password = Parameter["password"];
                String boxId = String.Empty;
                if (!isParameterEmpty("gms_boxid"))
                {
                    boxId = Parameter["gms_boxid"];
                }
                String masterBoxId = String.Empty;
                if (!isParameterEmpty("gms_master_boxid"))
                {
                    masterBoxId = Parameter["gms_master_boxid"];
                }

                if (!isParameterEmpty("isV2"))
                {
                    isV2 = bool.Parse(Parameter["isV2"]);
                }

                if (!isParameterEmpty("token"))
                {
                    token = Parameter["token"];
                }
                Dictionary<string, string> hmap;
                switch (information)
                {
                    case "masterboxid":
                        {
                            // The true flag and the literal "null" differ from the boxid case,
                            // which passes false and a real master id when one is set.
                            var networkBoxes = funcs.getAllNetworkBoxes(username, password, isV2, true, token, "null");
                            foreach (var key in networkBoxes)
                            {
                                data.addValue(key.Key, key.Value);
                            }
                            // An empty result still returns the data object, but with an error
                            // message attached.
                            if (networkBoxes.Count == 0)
                            {
                                data.setError("No NetworkBox found!");
                            }
                            break;
                        }
                    case "boxid": //Discovery
                        hmap = new Dictionary<string, string>();
                        // With no master id set, the literal string "null" is sent in its place,
                        // just as in the masterboxid lookup.
                        if (masterBoxId.Length > 0)
                        {
                            hmap = funcs.getAllNetworkBoxes(username, password, isV2, false, token, masterBoxId);
                        }
                        else
                        {
                            hmap = funcs.getAllNetworkBoxes(username, password, isV2, false, token, "null");
                        }
                        foreach (var key in hmap)
                        {
                            data.addValue(key.Key, key.Value);
                        }
                        if (hmap.Count == 0)
                        {
                            data.setError("No NetworkBox found!");
                        }
                        break;

                    case "vpn":
                        // Uses both box ids, which may be empty strings if their parameters were
                        // not set.
                        var vpns = funcs.getVPNStats(username, password, isV2, masterBoxId, boxId, token);
                        foreach (var key in vpns)
                        {
                            data.addValue(key.Key, key.Value);
                        }
                        if (vpns.Count == 0)
                        {
                            data.setError("No vpns found!");
                        }
                        break;

                    case "service":
                        // Same inputs as the VPN lookup; only the reported statistics and the
                        // empty-result message differ.
                        var serviceStats = funcs.getServiceStats(username, password, isV2, masterBoxId, boxId, token);
                        foreach (var key in serviceStats)
                        {
                            data.addValue(key.Key, key.Value);
                        }
                        if (serviceStats.Count == 0)
                        {
                            data.setError("No services found!");
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                log4.Error("NetworkBox Remote Data", e);
                // Any exception, including a bad isV2 value, gives one generic error and hides the
                // cause, which goes only to the log.
                data.setError("Could not read remote Data");
            }

            return data;
        }

        #endregion remote
    }
}
