/*
 * Runs a health check of a Lenovo EMC NAS over SNMPv3 and offers configurations for devices found
 * by SNMP discovery. execute checks the required parameters, fills the optional ones with defaults
 * and passes them to LenovoEMCStorageFuncs, which fills the same Result object; a summary value
 * copying the final state is added afterwards. getConfigurations presets only the ip setting, so
 * the credential settings must be filled in before execute will run a check.
 */
using QuaneVex.Agents.Helpers.SNMPDiscover;
using System;
using System.Collections.Generic;
using System.Linq;

using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

using log4net;


namespace QuaneVex.Agents.LenovoEMCNASAgent
{
    [QuaneVex.DataTypes.Agents.Agent("LenovoEMCNASAgent", "D5DB964D-2882-4165-9AD8-F3E4FFBCC24A", true, Author = "Alex Example", Version = "1.0.420.0", CreateDate = "30.01.2018", Category = "Storage")]
    public class LenovoEMCNASAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LenovoEMCStorageFuncs));
        /// <summary>
        /// Holds only static and constant fields, so reusing one instance across runs carries no
        /// per-run state.
        /// </summary>
        private LenovoEMCStorageFuncs funcs = new LenovoEMCStorageFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 1, this.Guid);

            // If any required setting is empty, WARNING is returned at once, before any SNMP
            // traffic and without a summary value.
            if (this.no_arguments())
            {
                result.State = ResultState.WARNING;
                return result;
            }

            try
            {
                string host = Parameter["ip"];
                string community = Parameter["community"];
                string user = Parameter["user"];
                string securityLevel = Parameter["secLevel"];
                string authentication = Parameter["authentication"];
                string authPhrase = Parameter["authPhrase"];
                // An empty privPhrase and the name "Default" are used when these optional settings
                // are not set.
                string privPhrase = string.Empty, encryption = "Default";

                if (!isParameterEmpty("privPhrase"))
                    privPhrase = Parameter["privPhrase"];

                if (!isParameterEmpty("encryption"))
                    encryption = Parameter["encryption"];

                // The helper gets and returns the same Result, so its values are kept. Exceptions
                // from reading parameters here, or any the helper does not catch itself, go to the
                // catch below.
                result = funcs.getEMCStorageResult(host, community, securityLevel, user, authPhrase, privPhrase, authentication, encryption, result);
            }
            catch (Exception e)
            {
                log4.Error("LenovoEMC Health, init execute", e);
                result.State = ResultState.FAILURE;
                result.Message = "An unknown error occured during the initalisation of our LenovoEMC NAS health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.FAILURE));
            }

            // Added on both the normal and the exception path, so summary mirrors the final State.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        private bool no_arguments()
        {
            // privPhrase and encryption are not listed because execute supplies defaults for them.
            return (isParameterEmpty("ip") || isParameterEmpty("community") ||
                isParameterEmpty("user") || isParameterEmpty("secLevel") ||
                isParameterEmpty("authentication") || isParameterEmpty("authPhrase"));
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            // Entries are keyed by address. Only those whose Data contains "EMC SOHO-NAS" get a
            // configuration, which is named after that address.
            foreach (KeyValuePair<string, DiscoverInfo> result in SNMPDiscover.getDiscoverResults())
            {
                if (result.Value.Data.Contains("EMC SOHO-NAS"))
                {
                    AgentConfiguration newConfig = new AgentConfiguration(this.AgentType, "Lenovo EMC Health (" + result.Key + ")", 30);
                    newConfig.addSetting("ip", result.Key);
                    configurations.Add(newConfig);
                }
            }

            return configurations;
        }
    }
}
