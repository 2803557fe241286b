/*
 * Reports the health of drive snapshot backups by reading events written to the Windows
 * Application log under a fixed event source. DriveSnapshotHealthAgent.execute reads an optional
 * day limit from its parameters and passes it, with the Result, to
 * DriveSnapshotFuncs.getDriveSnapshotInfo. That method first checks that the event source exists.
 * It then sorts recent events into successes and failures, filling the same Result with its state,
 * values, measurements and a text report. getConfigurations offers the agent only where a Snapshot
 * registry key or the event source is present.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.DriveSnapshotHealthAgent
{
    /// <summary>
    /// Holds the check logic, separate from the agent class; the agent keeps one instance and calls
    /// getDriveSnapshotInfo once per execution.
    /// </summary>
    class DriveSnapshotFuncs
    {

        /// <summary>
        /// Event source name used both for the existence check and for filtering log entries;
        /// getConfigurations repeats the same literal, so the two must stay equal.
        /// </summary>
        private const string SOURCE = "DriveSnapshotAgent";

        /// <summary>
        /// Keyed to the agent type, so messages from both classes appear under the same logger
        /// name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DriveSnapshotHealthAgent));

        /// <summary>
        /// Mutates and returns the Result it is given, and sets result.Message on every path.
        /// </summary>
        public Result getDriveSnapshotInfo(double maxDaysWithoutABackup, Result result)
        {
            StringBuilder sBuilder = new StringBuilder();
            sBuilder.AppendLine("Drive Snapshot Overview");
            sBuilder.AppendLine("-------------------------------------------------");
            try
            {
                // Measurements are replaced up front, so later setValue calls always have a
                // target, even when the check fails early.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);

                if (!System.Diagnostics.EventLog.SourceExists(SOURCE))
                {
                    result.State = ResultState.Critical;
                    sBuilder.AppendLine("--ERROR: No drive snapshot event source found! This source is created by the extension for your drive snapshot script,which can be found here: . Also please make sure that at least one event has been reported due to an successfull or failed snapshot operation.");
                    result.addValue("missSource", new ResultValue( ResultState.Critical));
                }
            }
            catch (Exception ex)
            {
                log4.Debug("DriveSnapshot Health, error in init ", ex);
                sBuilder.AppendLine("--ERROR: An unknown error occured during the initialisation of our Drive Snapshot check!");
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // The event stage runs only if the state is still Ok, so either Critical branch above
            // skips it.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    // The day limit becomes the look-back window, for example 1.5 becomes 36
                    // hours.
                    TimeSpan waitingTime = TimeSpan.FromDays(maxDaysWithoutABackup);
                    List<EventData> eventList = EventLog.getEventEntries("Application", SOURCE, waitingTime);

                    // No entry inside the whole window means no backup was reported recently
                    // enough, whether it succeeded or failed.
                    if (eventList.Count == 0)
                    {
                        result.State = ResultState.Critical;
                        sBuilder.AppendLine("--ERROR: The last backup is older than "+ maxDaysWithoutABackup+" days!!");
                        sBuilder.AppendLine("Please make sure that your snapshots are running correctly or the QuaneVex extension in your script is still there/working");
                        ResultValue oldBackupOne = new ResultValue(ResultState.Critical);
                        oldBackupOne.addValue("days", maxDaysWithoutABackup);
                        result.addValue("oldBackup", oldBackupOne);
                    }
                    else
                    {
                        int countSucc = 0;
                        int countFailed = 0;
                        StringBuilder details = new StringBuilder();
                        foreach (EventData data in eventList)
                        {
                            // Only events from the last 24 hours are counted. With an 8-day
                            // window, an event from 3 days ago avoids the oldBackup error but adds
                            // nothing to the counts or details.
                            if (data.EventWritten > DateTime.Now.AddDays(-1))
                            {
                                ResultValue resultValue = null;
                                // Information level counts as success, and any other level counts
                                // as a failure that makes the whole result Critical.
                                if (data.EventLevelState == EventLevel.Information)
                                {
                                    countSucc++;
                                    resultValue = new ResultValue(ResultState.Ok);
                                    details.AppendLine("--OK: Snapshot operation from " + data.EventWritten.ToLocalTime().ToString() + " was successfull!");
                                    resultValue.addValue("time", data.EventWritten.ToLocalTime().ToString());
                                }
                                else
                                {
                                    countFailed++;
                                    result.State =  ResultState.Critical;
                                    resultValue = new ResultValue(ResultState.Critical);
                                    details.AppendLine("--Error: Snapshot operation from " + data.EventWritten.ToLocalTime().ToString() + " has failed!");
                                    string rawMessage = data.FullMsg;
                                    // The failure text is cut to its last three "___"-separated
                                    // segments, newest segment first.
                                    string cutMessage = getLastLines(rawMessage, 3);
                                    if (!String.IsNullOrEmpty(cutMessage))
                                    {
                                        resultValue.addValue("errMsg", cutMessage);
                                        // Error excerpts go straight into the main report, so they
                                        // appear above the 24-hour totals and the detail section.
                                        sBuilder.AppendLine("-------Msg: " + cutMessage);
                                        sBuilder.AppendLine();
                                    }
                                    resultValue.addValue("time", data.EventWritten.ToLocalTime().ToString());
                                }
                                // Every counted event adds its own entry under the same key, one
                                // per event.
                                result.addValue("bkpInfo", resultValue);
                            }
                        }

                        sBuilder.AppendLine(countSucc.ToString() + " successfull jobs in the last 24 hours");
                        sBuilder.AppendLine(countFailed.ToString() + " failed jobs in the last 24 hours");

                        ResultValue overviewResult = new ResultValue(ResultState.Notice);
                        // Critical if any failure was counted, otherwise Ok, even when no event
                        // fell within the last 24 hours and both counts are 0.
                        if (countFailed > 0)
                        {
                            overviewResult =  new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            overviewResult =  new ResultValue(ResultState.Ok);
                        }

                        overviewResult.addValue("countSucc", countSucc);
                        overviewResult.addValue("countFailed", countFailed);
                        overviewResult.addValue("total", countSucc+countFailed);
                        
                        result.addValue("overview", overviewResult);

                        result.MeasurementValues.setValue("success (24 hours)", countSucc);
                        result.MeasurementValues.setValue("failed (24 hours)", countFailed);

                        // The detail section appears only when at least one event was counted in
                        // the last 24 hours.
                        if (details.ToString() != string.Empty)
                        {
                            sBuilder.AppendLine("");
                            sBuilder.AppendLine("Detailed Job Overview (24 hours)");
                            sBuilder.AppendLine("--------------------------------------");
                            sBuilder.AppendLine(details.ToString());
                        }


                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("DriveSnapshot Health, error in funcs ", ex);
                    sBuilder.AppendLine("--ERROR: An unknown error occured during the execution of our Drive Snapshot check!");
                    result.State = ResultState.Critical;
                    result.addValue("unknownErr", new ResultValue( ResultState.Critical));
                }
            }

            result.Message = sBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Splits on "___", reverses and takes count pieces, so "a___b___c___d" with count 3 yields
        /// "d", "c", "b" on separate lines. Any exception, such as a null message, is swallowed and
        /// the text built so far is returned, which the caller then skips if empty.
        /// </summary>
        private string getLastLines(string rawMessage, int count)
        {
            StringBuilder sBuilder = new StringBuilder();
            try
            {
                List<String> lastLines = rawMessage.Split(new string[] { "___" }, StringSplitOptions.None).Reverse().Take(count).ToList();
                foreach (String s in lastLines)
                {
                    sBuilder.AppendLine(s);
                }
            }
            catch (Exception) { }

            return sBuilder.ToString();
        }

    }

    /// <summary>
    /// Registers the agent with its name, identifier and category for the host.
    /// </summary>
    [AgentAttribute("DriveSnapshotHealthAgent", "5609701E-CEAF-4FF9-A54E-885995120518", true, Author = "Example Author", Version = "1.0", CreateDate = "19.07.2016", Category = "Backup")]
    public class DriveSnapshotHealthAgent : GenericAgent
    {

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DriveSnapshotHealthAgent));

        /// <summary>
        /// One helper per agent instance, reused across executions.
        /// </summary>
        private DriveSnapshotFuncs funcs = new DriveSnapshotFuncs();

        public override Result execute()
        {
            // Starts the result that getDriveSnapshotInfo fills and returns.
            Result result = new Result("main", 100, Guid);

            // No parameter is required: without maxDaysWithoutABackup the default of 8 days below
            // is used.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                // Eight days is the default look-back window when the parameter is empty.
                double maxDaysWithoutABackup = 8;

                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    string rawDays = Parameter["maxDaysWithoutABackup"];
                    // Commas become dots so that both "1,5" and "1.5" parse with the invariant
                    // culture, whatever the system culture is.
                    if(rawDays.Contains("," )){
                        rawDays = rawDays.Replace(",", ".");
                    }
                    Double.TryParse(rawDays, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutABackup);
                }
                else
                {
                    maxDaysWithoutABackup = 8;
                }
                // The returned object is the same Result passed in, now filled with state and
                // message.
                result = funcs.getDriveSnapshotInfo(maxDaysWithoutABackup, result);
            }
            catch (Exception ex)
            {
                log4.Error("DriveSnapshotHealth, execute", ex);
                // Replaces the whole message rather than appending, because a failure here may
                // come before any report text exists.
                result.Message = "--ERROR: An unknown error occured during the initialisation of our Drive Snapshot check!";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue( ResultState.Critical));
            }


            // The summary mirrors the final state.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        private bool no_arguments()
        {
            return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            Microsoft.Win32.RegistryKey key = null;
            try
            {
                // On 64-bit systems the key is read from the WOW6432Node branch of the registry.
                if (OSTools.getArchitecture() == 64)
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Snapshot");
                }
                else
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Snapshot");
                }
                // One configuration is offered if either sign of the snapshot tool is found: the
                // registry key or the event source.
                if (key != null || System.Diagnostics.EventLog.SourceExists("DriveSnapshotAgent"))
                {
                    AgentConfiguration config = new AgentConfiguration(AgentType, "DriveSnapshot Health", 30);
                    configurations.Add(config);
                }
            }
            catch (Exception ex)
            {
                // Detection errors are only logged, so the caller receives an empty list instead
                // of an exception.
                log4.Debug("DriveSnapshot Health detection", ex);
            }
            finally
            {
                // The finally block closes the key whether or not detection succeeded, and ignores
                // any error from closing it.
                try
                {
                    if (key != null)
                    {
                        key.Close();
                        key = null;
                    }
                }
                catch (Exception) { }
            }


            return configurations;
        }
    }
}
