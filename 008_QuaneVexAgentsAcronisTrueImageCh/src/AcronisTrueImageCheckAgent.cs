using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;

namespace QuaneVex.Agents.AcronisTrueImageCheckAgent
{
    [QuaneVex.DataTypes.Agents.Agent("AcronisTrueImageCheckAgent", "553EAC6B-E451-43C8-928F-81C3319334F4", true,
    Author = "Jane Example",
    Version = "1.0.511.0",
    CreateDate = "30.02.2014",
    Category = "Operating System")]
    public class AcronisTrueImageCheckAgent : GenericAgent
    {
        /// <summary> The logger instance for this agent. </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AcronisTrueImageCheckAgent));

        AcronisTrueImageFuncs func = new AcronisTrueImageFuncs();
        /// <summary>
        /// Default limit of one day. It is an instance field, so a value parsed in one run stays in
        /// effect for later runs on this instance.
        /// </summary>
        double maxDaysWithoutBackup = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTypes.Agents.Agent"/> class. 
        /// Initializes the variables and parameters.
        /// </summary>
        public AcronisTrueImageCheckAgent()
        {



        }

        /// <summary>
        /// This is the main function of an agent. Every agent has to override it.
        /// Here the main work of the agent is done.
        /// </summary>
        /// <returns>Returns the <see cref="DataTypes.Agents.Result"/> of the work the agent did.
        /// Contains specific values and an overall state.</returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            string backupList = string.Empty;

            // Without a backup list there is nothing to check. This early return skips the summary
            // value added below.
            if (no_arguments())
            {
                result.State = ResultState.WRONGCONFIG;
                return result;
            }

            try
            {
                //initialize the variables
                backupList = Parameter["backupList"];

                if (!isParameterEmpty("maxDaysWithoutBackup"))
                {
                    String stTmp = Parameter["maxDaysWithoutBackup"];
                    // The text is rewritten to use a dot as the decimal separator before parsing
                    // with the invariant culture, so "1.5" and "1,5" read the same on any host.
                    if (stTmp.Contains(","))
                    {
                        stTmp = stTmp.Replace(",", ".");
                    }

                    // If parsing fails, TryParse sets the limit to 0 rather than keeping the
                    // previous value, so a malformed entry makes the check stricter.
                    double.TryParse(stTmp, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutBackup);
                }
                // The helper returns the result object that is used from here on, so the state and
                // values it sets replace the initial ones.
                result = func.getBackupInformations(maxDaysWithoutBackup, backupList, result);
            }
            catch (Exception ex)
            {
                log4.Error("Could not initialize", ex);
                result.Message = "Could not initialize" + Environment.NewLine;
                result.State = ResultState.UNKNOWN;
                result.addValue("unknowniniterr", new DataTypes.Agents.ResultValue(result.State));
            }


            // The summary is added on both the success and the error path, so it always matches
            // the final state.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            log4.Debug("RAW OUTPUT: " + result);

            return result;
        }

        private bool no_arguments()
        {
            return isParameterEmpty("backupList");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData result = new RemoteData();

            try
            {
                // The backup list is only read when the tool is installed, so a missing
                // installation gets its own error.
                if (func.isAcronisInstalled())
                {
                    try
                    {
                        Dictionary<string, string> dictBackupInfos = func.getBackupList();

                        // A null list means there was nothing to report. An exception thrown while
                        // reading is caught below and gives the same error text.
                        if(dictBackupInfos!= null)
                        {
                            foreach (KeyValuePair<string, string> backupInf in dictBackupInfos)
                            {
                                result.addValue(backupInf.Key, backupInf.Value);
                            }
                        }
                        else
                        {
                            log4.Debug("No Backupinformation found");
                            result.setError("No Backup information found");
                        }
                        

                    }
                    catch (Exception e)
                    {
                        log4.Error("No Backups found in log folder", e);
                        result.setError("No Backup information found");
                    }
                }
                else
                {
                    log4.Debug("Acronis True Image isn't installed or damaged on this computer.");
                    result.setError("Acronis not installed");
                }
                
            }
            catch (Exception e)
            {
                log4.Error("An unknown Error has occured" + e.ToString());
                result.setError("unknown Error");               
            }

            return result;
        }

    }
}
