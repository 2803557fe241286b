/*
 * Runs a Hyper-V health check and lists the host's virtual machines. execute reads the agent's
 * parameters, passes them to getHyperVHealthV2, and adds a "summary" value that carries the final
 * state. getRemoteData and getList both call getVirtualMachines and return each VM's name with its
 * enabled state, either as RemoteData or as a JSON array built by hand. getConfigurations offers a
 * default configuration only if a WMI query on Msvm_ComputerSystem runs without throwing. All
 * instance methods share the one HyperVFuncs created in the constructor.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System.Management;
using QuaneVex.Agent;
using log4net;

namespace QuaneVex.Agents.HyperVStatusAgent
{
    [Agent("HyperVStatusAgent", "5D8A31E3-0211-4871-9E8D-C2C8FD5BF532", true,
        Author = "Jane Doe",
        Version = "1.0.0.367",
        CreateDate = "13.05.2011",
        Category = "Operating System")]
    public class HyperVStatusAgent : GenericAgent
    {

        private static readonly ILog log4 = LogManager.GetLogger(typeof (HyperVStatusAgent));

        private HyperVFuncs funcs;

        public HyperVStatusAgent()
        {
            funcs = new HyperVFuncs();
        }


        public override Result execute()
        {

            // The result exists before any parsing, so the failure paths below can still set its
            // state and message.
            Result result = new Result("main", 100, Guid);

            //Error when more than that percentage of the OS RAM is used (Default: 90%)
            int ramUsage = 90;
            //uses the dynamic ram calculation of Hyper-V (Default: true)

            bool useDynamicRam = true;

            // ramUsage is the only required parameter; without it the method returns INVALID_DATA
            // without touching Hyper-V and without a summary value.
            if (no_arguments())
            {
                result.State = ResultState.INVALID_DATA;
                return result;
            }

            try
            {

                // If the text is not a number, TryParse sets ramUsage to 0 rather than keeping 90,
                // so "abc" is passed on as 0.
                int.TryParse(Parameter["ramUsage"], out ramUsage);

                if (isParameterEmpty("useDynamic"))
                {
                    useDynamicRam = true;
                }
                else
                {
                    // Any text other than "true" or "false" (case ignored) makes TryParse set
                    // useDynamicRam to false.
                    bool.TryParse(Parameter["useDynamic"], out useDynamicRam);
                }

                // offlineVMs, errorLevels and selectedVMs stay empty strings when their parameters
                // are missing; their contents are passed through unchanged.
                string offlineVMs = string.Empty;

                if (!isParameterEmpty("offlineVMs"))
                {
                    offlineVMs = Parameter["offlineVMs"];
                }
                string errorLevels = string.Empty;

                if (!isParameterEmpty("errorLevels"))
                {
                    errorLevels = Parameter["errorLevels"];
                }

                string selectedVMs = string.Empty;

                // Reading selectedVMs has its own catch, so a failure here leaves it empty instead
                // of making the whole check UNKNOWN.
                try
                {
                    if (!isParameterEmpty("selectedVMs"))
                    {
                      selectedVMs = Parameter["selectedVMs"];
                    }
                }
                catch (Exception)
                {

                }


                // The helper is given the current result and returns the one used from here on, so
                // the summary below reflects whatever state it set.
                result = funcs.getHyperVHealthV2(useDynamicRam, offlineVMs, selectedVMs, ramUsage, errorLevels, result);


            }
            catch (Exception ex)
            {
                // Any exception while parsing or checking turns the run into UNKNOWN and adds an
                // "unknownInitErr" value.
                log4.Error("Hyper-V Status execute", ex);
                result.State = ResultState.UNKNOWN;
                result.Message = "--Error: Could not init Hyper-V status information";
                result.addValue("unknownInitErr", new ResultValue(ResultState.UNKNOWN));
            }

            // This runs after both the success path and the exception path, so "summary" always
            // matches the state the result ends with.
            ResultValue summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);

            // Logging has its own catch, so a failing ToString cannot change the returned result.
            try
            {
                log4.Debug("Hyper-V: " + result.ToString());
            }
            catch (Exception)
            {

            }

            return result;
        }

        public bool no_arguments()
        {
            if(isParameterEmpty("ramUsage"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always queries the local host "." and ignores the information argument; an empty VM list
        /// becomes an error, not an empty result.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData result = new RemoteData();
            try
            {

                List<VM_Element_EX> vms = funcs.getVirtualMachines(".");

                if (vms.Count == 0)
                {
                    result.setError("No VMs found!");
                }
                else
                {
                    foreach (VM_Element_EX vm in vms)
                    {
                        result.addValue(vm.Name, vm.EnabledState.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Hyper-V getRemoteData error", ex);
                result.setError("No Hyper-V Info available!");
            }

            return result;
        }



        /// <summary>
        /// Builds the JSON text by concatenation, one keyLabelToJson entry per VM followed by a
        /// comma. For example, VMs A (ENABLED) and B (DISABLED) give "[" + A entry + "," + B entry
        /// + "]". With no VMs the text stays "[" and becomes "[]".
        /// </summary>
        public override string getList(string information)
        {
            string back = "[";
            try
            {
                string host = ".";

                if (!isParameterEmpty("host"))
                {
                    host = Parameter["host"];
                }

                List<VM_Element_EX> vms = funcs.getVirtualMachines(host);

                foreach (VM_Element_EX vm in vms)
                {
                    log4.Debug("VM found: " + vm.ToString());
                    back += keyLabelToJson(vm.Name, vm.EnabledState.ToString());
                    back += ",";
                }

                // Only the trailing comma after the last entry is removed; an empty list never
                // added one.
                if (back.EndsWith(","))
                {
                    back = back.Substring(0, back.Length - 1);
                }
                back += "]";

                log4.Debug("Full json result:" + back);

                return back;

            }
            catch (Exception ex)
            {
                log4.Error("HyperVStatus getList" + ex);
                // On failure the caller still gets a one-entry array, with an empty key and the
                // message as label.
                return "[" + keyLabelToJson("", "Could not load vm list") + "]";
            }
        }

        /// <summary>
        /// Returns all existing configuration for this agent if any
        /// and if the agent is installable on this system (e.g. if running on Windows operating system)!
        /// </summary>
        /// <returns>A List of AgentConfiguration objects containing all existing configurations. Empty list if no configuration exists</returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> result = new List<AgentConfiguration>();

            try
            {
                // Get is called only to see whether the query throws. If it does, the catch logs
                // the error and the list is returned empty.
                ConnectionOptions connection = new ConnectionOptions();
                connection.Impersonation = ImpersonationLevel.Impersonate;
                string namespc = funcs.getManagementNamespaceWithHost(".");
                ManagementScope scope = new ManagementScope(namespc, connection);
                ObjectQuery wmiQuery = new ObjectQuery("SELECT * FROM Msvm_ComputerSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, wmiQuery);
                searcher.Get();

                AgentConfiguration configuration = new AgentConfiguration(AgentType, "Hyper-V Status", 5);
                // These defaults match what execute assumes: 90 percent RAM and the local host.
                configuration.addSetting("ramUsage", "90");
                configuration.addSetting("host", ".");
                result.Add(configuration);

            }
            catch (Exception ex)
            {
                log4.Error("HyperVStatus isInstallable" + ex);
            }

            return result;
        }

    }
}
