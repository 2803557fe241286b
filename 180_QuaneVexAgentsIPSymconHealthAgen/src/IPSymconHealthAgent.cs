/*
 * Exposes the health check as an agent. execute reads host, username, password and two optional
 * settings from Parameter, then hands them to IPSymconFuncs.getIPSymconHealth. getRemoteData
 * supplies the kernel instances a user can select, encoded as "id|-|name" keys that
 * getIPSymconHealth later splits apart. If any connection parameter is empty, execute returns
 * Unknown and getRemoteData returns an error message.
 */
using Newtonsoft.Json.Linq;
using log4net;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;

namespace QuaneVex.Agents.IPSymconHealthAgent
{
    [AgentAttribute("IPSymconHealthAgent", "903AD4B3-CF3A-46E9-A698-3E43F02E38CF", true,
        Author = "Jane Doe",
        Version = "1.0",
        CreateDate = "29.07.2019",
        Category = "Network")]
    public class IPSymconHealthAgent : GenericAgent
    {
        /// <summary>
        /// This helper holds no per-call state, so one instance serves both execute and
        /// getRemoteData.
        /// </summary>
        IPSymconFuncs funcs = new IPSymconFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IPSymconHealthAgent));

        public override Result execute()
        {
            Result renderFarmHealthOverview = new Result("main", 100, Guid);

            //check if all parameters are there
            if (no_arguments())
            {
                // This returns before the "summary" value is added, so a run with missing
                // parameters has no summary.
                renderFarmHealthOverview.State = ResultState.Unknown;
                return renderFarmHealthOverview;
            }
            else
            {
                try
                {
                    string host = Parameter["host"];
                    string username = Parameter["username"];
                    string password = Parameter["password"];

                    string kernelInstances = string.Empty;
                    if (!isParameterEmpty("selectedKernels"))
                    {
                        kernelInstances = Parameter["selectedKernels"];
                    }

                    // The default warning threshold is 30 days, and a configured value replaces
                    // it.
                    double maxDaysLicense = 30;
                    if(!isParameterEmpty("maxDaysBeforeLicenseExpires"))
                    {
                        maxDaysLicense = DoubleParser.parseDouble(Parameter["maxDaysBeforeLicenseExpires"]);
                    }

                    // getIPSymconHealth fills and returns the same Result object it is passed.
                    renderFarmHealthOverview = this.funcs.getIPSymconHealth(host, username, password, kernelInstances, maxDaysLicense, renderFarmHealthOverview);
                }
                catch (Exception ex)
                {
                    // This catches only failures outside getIPSymconHealth's own handlers, such as
                    // a parameter lookup or DoubleParser throwing, and it replaces the whole
                    // message.
                    log4.Debug("IPSymcon , init error", ex);
                    renderFarmHealthOverview.State = ResultState.Danger;
                    renderFarmHealthOverview.addValue("unknownInitErr", new ResultValue(ResultState.Danger));
                    renderFarmHealthOverview.Message = "An unknown error during the initialisation process of our IP Symcon check!";
                }
            }

            // The summary mirrors whatever final state the checks left.
            renderFarmHealthOverview.addValue("summary", new ResultValue(renderFarmHealthOverview.State));

            return renderFarmHealthOverview;
        }

        public bool no_arguments()
        {
            // Host, username and password are all required; the kernel selection and the license
            // threshold are optional.
            return isParameterEmpty("host")
                || isParameterEmpty("username")
                || isParameterEmpty("password");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData rd = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    rd.setError("Please enter all required parameters first!");
                    return rd;
                }

                string host = Parameter["host"];
                string username = Parameter["username"];
                string password = Parameter["password"];

                //get all kernel instances
                var instances = funcs.getInstances(host, username, password, "0");
                if(instances.Count == 0)
                {
                    rd.setError("No instances found!");
                }
                else
                {
                    foreach(var instance in instances)
                    {
                        // The key combines the instance ID with its module name, and that module
                        // name is what the health check later compares with "Util Control".
                        rd.addValue(instance.Key + "|-|" + instance.Value.Name, instance.Value.Name);
                    }
                }

            }
            catch(Exception ex)
            {
                log4.Debug("IPSymcon health, remote data", ex);
                // Every failure, including a wrong password or an unreachable host, is reported
                // with the same text as an empty list.
                rd.setError("No instances found!");
            }

            return rd;
        }
    }
}
