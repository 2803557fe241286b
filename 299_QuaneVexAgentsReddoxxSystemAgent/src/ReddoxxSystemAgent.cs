/*
 * Runs an SNMP health check against a Reddoxx system and reports the outcome as a Result, using
 * one of two parameter sets depending on whether "is2034Version" is set. execute checks that the
 * required parameters are present, parses the limits and fills in defaults for the optional ones.
 * It then hands everything, together with the Result, to ReddoxxSystemFuncs, whose returned Result
 * replaces the local one. Any exception while reading parameters or during that call turns the
 * result into an Error. getConfigurations separately proposes ready-made configurations for
 * devices found by SNMP discovery.
 */
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents;
using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Agent.Generics;
using Lextm.SharpSnmpLib.Messaging;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.ReddoxxSystemAgent {
    [global::QuaneVex.DataTypes.Agents.Agent("ReddoxxSystemAgent", "CB8DF02B-146A-4a69-BC4A-E57E62EC7B54", true, Author = ("Alex Example"), Version = ("1.0.511.0"), CreateDate = ("10.10.2010"), Category = ("Network"))]
    public class ReddoxxSystemAgent: GenericAgent {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ReddoxxSystemAgent));
        /// <summary>
        /// One helper per agent instance; both branches of execute pass it all their settings and
        /// the Result to fill.
        /// </summary>
        private ReddoxxSystemFuncs funcs = new ReddoxxSystemFuncs();
        
        public override Result execute() {
            // Starting Result bound to this agent's Guid; on success it is replaced by whatever
            // the helper returns.
            Result result = new Result("main", 101, base.Guid);
            bool is2034Version = false;

            try {
                // Only the presence of a non-empty value matters; its content is never read. If
                // the check throws, the flag stays false and the older branch runs.
                if(!base.isParameterEmpty("is2034Version")) {
                    is2034Version = true;
                }
            } catch(Exception) { }

            if(is2034Version) {
                // A missing required setting returns NotImplemented at once, so this early exit
                // gets no "summary" value.
                if(no_Args_R2034()) {
                        result.State = ResultState.NotImplemented;
                        return result;
                    }

                try {
                    string ip = base.Parameter["ip"];
                    string community = "public";
                    string level = base.Parameter["alertlevel"];

                    // -1 stays in place when the optional SMTP limit is empty or fails to parse.
                    int maxSMTPIn = -1;
                    int maxSMTPOut = -1; 

                    // Default storage limit, kept unless "maxStorageLoad" parses as an integer.
                    int maxStorageLoad = 97;
                    // Required limits use plain int.Parse, so a value like "abc" throws and lands
                    // in the outer catch, which reports Error.
                    int maxMsgDel = int.Parse(base.Parameter["maxMsgDel"]);
                    int maxMsgProc = int.Parse(base.Parameter["maxMsgProc"]);
                    int maxArchQLength = int.Parse(base.Parameter["maxArchQLength"]);

                    // Parse failures for optional limits are swallowed on purpose, so the -1
                    // default is kept.
                    try {
                        if(!base.isParameterEmpty("maxSMTPIn")) {
                            maxSMTPIn = int.Parse(base.Parameter["maxSMTPIn"]);
                        }
                    } catch { /*Nothing to do*/}

                    try {
                        if(!base.isParameterEmpty("maxSMTPOut")) {
                            maxSMTPOut = int.Parse(base.Parameter["maxSMTPOut"]);
                        }
                    } catch { /*Nothing to do*/}

                    



                    try {
                        if(!base.isParameterEmpty("community")) {
                            community = base.Parameter["community"];
                        }
                    } catch (Exception) {/*Nothing to do*/ }


                    try {
                        if(!base.isParameterEmpty("maxStorageLoad")) {
                            maxStorageLoad = int.Parse(base.Parameter["maxStorageLoad"]);
                        }
                    } catch { /*Nothing to do*/ }


                    // The helper's returned Result becomes the agent's result.
                    result = funcs.getNewReddoxxSystemInfo(ip, community, level, maxSMTPIn, maxSMTPOut, maxMsgDel, maxMsgProc, maxArchQLength, maxStorageLoad, result);
                } catch (Exception exc) {
                    log4.Error("Reddoxx System Health execute, in R2034", exc);
                    result.Message = "An unknown error occured during the initialisation of our Reddox System check!";
                    result.addValue("unknownInitErr", new QuaneVex.DataTypes.Agents.ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }

            }
            else {
                if(no_Args()) {
                        result.State = ResultState.NotImplemented;
                        return result;
                    }

                // Default queue limit, used when "maxValidQueue" is empty or does not parse.
                int maxValidQueue = 1;
                int maxSMTPSessions;
                int maxValidSessions;
                int maxSMTPQueue;

                string level = "warning";
                try {
                    string ip = base.Parameter["ip"];
                    string community = "public";
                    // "maxSMTPQueue" is not among the no_Args checks, so an empty or unparsable
                    // value throws here and is reported as Error rather than NotImplemented.
                    maxSMTPSessions = int.Parse(base.Parameter["maxSMTPSessions"]);
                    maxValidSessions = int.Parse(base.Parameter["maxValidSessions"]);
                    maxSMTPQueue = int.Parse(base.Parameter["maxSMTPQueue"]);
                    level = base.Parameter["alertlevel"];



                    try {
                        if(!base.isParameterEmpty("community")) {
                            community = base.Parameter["community"];
                        }
                    } catch (Exception) {/*Nothing to do*/ }

                    try {
                        if(!base.isParameterEmpty("maxValidQueue")) {
                            maxValidQueue = int.Parse(base.Parameter["maxValidQueue"]);
                        }
                    } catch (Exception) {/*Nothing to do*/ }

                    result = funcs.getReddoxxSystemInfo(ip, community, level, maxSMTPSessions, maxValidSessions, maxSMTPQueue, maxValidQueue, result);

                } catch (Exception exc) {
                    log4.Error("Reddoxx System Health action", exc);
                    result.Message = "An unknown error occured during the initialisation of our Reddox System check!";
                    result.addValue("unknownInitErr", new QuaneVex.DataTypes.Agents.ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }


            }
            // Added after either branch, so it holds the final state, whether it came from the
            // helper or from a catch.
            result.addValue("summary", new QuaneVex.DataTypes.Agents.ResultValue(result.State));
            log4.Debug("RSM: " + result.ToString());
            return result;
        }


        public override List<AgentConfiguration> getConfigurations() {
            List<AgentConfiguration> autoconfigs = new List<AgentConfiguration>();

            try {

                // Discovery results keyed by device address; each entry's Data text is searched
                // for the device type.
                Dictionary<string, DiscoverInfo> devices = SNMPDiscover.getDiscoverResults();
                foreach(KeyValuePair<string, DiscoverInfo> item in devices) {
                    // string.Contains is case-sensitive, so only the lowercase text "reddoxx"
                    // matches.
                    if(item.Value.Data.Contains("reddoxx")) {
                        string ip = item.Key;
                        // Only the display name is shortened. For example "fe80::1234:5678:9abc"
                        // becomes "fe80::1234:5678", while the full key is still stored in the
                        // "ip" setting.
                        if(ip.Length > 15) {
                            // shorten long (ipv6) address for the display name
                            ip = ip.Substring(0, 15);
                        }
                        AgentConfiguration config = new AgentConfiguration("E0B4283F-932E-41E7-B0FF-34E9A6639C14", "Reddoxx System Status (" + ip + ")", 30);
                        config.addSetting("ip", item.Key);
                        config.addSetting("alertLevel", "warning");
                        autoconfigs.Add(config);
                    }
                }
            } catch(Exception e) {
                // A failure part-way through still returns the configurations collected before it.
                log4.Error("Reddoxx System isInstallable", e);
            }
            return autoconfigs;

        }

        /* HELP METHODS */
        private bool no_Args() {

            // Short-circuits on the first empty required setting of the older branch.
            return base.isParameterEmpty("ip")
                || base.isParameterEmpty("maxSMTPSessions")
                || base.isParameterEmpty("maxValidSessions")
                || base.isParameterEmpty("alertlevel");
        }

        private bool no_Args_R2034() {

            // Required settings for the "is2034Version" branch; any one being empty makes execute
            // return NotImplemented.
            return base.isParameterEmpty("ip")
                || base.isParameterEmpty("alertlevel")
                || base.isParameterEmpty("maxMsgProc")
                || base.isParameterEmpty("maxMsgDel")
                || base.isParameterEmpty("maxArchQLength");
        }

    }
}
