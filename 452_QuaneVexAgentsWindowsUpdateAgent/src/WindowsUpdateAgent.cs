/*
 * Turns the agent's string parameters into typed settings and runs a Windows Update health check
 * with them through WindowsUpdateFuncs.getWindowsUpdateHealth. When a required parameter is empty,
 * it returns an Ok result without running the check. Values that are blank or cannot be parsed
 * fall back to defaults. Any exception while setting up or checking gives an Error result. Unless
 * it returned early, a "summary" value holding the final state is added last.
 */
using System;
using System.Collections.Generic;
using WUApiLib;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.WindowsUpdateAgent
{
    [AgentAttribute("WindowsUpdateAgent", "A0AA9E0E-E3B7-4155-9CCB-C1B1A1B3CC2A", true, Author = "Jane Doe", Version = "1.0.511.0", CreateDate = "05.08.2013", Category = "Operating System")]
    public class WindowsUpdateAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(WindowsUpdateAgent));

        //necessery declarations
        private WindowsUpdateFuncs funcs = new WindowsUpdateFuncs();

        public WindowsUpdateAgent()
        {
        }

        //execute the process function and returns the resuls as agent result
        public override Result execute()
        {
            // Created first so that the early return and the error path both have a result to
            // return; the health check gets it as its last argument and its return value replaces
            // it.
            Result r = new Result("main", 100, this.Guid);

            // This early return adds no "summary" value.
            if (!allArgs())
            {
                r.State = ResultState.Ok;
                return r;
            }

            List<string> defaultCategories = new List<string>();

            defaultCategories.Clear();

            bool extremeOutput = false;
            int maxUpdatesAvailable = 30;
            int daysSinceLastUpdate = 30;

            String proxyName = String.Empty;
            String proxyUser = String.Empty;
            String proxyPass = String.Empty;

            ResultValue valMsg;

            //try to proceed
            try
            {
                //if multiple categoryIDs separated by '|,|'
                if (Parameter["categoryIDs"].Contains("|,|"))
                {
                    // StringSplitOptions.None keeps empty entries, so "a|,||,|b" gives ["a", "",
                    // "b"].
                    defaultCategories = new List<string>(Parameter["categoryIDs"].Split(new string[] { "|,|" }, StringSplitOptions.None));
                } else {
                    // Without the separator the whole value becomes one category, even if it
                    // contains commas.
                    defaultCategories.Add(Parameter["categoryIDs"]);
                }

                if (!isParameterEmpty("extremeOutput"))
                    bool.TryParse(Parameter["extremeOutput"], out extremeOutput);

                // A failed Int32.TryParse sets the out value to 0, so 30 is assigned again; "abc"
                // gives 30, while "0" stays 0.
                if (!Int32.TryParse(Parameter["maxUpdatesAvailable"], out maxUpdatesAvailable))
                    maxUpdatesAvailable = 30;

                bool monitorWindowsUpdateRestarts = false;
                if (!isParameterEmpty("monitorWindowsUpdateRestarts"))
                    bool.TryParse(Parameter["monitorWindowsUpdateRestarts"], out monitorWindowsUpdateRestarts);

                bool monitorThirdPartyUpdateRestarts = false;
                if (!isParameterEmpty("monitorThirdPartyUpdateRestarts"))
                    bool.TryParse(Parameter["monitorThirdPartyUpdateRestarts"], out monitorThirdPartyUpdateRestarts);

                bool ignoreVirtPrinters = false;
                if (!isParameterEmpty("ignoreVirtPrinters"))
                    bool.TryParse(Parameter["ignoreVirtPrinters"], out ignoreVirtPrinters);

                bool monitorLastUpdate = false;

                // If the lookup throws, the exception is swallowed and monitorLastUpdate keeps its
                // default of false.
                try
                {
                    if (!isParameterEmpty("monitorLastUpdate"))
                        bool.TryParse(Parameter["monitorLastUpdate"], out monitorLastUpdate);
                } catch (Exception ex)
                {
                    // missing parameter
                }

                // check last updates
                try
                {
                    // The same rule as for maxUpdatesAvailable applies: a value that will not
                    // parse gives 30.
                    if (!Int32.TryParse(Parameter["daysSinceLastUpdate"], out daysSinceLastUpdate))
                        daysSinceLastUpdate = 30;
                } catch (Exception ex)
                {
                    // missing parameter
                }

                //proxy configuration was passed
                try
                {
                    // Proxy settings not given stay as empty strings, and the health check
                    // receives them in that form.
                    if (!isParameterEmpty("proxyName"))
                        proxyName = Parameter["proxyName"];

                    if (!isParameterEmpty("proxyUser"))
                        proxyUser = Parameter["proxyUser"];

                    if (!isParameterEmpty("proxyPass"))
                        proxyPass = Parameter["proxyPass"];
                } catch (Exception ex)
                {
                    // missing parameter
                }

                bool usesClusterAware = false;

                try
                {
                    if (!isParameterEmpty("usesClusterAware"))
                        bool.TryParse(Parameter["usesClusterAware"], out usesClusterAware);
                } catch (Exception ex)
                {
                    // missing parameter
                }

                bool checkAutoUpdateConfig = true;

                try
                {
                    // A failed bool.TryParse sets the out value to false, so a non-empty value
                    // that will not parse turns off the default of true.
                    if (!isParameterEmpty("checkAutoUpdateConfig"))
                        bool.TryParse(Parameter["checkAutoUpdateConfig"], out checkAutoUpdateConfig);
                }
                catch (Exception ex)
                {
                    // missing parameter
                }

                // All arguments are positional, so their order must match the parameter list of
                // getWindowsUpdateHealth.
                r = funcs.getWindowsUpdateHealth(defaultCategories, maxUpdatesAvailable, extremeOutput, monitorThirdPartyUpdateRestarts, monitorWindowsUpdateRestarts, monitorLastUpdate, proxyName, proxyUser, proxyPass, daysSinceLastUpdate, usesClusterAware, ignoreVirtPrinters, checkAutoUpdateConfig, r);
            } catch (Exception ex)
            {
                // An exception from parsing or from the health check ends up here and replaces the
                // message and state with an initialisation error.
                log4.Error("Windows Update, execute", ex);
                r.Message = "--ERROR: An unknown error has occured during the initialisation of our Windows Update check!";
                r.State = ResultState.Error;
                r.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Copies whichever state r ends with, either from the health check or from the error
            // path.
            valMsg = new ResultValue(r.State);

            //Create agentresult
            r.addValue("summary", valMsg);

            return r;
        }

        //check if all neccessary parameters are there
        private bool allArgs()
        {
            // Only these two parameters are required; every other one has a default in execute.
            return !isParameterEmpty("categoryIDs") && !isParameterEmpty("maxUpdatesAvailable");
        }

        //returns the configuration interface to use in quaneVex
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            // An empty list: the agent offers no configuration entries.
            return new List<QuaneVex.Agent.AgentConfiguration>();
        }
    }
}
