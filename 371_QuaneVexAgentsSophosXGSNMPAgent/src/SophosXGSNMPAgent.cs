/*
 * Runs an SNMP health check against a firewall and answers lookup requests for the lists a user
 * can pick from. execute reads the host's parameters, keeps defaults for any optional value that
 * is missing or fails to parse, and hands everything to one helper call that builds the result.
 * getRemoteData reads the same address and community and fills a key/value answer from one of five
 * helper lookups, chosen by the requested kind. Both paths refuse to run unless "ip" and
 * "community" are filled, and both turn any exception into an error or unknown state instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.SophosXGSNMPAgent
{
    [Agent("SophosXGSNMPAgent", "E136FAEC-8F65-462D-9FED-CCDAF1D79CF6", false, Author = "Jane Doe", Version = "6.0.0.0", CreateDate = "14.12.2024", Category = "Network")]
    public class SophosXGSNMPAgent : Agent.Generics.GenericAgent
    {
        /// <summary>
        /// One static logger shared by all instances; the debug line records each finished result
        /// and the error lines record every caught exception.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosXGSNMPAgent));

        /// <summary>
        /// A single helper instance per agent, used by both the health check and the lookup
        /// requests.
        /// </summary>
        private SophosXGSNMPFuncs funcs = new SophosXGSNMPFuncs();

        /// <summary>
        /// Returns ERROR without contacting the device when address or community is empty, UNKNOWN
        /// when setup throws, and otherwise whatever state the helper sets.
        /// </summary>
        public override Result execute()
        {
            // Created before validation so the early return, the helper call and the failure path
            // all work on the same result object.
            Result res = new Result("main", 100, Guid);

            // This early return skips the "summary" value that every other path adds.
            if (no_arguments())
            {
                res.State = ResultState.ERROR;
                return res;
            }

            // execute
            try
            {
                string community = "public";
                string ip = string.Empty;
                string selectedSVCs = string.Empty;
                string selectedIfcs = string.Empty;
                string selectedVPNs = string.Empty;
                string selectedAPs = string.Empty;
                string selectedLicences = string.Empty;
                // Defaults used when the matching parameter is absent or cannot be parsed.
                int maxUsageWarn = 90;
                int minDaysSinceLicenseExpiration = 30;
                bool checkHAMode = false;

                // These two reads need no guard because no_arguments has already confirmed both
                // are non-empty.
                ip = Parameter["ip"];
                community = Parameter["community"];
                // Each optional parameter gets its own try block so one bad value does not discard
                // the others; for example, maxUsage "abc" makes int.Parse throw, the exception is
                // swallowed and the limit stays 90.
                try
                {
                    if (!isParameterEmpty("maxUsage"))
                    {
                        maxUsageWarn = int.Parse(Parameter["maxUsage"]);
                    }
                }
                catch (Exception) { }
                try
                {
                    if (!isParameterEmpty("selectedSVCs"))
                    {
                        selectedSVCs = Parameter["selectedSVCs"];
                    }
                }
                catch (Exception) { }
                try
                {
                    if (!isParameterEmpty("selectedIfcs"))
                    {
                        selectedIfcs = Parameter["selectedIfcs"];
                    }
                }
                catch (Exception) { }
                try
                {
                    if (!isParameterEmpty("selectedVPNs"))
                    {
                        selectedVPNs = Parameter["selectedVPNs"];
                    }
                }
                catch (Exception) { }
                try
                {
                    if (!isParameterEmpty("selectedAPs"))
                    {
                        selectedAPs = Parameter["selectedAPs"];
                    }
                }
                catch (Exception) { }
                try
                {
                    if (!isParameterEmpty("checkHAMode"))
                    {
                        // bool.Parse accepts only "true" or "false", ignoring case, so a value
                        // such as "1" throws and HA checking stays off.
                        checkHAMode = bool.Parse(Parameter["checkHAMode"]);
                    }
                }
                catch (Exception) { }
                try
                {
                    if (!isParameterEmpty("minDaysSinceLicenseExpiration"))
                    {
                        minDaysSinceLicenseExpiration = int.Parse(Parameter["minDaysSinceLicenseExpiration"]);
                    }
                }
                catch (Exception) { }

                try
                {
                    if (!isParameterEmpty("selectedLicences"))
                    {
                        selectedLicences = Parameter["selectedLicences"];
                    }
                }
                catch (Exception) { }

                // The current result is passed in and the helper's return value replaces it, so
                // the final state and message come from the helper.
                res = funcs.getSophosXGSNMPHealth(ip, community, maxUsageWarn, maxUsageWarn, selectedSVCs, selectedIfcs, selectedVPNs, selectedAPs, checkHAMode, selectedLicences, minDaysSinceLicenseExpiration, res);
            }
            catch (Exception e)
            {
                // Any exception not caught above, including one from the helper, lands here and
                // marks the whole check UNKNOWN with an extra "unknownInitErr" value.
                log4.Error("Sophox XG SNMP Health, execute", e);
                res.State = ResultState.UNKNOWN;
                res.Message = "Could not init Sophos XG SNMP health check";
                res.addValue("unknownInitErr", new ResultValue(ResultState.UNKNOWN));
            }
            // Added after both the success and failure paths, so "summary" always mirrors the
            // final state of those runs.
            res.addValue("summary", new ResultValue(res.State));
            log4.Debug("RSM: " + res.ToString());
            return res;
        }


        /// <summary>
        /// True when either required parameter is empty; shared by both entry points so they apply
        /// the same rule.
        /// </summary>
        private bool no_arguments()
        {
            return (isParameterEmpty("ip") || isParameterEmpty("community"));
        }

        /// <summary>
        /// Answers the request named by information ("services", "interfaces", "tunnel", "ap" or
        /// "licences") with the helper's key/value pairs copied one by one into the response.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData res = new RemoteData();
            try
            {
                string community = "public";
                string ip = string.Empty;

                // Checked inside the try, so a failure while reading parameters is also reported
                // as an error rather than thrown.
                if (no_arguments())
                {
                    res.setError("Not all arguments filled out!");
                    return res;
                }

                community = Parameter["community"];
                ip = Parameter["ip"];

                Dictionary<string, string> dic = new Dictionary<string, string>();
                switch (information)
                {
                    // An unrecognised request falls through with an empty response and no error
                    // set.
                    default:
                        break;
                    case "services":
                        try
                        {
                            dic = funcs.getServices(ip, community);
                            // An empty result is reported as an error; this break exits the
                            // switch, so nothing is added.
                            if (dic.Count == 0)
                            {
                                res.setError("No entries found!");
                                break;
                            }
                            // Keys are copied as the helper returns them; the response ends up
                            // holding the same entries.
                            foreach (KeyValuePair<string, string> item in dic)
                            {
                                res.addValue(item.Key, item.Value);
                            }
                        }
                        catch (Exception e)
                        {
                            log4.Error("SecurePointHealth remoteData services, snmp", e);
                            res.setError("Could not load Sophos services!");
                        }
                        break;
                    case "interfaces":
                        try
                        {
                            dic = funcs.getInterfaces(ip, community);
                            if (dic.Count == 0)
                            {
                                res.setError("No entries found!");
                                break;
                            }
                            foreach (KeyValuePair<string, string> item in dic)
                            {
                                res.addValue(item.Key, item.Value);
                            }
                        }
                        catch (Exception e)
                        {
                            log4.Error("SecurePointHealth remoteData interfaces, snmp", e);
                            res.setError("Could not load Sophos interfaces!");
                        }
                        break;
                    case "tunnel":
                        try
                        {
                            dic = funcs.getVPNTunnel(ip, community);
                            if (dic.Count == 0)
                            {
                                res.setError("No entries found!");
                                break;
                            }
                            foreach (KeyValuePair<string, string> item in dic)
                            {
                                res.addValue(item.Key, item.Value);
                            }
                        }
                        catch (Exception e)
                        {
                            log4.Error("SecurePointHealth remoteData tunnels, snmp", e);
                            res.setError("Could not load Sophos IPSec tunnels!");
                        }
                        break;
                    case "ap":
                        try
                        {
                            dic = funcs.getAP(ip, community);
                            if (dic.Count == 0)
                            {
                                res.setError("No entries found!");
                                break;
                            }
                            foreach (KeyValuePair<string, string> item in dic)
                            {
                                res.addValue(item.Key, item.Value);
                            }
                        }
                        catch (Exception e)
                        {
                            log4.Error("SecurePointHealth remoteData ap, snmp", e);
                            res.setError("Could not load Sophos access points!");
                        }
                        break;
                    case "licences":
                        try
                        {
                            dic = funcs.getLicences(ip, community);
                            if (dic.Count == 0)
                            {
                                res.setError("No entries found!");
                                break;
                            }
                            foreach (KeyValuePair<string, string> item in dic)
                            {
                                res.addValue(item.Key, item.Value);
                            }
                        }
                        catch (Exception e)
                        {
                            log4.Error("SecurePointHealth remoteData licences, snmp", e);
                            res.setError("Could not load Sophos licenses!");
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                log4.Error("Sophos XG SNMP, getRemoteData", e);
                res.setError(e.Message);
            }
            return res;
        }


        /// <summary>
        /// Adds nothing to the base configuration list.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            return base.getConfigurations();
        }
    }
}
