/*
 * Agent entry point for the service health check: execute splits the two list parameters on a
 * fixed separator and passes them to ServiceHealthFunctions.getServiceHealth, then adds a
 * "summary" value that repeats the final state. getRemoteData returns the automatic-service map
 * from getServices, and getConfigurations returns a single configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using Microsoft.Win32;
using QuaneVex.Agents.Helpers;

namespace QuaneVex.Agents.WindowsServiceHealthAgent
{
    [AgentAttribute("WindowsServiceHealthAgent", "43C5B1C4-EF06-4117-B84A-7057EA3B31CF", true, Author = "Alex Sample", Version = "1.0", CreateDate = "18.05.2012", Category = "Operating System")]
    public class WindowsServiceHealthAgent : GenericAgent
    {
        /// <summary>
        /// Separator between entries in the "serviceList" and "deactivatedAwareList" parameters.
        /// </summary>
        private const string SPLIT_STRING = "|,|";
        private ServiceHealthFunctions funcs = new ServiceHealthFunctions();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(WindowsServiceHealthAgent));
       
        public override Result execute()
        {
            // This object is passed into getServiceHealth, which adds values to it and returns it.
            Result result = new Result("main", 100, Guid);
            List<string> serviceWhiteList = new List<string>();
            List<string> deactivatedAwareList = new List<string>();


            try
            {

                // When a parameter is absent or empty its list stays empty, so no services are
                // ignored or no disabled-service check runs.
                if (!isParameterEmpty("serviceList"))
                {
                    string param = Parameter["serviceList"];

                    serviceWhiteList = getIgnoredServiceList(param);

                }
                if (!isParameterEmpty("deactivatedAwareList"))
                {
                    string param = Parameter["deactivatedAwareList"];

                    deactivatedAwareList = getIgnoredServiceList(param);

                }
                result = funcs.getServiceHealth(serviceWhiteList, deactivatedAwareList ,result);
                
            }

            catch (Exception ex)
            {
                log4.Error("ServiceHealth action", ex);
                result.State = ResultState.critical;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our windows service health check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.critical));
            }

            // "summary" is added on every path, including after an initialisation failure, and
            // carries whatever state the result ends with.
            ResultValue val = new ResultValue(result.State);

            result.addValue("summary", val);


            return result;
        }

        /// <summary>
        /// For example, "a|,|b|,||,|c" yields ["a","b","c"] because empty pieces are removed. A
        /// string that contains no separator becomes a one-element list and is kept whole.
        /// </summary>
        private List<string> getIgnoredServiceList(string interfaceString)
        {
            string[] param;
            if (interfaceString.Contains(SPLIT_STRING))
            {
                param = interfaceString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                param = new string[] { interfaceString };
            }
            return new List<string>(param);
        }

        /// <summary>
        /// The information string is only logged. If getServices throws, the returned object
        /// carries an error instead of values.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            log4.Debug("information string: " + information);
            RemoteData rd = new RemoteData();
            try
            {
                foreach (KeyValuePair<string, string> kvp in funcs.getServices())
                {
                    rd.addValue(kvp.Key, kvp.Value);
                }
            }
            catch (Exception e)
            {
                log4.Error("WindowsServiceHealth, getList", e);
                rd.setError("No services found/available");
            }
            return rd;
        }

        // Returns the agent configuration parameter
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            // Any exception here is swallowed, so the method can return an empty list.
            try
            {
                AgentConfiguration conf = new AgentConfiguration(AgentType, "Windows Service Health", 5);
                configurations.Add(conf);
            }
            catch (Exception)
            {
            }
            return configurations;
        }
    }
}
