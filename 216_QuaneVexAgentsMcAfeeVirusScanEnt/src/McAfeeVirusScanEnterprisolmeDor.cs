/*
 * Exposes the antivirus check as a pluggable agent. execute reads its run parameters and passes
 * them, with the container link, to a McAfeeVirusScanFuncs instance that builds the result;
 * afterwards it stamps a summary value from the final state. getRemoteData lists the access
 * protection rules found in the registry, and getConfigurations suggests default configurations
 * depending on which installation keys exist.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using log4net.Core;

namespace QuaneVex.Agents.McAfeeVirusScanEnterprisolmeDor
{
    /// <summary>
    /// This Agent checks the state of McAfee VirusScan Enterprise
    /// </summary>
    [global::QuaneVex.DataTypes.Agents.AgentAttribute("McAfeeVirusScanEnterprisolmeDor", "F51E2B7D-02B7-4d10-97F1-B14AFE15369A", true, Author = "Alex Sample", Version = "1.0", CreateDate = "04.10.2010", Category = "Operating System")]
    public class McAfeeVirusScanEnterprisolmeDor : GenericAgent
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(McAfeeVirusScanEnterprisolmeDor));

        /// <summary>
        /// One helper instance reused by execute, getRemoteData and getConfigurations; the helper
        /// keeps no instance state between calls.
        /// </summary>
        private McAfeeVirusScanFuncs funcs = new McAfeeVirusScanFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 101, Guid);
            try
            {
                // The 4-day default applies only when the parameter is empty; TryParse writes 0 on
                // a malformed value, so text like "abc" sets the threshold to 0 and almost any
                // update counts as too old.
                int daysServer = 4;
                try
                {
                    if (!isParameterEmpty("daysServer"))
                    {
                        Int32.TryParse(Parameter["daysServer"], out daysServer);
                    }
                }
                catch (Exception )
                {
                }

                // Each parameter is read in its own try block so one failing lookup keeps the
                // others' defaults; Boolean.TryParse writes false on text it cannot parse, so a
                // malformed isViwas selects the non-Viwas source.
                bool isViwas = true;
                try
                {
                    if (!isParameterEmpty("isViwas"))
                    {
                        Boolean.TryParse(Parameter["isViwas"], out isViwas);

                    }
                }
                catch (Exception)
                { }

                bool checkOnAccess = false;
                try
                {
                    if (!isParameterEmpty("checkOnAccess"))
                    {
                        Boolean.TryParse(Parameter["checkOnAccess"], out checkOnAccess);
                    }
                }
                catch (Exception)
                { }

                // Passed on as raw text; the funcs class splits it into rule IDs, and an empty
                // value means no rule is checked individually.
                string selectedOnAccessRulesRaw = string.Empty;
                try
                {
                    if (!isParameterEmpty("selectedOnAccessRules"))
                    {
                        selectedOnAccessRulesRaw = Parameter["selectedOnAccessRules"];
                    }
                }
                catch (Exception )
                { }

                // The checkAccessGuard parameter feeds the checkOnAccesScanner argument, which
                // turns on the scanner flag check; checkOnAccess above feeds the access protection
                // check.
                bool checkAccesGuardOn = false;
                try
                {
                    if (!isParameterEmpty("checkAccessGuard"))
                    {
                        Boolean.TryParse(Parameter["checkAccessGuard"], out checkAccesGuardOn);                    }
                }
                catch (Exception )
                { }

                

                // Returns the same result object it was given, now carrying state, values and
                // message; daysServer widens to double here.
                result = funcs.getMcAfeeVirusInfo(daysServer, ContainerLink, isViwas, checkOnAccess, selectedOnAccessRulesRaw, checkAccesGuardOn, result);
            }
            catch (Exception execCatch)
            {
                log.Error("McAfee execute ", execCatch);
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.Message = "Initialisation of our McAfee check has failed";
            }

            // Added on every path, including the failure branch, so a summary value mirroring the
            // final state is always present.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData remDat = new RemoteData();
            try
            {
                // The helper swallows its own errors and returns an empty or partial dictionary,
                // so a missing registry value lands in the "No rules" branch rather than the catch
                // below.
                var accessRules = funcs.getAccessProtectionRules();
                if (accessRules.Count == 0)
                {
                    remDat.setError("No rules found!");
                }
                else
                {
                    foreach (KeyValuePair<string, AccessProtectionUserRule> accessRule in accessRules)
                    {
                        // Key is the rule ID and value its label; an ID without a label in the
                        // table shows the ID as its own label.
                        remDat.addValue(accessRule.Key, accessRule.Value.NiceName);
                    }
                }
            }
            catch (Exception)
            {
                remDat.setError("Error accessing the rule data");
            }

            log.Debug("Remote:" + remDat);
            return remDat;
        }


        /// <summary>
        /// Can it create configdata? e.g.: check for disks if diskspace is checkd
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            Microsoft.Win32.RegistryKey reg = null;
            
            try
            {
                // The two blocks run independently, so a machine with both keys gets two
                // configurations and one with neither gets an empty list.
                if (funcs.isViwasInstalled())
                {
                    // Uses a fixed agent type ID instead of AgentType and presets the Viwas source
                    // with a 3-day threshold.
                    AgentConfiguration agentConfig = new AgentConfiguration("5D8F99BF-7007-4B97-BB9B-D90146E10BA0", "Viwas AV Check", 5);
                    agentConfig.addSetting("daysServer", "3");
                    agentConfig.addSetting("isViwas", "true");
                    configs.Add(agentConfig);
                }
            }
            catch (Exception) { /* means we cannot check for viwas */ }

            try
            {
                if (funcs.isInstalled())
                {
                    // No isViwas setting is added here, so execute applies its default of true to
                    // this configuration as well.
                    AgentConfiguration agentConfig = new AgentConfiguration(AgentType, "McAfeeVirus Check", 5);
                    agentConfig.addSetting("daysServer", "3");
                    configs.Add(agentConfig);
                }
            }
            catch (Exception execCatch)
            {
                log.Error("McAfeeVirusScanEnterprisolmeDor isInstallable" + execCatch);
            }
            finally
            {
                try
                {
                    if (reg != null)
                    {
                        reg.Close();
                    }
                }
                catch (Exception)
                { }
            }

            return configs;
        }
    }
}
