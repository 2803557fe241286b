/*
 * Agent entry point for the backup check. execute reads two optional parameters and hands them to
 * the shared MaxFocusBackupFuncs instance, which builds the job, service and measurement values;
 * execute then adds a summary value carrying the final state. getConfigurations offers one default
 * configuration only when the backup service is installed. Exceptions in either method are caught
 * and logged, so the caller still gets a result back.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuaneVex.Agents.MaxFocusBackupAgent
{
    [QuaneVex.DataTypes.Agents.Agent("MaxFocusBackupAgent",
        "16B1B5E9-7CCE-448D-9A17-9A9E9157CD74",
        true,
        Author = "Jane Doe, John Roe",
        Version = "1.0",
        CreateDate = "20.04.2016",
        Category = "Backup")]
    public class MaxFocusBackupAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MaxFocusBackupAgent));
        public override Result execute()
        {
            var result = new Result("main", 100, this.Guid);
            // Default look-back limit of 8 days, used when the parameter is absent.
            var maxDaysWithoutABackup = 8.0;
            var ignoreWarnings = false;
            try
            {
                if (!this.isParameterEmpty("maxDaysWithoutABackup"))
                {
                    var paraVal = Parameter["maxDaysWithoutABackup"];
                    // Commas are turned into dots and the value is parsed with the invariant
                    // culture, so "8.5" and "8,5" both parse as 8.5 under any culture.
                    if (paraVal.Contains(","))
                    {
                        paraVal = paraVal.Replace(",", ".");
                    }
                    // The return value is ignored: on unparseable text TryParse leaves 0 in
                    // maxDaysWithoutABackup, and that 0 is passed on to the check as is.
                    double.TryParse(paraVal, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutABackup);
                } else
                {
                    maxDaysWithoutABackup = 8.0;
                }
                if (!this.isParameterEmpty("ignoreWarnings"))
                {
                    // Boolean.Parse accepts only true or false, in any letter case. Any other text
                    // throws and lands in the catch below, which marks the result Critical.
                    ignoreWarnings = Boolean.Parse(Parameter["ignoreWarnings"]);
                }

                result = this.funcs.getBackupInformation(maxDaysWithoutABackup, ignoreWarnings, result);

            }
            catch (Exception exc)
            {
                log4.Error(nameof(MaxFocusBackupAgent) + ", execute", exc);
                result.Message = "An unknown error has occured during the initialisation of our MaxFocus Backup check";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }
            // Runs on both the normal and the error path, so the summary always mirrors the state
            // the result ended with.
            ResultValue resVal = new ResultValue(result.State);
            result.addValue("summary", resVal);

            return result;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {

            //Variable to return at the end of the method
            List<QuaneVex.Agent.AgentConfiguration> result = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // If the installation check throws, the exception is logged at debug level and an
                // empty list is returned, so no configuration is offered.
                if (funcs.isInstalled())
                {
                    QuaneVex.Agent.AgentConfiguration configuration = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "MaxFocus Backup Check", 120);
                    configuration.addSetting("maxDaysWithoutABackup", "8.0");
                    result.Add(configuration);
                }

            }
            catch (Exception exc)
            {
                log4.Debug("MaxFocus Backup isInstallable", exc);
            }
            return result;
        }

        /// <summary>
        /// Class with all functions used by the Agent
        /// </summary>
        private MaxFocusBackupFuncs funcs = new MaxFocusBackupFuncs();
    }
}
