/*
 * Runs a health check of a Synology NAS over SNMP through SynologyNasFuncs and plugs it into the
 * GenericAgent framework. execute reads the agent's Parameter dictionary and turns each optional
 * setting into a typed value with a fallback default. It adds SNMPv3 credentials when isV3 is set,
 * then hands everything, plus the starting Result, to getSynologyHealth, whose returned Result
 * becomes the answer. getRemoteData uses the same connection settings to list volumes or disks for
 * the user to choose from. getConfigurations proposes one configuration per SNMP-discovered device
 * whose description looks like a DiskStation.
 */
using System;
using System.Collections.Generic;
using log4net;
using log4net.Core;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System.ComponentModel;
using System.Linq;

namespace QuaneVex.Agents.SynologyNASHealthAgent
{
    [Agent("SynologyNASHealthAgent", "88D308FF-10E0-4caa-BFBE-F78A82E57FB4", false, Author = "Alex Example",
        Version = "1.0.511.0", CreateDate = "14.02.2013", Category = "Operating System")]
    public class SynologyNASHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SynologyNASHealthAgent));
        /// <summary>
        /// One SynologyNasFuncs per agent instance, shared by execute and getRemoteData; every
        /// device query goes through it.
        /// </summary>
        SynologyNasFuncs funcs = new SynologyNasFuncs();

        public override Result execute()
        {
            // Created first so the early Failure return and the error path have an object to fill;
            // on success it is replaced by what getSynologyHealth returns, which receives this
            // same object as its last argument.
            var result = new Result("main", 105, Guid);
            // An empty ip or community ends the run as Failure at once, and unlike the other exits
            // no summary value is added.
            if (no_arguments())
            {
                result.State = ResultState.Failure;
                return result;
            }
            try
            {
                var ip = Parameter["ip"];
                // Defaults used when a parameter is absent; the five SNMPv3 strings stay empty
                // unless isV3 turns out true.
                var community = "public";
                var notify_upgrade = false;
                string user = string.Empty;
                string authentication = string.Empty;
                string authPhrase = string.Empty;
                string encryption = string.Empty;
                string privPhrase = string.Empty;
                var isV3 = false;


                if (!isParameterEmpty("community"))
                    community = Parameter["community"];

                var ignoredDisks = string.Empty;
                if (!isParameterEmpty("ignoredDisks"))
                    ignoredDisks = Parameter["ignoredDisks"];

                // Each optional setting below follows one pattern: the default stays unless the
                // parameter is present and parses. So capacityThreshold "90" gives 90, while "90%"
                // throws inside int.Parse, is swallowed, and leaves -1 to be passed on.
                var capacityThreshold = -1;
                try
                {
                    if (!isParameterEmpty("capacityThreshold"))
                        capacityThreshold = int.Parse(Parameter["capacityThreshold"]);
                }
                catch
                {
                    //ignore
                }


                // minUps, maxTemp and maxDiskTemp likewise stay -1 when absent or unparsable;
                // ignoreVol is copied as raw text with no parsing.
                var minUps = -1;
                try
                {
                    if (!isParameterEmpty("minUpsRuntimeSeconds"))
                        minUps = int.Parse(Parameter["minUpsRuntimeSeconds"]);
                }
                catch (Exception)
                {
                    //ignore
                }

                var ignoreVol = string.Empty;
                try
                {
                    if (!isParameterEmpty("ignoreVolumes"))
                        ignoreVol = Parameter["ignoreVolumes"];
                }
                catch (Exception)
                {
                    //ignore
                }

                var maxTemp = -1;
                try
                {
                    if (!isParameterEmpty("maxTemp"))
                        maxTemp = int.Parse(Parameter["maxTemp"]);
                }
                catch (Exception)
                {
                    //ignore
                }

                // Temperature alerts are on by default; only a parsable "false" turns them off,
                // while a value like "no" fails bool.Parse and keeps true.
                var notifyTempAlert = true;
                try
                {
                    if (!isParameterEmpty("notifyTemperatureAlert"))
                        notifyTempAlert = bool.Parse(Parameter["notifyTemperatureAlert"]);
                }
                catch (Exception)
                {
                    //ignore
                }


                var maxDiskTemp = -1;
                try
                {
                    if (!isParameterEmpty("maxTempDisk"))
                        maxDiskTemp = int.Parse(Parameter["maxTempDisk"]);
                }
                catch (Exception)
                {
                    //ignore
                }



                // Fills notify_upgrade, declared earlier with default false, rather than a new
                // local.
                try
                {
                    if (!isParameterEmpty("alertUpgrade"))
                        notify_upgrade = bool.Parse(Parameter["alertUpgrade"]);
                }
                catch (Exception)
                {
                    //ignore
                }

                // SMART checking is on unless the parameter parses to false.
                var checkSmart = true;
                try
                {
                    if (!isParameterEmpty("checkSmart"))
                        checkSmart = bool.Parse(Parameter["checkSmart"]);
                }
                catch (Exception)
                {
                    //ignore
                }

                // The error and bad-sector limits default to 1 and 10 when absent or unparsable.
                var max_errors = 1;
                try
                {
                    if (!isParameterEmpty("maxDetectedErrors"))
                        max_errors = int.Parse(Parameter["maxDetectedErrors"]);
                }
                catch (Exception)
                {
                    //ignore
                }

                var max_bad_sectors = 10;
                try
                {
                    if (!isParameterEmpty("maxBadSectors"))
                        max_bad_sectors = int.Parse(Parameter["maxBadSectors"]);
                }
                catch (Exception)
                {
                    //ignore
                }

                var minimum_rem_life = -1;
                try
                {
                    if (!isParameterEmpty("minimumRemLife"))
                        minimum_rem_life = int.Parse(Parameter["minimumRemLife"]);
                }
                catch (Exception)
                {
                    //ignore
                }

                // ignorePast and ignorePing default to false and are passed through unchanged.
                var ignorePast = false;
                try
                {
                    if (!isParameterEmpty("ignoreInThePast"))
                        ignorePast = bool.Parse(Parameter["ignoreInThePast"]);
                }
                catch (Exception)
                {
                    //ignore
                }

                var ignorePing = false;
                try
                {
                    if (!isParameterEmpty("ignorePing"))
                        ignorePing = bool.Parse(Parameter["ignorePing"]);
                }
                catch (Exception)
                {
                    //ignore
                }

                // Unlike the options above, this parse has no try of its own: a value other than
                // true or false reaches the outer catch and the whole run ends as Error.
                if (!isParameterEmpty("isV3"))
                    isV3 = bool.Parse(Parameter["isV3"]);

                if (isV3)
                {
                    // With v3, all five credential parameters must be non-empty; a single missing
                    // one fails the run before any device query.
                    if (no_argumentsV3())
                    {
                        result.State = ResultState.Failure;
                        return result;
                    }

                    // Read without fallbacks because no_argumentsV3 has just confirmed each is
                    // non-empty.
                    user = Parameter["snmpUser"];
                    authentication = Parameter["authentication"];
                    authPhrase = Parameter["authPhrase"];
                    encryption = Parameter["encryption"];
                    privPhrase = Parameter["privPhrase"];
                }


                // Argument order must match getSynologyHealth's signature exactly: neighbours
                // share types (several ints and bools), so a swap still compiles yet hands a value
                // to the wrong limit.
                result = funcs.getSynologyHealth(ip, community, ignoredDisks, capacityThreshold, minUps, ignoreVol, maxTemp, notify_upgrade,
                    checkSmart, maxDiskTemp, max_bad_sectors, minimum_rem_life, ignorePast, isV3, user, authentication, authPhrase, encryption, privPhrase, max_errors, ignorePing, notifyTempAlert, result);
            }
            catch (Exception exception)
            {
                // Any exception from parsing or the device query is logged and turned into an
                // Error result carrying an unknownInitErr value, instead of escaping to the
                // caller.
                log4.Error("Synology Health, execute", exception);
                result.State = ResultState.Error;
                result.Message = "Could not init Synology health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // Added on both the success and the error path and mirrors the final state; the early
            // Failure returns skip it.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// True when ip or community is empty; execute and both getRemoteData branches use it as
        /// their precondition check.
        /// </summary>
        private bool no_arguments()
        {
            if (isParameterEmpty("ip") || isParameterEmpty("community"))
                return true;
            return false;
        }


        /// <summary>
        /// Returns false only when every one of the five SNMPv3 parameters has a value; one empty
        /// parameter makes it true.
        /// </summary>
        public bool no_argumentsV3()
        {
            if (!isParameterEmpty("snmpUser") && !isParameterEmpty("authentication") && !isParameterEmpty("authPhrase") && !isParameterEmpty("encryption") && !isParameterEmpty("privPhrase"))
                return false;
            return true;
        }

        /// <summary>
        /// START getRemote
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            // The same RemoteData object is returned on every path; problems are reported through
            // setError, not by throwing.
            var remote = new RemoteData();
            // Only the exact string "ignoreVol" asks for volumes; any other value, including null,
            // falls through to the disk listing branch.
            if (information == "ignoreVol")
            {
                try
                {
                    if (no_arguments())
                        remote.setError("Not all required parameters are filled!");
                    else
                    {
                        var ip = Parameter["ip"];
                        var community = "public";
                        if (!isParameterEmpty("community"))
                            community = Parameter["community"];

                        var user = string.Empty;
                        var authentication = string.Empty;
                        var authPhrase = string.Empty;
                        var encryption = string.Empty;
                        var privPhrase = string.Empty;

                        var isV3 = false;
                        if (!isParameterEmpty("isV3"))
                            isV3 = bool.Parse(Parameter["isV3"]);
                        if (isV3)
                        {
                            user = Parameter["snmpUser"];
                            authentication = Parameter["authentication"];
                            authPhrase = Parameter["authPhrase"];
                            encryption = Parameter["encryption"];
                            privPhrase = Parameter["privPhrase"];
                        }

                        // Each returned key/value pair becomes one entry in the remote data; an
                        // empty collection is reported as an error rather than as an empty list.
                        var volumes = funcs.getVolFromSynology(ip, community, isV3, user, authentication, authPhrase,
                            encryption, privPhrase);
                        if (volumes.Count == 0)
                            remote.setError("No volumes found!");
                        else
                        {
                            foreach (var item in volumes)
                                remote.addValue(item.Key, item.Value);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions are only logged, so the caller may get a RemoteData with no error
                    // set and only the values added before the failure.
                    log4.Error("Synology getRemote", exception);
                }
                return remote;
            }
            else
            {
                try
                {
                    if (no_arguments())
                        remote.setError("Not all required parameters are filled!");
                    else
                    {
                        var user = string.Empty;
                        var authentication = string.Empty;
                        var authPhrase = string.Empty;
                        var encryption = string.Empty;
                        var privPhrase = string.Empty;
                        var isV3 = false;
                        var ip = Parameter["ip"];
                        var community = "public";
                        if (!isParameterEmpty("community"))
                            community = Parameter["community"];
                        if (!isParameterEmpty("isV3"))
                            isV3 = bool.Parse(Parameter["isV3"]);
                        if (isV3)
                        {
                            user = Parameter["snmpUser"];
                            authentication = Parameter["authentication"];
                            authPhrase = Parameter["authPhrase"];
                            encryption = Parameter["encryption"];
                            privPhrase = Parameter["privPhrase"];
                        }
                        // Built like the volume branch, with the same community default and v3
                        // credential handling, but asks for disks instead.
                        var disks = funcs.getDisksFromSynology(ip, community, isV3, user, authentication, authPhrase,
                            encryption, privPhrase);
                        if (disks.Count == 0)
                            remote.setError("No disks found!");
                        else
                        {
                            foreach (var item in disks)
                                remote.addValue(item.Key, item.Value);
                        }
                    }
                }
                catch (Exception exception)
                {
                    log4.Error("Synology getRemote", exception);
                }
                return remote;
            }
        }

        /// <summary>
        /// START getConfigurations
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            var configurations = new List<AgentConfiguration>();
            try
            {
                // Each discovery entry's key is stored as the ip setting, and its Data text
                // decides whether it matches.
                foreach (var item in SNMPDiscover.getDiscoverResults())
                {
                    // Only devices whose data contains "Linux DiskStation" or "Linux DS" get a
                    // configuration; every other discovered device is skipped.
                    if (item.Value.Data.Contains("Linux DiskStation") || item.Value.Data.Contains("Linux DS"))
                    {
                        var conf = new AgentConfiguration(AgentType, "Synology Health (" + item.Key + ")", 30);
                        conf.addSetting("ip", item.Key);
                        configurations.Add(conf);
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // Any failure during discovery is swallowed, so the caller gets the configurations
            // built so far, possibly an empty list.
            return configurations;
        }
    }
}
