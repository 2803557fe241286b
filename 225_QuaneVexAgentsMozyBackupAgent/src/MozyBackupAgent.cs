/*
 * Runs one backup-status check per call to action. It reads the optional maxDaysWithoutABackup
 * parameter into the day limit, passes the limit to MozyBackupFuns.getMozyBackup, and raises the
 * failed or the success event depending on the returned IsError. The limit is an instance field,
 * so a value parsed on one call stays in force for later calls that lack the parameter.
 */
using System;
using System.Globalization;
using System.Linq;
using log4net;

using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.MozyBackupAgent
{
    /// <summary>
    /// Monitors the Mozy Backup software
    /// </summary>
    [AgentAttribute("MozyBackupAgent", "55587E64-B760-42e8-9594-201DAE159BCF", false, Author = "Jordan Miller", Version = "1.0", CreateDate = "16.01.2013", Category = "Operating System")]
    public class MozyBackupAgent : GenericAgent
    {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(MozyBackupAgent));

        //Parameter specific
        private double maxDaysWithBackup = 5;

        /// <summary>
        /// Holds no state between calls; every getMozyBackup call builds a fresh result.
        /// </summary>
        private MozyBackupFuns funcs = new MozyBackupFuns();

        public MozyBackupAgent()
        {

        }


        public override void action()
        {
            AgentResult cResult = new AgentResult();
            MeasurementValues mValues = new MeasurementValues(MeasurementUnit.Bytes);
            try
            {
                // When the parameter is missing or empty, the field keeps its current value, which
                // is 5 days unless an earlier call parsed another one.
                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    string maxdays = Parameter["maxDaysWithoutABackup"];
                    // Commas become dots before parsing with the invariant culture. If parsing
                    // fails, TryParse sets the limit to zero, so any successful backup not from
                    // this moment counts as too old.
                    if (maxdays.Contains(","))
                        maxdays = maxdays.Replace(",", ".");
                    double.TryParse(maxdays, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithBackup);
                }
                cResult = funcs.getMozyBackup(maxDaysWithBackup);
                // A null MValues from the check is ignored, so the event always carries at least
                // the empty byte-unit set created above.
                if (cResult.MValues != null)
                    mValues = cResult.MValues;
            }
            catch (Exception ex)
            {
                // Any exception from parsing or from the check is logged and turns this run into a
                // failed event with a generic message.
                log4.Error("MozyBackup action", ex);
                cResult.IsError = true;
                cResult.Message.AppendLine("No information was available.");
            }
            if (cResult.IsError)
            {
                // Both events carry id 0, this agent's Guid, the accumulated message lines and the
                // measurements.
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, cResult.Message.ToString(), mValues));
            }
            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, this.Guid, cResult.Message.ToString(), mValues));
            }

        }


    }
}
