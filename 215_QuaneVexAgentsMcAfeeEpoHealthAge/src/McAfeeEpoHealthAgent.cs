/*
 * Agent that reads database settings and thresholds from its parameters and hands them to a shared
 * helper object, funcs, which builds the health result. The same helper also decides whether the
 * agent is offered as a configuration and supplies the client and pattern lists that getList turns
 * into JSON arrays. Only execute applies the dbName and dbConnString check through no_args.
 * getList passes empty strings to the helper when those parameters are missing.
 */
using System;
using System.Collections.Generic;
using log4net;

using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.McAfeeEpoHealthAgent
{
    [AgentAttribute("McAfeeEpoHealthAgent", "1B144E2C-2ACE-4b69-9306-27D9D362BBE6", true, Author = "Jordan Miller", Version = "1.0", CreateDate = "11.09.2013", Category = "Operating System")]
    public class McAfeeEpoHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(McAfeeEpoHealthAgent));

        /// <summary>
        /// Separator for multi-value parameters such as usedPatterns and ignoredClients, split by
        /// getUsedInterfacesList.
        /// </summary>
        private const String SPLIT_STRING = "|,|"; //im Muster muss der Interface-Name anhand von diesem Steing getrennt werden
        /// <summary>
        /// One helper instance per agent, used by execute, getConfigurations and getList.
        /// </summary>
        private McAfeeEpoFuncs funcs = new McAfeeEpoFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            // Without both database parameters there is nothing to query, so the result is
            // returned as Unknown and gets no summary value.
            if (no_args())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                String dbName = String.Empty;
                String dbConString = String.Empty;

                if (!isParameterEmpty("dbName"))
                    dbName = Parameter["dbName"];
                if (!isParameterEmpty("dbConnString"))
                    dbConString = Parameter["dbConnString"];
                List<String> usedPatterns = new List<String>();
                if (!isParameterEmpty("usedPatterns"))
                    usedPatterns = getUsedInterfacesList(Parameter["usedPatterns"]);
                List<String> ignoredClient = new List<String>();
                if (!isParameterEmpty("ignoredClients"))
                    ignoredClient = getUsedInterfacesList(Parameter["ignoredClients"]);

                // Defaults apply only when a parameter is empty. A non-numeric value makes
                // int.Parse throw, which the catch below turns into a Critical result.
                int failedClientsPercent = 20;
                if (!isParameterEmpty("failedClientsPercent"))
                    failedClientsPercent = int.Parse(Parameter["failedClientsPercent"]);
                int daysClient = 4;
                if (!isParameterEmpty("daysClient"))
                    daysClient = int.Parse(Parameter["daysClient"]);
                int daysServer = 2;
                if (!isParameterEmpty("daysServer"))
                    daysServer = int.Parse(Parameter["daysServer"]);

                // daysServer is passed before daysClient. The returned object replaces result, so
                // any state set here comes from the helper.
                result = funcs.getMcAfeeEpoFuncs(dbName, dbConString, usedPatterns, ContainerLink, ignoredClient,
                    failedClientsPercent, daysServer, daysClient, result);
            }
            catch (Exception e)
            {
                log4.Error("McAfee ePO Health, action", e);

                // If the helper throws, the original result is kept and marked Critical, so the
                // summary below still reports a state.
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                result.Message = "ePO Status was not available";
            }

            // Added on both the success and the failure path, so the summary always mirrors the
            // final result.State.
            ResultValue resultValue = new ResultValue(result.State);
            result.addValue("summary", resultValue);

            return result;
        }

        private List<String> getUsedInterfacesList(String interfaceString)
        {
            String[] parts;
            // With the separator, empty pieces are dropped, so "a|,||,|b" gives ["a","b"]. Without
            // it the whole string becomes a single entry: "a,b" gives ["a,b"].
            if (interfaceString.Contains(SPLIT_STRING))
            {
                //Interface-Name kann Leerzeichen enthalten bspw. "Local Area Connections", daher wird Interface-String anhand von SPLIT-STRING getrennt
                parts = interfaceString.Split(new String[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }

            else
            {
                parts = new String[] { interfaceString }; //es wird Interfacestring direkt zurückgegeben
            }

            return new List<String>(parts);
        }

        /*
         Es werden alle Agenten zurückgegeben, die das Konfig-Portal auslesen kann. Kriterien: Agenten-Attribut muss Installed sein
         */
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> newConfigurations = new List<AgentConfiguration>();

            try
            {
                // Yields either one configuration or none. Any exception from the installation
                // check leaves the list empty.
                if (funcs.isInstalled())
                {
                    AgentConfiguration ac = new AgentConfiguration(AgentType, "McAfee Epo Update", 60);
                    newConfigurations.Add(ac);
                }

            }
            catch (Exception)
            {
            }

            return newConfigurations;
        }

        //prüft, ob Mindestvorraussetzungen für Agent gegeben ist
        private Boolean no_args()
        {
            if (isParameterEmpty("dbName"))
                return true;

            if (isParameterEmpty("dbConnString"))
                return true;

            return false;
        }

        public override String getList(String information)
        {
            String jsonString;
            try
            {

                string dbName = String.Empty;
                string dbConString = String.Empty;

                if (!isParameterEmpty("dbName"))
                    dbName = Parameter["dbName"];
                if (!isParameterEmpty("dbConnString"))
                    dbConString = Parameter["dbConnString"];

                // Only the exact value "clients" selects the client list. Any other value,
                // including null, returns the pattern list.
                if (information == "clients")
                {
                    Dictionary<String, String> all_clients = funcs.getEpoClients(dbName, dbConString);
                    if (all_clients.Count == 0)
                    {
                        // An empty result is still a one-element array, with an empty key and a
                        // text label, so callers always get a non-empty array.
                        jsonString = "[" + keyLabelToJson("", "No clients found") + "]";
                    }
                    else 
                    {
                    String clientsJson = "[";
                    foreach (KeyValuePair<String, String> pair in all_clients)
                    {
                        clientsJson += keyLabelToJson(pair.Key, pair.Value);
                        clientsJson += ",";
                    }
                    // Every entry was followed by a comma, so the last one is cut off. Two entries
                    // give "[a,b]" rather than "[a,b,]".
                    clientsJson = clientsJson.Substring(0, clientsJson.Length-1);
                    clientsJson += "]";
                        jsonString = clientsJson;
                    }
                }
                else
                {
                    Dictionary<String, String> patterns = funcs.getAvailablePatterns(dbName, dbConString);
                    if (patterns.Count == 0)
                    {
                        jsonString = "[" + keyLabelToJson("", "No patterns found") + "]";
                    }
                    else
                    {

                        String availablePatterns = "[";
                        foreach (KeyValuePair<String, String> pair in patterns)
                        {
                            availablePatterns += keyLabelToJson(pair.Key, pair.Value);
                            availablePatterns += ",";
                        }
                        availablePatterns = availablePatterns.Substring(0, availablePatterns.Length-1);
                        availablePatterns += "]";
                        jsonString = availablePatterns;
                    }
                }

            }
            catch (Exception e)
            {
                // Errors are reported in the same array shape, with the exception message as the
                // label.
                jsonString = "[" + keyLabelToJson("", e.Message.ToString()) + "]";
            }
            return jsonString;
        }
    }
}
