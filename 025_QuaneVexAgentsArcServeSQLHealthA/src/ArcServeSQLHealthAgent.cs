/*
 * Exposes the ArcServe SQL health check as an agent. execute reads the reportLevel,
 * maxDaysWithoutABackup and databaseString parameters, applies defaults, and passes them with a
 * fresh Result to the shared ArcServeSQLFuncs instance, then adds a summary value that mirrors the
 * final state. getConfigurations offers one configuration only when the registry lookup finds an
 * ArcServe SQL instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.Database;
using Microsoft.Win32;
using QuaneVex.DataTypes.Agents;

using log4net;

namespace QuaneVex.Agents.ArcServeSQLHealthAgent
{
    [Agent("ArcServeSQLHealthAgent", "75F4CFCA-5224-4777-8A4B-235CB182D395", true, Author = "Jane Doe", Version = "1.0", CreateDate = "31.07.2014", Category = "Operating System")]
    public class ArcServeSQLHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ArcServeSQLHealthAgent));

        private ArcServeSQLFuncs funcs = new ArcServeSQLFuncs();

        public ArcServeSQLHealthAgent()
        {
        }

        /// <summary>
        /// Purpuse: Check the health of ArcServ
        /// </summary>
        /// <returns>Result</returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, base.Guid);
            string databaseString = string.Empty;
            // The 8-day default applies only when the parameter is absent. When the parameter is
            // present but unparsable, double.TryParse sets the value to 0, so any last backup
            // older than now triggers criticalError.
            double treshholdDays = 8;

            try
            {
                result.OnlyMainStateRelevant = true;

                string reportLevel = "Warning";
                if (!isParameterEmpty("reportLevel"))
                {
                    reportLevel = Parameter["reportLevel"];
                }

                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    string temp = Parameter["maxDaysWithoutABackup"];
                    if (temp.Contains("."))
                    {
                        // Dots become the current culture's decimal separator so the value parses
                        // under any culture.
                        temp = temp.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                    }
                    // Example: "1.5" in a culture whose decimal separator is a comma becomes "1,5"
                    // and parses as 1.5 days.
                    double.TryParse(temp, out treshholdDays);
                }

                if (!isParameterEmpty("databaseString"))
                {
                    databaseString = Parameter["databaseString"];
                }

                // The same Result comes back with its Message already set, so nothing here needs
                // to build text.
                result = funcs.getArcServeSQLHealth(databaseString, treshholdDays,reportLevel,result);
                

            }
            catch (Exception x)
            {
                log4.Error("ArcServSQL init", x);
                result.addValue("unknownInitErr", new ResultValue(ResultState.criticalError));
                result.Message = "An unknown error has occured during the initalisation of our ArcServe check!";
                result.State = ResultState.criticalError;
            }

            // Added on every path, including after the catch above, so the summary always carries
            // the final state.
            ResultValue sumUpValue = new ResultValue(result.State);
            result.addValue("summary", sumUpValue);
            return result;
        }


        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> result = new List<AgentConfiguration>();
            try
            {
                // Any non-empty instance name yields exactly one configuration; an empty lookup or
                // an exception yields an empty list.
                string instanceString = funcs.getDBInstance();
                if (!string.IsNullOrEmpty(instanceString))
                {
                    AgentConfiguration config = new AgentConfiguration(AgentType, "ArcSrv Health (SQL)", 60);
                    result.Add(config);
                }
            }
            catch (Exception x)
            {
                log4.Error("ArcServSQL isInstallable", x);
            }

            return result;
        }
    }
}
