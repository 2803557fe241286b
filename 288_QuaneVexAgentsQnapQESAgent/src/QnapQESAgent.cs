/*
 * Runs a health check against one SNMP-reachable device and offers setup proposals and remote
 * lookups for it, as an agent built on GenericAgent. execute reads the address, community and
 * alarm thresholds from the agent's parameters, falling back to defaults, then hands them with its
 * Result to the shared funcs helper, which returns the result to report. getConfigurations scans
 * the SNMP discovery results for model strings and proposes one configuration per match, keyed by
 * the endpoint address. getRemoteData uses the same ip and community parameters to list pools or
 * disks through funcs.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.QnapQESAgent
{
    [Agent("QnapQESAgent", "8CB23387-BB57-4CAD-9A79-B8E1E38ACDC8", true, Author = "Alex Example", Version = "1.0", CreateDate = "21.07.2021", Category = "Network")]
    public class QnapQESAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(QnapQESAgent));

        /// <summary>
        /// Shared by execute and getRemoteData; both pass ip and community on every call instead of
        /// storing them on the helper.
        /// </summary>
        QnapQESFunc funcs = new QnapQESFunc();
        public override Result execute()
        {
            // The result is created before validation, so a missing ip yields an Error result
            // rather than an exception.
            Result result = new Result("main", 100, this.Guid);
            if (no_arguments())
            {
                result.State = ResultState.Error;
                return result;
            }
            #region Get settings

            //Get settings
            string ip = string.Empty;
            if (!this.isParameterEmpty("ip"))
            {
                ip = this.Parameter["ip"];
            }
            string community = string.Empty;
            if (!this.isParameterEmpty("community"))
            {
                community = this.Parameter["community"];
            }
            // Empty thresholds keep these defaults; a non-numeric value makes double.Parse or
            // int.Parse throw here, outside the try around the health check, so the exception
            // leaves execute.
            double maxSpacePool = 80;
            if (!this.isParameterEmpty("maxSpacePool"))
            {
                maxSpacePool = double.Parse(this.Parameter["maxSpacePool"]);
            }

            string selectedHDD = string.Empty;
            // These two string lookups sit in try blocks whose catch does nothing, so any failure
            // just leaves the selection empty.
            try
            {
                if (!this.isParameterEmpty("selectedHDD"))
                {
                    selectedHDD = this.Parameter["selectedHDD"];
                }
            }
            catch (Exception)
            {

            }

            string selectedPools = string.Empty;
            try
            {
                if (!this.isParameterEmpty("selectedPools"))
                {
                    selectedPools = this.Parameter["selectedPools"];
                }
            }
            catch (Exception)
            {

            }

            int maxHDDTemp = 70;
            if (!this.isParameterEmpty("maxHDDTemp"))
            {
                maxHDDTemp = int.Parse(this.Parameter["maxHDDTemp"]);
            }
            
            int maxCPULoad = 80;
            if (!this.isParameterEmpty("maxCPULoad"))
            {
                maxCPULoad = int.Parse(this.Parameter["maxCPULoad"]);
            }

            int maxMemPerc = 80;
            if (!this.isParameterEmpty("maxMemPerc"))
            {
                maxMemPerc = int.Parse(this.Parameter["maxMemPerc"]);
            }
            
            int maxCPUTemp = 80;
            if (!this.isParameterEmpty("maxCPUTemp"))
            {
                maxCPUTemp = int.Parse(this.Parameter["maxCPUTemp"]);
            }
            
            int maxSysTemp = 80;
            if (!this.isParameterEmpty("maxSysTemp"))
            {
                maxSysTemp = int.Parse(this.Parameter["maxSysTemp"]);
            }

            bool ignoreSmart = false;
            if (!this.isParameterEmpty("ignoreSmart"))
            {
                // TryParse leaves ignoreSmart false when the text is not a boolean, so an invalid
                // value means SMART data is not ignored.
                Boolean.TryParse(this.Parameter["ignoreSmart"], out ignoreSmart);
            }
            #endregion

            try
            {
                // The helper receives the existing result and returns the one to report. Its
                // argument order differs from the order the settings were read, so check positions
                // when adding a setting.
                result = funcs.getQnapHealth(ip, community, selectedHDD, selectedPools, maxCPULoad, maxMemPerc, maxCPUTemp, maxSysTemp, maxSpacePool, ignoreSmart, maxHDDTemp, result);
            }
            catch (Exception e)
            {
                log4.Error("QNAPQES agent action", e);
                // Any failure in the check marks the result Stopped and adds an unknownInitErr
                // value, so callers get a stopped state instead of an exception.
                result.State = ResultState.Stopped;
                result.Message = "--Error: An unknown error has occured during the initalisation of our QNAP QES check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Stopped));
            }
        

            //add values
            result.addValue("summary", new ResultValue(result.State));

            #region logging
            // The summary value added just above mirrors the final state, whether the helper or
            // the catch block set it.
            log4.Debug("JSON: " + result.ToString());
            #endregion logging

            return result;
        }

        #region Helpers

        /// <summary>
        /// Validate provided data
        /// </summary>
        /// <returns></returns>
        public bool no_arguments()
        {
            // Only ip is checked; community and the thresholds may be absent.
            if (this.isParameterEmpty("ip"))
            {
                return true;
            }
            return false;
        }
        #endregion Helpers

        #region configuration

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<AgentConfiguration>();
            try
            {
                // models to look for among the SNMP discovered devices
                List<string> searchForString = new List<string>();
                // Matching is a case-insensitive substring search of each discovered endpoint's
                // Data text; add strings here to match more models.
                searchForString.Add("TES-1885U");

                foreach (KeyValuePair<string, DiscoverInfo> endpoint in SNMPDiscover.getDiscoverResults())
                {
                    // An endpoint that matched several strings would get one configuration per
                    // match, because nothing removes duplicates.
                    foreach (string ifound in searchForString)
                    {
                        if (endpoint.Value.Data.ToLower().Contains(ifound.ToLower()))
                        {
                            AgentConfiguration conf = new AgentConfiguration(this.AgentType, "QNAP QES (" + endpoint.Key + ")", 30);
                            // The discovered key becomes the ip setting as well as part of the
                            // display name.
                            conf.addSetting("ip", endpoint.Key);
                            list.Add(conf);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A discovery error is logged, and the configurations collected before it are
                // still returned.
                log4.Error("Qnap QES configuration", e);
            }
            return list;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData result = new RemoteData();
            try
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                if (no_arguments())
                {
                    result.setError("Not all required parameters are set!");
                }
                else
                {
                    string ip = this.Parameter["ip"];
                    // Unlike ip, community is read without an emptiness check.
                    string community = this.Parameter["community"];

                    // Only "pools" and "hdd" are recognised; any other value leaves dic empty and
                    // produces the "No entries found!" error.
                    switch (information)
                    {
                        case "pools":
                            dic = funcs.getPoolList(ip, community);
                            break;
                        case "hdd":
                            dic = funcs.getHDDList(ip, community);
                            break;
                    }
                    if (dic.Count == 0)
                    {
                        result.setError("No entries found!");
                    }
                    else
                    {
                        foreach (KeyValuePair<string, string> pair in dic)
                        {
                            result.addValue(pair.Key, pair.Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("QNAP QES, remoteData, ", e);
                // Errors from the helper become a generic error on the returned RemoteData instead
                // of propagating.
                result.setError("Failed to read pool / hdd information");
            }

            return result;
        }


        #endregion
    }
}
