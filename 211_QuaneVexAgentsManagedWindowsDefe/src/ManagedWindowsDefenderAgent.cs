/*
 * Runs a Windows Defender health check as a pluggable agent and answers remote lookups for blocked
 * apps. execute reads the agent's parameters into local settings with defaults and passes them
 * all, along with a pre-built Result, to one ManagedDefenderFuncs instance. That instance produces
 * the final Result, which gets a summary value copied from its state. getRemoteData uses the same
 * funcs instance to turn the blocked-app list into RemoteData key/value pairs.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace QuaneVex.Agents.ManagedWindowsDefenderAgent
{
    [Agent("ManagedWindowsDefenderAgent", "0000CBF2-63AA-4911-B26D-924C9FC7ABA6", true,
    Author = "Max Example", Version = "6.0.1.0", CreateDate = "05.01.2017", Category = "Operating System")]
    public class ManagedWindowsDefenderAgent : GenericAgent
    {
        /// <summary>
        /// One helper instance per agent, shared by execute and getRemoteData.
        /// </summary>
        private ManagedDefenderFuncs funcs = new ManagedDefenderFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ManagedWindowsDefenderAgent));

        /// <summary>
        /// The default execute method
        /// </summary>
        /// <returns>A Result object with status code and message</returns>
        public override Result execute()
        {
            // Starting result that checkManagedWindowsDefenderInfo receives and whose replacement
            // is returned; the error path further down reuses this object as is.
            Result result = new Result("main", 101, Guid);

            // When any mandatory key is empty, the result returns with state Unknown and no
            // summary value.
            if (this.no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            bool isReadOnly = false;

            try
            {
                // Any non-empty value turns read-only on, because the text is never parsed, so
                // even "false" sets it.
                if (!isParameterEmpty("isReadOnly"))
                    isReadOnly = true;
            }
            catch (Exception) { }


            ResultValue field;

            try
            {
                // bool.TryParse always writes its out argument, so the true defaults below only
                // survive where TryParse is not called; an unparseable value such as "yes" yields
                // false.
                bool cloudGuardEnabled = true; bool allowDefenderReboot = false; bool alertTamperProtection = false;
                bool realTimeEnabled = true; bool mailGuardEnabled = true; bool PUAEnabled = false; bool scanStartMissing = false;
                bool.TryParse(Parameter["mailGuardEnabled"], out mailGuardEnabled);
                bool.TryParse(Parameter["realTimeEnabled"], out realTimeEnabled);
                bool.TryParse(Parameter["PUAEnabled"], out PUAEnabled);
                bool.TryParse(Parameter["cloudGuardEnabled"], out cloudGuardEnabled);
                // allowDefenderReboot is filled from the ransomwareEnabled key, and if that key is
                // empty it keeps false.
                try { if (!isParameterEmpty("ransomwareEnabled")) bool.TryParse(Parameter["ransomwareEnabled"], out allowDefenderReboot); }
                catch (Exception) { }
                try { if (!isParameterEmpty("alertTamperProtection")) bool.TryParse(Parameter["alertTamperProtection"], out alertTamperProtection); }
                catch (Exception) { }


                string scanStartTime = string.Empty;
                string scanOnDays = string.Empty;
                string ScanMode = string.Empty;
                string whitelistedFiles = string.Empty;
                string whitelistedProcs = string.Empty;
                string whitelistedRansomApps = string.Empty;
                string protectedRansomFolders = string.Empty;

                if (!isParameterEmpty("scanStartTime"))
                    scanStartTime = Parameter["scanStartTime"];

                if (!isParameterEmpty("scanOnDays"))
                    scanOnDays = Parameter["scanOnDays"];

                if (!isParameterEmpty("ScanMode"))
                    ScanMode = Parameter["ScanMode"];

                try
                {
                    // Boolean.Parse throws on text like "1"; the catch then leaves
                    // scanStartMissing false.
                    if (!isParameterEmpty("scanStartMissing"))
                        scanStartMissing = Boolean.Parse(Parameter["scanStartMissing"]);
                }
                catch (Exception) { }

                if (!isParameterEmpty("whitelistedFiles"))
                    whitelistedFiles = Parameter["whitelistedFiles"];

                if (!isParameterEmpty("whitelistedProcs"))
                    whitelistedProcs = Parameter["whitelistedProcs"];

                try { if (!isParameterEmpty("whitelistedRansomApps")) whitelistedRansomApps = Parameter["whitelistedRansomApps"]; } catch (Exception) { }
                try { if (!isParameterEmpty("protectedRansomFolders")) protectedRansomFolders = Parameter["protectedRansomFolders"]; } catch (Exception) { }

                // Default alert setting for blocked apps, used when alertBlockedApps is empty or
                // reading it throws.
                string blockedAlert = "-1|MIN";
                try { if (!isParameterEmpty("alertBlockedApps")) blockedAlert = Parameter["alertBlockedApps"]; } catch (Exception) { }
                string ignoreBlockedApps = string.Empty;
                try { if (!isParameterEmpty("ignoreBlockedApps")) ignoreBlockedApps = Parameter["ignoreBlockedApps"]; } catch (Exception) { }


                int daysServer = -1;
                // A missing, non-numeric or out-of-range value leaves -1, because the assignment
                // never runs when Int32.Parse throws.
                try { if (!isParameterEmpty("daysServer")) daysServer = Int32.Parse(Parameter["daysServer"]); } catch (Exception) { }

                int daysHandledAlert = 0;
                // Falls back to 0 under the same rules as daysServer.
                try { if (!isParameterEmpty("daysHandledAlert")) daysHandledAlert = Int32.Parse(Parameter["daysHandledAlert"]); } catch (Exception) { }

                //Function call
                result = funcs.checkManagedWindowsDefenderInfo(daysServer, realTimeEnabled, mailGuardEnabled, cloudGuardEnabled,
                    PUAEnabled, allowDefenderReboot, alertTamperProtection, scanStartTime, scanOnDays, ScanMode, scanStartMissing,
                    whitelistedFiles, whitelistedProcs, whitelistedRansomApps, protectedRansomFolders, blockedAlert, ignoreBlockedApps, isReadOnly, daysHandledAlert, result);
            }
            catch (Exception exc)
            {
                log4.Debug("ManagedWindowsDefender execute", exc);
                // Any exception from reading parameters or from the check itself lands here, so
                // the returned result is an error carrying unknownInitErr.
                result.Message = "An unknown error occured during the initialisation of our ManagedDefender check";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            //Status summary
            field = new ResultValue(result.State);
            // Added on both the success and error paths, always mirroring the final result state.
            result.addValue("summary", field);
            log4.Debug(result.ToString());

            return result;
        }

        /// <summary>
        /// Mandatory keys; if any one of the four is empty, execute skips the check.
        /// </summary>
        public bool no_arguments()
        {
            //check is mandatory, so this has to be added
            return isParameterEmpty("mailGuardEnabled") || isParameterEmpty("realTimeEnabled") ||
                isParameterEmpty("PUAEnabled") || isParameterEmpty("cloudGuardEnabled");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData remdata = new RemoteData();
            try
            {
                // Only "blockedApps" is handled; any other request returns an empty RemoteData
                // without an error being set.
                if (information == "blockedApps")
                {
                    Dictionary<string, string> dict = funcs.getBlockedAppsForRemoteData();
                    // An empty dictionary is reported as an error rather than as an empty answer.
                    if (dict.Count == 0)
                    {
                        remdata.setError("No blocked apps found!");
                    }
                    else
                    {
                        foreach (var i in dict)
                        {
                            // Each blocked app becomes one remote value, keyed as the dictionary
                            // supplies it.
                            remdata.addValue(i.Key, i.Value);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                log4.Debug("ManagedWindowsDefender, get RemoteData", exc);
                // Covers failures from the funcs call; the exception itself is only written to the
                // debug log.
                remdata.setError("Could not get remote information!");
            }
            return remdata;
        }
    }
}
