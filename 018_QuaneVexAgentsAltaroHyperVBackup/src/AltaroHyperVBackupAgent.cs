/*
 * Reads optional check parameters, falls back to defaults when one is empty or fails to parse, and
 * passes them with a prepared Result to funcs.getAltaroHyperVBackupHealth, whose returned Result
 * becomes the check's outcome. Any exception on that path is logged and turns the result into
 * Unknown with a message. In every case a "summary" value mirroring the final state is added.
 * getConfigurations offers one configuration only when funcs.isInstalled reports true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.AltaroHyperVBackupAgent
{
    [Agent("AltaroHyperVBackupAgent", "E860C207-8EBA-4013-84C4-6522A95D9CA3", true,
        Author = "Alex Example", Version = "1.0.511.0", CreateDate = "30.10.2013", Category = "Backup"
        )]
    public class AltaroHyperVBackupAgent : GenericAgent
    {
        /// <summary>
        /// One instance serves both execute and getConfigurations.
        /// </summary>
        readonly AltaroHyperVFuncs funcs = new AltaroHyperVFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AltaroHyperVBackupAgent));

        public override Result execute()
        {
            var res = new Result("main", 101, Guid);
            var ignoreWarnings = false;
            try
            {
                // Default used when the parameter is empty; a value TryParse rejects leaves 0
                // rather than 8.
                var maxDaysWithoutABackup = 8d;
                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    var maxlag = Parameter["maxDaysWithoutABackup"];
                    if (maxlag.Contains("."))
                    {
                        // A dot is read as the decimal separator regardless of the host culture,
                        // so "1.5" always parses as 1.5.
                        double.TryParse(maxlag, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutABackup);
                    }
                    else
                    {
                        // Without a dot, parsing follows the host culture, so "1,5" gives 1.5
                        // under a comma-decimal culture.
                        double.TryParse(maxlag, out maxDaysWithoutABackup);
                    }
                }
                try
                {
                    // If bool.Parse throws, for example on "yes", the assignment never happens and
                    // the flag stays false; the same holds for the other flag blocks below.
                    if (!isParameterEmpty("ignoreWarnings"))
                    {
                        ignoreWarnings = bool.Parse(Parameter["ignoreWarnings"]);
                    }
                }
                catch
                {
                }
                var ignoreOffsiteCopy = false;
                try
                {
                    if (!isParameterEmpty("ignoreOffsiteCopy"))
                    {
                        ignoreOffsiteCopy = bool.Parse(Parameter["ignoreOffsiteCopy"]);
                    }
                }
                catch
                {
                }
                var hours = 24;
                try
                {
                    if (!isParameterEmpty("hours"))
                    {
                        // A non-numeric value such as "abc" throws before assigning, so 24 is
                        // kept.
                        hours = int.Parse(Parameter["hours"]);
                    }
                }
                catch
                {
                }
                var ignoreJobTypes = "none";
                try
                {
                    if (!isParameterEmpty("ignoreJobTypes"))
                    {
                        // Passed through unchanged; any interpretation happens in funcs.
                        ignoreJobTypes = Parameter["ignoreJobTypes"];
                    }
                }
                catch
                {
                }
                var isVirtual = false;
                try
                {
                    if (!isParameterEmpty("isVirtual"))
                    {
                        isVirtual = bool.Parse(Parameter["isVirtual"]);
                    }
                }
                catch
                {
                }
                // The call may return a different Result object, so res is reassigned rather than
                // relied on being updated in place.
                res = funcs.getAltaroHyperVBackupHealth(maxDaysWithoutABackup, ignoreOffsiteCopy, ignoreWarnings, hours, ignoreJobTypes, isVirtual, res);
            }
            catch (Exception ex)
            {
                log4.Error("Altaro / Hornetsecurity Hyper V Backup, main", ex);
                res.Message = "Error: No backup information was available";
                var unknownInitErr = new ResultValue(ResultState.Unknown);
                res.State = ResultState.Unknown;
                res.addValue("unknownInitErr", unknownInitErr);
            }
            // Added after the try/catch so the summary reflects the final state from either the
            // normal or the error path.
            var sum = new ResultValue(res.State);
            res.addValue("summary", sum);
            return res;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            var list = new List<AgentConfiguration>();
            try
            {
                // An exception here is swallowed and yields an empty list, so no configuration is
                // offered.
                if (funcs.isInstalled())
                {
                    var config = new AgentConfiguration(AgentType, "Altaro / Hornetsecurity Hyper V", 30);
                    list.Add(config);
                }
            }
            catch (Exception)
            {
            }
            return list;
        }
    }
}
