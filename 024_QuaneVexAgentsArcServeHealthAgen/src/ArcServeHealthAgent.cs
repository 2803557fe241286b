/*
 * Reads two optional parameters, a report level and a day limit, and passes them to
 * ArcServeFuncs.getArcServeBackupHealth. It then fires a failed or success event carrying the
 * resulting message and measurement values. The same ArcServeFuncs instance serves every call to
 * action, and its per-run job state is cleared in its own finally block. getConfigurations offers
 * one configuration only when the event source the checks read exists.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System.Diagnostics;
using QuaneVex.DataTypes.Events;
using System.Xml.XPath;
using System.Globalization;
using QuaneVex.Agent;
using log4net;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.ArcServeHealthAgent
{
    [DataTypes.Agents.Agent("ArcServeHealthAgent", "5576E0C9-18D1-4246-9CA1-C5188AD2737E", false, Author = "Jane Doe", Version = "1.0", CreateDate = "17.06.2013", Category = "Operating System")]
    public class ArcServeHealthAgent : GenericAgent
    {
        #region Fields

        private static readonly ILog log4 = LogManager.GetLogger(typeof(ArcServeHealthAgent));
        private ArcServeFuncs funcs = new ArcServeFuncs();

        #endregion
        #region Execute

        /// <summary>
        ///  This method executes the current agent and fires the result event
        /// </summary>
        public override void action()
        {
            AgentResult result = new AgentResult();
            // Default, empty value set, so an event still carries measurements when the call
            // throws or returns no MValues.
            MeasurementValues mValues = new MeasurementValues(MeasurementUnit.NONE);
            try
            {
                //Default report level.
                string reportLevel = "Warning";
                //Default maximum days since the last backup.
                Double maxLastBackupInDays = 7;
                //Collect the parameters from the configuration-file.
                if (!this.isParameterEmpty("reportLevel"))
                {
                    reportLevel = this.Parameter["reportLevel"];
                }

                // Default is 7 days when the parameter is absent.
                if (!this.isParameterEmpty("maxDaysSinceLastBackup"))
                {
                    string intervalString = this.Parameter["maxDaysSinceLastBackup"];
                    // Use a dot as decimal separator before parsing the parameter.
                    if (intervalString.Contains(","))
                    {
                        // A comma is turned into a dot; the value is then read with the invariant
                        // culture, so "1.5" and "1,5" both read as 1.5 on any machine.
                        intervalString = intervalString.Replace(",", ".");
                    }

                    // The return value is ignored: on an unparsable value such as "abc" the out
                    // parameter is set to 0, so the check runs with a zero-day limit.
                    Double.TryParse(intervalString, NumberStyles.Float, CultureInfo.InvariantCulture, out maxLastBackupInDays);
                }

                // get the job-status/health of ArcSrv
                result = funcs.getArcServeBackupHealth(reportLevel, maxLastBackupInDays);
                if (result.MValues != null)
                {
                    mValues = result.MValues;
                }

          }
            catch (Exception ex)
            {
                // Exceptions from the health call itself are handled inside ArcServeFuncs, so this
                // catch mainly covers reading and parsing the parameters.
                log4.Error("ArcServe, main", ex);
                result.IsError = true;
                result.Message.AppendLine("Could not read job status from ArcServeBackup. Please contact support at support@monitoring.example and provide us with a zipped version of the QuaneVex log directory.");
            }

            if (result.IsError)
            {
                // Both events carry the same exit code, so only the kind of event fired tells the
                // outcome apart.
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs((int)exitcode.SUCCESSFULL, this.Guid, result.Message.ToString(), mValues));
            }
            else
            {
                this.FireExecuteSuccessEvent(this, new ExecuteEventArgs((int)exitcode.SUCCESSFULL, this.Guid, result.Message.ToString(), mValues));
            }
        }

        #endregion

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();

            // Parsing the Eventlog.
            try
            {
                // Same source name that ArcServeFuncs queries, so the agent is offered only where
                // that source is registered. SourceExists can throw, for example without rights to
                // read every log; the catch then leaves the list empty.
                if (EventLog.SourceExists("Alert Notification Server"))
                {
                    AgentConfiguration result = new AgentConfiguration(AgentType, "ArcSrv Health (Event)", 60);
                    configs.Add(result);
                }
            }
            catch (Exception ex)
            {
                log4.Error("ArcServ Event isInstalled", ex);
            }
            return configs;
        }
    }
}
