/*
 * Monitors print server queues as an agent. execute reads the agent parameters, applies defaults
 * to the optional ones, hands everything to PrintServerFuncs.getPrintServerJobs and adds a summary
 * that mirrors the final state. getRemoteData and getList offer the local printers, plus an "ALL"
 * entry, as choices for the printQueue setting. getConfigurations proposes a default configuration
 * only when the directory lists this host as a print server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.PrintServerQueueAgent
{
    [AgentAttribute("PrintServerQueueAgent", "E578B256-9C51-4d9c-8F34-396E3CA64F4F", true, 
        Author = "Jordan Example", Version = "1.0", CreateDate = "13.12.2010", Category = "Network")]
     
    public class PrintServerQueueAgent:GenericAgent
    {
        private static readonly ILog log4 =
            LogManager.GetLogger(typeof (PrintServerQueueAgent));
        /// <summary>
        /// PrintServerFuncs holds no per-call state, so one instance serves every call.
        /// </summary>
        private PrintServerFuncs funcs = new PrintServerFuncs();
        /// <summary>
        /// This method will be called when the server starts the agent. This method contains the main functionality
        /// of the agent.
        /// </summary>
        /// <returns>Any data that should be saved and sent to the server.</returns>
        public override Result execute()
        {
            // Created before validation so that an unconfigured run still returns a Result.
            Result result = new Result("main", 100, Guid);

            if (no_arguments())
            {
                result.State = ResultState.NotConfigured;
                return result;
            }

            try
            { 

                double maxMinutes = -1;
                // NumberOfJobs is required. A missing or non-numeric value throws to the outer
                // catch and produces an init error.
                int maxItems = Int32.Parse(Parameter["NumberOfJobs"]);
                String printQueue = Parameter["printQueue"];
                bool checkPrinterErrors = false;
                // Parsed with the invariant culture, so "7.5" means 7.5 minutes. A bad value keeps
                // -1, which turns off the age check.
                try { 
                    if(!isParameterEmpty("maxMinutes"))
                       maxMinutes = Double.Parse(Parameter["maxMinutes"],NumberStyles.Float,CultureInfo.InvariantCulture);
                }
                catch (Exception exp){}
                try {
                    // Boolean.Parse accepts "true" or "false" in any case; any other text leaves
                    // printer error checks off.
                    if (!isParameterEmpty("checkPrinterErrors"))
                        checkPrinterErrors = Boolean.Parse(Parameter["checkPrinterErrors"]);
                }
                catch (Exception exp) {}
                // Without a queueMode, the printQueue list selects printers; any other mode makes
                // it an exclusion list.
                var printerMode = "positive";
                try
                {
                    if (!isParameterEmpty("queueMode"))
                        printerMode = Parameter["queueMode"];
                }catch (Exception exp){}

                string ignoredPrinterState = string.Empty;
                try
                {
                    if (!isParameterEmpty("ignoredPrinterStates"))
                        ignoredPrinterState = Parameter["ignoredPrinterStates"];
                }catch(Exception exp){}

                // Returns the same Result object it was given, so the fields set above are kept.
                result = funcs.getPrintServerJobs(printQueue, maxItems, maxMinutes, checkPrinterErrors, printerMode, ignoredPrinterState, result);
            }
            catch (Exception exp)
            {
                log4.Error("PrintServerQueue, unknown init", exp);
                result.State =ResultState.Error;
                result.Message = "Could not init print server queue check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // Added on every path after configuration; the unconfigured return above skips it.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// printQueue is the only parameter whose absence means the agent is not configured.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("printQueue"))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Returns data generated per server, that should be created on the server when this agents is started
        /// for the first time manually. Here it is the list of printer queues.
        /// </summary>
        /// <param name="information">Remote data required to get remote data...</param>
        /// <returns>Container with generated remote data.</returns>
        public override RemoteData getRemoteData(string information)
        {

            // Each printer's value is its packed status string, and the "ALL" entry comes first.
            var data = new RemoteData();
            try
            {
                var printerDict = PrintServerFuncs.GetPrintersCollection();
                if (printerDict.Count == 0)
                {
                    data.setError("No queues found");
                }
                else
                {
                    data.addValue("ALL","All queues listed here");
                
                    foreach (KeyValuePair<string, string> item in printerDict)
                    {
                    
                        data.addValue(item.Key,item.Value);
                    }
                }
            }
            catch (Exception exp)
            {
                log4.Error("PrinterServer , get remote data", exp);
                data.setError("Could not read print server queues");
            }
            return data;
        }


        public override String getList(string information)
        {
            String resultList = "[";
            
            try
            {
                

                var printerDict = PrintServerFuncs.GetPrintersCollection();
                
                if (printerDict.Count > 0)
                {
                    resultList += keyLabelToJson("ALL", "All queues listed here");
                    resultList += ",";
                }else {
                    // The empty key marks this entry as a message rather than a selectable queue.
                    return "[" + keyLabelToJson("", "No queues available") + "]";
                }

                foreach (KeyValuePair<string, string> item in printerDict)
                {
                    // The label is the status name before the separator; for example,
                    // "Idle|,|NoError" gives "Idle".
                    resultList += keyLabelToJson(item.Key, item.Value.Substring(0,item.Value.IndexOf("|,|")));
                    resultList += ",";
                }
                // Removes the trailing comma left after the last entry.
                resultList = resultList.Substring(0, resultList.Length - 1);
            }
            catch (Exception exp)
            {
                log4.Error("PrintServer getList", exp);
                return "[" + keyLabelToJson("", "Could not read print server queues") + "]";
            }

            resultList += "]";
            
        
            return resultList;
        }

        //generate configuration
        public override List<AgentConfiguration> getConfigurations()
        {
            // Adds one configuration, checking all queues with a limit of 15 jobs, when a
            // directory server name equals this host's name exactly; otherwise the list stays
            // empty.
            var configurations = new List<AgentConfiguration>();
            
            try
            {
                var prints = funcs.getPrintServers();
                foreach (var print in prints)
                {
                    if (print == Dns.GetHostName())
                    {
                        AgentConfiguration config = new AgentConfiguration(AgentType, "Print Queue ALL", 5);
                        config.addSetting("NumberOfJobs", "15");
                        config.addSetting("printQueue", "ALL");
                        configurations.Add(config);
                    }
                }

               

            }
            catch (Exception exp)
            {
                log4.Error("PrintServerQueue isInstallable", exp);
            }
            return configurations;

        }
    }
}
