/*
 * Runs a health check of a talrara application as a monitoring agent: execute reads optional
 * parameters with fallbacks, rejects fractional size thresholds, then hands every setting and the
 * result object to the shared funcs helper, which returns the filled result. Whatever path execute
 * takes, it ends by adding a summary value that mirrors the final state. getRemoteData answers
 * only the "services" query, copying the helper's service list into a RemoteData or reporting an
 * error.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using Newtonsoft.Json;
using log4net;

namespace QuaneVex.Agents.SelvaZa
{
    [Agent("SelvaZa", "FF2A8AEB-581D-42A3-9C81-33DD2B075F06", false, Author = "Alex Sample", Version = "6.0.0.0", CreateDate = "24.09.2025", Category = "Server")]

    public class SelvaZa : GenericAgent
    {

        /// <summary>
        /// Shared by execute and getRemoteData, so both the health check and the service list go
        /// through this one helper instance.
        /// </summary>
        private TalraraApplicationFuncs funcs = new TalraraApplicationFuncs();

        public override Result execute()
        {
            // The health check further down runs only while this result is still OK, and the
            // threshold check is the only step before it that changes the state.
            Result main = new Result("main", 100, Guid);
            if (no_arguments())
            {
                main.State = ResultState.Failed;
                return main;

            }

            string username = string.Empty;
            string password = string.Empty;
            bool useWindowsAuthentication = true;
            string networkUsername = string.Empty;
            string networkPassword = string.Empty;
            string networkDomain = string.Empty;

            try
            {

                // TryParse writes false whenever parsing fails, so the initial true never
                // survives: a value like "yes" becomes false, and Username and Password are then
                // read.
                Boolean.TryParse(Parameter["UseWindowsAuthentication"], out useWindowsAuthentication);
                if (!useWindowsAuthentication)
                {
                    try
                    {
                        // A failing lookup here is swallowed and leaves both credentials empty.
                        username = Parameter["Username"];
                        password = Parameter["Password"];

                    }
                    catch { }
                }
                try
                {
                    // Read whatever the auth mode; if one lookup throws, the values read before it
                    // are kept and the rest stay empty.
                    networkUsername = Parameter["networkUsername"];
                    networkPassword = Parameter["networkPassword"];
                    networkDomain = Parameter["networkDomain"];
                }
                catch { }

                string ignoredServiceList = "";
                if (!isParameterEmpty("ignoredServiceList"))
                {
                    ignoredServiceList = Parameter["ignoredServiceList"];
                }
                bool restartService = false;
                if (!isParameterEmpty("restartService")) {
                    Boolean.TryParse(Parameter["restartService"], out restartService);
                }
                int minDaysCertValid = 14;
                if (!isParameterEmpty("minDaysCertValid"))
                {
                    // TryParse sets 0 on failure, so a non-empty but unparsable value such as
                    // "abc" gives 0 rather than the default 14; the same holds for
                    // maxDaysWithoutBackup and its default 30.
                    Int32.TryParse(Parameter["minDaysCertValid"], out minDaysCertValid);
                }
                int maxDaysWithoutBackup = 30;
                if (!isParameterEmpty("maxDaysWithoutBackup"))
                {
                    Int32.TryParse(Parameter["maxDaysWithoutBackup"], out maxDaysWithoutBackup);
                }

                Boolean ignoreBackupCheck = false;
                if (!isParameterEmpty("ignoreBackupCheck"))
                {
                    Boolean.TryParse(Parameter["ignoreBackupCheck"], out ignoreBackupCheck);
                }
                Boolean ignoreOldBackupCheck = false;
                if (!isParameterEmpty("ignoreOldBackupCheck"))
                {
                    Boolean.TryParse(Parameter["ignoreOldBackupCheck"], out ignoreOldBackupCheck);
                }
                // Any comma or dot in either size threshold is refused, so "2,5" or "2.5" marks
                // the result Critical and skips the health check; "3" passes.
                if (Parameter["maxDbSize"].ToString().Contains(",") || Parameter["maxDbSize"].ToString().Contains(".") || Parameter["maxLogSize"].ToString().Contains(",") || Parameter["maxLogSize"].ToString().Contains("."))
                {
                    main.State = ResultState.Critical;
                    main.addValue("wrongThreshs", new ResultValue(ResultState.Critical));
                    main.Message = "Sorry.. only integer values like (1 or 2 or 3 ) are supported! Float values (1,2 or 2,4 or 2.5) are not supported. Please correct your thressholds!";

                }
                if (main.State == ResultState.OK) { 
                    QuaneVex.DataTypes.GenericUnit maxDbSize = new QuaneVex.DataTypes.GenericUnit(Parameter["maxDbSize"]);
                    QuaneVex.DataTypes.GenericUnit maxLogSize = new QuaneVex.DataTypes.GenericUnit(Parameter["maxLogSize"]);
                    // The result is passed in and replaced by what the helper returns, so its
                    // state and values come from the helper.
                    main = funcs.getTalraraApplicationHealth(ignoredServiceList, restartService, username, password,
                        useWindowsAuthentication, maxDbSize, maxLogSize, maxDaysWithoutBackup, networkUsername, networkPassword, 
                        networkDomain, minDaysCertValid, ignoreBackupCheck, ignoreOldBackupCheck, main);
                }
                


            }
            catch (Exception e)
            {
                // Catches failures from parameter lookups outside the inner try blocks as well as
                // from the health check, and marks the result Critical with an unknownInitErr
                // value.
                log4.Error("talrara Application Health, execute", e);
                main.State = ResultState.Critical;
                main.Message = "Could not init talrara Application Health check";

                main.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }



            // Added on every path, including after the catch, so the summary always matches the
            // final state.
            main.addValue("summary", new ResultValue(main.State));
            log4.Debug("JSON: " + main.ToString());
            return main;
        }

        private bool no_arguments()
        {
            return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            return base.getConfigurations();
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                // Any other information string returns an empty RemoteData with no error set.
                if (information == "services")
                {
                    try
                    {
                        Dictionary<string, string> services = funcs.getServiceList();
                        // An empty service list is reported as an error, not as empty data.
                        if(services.Count == 0)
                        {
                            data.setError("No services found");
                        } else
                        {
                            foreach (var item in services)
                            {
                                data.addValue(item.Key, item.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("talrara Application Health, remoteData services error", ex);
                        // Logged here at error level, then rethrown to the outer handler, which
                        // puts the exception message into the returned data.
                        throw ex;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("talrara Application Health, getRemoteData error", e);
                data.setError(e.Message);
            }
            return data;
        }
        /// <summary>
        /// One static logger is shared by all instances of this agent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SelvaZa));
    }
}
