/*
 * Runs a backup health check for a monitoring agent and also answers remote lookups for its
 * settings screen. execute reads optional parameters, falls back to defaults, and passes
 * everything to the shared funcs helper, which builds the Result. getRemoteData either lists
 * customer tenants or lists devices with their alert or aggregate status, depending on the
 * requested information key. Credentials are taken from parameters only in customer view.
 * Otherwise tenant and proxy location come from the helper's endpoint resource data.
 * getConfigurations offers the check only when that endpoint data reports a resource ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.Helpers.OCC;

namespace QuaneVex.Agents.AcronisCyberProtectAgent
{
    /// <summary>
    /// Registers the class under its agent name and fixed identifier, with metadata placing it in
    /// the backup category.
    /// </summary>
    [Agent("AcronisCyberProtectAgent", "FDBDF7E6-2D35-46DB-B23F-E0408D61B9EC", true, Author = "Alex Example", Version = "6.0", CreateDate = "18.08.2021", Category = "backup")]
    public class AcronisCyberProtectAgent : GenericAgent
    {
        /// <summary>
        /// One helper instance is shared by execute, getRemoteData and getConfigurations, so any
        /// state it keeps carries over between these calls.
        /// </summary>
        private AcronisCyberFuncs funcs = new AcronisCyberFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(AcronisCyberProtectAgent));

        /// <summary>
        /// Starts from a "main" result with code 101. Every normal or failing path appends a
        /// "summary" value that carries the final state, except the early Unknown return.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 101, base.Guid);
            try
            {
                bool customerView = false;
                try
                {
                    // Any non-empty value turns customer view on, so "false" enables it too. If
                    // the lookup throws, the error is swallowed and customer view stays off.
                    if (!base.isParameterEmpty("isCustomerVersion"))
                    {
                        customerView = true;
                    }
                }
                catch (Exception) { }

                String clientID = String.Empty;
                String clientSecret = String.Empty;
                String datacenter = String.Empty;
                String tenantID = String.Empty;

                if (customerView)
                {
                    // no_arguments is true only when all four credential parameters are empty. The
                    // check ends as Unknown only then; partly filled credentials continue.
                    if (no_arguments())
                    {
                        result.State = ResultState.Unknown;
                        return result;
                    }

                    clientID = base.Parameter["clientID"];
                    clientSecret = base.Parameter["clientSecret"];
                    datacenter = base.Parameter["datacenter"];
                    tenantID = base.Parameter["selectedCustomer"];
                }

                // Defaults apply when a parameter is absent: 8 days allowed without a backup, a
                // minimum score of -1, job mode "positive" and filter "none".
                double maxTimeSinceLast = 8;
                string selectedAgents = String.Empty;
                String jobMode = "positive";
                int minCyberFitScore = -1;
                bool ignoreWarnings = false;
                string filter = "none";
                bool alertOutdatedDevices = false;
                bool ignoreNotProtectedState = false;
                bool ignoreStorageWarnings = false;

                if (!base.isParameterEmpty("maxDaysWithoutABackup"))
                {
                    maxTimeSinceLast = DoubleParser.parseDouble(base.Parameter["maxDaysWithoutABackup"]);
                }
                if (!base.isParameterEmpty("selectedAgents"))
                {
                    selectedAgents = base.Parameter["selectedAgents"];
                }
                if (!base.isParameterEmpty("jobMode"))
                {
                    jobMode = base.Parameter["jobMode"];
                }
                if (!base.isParameterEmpty("filter"))
                {
                    filter = base.Parameter["filter"];
                }
                if (!base.isParameterEmpty("minCyberFitScore"))
                {
                    // int.Parse and bool.Parse throw on malformed text, such as "yes" for
                    // ignoreWarnings. The outer catch then turns the run Critical with an
                    // unknownInitErr value.
                    minCyberFitScore = int.Parse(base.Parameter["minCyberFitScore"]);
                }
                if (!base.isParameterEmpty("ignoreWarnings"))
                {
                    ignoreWarnings = bool.Parse(base.Parameter["ignoreWarnings"]);
                }
                if (!base.isParameterEmpty("alertOutdatedDevices"))
                {
                    alertOutdatedDevices = bool.Parse(base.Parameter["alertOutdatedDevices"]);
                }
                if (!base.isParameterEmpty("ignoreNotProtectedState"))
                {
                    ignoreNotProtectedState = bool.Parse(base.Parameter["ignoreNotProtectedState"]);
                }
                // Unlike the other flags, a malformed ignoreStorageWarnings value is swallowed
                // here and the flag stays false.
                try
                {
                    if (!base.isParameterEmpty("ignoreStorageWarnings"))
                    {
                        ignoreStorageWarnings = bool.Parse(base.Parameter["ignoreStorageWarnings"]);
                    }
                }
                catch { }

                // The helper receives the prepared result and returns the result used from here
                // on. In non-customer view all four credential strings are empty.
                result = funcs.getAcronisCyberFuncs(clientID, clientSecret, datacenter, tenantID, maxTimeSinceLast, selectedAgents, jobMode, filter, ignoreWarnings, minCyberFitScore, alertOutdatedDevices, ignoreNotProtectedState, ignoreStorageWarnings, result);
            }
            catch (Exception ex)
            {
                log4.Error("Acronis Cyber Protect execute", ex);
                result.State = ResultState.Critical;
                result.Message = "An unknown error occured during the initialisation of our Acronis Cyber Protect check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }


            // The summary mirrors the final state, including Critical from the catch block above.
            ResultValue resultValue = new ResultValue(result.State);

            result.addValue("summary", resultValue);
            log4.Debug("RSM: " + result);
            return result;
        }

        /// <summary>
        /// Returns key/value pairs for the requested information. On failure it returns whatever
        /// was added so far, after logging at debug level only.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                bool customerView = false;
                try
                {
                    if (!base.isParameterEmpty("isCustomerVersion"))
                    {
                        customerView = true;
                    }
                }
                catch (Exception) { }

                bool working = true;
                string clientID = string.Empty;
                string clientSecret = string.Empty;
                string datacenter = string.Empty;
                string selectedCustomer = string.Empty;
                string filter = "none";

                if (customerView)
                {
                    // Unlike execute, selectedCustomer is optional here. It is read only when
                    // present, and an empty credential set just sets an error and skips all
                    // lookups.
                    if (no_arguments_remote())
                    {
                        data.setError("Not all parameters filled out!");
                        working = false;

                    }
                    else
                    {
                        clientID = base.Parameter["clientID"];
                        clientSecret = base.Parameter["clientSecret"];
                        datacenter = base.Parameter["datacenter"];
                        if (!base.isParameterEmpty("selectedCustomer"))
                        {
                            selectedCustomer = base.Parameter["selectedCustomer"];
                        }
                    }
                }

                if (!base.isParameterEmpty("filter"))
                {
                    filter = base.Parameter["filter"];
                }

                List<string> filters = OCCRemoteListParser.parseRemoteList(filter);

                // When the parsed filter contains "none", three device types are added: physical
                // machines and two hypervisor VM kinds. The "none" entry itself stays in the list.
                if (filters.Contains("none"))
                {
                    filters.Add("machine");
                    filters.Add("virtual_machine.mshyperv");
                    filters.Add("virtual_machine.vmwesx");
                }

                if (working)
                {
                    EndpointResourceData endpointResourceData = null;
                    // If either credential is missing, the helper's endpoint data supplies the
                    // proxy location, and its tenant overrides any selected customer. With both
                    // credentials, the datacenter parameter serves as the location.
                    if (String.IsNullOrEmpty(clientID) || String.IsNullOrEmpty(clientSecret))
                    {
                        endpointResourceData = funcs.getEndpointResourceDate();
                        selectedCustomer = endpointResourceData.TenantID;
                    }
                    else
                    {
                        endpointResourceData = new EndpointResourceData();
                        endpointResourceData.ProxyLocation = datacenter;
                    }


                    switch (information)
                    {
                        // Tenant listing always uses the datacenter and credential parameters
                        // directly and returns at once. Pairs map tenant ID to tenant name.
                        case "customers":
                            List<AcronisTenant> tenants = funcs.getCustomerTenants(datacenter, clientID, clientSecret);
                            if (tenants.Count == 0) { data.setError("no customers found!!"); }
                            else
                            {
                                foreach (AcronisTenant tenant in tenants)
                                {
                                    data.addValue(tenant.TenantID.ToString(), tenant.Name);
                                }
                            }
                            return data;
                        // "jobs" and any unmatched key fall through to the device listing below.
                        case "jobs":
                            break;
                    }

                    string apiProxyLocation = endpointResourceData.ProxyLocation;

                    // With both credentials present the datacenter wins, matching the proxy
                    // location set above.
                    if (!String.IsNullOrEmpty(clientID) && !String.IsNullOrEmpty(clientSecret))
                    {
                        apiProxyLocation = datacenter;
                    }

                    Dictionary<string, AcronisDevice> devices = funcs.getAcronisDevices(apiProxyLocation, selectedCustomer, clientID, clientSecret, filters);

                    if (devices.Count == 0)
                    {
                        data.setError("no devices found!!");
                    }
                    else
                    {
                        //add values
                        foreach (KeyValuePair<string, AcronisDevice> devicePair in devices)
                        {
                            // Each device is keyed by name. Its value is the latest alert type
                            // when one is set, otherwise the aggregate status.
                            if (!string.IsNullOrEmpty(devicePair.Value.LatestStatus.AlertType))
                            {
                                data.addValue(devicePair.Value.Name, devicePair.Value.LatestStatus.AlertType);
                            }
                            else
                            {
                                data.addValue(devicePair.Value.Name, devicePair.Value.AggregateStatus);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("getRemoteData failed", ex);
            }

            return data;
        }

        /// <summary>
        /// Uses AND, so it reports "no arguments" only when every one of the four is empty.
        /// </summary>
        public bool no_arguments()
        {

            return isParameterEmpty("clientID") &&
           isParameterEmpty("clientSecret") &&
           isParameterEmpty("datacenter") &&
           isParameterEmpty("selectedCustomer");
        }

        /// <summary>
        /// Same rule as no_arguments but without selectedCustomer, which getRemoteData treats as
        /// optional.
        /// </summary>
        public bool no_arguments_remote()
        {

            return isParameterEmpty("clientID") &&
           isParameterEmpty("clientSecret") &&
           isParameterEmpty("datacenter");
        }

        /// <summary>
        /// Yields one configuration with interval value 30 when the endpoint data has a non-empty
        /// resource ID. It yields an empty list if none exists or the lookup throws.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> ret = new List<AgentConfiguration>();
            try
            {
                if (!String.IsNullOrEmpty(funcs.getEndpointResourceDate().ResourceID))
                {
                    AgentConfiguration ac = new AgentConfiguration(base.AgentType, "Acronis Cyber Protect Health", 30);
                    ret.Add(ac);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Acronis CyberProtect isInstallable", ex);
            }
            return ret;
        }
    }

    //Device Status
    public enum AcronisStatus
    {
        NotProtected = 0,
        NeedInteraction = 1,
        Running = 2,
        OK = 3,
        Warning = 4,
        Error = 5,
        Critical = 6
    }

    /// <summary>
    /// Values run from 0 for OK to 3 for Critical in declaration order.
    /// </summary>
    public enum Severity
    {
        OK = 0,
        Warning = 1,
        Error = 2,
        Critical = 3
    }

}
