/*
 * Checks the Hyper-V integration service health of one named virtual machine, handing the actual
 * check to a HyperVIntegrationFuncs instance. execute reads the required "vm" parameter and the
 * optional flags, then passes them with ContainerLink and Guid to getHyperVIntegrationHealth.
 * After that it appends a "summary" value that mirrors the final state. getRemoteData returns
 * either the service list for the configured VM or the host's VM list. getConfigurations queries
 * WMI and builds one configuration for each guest machine it finds.
 */
using log4net;
using Newtonsoft.Json;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace QuaneVex.Agents.HyperVIntegrationServiceAgent
{
    [Agent("HyperVIntegrationServiceAgent", "B473D0B1-8B43-44C7-86A9-49CDAD55DE8E", false, Author = "Jordan Miller", Version = "1.0", CreateDate = "10.06.2015", Category = "Operating System")]
    public class HyperVIntegrationServiceAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HyperVIntegrationServiceAgent));

        /// <summary>
        /// One instance lives as long as the agent and is shared by execute and getRemoteData.
        /// </summary>
        public HyperVIntegrationFuncs funcs = new HyperVIntegrationFuncs();


        /// <summary>
        /// Is executed each time an agent is scheduled
        /// </summary>
        /// <returns>Returns an AgentResult.</returns>
        public override Result execute()
        {
            Result aResult = new Result(
                "main",
                ResultState.OK,
                Guid);

            // Without "vm" the result is returned early with Error state, so it carries no
            // "summary" value.
            if (no_arguments())
            {
                aResult.State = ResultState.Error;
                return aResult;
            }

            try
            {
                string vm = Parameter["vm"];

                // Optional Parameters
                bool onlyEnabled = false;
                // Each flag stays false, and ignoreService stays empty, when its parameter is
                // absent.
                bool ignoreVersionState = false;
                bool ignoreSecondaryState = false;
                string ignoreService = string.Empty;

                // TryParse sets the flag to false on text it can't parse, so a value such as "yes"
                // behaves like false.
                if (!isParameterEmpty("onlyEnabled"))
                    bool.TryParse(Parameter["onlyEnabled"], out onlyEnabled);
                if (!isParameterEmpty("ignoreVersionState"))
                    bool.TryParse(Parameter["ignoreVersionState"], out ignoreVersionState);
                if (!isParameterEmpty("ignoreSecondaryState"))
                    bool.TryParse(Parameter["ignoreSecondaryState"], out ignoreSecondaryState);
                // The text is passed on unparsed; getHyperVIntegrationHealth decides what format
                // it accepts.
                if (!isParameterEmpty("ignoreSvc"))
                    ignoreService = Parameter["ignoreSvc"];

                // The prepared result is passed in and replaced by the returned one. Note that
                // ignoreService comes before ignoreSecondaryState here, which differs from the
                // order they were parsed in.
                aResult = funcs.getHyperVIntegrationHealth(vm, onlyEnabled, ignoreVersionState, ignoreService, ignoreSecondaryState, ContainerLink, Guid, aResult);
            }
            catch (Exception ex)
            {
                log4.Error("HyperV Integration service execute", ex);
                // Any exception during parameter handling or the health check ends as Warning, not
                // Error, and adds an "unknownInitErr" value.
                aResult.State = ResultState.Warning;
                aResult.Message = "An unknown error occured during the initalisation of our Hyper-V Integration Service check";
                aResult.addValue("unknownInitErr", new ResultValue(ResultState.Warning));
            }
            // Runs after both the normal path and the catch block, so "summary" always reflects
            // the final state.
            ResultValue base_value = new ResultValue(aResult.State);
            aResult.addValue("summary", base_value);
            return aResult;
        }

        public bool no_arguments()
        {
            return isParameterEmpty("vm");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData remData = new RemoteData();
            // The comparison is exact and case-sensitive. Any other string, including null, falls
            // through to listing the host's VMs.
            if (information == "services")
            {
                if (no_arguments())
                    remData.setError("Not all required params entered");
                else
                {
                    try
                    {
                        string vm = Parameter["vm"];
                        Dictionary<string, string> aData = funcs.getServices(vm, ContainerLink, Guid);
                        foreach (KeyValuePair<string, string> val in aData)
                            remData.addValue(val.Key, val.Value);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("HyperV Integration Service getRemoteData, getSVCs", ex);
                        // On failure the remote data carries only the exception message. Values
                        // added before the throw are kept.
                        remData.setError(ex.Message.ToString());
                    }
                }
            }
            else
            {
                try
                {
                    // Listing VMs doesn't need the "vm" parameter, so this branch has no parameter
                    // check.
                    foreach (KeyValuePair<string, string> aVal in funcs.getHyperVVms(ContainerLink, Guid))
                        remData.addValue(aVal.Key, aVal.Value);
                }
                catch (Exception ex)
                {
                    log4.Error("HyperV Integration Service getRemoteData, getVMs", ex);
                    remData.setError(ex.Message.ToString());
                }
            }
            return remData;
        }

        /// <summary>
        /// Lists one configuration for each virtual machine found on the host
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> aConfigList = new List<AgentConfiguration>();

            try
            {
                ManagementObjectCollection queryResult;
                // Msvm_ComputerSystem returns the host itself along with every guest, so the host
                // entry is filtered out below.
                queryResult = new WMI(@"virtualization\v2").query("SELECT * FROM Msvm_ComputerSystem");

                foreach (ManagementBaseObject aResults in queryResult)
                {
                    // The host is recognised by either of two description texts. A null
                    // Description would throw and end the loop early.
                    if(!aResults.Properties["Description"].Value.ToString().Contains("Microsoft-Hostsystem") && !aResults.Properties["Description"].Value.ToString().Contains("Microsoft Hosting Computer System"))
                    {
                        string VMName = aResults.Properties["ElementName"].Value.ToString();
                        // The VM name is added to the display title and also stored as the "vm"
                        // setting that execute later requires.
                        AgentConfiguration cfg = new AgentConfiguration(AgentType, "Hyper-V Integration Status (" + VMName + ")", 60);
                        cfg.addSetting("vm", VMName);
                        aConfigList.Add(cfg);
                    }
                }
                // Disposal errors are ignored. If the query or loop throws, this line is skipped.
                try { queryResult.Dispose(); queryResult = null; } catch { }
            }
            catch (Exception ex)
            {
                // On failure the configurations collected so far are still returned, which may be
                // an empty list.
                log4.Error("HyperVStatus IntegrationService isInstallable" + ex?.ToString());
            }
            return aConfigList;
        }

    }

    public partial class HyperVIntegrationFuncs
    {
        /// <summary>
        /// Uses the agent's type, so log entries from both classes share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HyperVIntegrationServiceAgent));

        /// <summary>
        /// Instance counters start at zero, and because funcs lives as long as the agent, their
        /// values persist between calls.
        /// </summary>
        int emptyCount;
        int problemCount;

        public HyperVIntegrationFuncs()
        {
        }
    }
}
