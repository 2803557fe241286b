/*
 * Reads the agent's parameters and hands them to the helper, which compares current Active
 * Directory group membership against a stored reference and fills in the run's Result. The
 * `monitoredGroups` parameter is required. The `recursive`, `alertNew` and `alertRemoved` options
 * default to true. The remote-data hook serves two requests: listing the domain's groups so they
 * can be chosen, and an "initialization" request that rebuilds the stored reference and then
 * restarts the agent. Both `execute` and initialization create the sensor store from the type name
 * and `Guid`, so they address the same stored reference. One helper instance lives as long as the
 * agent, so its accumulated message text carries over from run to run.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.ActiveDirectoryGroupChangeAgent
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using log4net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;

    [QuaneVex.DataTypes.Agents.AgentAttribute("ActiveDirectoryGroupChangeAgent", "BCF4A5AA-7923-42AB-8AE1-C933BED3AC34", true, Author = "Sam Sample", Version = "1.0", CreateDate = "24.11.2023", Category = "Operating System")]
    public class ActiveDirectoryGroupChangeAgent : GenericAgent
    {
        /// <summary>
        /// Replaced with a new store on each `execute` and on each initialization; before either
        /// has run it is null.
        /// </summary>
        private SensorDB db;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ActiveDirectoryGroupChangeAgent));

        /// <summary>
        /// Shared by every run and remote-data call, so the helper's message buffer keeps growing
        /// across them.
        /// </summary>
        private readonly ActiveDirectoryGroupChangeFuncs funcs = new ActiveDirectoryGroupChangeFuncs();

        /// <summary>
        /// Entry method
        /// </summary>
        /// <returns>Result object</returns>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            var result = new QuaneVex.DataTypes.Agents.Result("main", 100, this.Guid);
            // With no monitored groups there is nothing to compare, so the run fails before any
            // store is opened and without the "summary" value.
            if (no_arguments())
            {
                result.State = DataTypes.Agents.ResultState.Failed;
                return result;
            }

            this.db = new SensorDB(this.GetType().Name, this.Guid);

            try
            {
                // Each option starts as true. `bool.TryParse` writes false to its out argument
                // when parsing fails, so a non-empty value such as "yes" switches the option off
                // rather than keeping the default.
                var recursive = true;
                if (!this.isParameterEmpty("recursive"))
                {
                    bool.TryParse(this.Parameter["recursive"], out recursive);
                }

                var alertNew = true;
                if (!this.isParameterEmpty("alertNew"))
                {
                    bool.TryParse(this.Parameter["alertNew"], out alertNew);
                }

                var alertRemoved = true;
                if (!this.isParameterEmpty("alertRemoved"))
                {
                    bool.TryParse(this.Parameter["alertRemoved"], out alertRemoved);
                }

                var groups = string.Empty;
                if (!this.isParameterEmpty("monitoredGroups"))
                {
                    groups = this.Parameter["monitoredGroups"];
                }

                // The helper adds its values to the result it is given and returns that same
                // object.
                result = funcs.getActiveDirectoryGroupChanges(recursive, alertNew, alertRemoved, groups, db, result);
            }
            catch (Exception exp)
            {
                log4.Error("Active Directory action", exp);
                // Any exception marks the run Error and adds "unknownErr". Values the helper had
                // already added to the result are kept.
                result.State = DataTypes.Agents.ResultState.Error;
                result.Message = "Unknown  Error";
                result.addValue("unknownErr", new ResultValue(DataTypes.Agents.ResultState.Error));
            }

            // Records the final state on both the normal path and the exception path.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        /// <summary>
        /// True when `monitoredGroups` is empty; the other parameters are optional.
        /// </summary>
        public bool no_arguments()
        {
            if (this.isParameterEmpty("monitoredGroups"))
                return true;
            else
                return false;
        }

        /// <inheritdoc />
        public override RemoteData getRemoteData(string information)
        {
            var data = new RemoteData();

            try
            {
                // Any other request string falls through the switch and returns an empty
                // RemoteData with no error set.
                switch (information)
                {
                    case "monitoredGroups":
                        {
                            // The result maps each group name to its display name. The helper
                            // catches its own failures and returns whatever it collected, so an
                            // empty map is the only failure signal available here.
                            var groups = funcs.getGroups();
                            if (groups == null || groups.Count == 0)
                            {
                                log4.Debug("RemoteData, error");
                                data.setError("Could not fetch monitoredGroups");
                            }
                            else
                            {
                                foreach (var group in groups)
                                {
                                    data.addValue(group.Key, group.Value);
                                }
                            }
                        }

                        break;
                    case "initialization":
                    {
                        // Parses its parameters the same way as `execute`, so an initialization
                        // and the runs that follow it use the same recursion setting and group
                        // list.
                        var recursive = true;
                        if (!this.isParameterEmpty("recursive"))
                        {
                            bool.TryParse(this.Parameter["recursive"], out recursive);
                        }

                        var groups = string.Empty;
                        if (!this.isParameterEmpty("monitoredGroups"))
                        {
                            groups = this.Parameter["monitoredGroups"];
                        }

                        if (string.IsNullOrWhiteSpace(groups))
                        {
                            log4.Debug("RemoteData no groups selected, error");
                            data.setError("No groups selected");
                        }
                        else
                        {
                            this.db = new SensorDB(this.GetType().Name, this.Guid);
                            // Overwrites the stored member lists and creation date with what is
                            // read now. Later runs that load the reference then report changes
                            // relative to this moment.
                            if (!funcs.setReference(recursive, groups, db))
                            {
                                log4.Debug("RemoteData failed to set reference, error");
                                data.setError("Failed to set reference");
                            }

                            // The restart is requested even when storing the reference failed. It
                            // is skipped only when no groups are configured or an exception was
                            // thrown.
                            restart(this.Interval);
                        }
                    }
                        break;
                }
            }
            catch (Exception exp)
            {
                log4.Debug("RemoteData, error", exp);
                data.setError("Could not read remote Data");
            }

            return data;
        }

        /// <inheritdoc />
        public override List<AgentConfiguration> getConfigurations()
        {
            var avilableInstances = new List<AgentConfiguration>();
            try
            {
                // Only a domain controller gets a configuration. If detection throws, the error is
                // logged and an empty list is returned.
                if (DetectFunctions.isDomainController())
                {
                    var config = new AgentConfiguration(this.AgentType, "AD Directory Group Change ", 5);
                    avilableInstances.Add(config);
                }
            }
            catch (Exception ex)
            {
                log4.Error("ActiveDirectory isInstallable", ex);
            }

            return avilableInstances;
        }
    }
}
