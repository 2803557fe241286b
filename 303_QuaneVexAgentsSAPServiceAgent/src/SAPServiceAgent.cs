/*
 * Checks whether named Windows services, by default a set of SAP Business One and SQL Server
 * services, are running and reports the outcome as an agent Result. The agent's execute reads the
 * optional serviceList parameter and hands it to SAPServiceFuncs.getServiceInformation. That
 * method splits the list on the "|,|" separator or, when the list is empty, falls back to every
 * service in its internal name table. Each service is queried through ServiceController, and the
 * per-service values are gathered under one svcInfo value; the overall state becomes Error unless
 * every checked service reports Running. getConfigurations offers a default configuration only on
 * machines where some installed service's display name contains "SAP Business One".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using log4net;
using QuaneVex.DataTypes;
using QuaneVex.Agent;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;

namespace QuaneVex.Agents.SAPServiceAgent
{
    //==============================================================================================================
    // Agent Constructor
    // AgentAttribute("Agent name", "GUID of the Agent", Linux supported (true/false), Category in drag&drop)
    //==============================================================================================================
    [Agent("SAPServiceAgent", "D87D8FA8-E648-4c15-9C65-D7B6E9370EDC", true, Author = "Alex Example", Version = "1.0", CreateDate = "07.01.2010", Category = "Operating System")]
    public class SAPServiceAgent : GenericAgent
    {

        //==================================================================================================
        //This character sequence is used to sperate services if multiple are given in the settings
        private const string SPLIT_STRING = "|,|";
        //Create log object to log error
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SAPServiceAgent));
        //==================================================================================================
        private SAPServiceFuncs func = new SAPServiceFuncs();
        private Dictionary<string, string> services = new Dictionary<string, string>();

        //==================================================================================================
        //Agent Main
        //==================================================================================================
        public override Result execute()
        {
            //I am a little bit afraid of since the check I do on time... should be done quickly but we have to make sure that the
            //result is transmitted somewhere around 5 seconds! REALLY IMPORTANT TO SAVE CAPACITY
            Result result = new Result("main", 100, this.Guid);
            // Any exception escaping the helper is logged and turned into an Error state with an
            // unknownInitErr value, so execute still returns a result.
            try
            {
                // An empty string tells the helper to check every service in its own name table
                // rather than a configured list.
                string serviceStrings = string.Empty;
                if (!isParameterEmpty("serviceList"))
                {
                    serviceStrings = Parameter["serviceList"];
                }
                // The helper fills and returns the same Result object; func is a field, so its
                // service name table is kept between calls on this agent.
                result = func.getServiceInformation(serviceStrings, result);
            }
            catch (Exception ex)
            {
                log4.Error("SAPService main", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.Message = "Unknown error occured during the initialisation of our sap service check!";
                result.State = ResultState.Error;
            }

            // Added after the try/catch so the summary mirrors the final state, whether the helper
            // set it, the catch set it, or it was left as created.
            result.addValue("summary", new ResultValue(result.State));
            //Send back the result we have figured out
            return result;

        }

        /// <summary>
        /// Has to be implemented by all Agents!
        /// Return a List of configurations for this agent, like SAPServiceAgent for the windows services: SBODIServer, B1Lic2007, ...
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {
                bool isInstallable = false;

                ServiceController[] scServices;
                // Lists every service installed on the machine; only display names are inspected.
                scServices = ServiceController.GetServices();

                foreach (ServiceController scTemp in scServices)
                {
                    // One match is enough to make the agent installable; the loop carries on only
                    // to close each controller.
                    if (scTemp.DisplayName.Contains("SAP Business One"))
                    {
                        isInstallable = true;
                    }
                    scTemp.Close();
                }


                if (isInstallable == true)
                {
                    // The default setting joins two service names with the same "|,|" separator
                    // that getUsedServiceList splits on.
                    AgentConfiguration configuration = new AgentConfiguration(this.AgentType, "SAP Service Check", 1);
                    configuration.addSetting("serviceList", "SBODI_Server|,|SAPB1iEventSender");
                    configurations.Add(configuration);
                }
            }
            catch (Exception ex)
            {
                // On failure the list is returned empty, so no configuration is offered.
                log4.Error("SAPServiceAgent isInstallable" + ex);
            }
            return configurations;
        }
    }

    //Helper function class
    internal class SAPServiceFuncs
    {
        //==================================================================================================
        //Agent functionality
        //This character sequence is used to sperate services if multiple are given in the settings
        private const string SPLIT_STRING = "|,|";
        //This dictionary will map service internal names to their external displayed names
        private Dictionary<string, string> services = new Dictionary<string, string>();
        private List<string> deprecatedServices = new List<string>()
        {
            "Tomcat5"
        };
        /// <summary>
        /// Logs under the agent's type, so entries from both classes share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SAPServiceAgent));

        /// <summary>
        /// Walks the chosen services, writes one text line per service for the message and attaches
        /// their states to result; result.State is only ever lowered to Error here, never raised to
        /// Ok.
        /// </summary>
        public Result getServiceInformation(string serviceStr, Result result)
        {
            StringBuilder resString = new StringBuilder();
            string tmpName = string.Empty;

            List<ResultValue> svcStates = new List<ResultValue>();
            int startUpCnt = 0;
            Dictionary<string, string> tmpVals = new Dictionary<string, string>();
            try
            {
                // On the first call this fills the name table; on later calls on the same instance
                // Add throws on the first existing key, and the empty catch keeps the table from
                // the first call.
                try
                {
                    initServiceNames();
                }
                catch (Exception)
                {
                }

                // A non-empty string is treated as the configured list; an empty one means check
                // every known service.
                if (!serviceStr.Equals(string.Empty))
                {
                    List<string> lserviceList = getUsedServiceList(serviceStr);
                    foreach (string servName in lserviceList)
                    {
                        ResultValue svcOOVal = null;
                        tmpVals = checkService(servName);

                        // checkService returns exactly one entry, so First() reads that entry;
                        // only the status text "Running" counts as OK, and a missing service
                        // carries "Not found!" and falls to the error branch.
                        if (!tmpVals.Keys.First().Equals("/") && tmpVals.Values.First().Equals("Running"))
                        {
                            svcOOVal = new ResultValue(ResultState.Ok);
                            resString.AppendLine("--OK: Service " + servName + " is " + tmpVals.Values.First());
                            startUpCnt++;
                        }
                        else
                        {
                            svcOOVal = new ResultValue(ResultState.Error);
                            resString.AppendLine("--Error: Service " + servName + " is " + tmpVals.Values.First());
                        }

                        svcOOVal.addValue("svcName", servName);
                        // For a missing service the key is "/" followed by its mapped display
                        // name, or just "/" when the name is not in the table.
                        svcOOVal.addValue("dispName", tmpVals.Keys.First());
                        svcOOVal.addValue("svcState", tmpVals.Values.First());
                        svcStates.Add(svcOOVal);
                    }
                }
                else
                {//use all services...
                    foreach (KeyValuePair<string, string> svc in services)
                    {
                        ResultValue svcOOVal = null;
                        tmpVals = checkService(svc.Key);

                        if (!tmpVals.Keys.First().Equals("/") && tmpVals.Values.First().Equals("Running"))
                        {
                            svcOOVal = new ResultValue(ResultState.Ok);
                            resString.AppendLine("--OK: Service " + svc.Value + " is " + tmpVals.Values.First());
                            startUpCnt++;
                        }
                        else
                        {
                            svcOOVal = new ResultValue(ResultState.Error);
                            resString.AppendLine("--Error: Service " + svc.Value + " is " + tmpVals.Values.First());
                        }

                        svcOOVal.addValue("svcName", svc.Key);
                        // Here the display name comes from the table, not from the controller.
                        svcOOVal.addValue("dispName", svc.Value);
                        svcOOVal.addValue("svcState", tmpVals.Values.First());
                        svcStates.Add(svcOOVal);
                    }
                }


                // Nothing is added when no service was checked; for example, a serviceList of only
                // "|,|" splits to no names.
                if (svcStates.Count > 0)
                {
                    ResultValue srvOOVal = null;
                    // Example: two services checked, one Running and one Stopped, give startUpCnt
                    // 1 against Count 2, so svcInfo and the whole result become Error.
                    if (startUpCnt == svcStates.Count)
                    {
                        srvOOVal = new ResultValue(ResultState.Ok);

                    }
                    else
                    {
                        srvOOVal = new ResultValue(ResultState.Error);
                        result.State = ResultState.Error;
                    }

                    srvOOVal.addValue("startCnt", startUpCnt);

                    // Each per-service value is added under the same key "items".
                    svcStates.ForEach(items => {
                        srvOOVal.addValue("items", items);
                    });


                    result.addValue("svcInfo", srvOOVal);
                }
            }
            catch (Exception)
            {
                // Reached, for example, when serviceStr is null or when checkService lets an
                // exception through.
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.Message = "Unknown error occured during the sap service check!";
                result.State = ResultState.Error;
            }

            // Runs after the catch too, so it replaces any message set there; after a failure it
            // holds only the lines gathered before the exception.
            result.Message = resString.ToString();
            return result;
        }

        /// <summary>
        /// Splits on "|,|" and drops empty pieces, so "A|,|B|,|" gives A and B, while a string
        /// without the separator, even with spaces or commas, stays one name. Names are not
        /// trimmed.
        /// </summary>
        private List<string> getUsedServiceList(string serviceString)
        {
            string[] serviceNames;
            if (serviceString.Contains(SPLIT_STRING))
            {
                serviceNames = serviceString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                serviceNames = new string[] { serviceString };
            }
            return new List<string>(serviceNames);

        }

        /// <summary>
        /// This method check the service with the given name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns>Dictionary with the Key = Service Display Name and Value = State</returns>
        private Dictionary<string, string> checkService(string name)
        {
            Dictionary<string, string> serviceDict = new Dictionary<string, string>();
            //define service
            ServiceController scController = new ServiceController(name);
            // The controller is constructed before this try, so an exception from the constructor
            // goes to the caller rather than to the catch below.
            try
            {
                // Reading DisplayName and Status queries the service; for a name that doesn't
                // exist this throws and the catch below builds the not-found entry.
                serviceDict.Add(scController.DisplayName, scController.Status.ToString());
            }
            catch (Exception ex)
            {
                log4.Error("SAP Service Sensor", ex);
                string displayName = string.Empty;
                // If the name is not in the table, TryGetValue sets displayName to null and the
                // key becomes just "/".
                services.TryGetValue(name, out displayName);
                serviceDict.Add("/" + displayName, "Not found!");
            }
            finally
            {
                // Errors from Close are ignored so they never replace the entry already built.
                try
                {
                    if (scController != null)
                    {
                        scController.Close();
                    }
                }
                catch (Exception)
                {
                }
            }

            return serviceDict;

        }

        /// <summary>
        /// Maps service names to display names; the table serves as the full list when serviceList
        /// is empty and labels services that can't be found. Add throws if a key already exists,
        /// which the caller absorbs.
        /// </summary>
        private void initServiceNames()
        {
            services.Add("SBOBackUp", "SAP Business One BackUp Service");
            services.Add("SBODI_Server", "SAP Business One DI Server");
            services.Add("SAPB1iDIProxy", "SAP Business One DI Proxy");
            services.Add("SAPB1iDIProxy_Monitor", "SAP Business One DI Proxy Service Monitor");
            services.Add("B1LicenseService", "SAP Business One License Manager");
            services.Add("SAP Business One RSP Agent Service", "SAP Business One RSP Agent Service");
            services.Add("SAPB1iEventSender", "SAP Business One EventSender Service");
            services.Add("TAO_NT_Naming_Service", "TAO NT Naming Service");
            services.Add("MSSQLSERVER", "SQL_Server");
            services.Add("SQLSERVERAGENT", "SQL Server Agent");
            services.Add("SQLBROWSER", "SQL_Server_Browser");
            services.Add("Tomcat5", "SAP Business One Integration Service");
            services.Add("Tomcat6", "SAP Business One Integration Service v2");
            services.Add("Tomcat8", "SAP Business One Integration Service v3");
            services.Add("B1Lic2007", "SAP Business One Licence Manager 2007");
        }
    }
}
