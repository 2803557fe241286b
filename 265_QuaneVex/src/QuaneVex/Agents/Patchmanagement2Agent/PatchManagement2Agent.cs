/*
 * Runs as a periodic agent that reports this machine's patch state. Each execute call checks a
 * server-side enable flag and fetches the state (rsm data) from a configurable patch service. It
 * retries once, and if that also fails it falls back to a copy cached in the agent database. It
 * then extends that JSON with a scheduled-restart block and any registry settings that conflict
 * with patching. Along the way it can install updates, write deferral values to the registry, keep
 * an updates.available file and start an AutoFix script. Restart scheduling shares instance fields
 * between scheduleRestart and a one-minute timer callback that finally calls OSTools.Shutdown.
 */
namespace QuaneVex.Agents.Patchmanagement2Agent
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using System.Security.Cryptography;
    using System.Threading;

    using log4net;

    using Microsoft.Win32;

    using Newtonsoft.Json.Linq;

    using QuaneVex.Agent.Generics;
    using QuaneVex.DataTypes.Agents;
    using QuaneVex.DataTypes.Enums;
    using QuaneVex.Interfaces.Communicator;
    using QuaneVex.Utilities;
    using WUApiLib;

    using HttpRequest = QuaneVex.DataTypes.HttpRequest;
    using Result = QuaneVex.DataTypes.Agents.Result;
    using ResultState = QuaneVex.DataTypes.Agents.ResultState;

    /// <summary>
    /// Retrieves the patch state from the server and reports it as rsm data.
    /// </summary>
    [Agent("PatchManagement2Agent", "ECD47FE1-36DF-4F6F-976D-AC26BA9BFB7C", true, Author = "Alex Sample",
        CreateDate = "2019-01-10", Version = "1.0", Category = "Operating System")]
    internal class PatchManagement2Agent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PatchManagement2Agent));
        /// <summary>
        /// Most recently fetched rsm data, or the copy reloaded from the lastState column when both
        /// requests fail; set to null once reused or judged too old.
        /// </summary>
        private JObject lastMessage;
        /// <summary>
        /// Boot time of the machine, compared with the scheduled restart so a reboot that already
        /// happened after the requested time does not arm another one.
        /// </summary>
        private DateTime lastReboot;
        /// <summary>
        /// One-minute timer that calls restartTimerElapsed; null means no restart is armed, which
        /// is what scheduleRestart tests.
        /// </summary>
        private Timer restartTimer;
        /// <summary>
        /// DateTime.MinValue marks that no restart is scheduled; restartTimerElapsed ignores ticks
        /// while it holds that value.
        /// </summary>
        private DateTime restartDate = DateTime.MinValue;
        private const string RESTART_DATE = "restartDate";
        private const string DEBUG_COMMAND = "debug";
        private const string URL_ENABLE_CHECK = "0.1/control";
        /// <summary>
        /// Raw restartDate parameter text seen on the previous call. scheduleRestart reparses and
        /// resets the timer only when the current text differs, so an unchanged value keeps an
        /// armed timer running.
        /// </summary>
        private string previousSetting = string.Empty;
        /// <summary>
        /// Set just before the shutdown call so later ticks inside the ten-minute window don't shut
        /// down again; cleared by resetTimer.
        /// </summary>
        private bool restartTriggered = false;

        public PatchManagement2Agent(): base()
        {
            // Boot time is derived as now minus uptime; for example, an uptime of 3 hours at 12:00
            // gives 09:00.
            lastReboot = DateTime.Now.Subtract(OSTools.GetUpTime());
        }

        /// <summary>
        /// Disposes any armed timer and clears both the scheduled date and the trigger flag,
        /// returning scheduling to idle; used when the parameter is empty, changed or unparseable.
        /// </summary>
        private void resetTimer()
        {
            if (restartTimer != null)
            {
                restartTimer.Dispose();
                restartTimer = null;
                log4.InfoFormat("The pending reboot timer has been canceled");
            }
            restartDate = DateTime.MinValue;
            restartTriggered = false;
        }

        /// <summary>
        /// Turns the restartDate parameter into the restart block added to the rsm data. It returns
        /// null when no restart applies, otherwise an object with status, reboot date and whether
        /// the timer is armed. It is called once per agent run, so the timer can only be armed on a
        /// run that falls within two hours of the restart time.
        /// </summary>
        private JObject scheduleRestart()
        {
            if (isParameterEmpty(RESTART_DATE))
            {
                resetTimer();
                return null;
            }

            //Parameter changed
            if (previousSetting != Parameter[RESTART_DATE])
            {
                previousSetting = Parameter[RESTART_DATE];
                resetTimer();

                try
                {
                    string text = Parameter[RESTART_DATE];

                    // A parse failure throws into the catch below; resetTimer has already set
                    // restartDate to MinValue, so it stays there.
                    restartDate = DateTime.Parse(text);
                    // Returning null here still leaves restartDate at the parsed value. Because
                    // previousSetting is already updated, the next call with the same text goes
                    // straight to the timer check below.
                    if (lastReboot.Ticks > restartDate.Ticks || DateTime.Now.Ticks > restartDate.Ticks)
                    {
                        //No new timer if there was a reboot after restart time or restart time is in the past
                        return null;
                    }
                    else
                    {
                        log4.InfoFormat("A new reboot time has been set for {0}; Last reboot was {1};", restartDate, lastReboot);
                    }
                }
                catch (Exception ex)
                {
                    log4.ErrorFormat("Could not parse scheduled reboot date: {0}", Parameter[RESTART_DATE]);
                    log4.Error("Parsing failed", ex);
                    resetTimer();

                    // The error block is reported only once per bad value. previousSetting already
                    // holds it, so the next call skips parsing and, with restartDate at MinValue
                    // and no timer, returns null at the end.
                    return JObject.FromObject(new
                    {
                        status = "Error",
                        reboot = restartDate,
                        armed = false
                    });
                }
            }

            //No timer yet
            if (restartTimer == null)
            {
                // Reached on every call while no timer is armed, including later calls with
                // unchanged text that skip parsing. Passes when the date lies after the last boot
                // or in the future.
                if (restartDate.Ticks > lastReboot.Ticks || restartDate.Ticks > DateTime.Now.Ticks)
                {
                    //Only arm timer, if restart is within 2 hours
                    if (restartDate.Subtract(DateTime.Now).TotalHours < 2)
                    {
                        // Reached when the difference is under two hours: a restart at 13:30 seen
                        // at 12:00 gives 1.5 and arms the timer. One at 15:00 gives 3, so the
                        // block reports armed false and a later run tries again. A date already
                        // passed gives a negative difference, which also counts as under two
                        // hours.
                        log4.InfoFormat("The reboot timer has been armed. A reboot will occur within the next 120 minutes.");
                        // The timer that follows fires at once and then every 60000 ms, letting
                        // restartTimerElapsed decide each minute whether the restart window has
                        // opened.
                        log4.InfoFormat("Reboot time has been set for {0}; Last reboot was {1};", restartDate, lastReboot);
                        //If restart is within the next two hours, arm timer
                        restartTimer = new Timer(restartTimerElapsed, this, 0, 60000);
                    }

                    //Timer will only be started if restart is within two hours
                    return JObject.FromObject(new
                    {
                        status = "OK",
                        reboot = restartDate,
                        armed = restartTimer != null
                    });
                }
            }
            else
            {
                // If the timer is armed, return date
                return JObject.FromObject(new
                {
                    status = "OK",
                    reboot = restartDate,
                    armed = restartTimer != null
                });
            }

            // Reached when no timer exists and the date is neither after the last boot nor in the
            // future.
            return null;
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread each minute. It shuts down only in the ten
        /// minutes after restartDate. For a restart at 14:00, a tick at 14:03 gives a difference of
        /// 3 minutes and triggers; a tick at 13:58 is still before the date, and one at 14:12 is 12
        /// minutes late and does nothing.
        /// </summary>
        private void restartTimerElapsed(object state)
        {
            if (restartDate == DateTime.MinValue)
                return;

            if (restartTriggered)
                return;

            TimeSpan difference = DateTime.Now.Subtract(restartDate);
            //Only allow restart is date in past but less than 10 minutes away
            if (restartDate < DateTime.Now && difference.TotalMinutes < 10)
            {
                // The flag is set before the shutdown attempt, so a failed attempt is not repeated
                // on the next tick.
                restartTriggered = true;
                log4.Info("Restarting as scheduled");

                // Only a German UI culture selects the German message; any other culture, or a
                // failure reading it, gives English.
                string language = "en";
                try
                {
                    if (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower() == "de")
                    {
                        language = "de";
                    }
                    else
                    {
                        language = "en";
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Could not determine language, falling back to English", ex);
                    language = "en";
                }

                try
                {
                    if (language == "de")
                    {
                        OSTools.Shutdown(true, true,
                                         "Der Rechner wird heruntergefahren um Updates zu installieren.",
                                         ShutdownReason.SHTDN_REASON_MAJOR_SOFTWARE | ShutdownReason.SHTDN_REASON_MINOR_INSTALLATION,
                                         60);
                    }
                    else
                    {
                        OSTools.Shutdown(true, true,
                                         "The system will be shutdown to install updates.",
                                         ShutdownReason.SHTDN_REASON_MAJOR_SOFTWARE | ShutdownReason.SHTDN_REASON_MINOR_INSTALLATION,
                                         60);
                    }
                }
                catch (Exception exr)
                {
                    log4.Error("Could not trigger reboot , in patchmanagement2 agent, do normal reboot", exr);
                    // One more attempt with identical arguments; if it also throws, only the error
                    // is logged and the flag stays set.
                    try
                    {
                        if (language == "de")
                        {
                            OSTools.Shutdown(true, true,
                                             "Der Rechner wird heruntergefahren um Updates zu installieren.",
                                             ShutdownReason.SHTDN_REASON_MAJOR_SOFTWARE | ShutdownReason.SHTDN_REASON_MINOR_INSTALLATION,
                                             60);
                        }
                        else
                        {
                            OSTools.Shutdown(true, true,
                                             "The system will be shutdown to install updates.",
                                             ShutdownReason.SHTDN_REASON_MAJOR_SOFTWARE | ShutdownReason.SHTDN_REASON_MINOR_INSTALLATION,
                                             60);
                        }
                    }
                    catch (Exception exr2)
                    {
                        log4.Error("Could not trigger reboot in patchmanagement2 agent", exr2);
                    }
                }
            }
        }


        /// <summary>
        /// Forces upgrades, if upgradeTimer (in database) is higher than maxUpgradeTriesBeforeForcing
        /// </summary>
        private void forceUpgrade(int maxUpgradeTriesBeforeForcing)
        {
            // Looks for pending updates in the category that installAllUpdates skips as upgrades
            // and hands them to UpgradeTask. It counts consecutive runs with such updates in the
            // upgradeTimer column, and every error ends in the log.
            try
            {
                var updateSession = new UpdateSession();
                var updateSearcher = updateSession.CreateUpdateSearcher();
                var result = updateSearcher.Search("IsInstalled=0 AND CategoryIDs contains '3689bdc8-b205-4af4-8d4a-a63924c5e9d5'");

                var count = result.Updates.Count;

                var cnewResult = new UpdateCollection();

                // When the category-filtered search finds nothing, a broader search runs and is
                // filtered locally for the same category ID. Both paths therefore leave cnewResult
                // holding only updates of that category.
                if (count == 0)
                {
                    log4.Debug("No updates found .....retry just to make sure!");
                   result = updateSearcher.Search("IsInstalled=0 and DeploymentAction='Installation' or IsInstalled=0 and DeploymentAction='OptionalInstallation' or IsPresent=1 and DeploymentAction='Uninstallation' or IsInstalled=1 and DeploymentAction='Installation' and RebootRequired=1 or IsInstalled=0 and DeploymentAction='Uninstallation' and RebootRequired=1");
                   foreach (IUpdate update in result.Updates)
                   {
                       bool catFound = false;
                       foreach (ICategory category in update.Categories)
                       {
                           if (category.CategoryID == "3689bdc8-b205-4af4-8d4a-a63924c5e9d5")
                           {
                               catFound = true;
                               break;
                           }
                       }
                       if (catFound)
                       {
                           cnewResult.Add(update);
                       }
                   }
                }
                else
                {
                    cnewResult = result.Updates;
                }
                count = cnewResult.Count;

                log4.Debug("Upgrades found: " + count);

                if (count > 0)
                {
                    // Counts consecutive runs with pending upgrades. With no stored value it stays
                    // 0 and 0 is saved; later runs add one to the stored value. With a maximum of
                    // 3, runs store 0, 1, 2 and 3, and the fifth computes 4, the first to pass
                    // true to doExecute. An unparseable stored value leaves it at 0 and restarts
                    // the count.
                    int upgradeTimer = 0;
                    try
                    {
                        var upTimer = readDbColumn("upgradeTimer");
                        if (!string.IsNullOrEmpty(upTimer))
                        {
                            upgradeTimer = int.Parse(upTimer);
                            upgradeTimer += 1;

                            log4.Debug("current upgrade timer is " + upgradeTimer + ",max: " + maxUpgradeTriesBeforeForcing);
                        }
                    }
                    catch (Exception)
                    { }

                    var updateTask = new UpgradeTask();
                    if (upgradeTimer > maxUpgradeTriesBeforeForcing)
                    {
                        log4.Debug("Force upgrade notifier called!");
                        updateTask.doExecute(ContainerLink, true);
                    }
                    else
                    {
                        updateTask.doExecute(ContainerLink, false);
                    }

                    //Save recalculated time

                    try
                    {
                        saveInDB("upgradeTimer", upgradeTimer.ToString());
                        log4.Debug("saved upgrade timer: " + upgradeTimer);
                    }
                    catch (Exception)
                    {
                        //NOP
                    }
                }
                else
                {
                    try
                    {
                        log4.Debug("deleted upgrade timer");
                        // No pending upgrades drops the counter, so the next sighting starts
                        // counting from 0 again.
                        deleteInDB("upgradeTimer");
                    }
                    catch (Exception)
                    {
                        //NOP
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("ForceUpgrade, exception", ex);
            }
        }


        /// <summary>
        /// Executes the agent.
        /// </summary>
        /// <returns>The result of the agent.</returns>
        public override Result execute()
        {
            // Runs at most once every 15 minutes, measured from the lastAgentRun column that this
            // method writes near its end; a missing or unparseable value lets the run go ahead.
            // Early returns, including this skip and a failed enable check, leave lastAgentRun
            // unchanged.
            try
            {
                var lastCheckString = readDbColumn("lastAgentRun");
                if (!string.IsNullOrEmpty(lastCheckString))
                {
                    var lastCheck = DateTime.Parse(lastCheckString);

                    var timeDifference = DateTime.Now - lastCheck;

                    if (timeDifference.TotalMinutes < 15)
                    {
                        log4.Debug("Skipp SU agent run, because of last runtime: " + lastCheck);
                        return new Result("main", 100, Guid) { State = ResultState.SKIPPED };
                    }
                }
            }
            catch (Exception)
            {
                //NOP
            }

            log4.Debug("Triggering agent patch run");
            bool enableUpdates = false;
            // enableUpdates comes from the parameter and is forced true on version 10 with build
            // 22621 or later. A parameter that bool.Parse rejects throws before the version check,
            // so enableUpdates stays false even on such a build. An unparseable version string
            // keeps the parameter's value.
            try
            {
                if (!isParameterEmpty("enableUpdates"))
                {
                    enableUpdates = bool.Parse(Parameter["enableUpdates"]);
                }
                var OsVersion = new Version(OsInformation.Instance.OsVersion);
                log4.Debug("OS Version: " + OsVersion.Major + "." + OsVersion.Minor + "." + OsVersion.Build);

                // Starting from the 2025 update, depending on the version, we need to set "enableUpdates" to true for Win11
                if (OsVersion.Major == 10 && OsVersion.Build >= 22621)
                {
                    enableUpdates = true;
                }
                // End if: Win version

            }
            catch (Exception)
            {
                // nop
            }



            // Default patch service base address, replaced by the configUrl parameter when set; it
            // is written to the config file and used for both state requests.
            string configUrl = "https://config.patchservice.example";
            try
            {
                if (!isParameterEmpty("configUrl"))
                {
                    configUrl = Parameter["configUrl"];
                }
            }
            catch (Exception)
            {
            }

            log4.Debug("Try to update patch url to " + configUrl);
            // Runs on every run that passed the 15-minute check and before the enable check, so
            // the config file holds the current URL even when the run is later skipped.
            updateConfigUrl(configUrl);

            JsonResult agentResult = new JsonResult("main", 1, base.Guid);

            JObject newRsmDataObj = null;
            var isSuStillActive = false;


            try
            {
                // Asks the container link for the control document. A missing enableSmartUpdates
                // key, a value that isn't a boolean or any request failure counts as disabled and
                // ends the run as SKIPPED, before triggerPatchRun or any state fetch.
                string url = URL_ENABLE_CHECK;
                var updateCtrl = JObject.Parse(base.ContainerLink.sendOCCMessage(new HttpRequest(url)));
                log4.Debug("JSON: " + updateCtrl);
                isSuStillActive = bool.Parse(((JValue)updateCtrl["enableSmartUpdates"]).Value.ToString());

            }
            catch (Exception ex)
            {
                log4.Debug("Smart Updates, enableCheck exception", ex);
                isSuStillActive = false;
            }

            if (!isSuStillActive)
            {
                log4.Debug("SU activated: NO... Reason: " + isSuStillActive.ToString());
                agentResult.State = ResultState.SKIPPED;
                return agentResult;
            }
            else
            {
                log4.Debug("SU activated: YES... Reason: " + isSuStillActive.ToString());
            }

            // Called only once the enable check has passed, ahead of fetching the state.
            base.ContainerLink.triggerPatchRun();

            try
            {
                // The state URL is configUrl followed by /2/patch/2/, the container ID and /state.
                // The message field becomes the result message and error true marks the result
                // FAILED, yet rsmData is still taken and cached either way.
                string url = configUrl + "/2/patch/2/" + ContainerId + "/state";
                log4.DebugFormat("Getting patch state: {0}", url);
                IRestResult result = base.ContainerLink.restGet(url, null);

                agentResult.Message = result.Json["message"].Value<string>();
                if (result.Json["error"].Value<bool>() == true)
                {
                    agentResult.State = ResultState.FAILED;
                }
                else
                {
                    agentResult.State = ResultState.SUCCESSFUL;
                }


                newRsmDataObj = (JObject)result.Json["rsmData"];
                lastMessage = newRsmDataObj;

                //Save last successfull data
                try
                {
                    // The stored state and its timestamp feed the fallback below; deleting
                    // currentErrorTime restarts the accumulated outage count after any successful
                    // first fetch.
                    saveInDB("lastState", lastMessage.ToString());
                    saveInDB("lastSuccessfullState", DateTime.Now.ToString());

                    //Reset error time
                    deleteInDB("currentErrorTime");
                }
                catch (Exception ex)
                {
                    log4.Debug("saving last state data failed", ex);
                }
            }
            catch (Exception ex)
            {
                log4.Error("Could not get new rsm data for patch sensor.", ex);

                try
                {
                    //Sleep for retry
                    try
                    {
                        // Blocks this run for 60 to 89 seconds, since Next(30) yields 0 through
                        // 29, before one more request. A successful retry sets the result and rsm
                        // data but does not update lastMessage or the stored state.
                        Random random = new Random();
                        var randValue = 60 + random.Next(30);
                        log4.Debug("Sleeping " + randValue + " seconds for retry");
                        System.Threading.Thread.Sleep(randValue * 1000);
                        log4.Debug("Sleeping " + randValue + " seconds finished");
                    }
                    catch (Exception)
                    { }

                    string url = configUrl + "/2/patch/2/" + ContainerId + "/state";
                    log4.DebugFormat("Getting patch state retry: {0}", url);
                    IRestResult result = base.ContainerLink.restGet(url, null);

                    agentResult.Message = result.Json["message"].Value<string>();
                    if (result.Json["error"].Value<bool>() == true)
                    {
                        agentResult.State = ResultState.FAILED;
                    }
                    else
                    {
                        agentResult.State = ResultState.SUCCESSFUL;
                    }


                    newRsmDataObj = (JObject)result.Json["rsmData"];
                }
                catch (Exception exRetry)
                {
                    // Both requests failed, so the last stored state may be reused if it is recent
                    // enough.
                    log4.Error("Could not get new rsm data for patch sensor. (in retry) ", exRetry);
                    //Use cached value
                    DateTime lastSuccessfullString = DateTime.MinValue;



                    try
                    {
                        var tempRsm = readDbColumn("lastState");
                        if (!string.IsNullOrEmpty(tempRsm))
                        {
                            lastMessage = JObject.Parse(tempRsm);
                        }

                        var lastSuccessString = readDbColumn("lastSuccessfullState");
                        log4.Debug("Last successfull state is from: " + lastSuccessString);
                        lastSuccessfullString = DateTime.Parse(lastSuccessString);

                        var timeDifference = DateTime.Now - lastSuccessfullString;
                        // Accumulated outage minutes: each failing run adds the time since
                        // lastAgentRun, capped at 30. Starting from 300 with a last run 45 minutes
                        // ago gives 330, which is 5.5 hours and still usable. Two more such
                        // failures give 360 (6.0, kept) and then 390 (6.5, discarded).
                        double currentErrorTimeInMin = 0;
                        try
                        {
                            var currentErrorTime = readDbColumn("currentErrorTime");
                            if (!string.IsNullOrEmpty(currentErrorTime))
                            {
                                currentErrorTimeInMin = double.Parse(currentErrorTime);
                            }


                            //Add last agent run

                            var lastAgentRunString = readDbColumn("lastAgentRun");
                            if (!string.IsNullOrEmpty(lastAgentRunString))
                            {
                                var lastAgentRun = DateTime.Parse(lastAgentRunString);

                                var tmpTimeDif = DateTime.Now - lastAgentRun;
                                if (tmpTimeDif.TotalMinutes > 30)
                                { //sleep 30+ Minuten
                                    currentErrorTimeInMin += 30;
                                }
                                else
                                {
                                    currentErrorTimeInMin += tmpTimeDif.TotalMinutes;
                                }
                            }



                            saveInDB("currentErrorTime", currentErrorTimeInMin.ToString());
                        }
                        catch (Exception)
                        {
                        }

                        // Besides the age limit, more than 360 accumulated outage minutes also
                        // drops the cached data.
                        if (timeDifference.TotalHours > 24 || (currentErrorTimeInMin / 60) > 6)  //If data is older then 24 hours, dont use it anymore
                        {
                            lastMessage = null;
                        }
                    }
                    catch (Exception exlast)
                    {
                        log4.Debug("could not read last status", exlast);
                    }

                    // The cached copy becomes this run's rsm data, and lastMessage is cleared.
                    if (lastMessage != null)
                    {
                        newRsmDataObj = lastMessage;
                        lastMessage = null;
                        log4.Warn("Reusing the last rsm data becaue request had error.");
                    }
                    else
                    {
                        log4.Error("no last rsm data found");
                        // No usable cache remains: a fresh result reports FAILED. The placeholder
                        // rsm object built next lists the first request's exception message with
                        // the value UNABLE_TO_RETRIEVE_STATE.
                        agentResult = new JsonResult("main", 1, base.Guid);
                        agentResult.Message = "Could not retrieve status.";
                        agentResult.State = ResultState.FAILED;

                        //Set empty data
                        newRsmDataObj = (JObject)JObject.FromObject(new
                        {
                            containerLocalId = "main",
                            state = 100,
                            status = "Error",
                            category = new
                            {
                                list = new List<object>
                                {
                                    new
                                    {
                                        name = ex.Message,
                                        value = "UNABLE_TO_RETRIEVE_STATE",
                                    },
                                },

                                headers = new List<object>
                                {
                                    new
                                    {
                                        name = "Error",
                                    },
                                },
                            },
                        });
                    }
                }
            }


            if (enableUpdates)
            {
                // Updates are installed at most every 12 hours, tracked by the lastUpdateCheck
                // column; a missing value means no check has been done yet.
                var tempTime = readDbColumn("lastUpdateCheck");

                bool doUpdate = false;

                if (string.IsNullOrEmpty(tempTime))
                {
                    doUpdate = true;
                    log4.Debug("No updatecheck done before");
                }
                else
                {
                    var lastUpdate = DateTime.Parse(tempTime);
                    var hourDiff = (DateTime.Now - lastUpdate).TotalHours;
                    log4.Debug("Last update check was done " + hourDiff + " hours ago");

                    if (hourDiff > 12)
                    {
                        doUpdate = true;
                    }
                }


                if (enableUpdates)
                {
                    try
                    {
                            // The deferral from the rsm data is applied on every run with updates
                            // enabled, not only when an install is due; -1 means no value was
                            // found.
                            int delayDays = getMinimalDelayInDays(newRsmDataObj);
                        if (delayDays != -1)
                        {
                            setDefinedUpdateDelay(delayDays);
                        }
                    }
                    catch (Exception)
                    { }
                }

                if (doUpdate)
                {
                    try
                    {
                        // The check time is stored before installation starts, so the 12-hour
                        // spacing holds whatever installAllUpdates does.
                        saveInDB("lastUpdateCheck", DateTime.Now.ToString());
                    }
                    catch (Exception)
                    { }
                    //Run updates
                    log4.Debug("execute Update task");
                    UpdateTask.installAllUpdates();
                    log4.Debug("execute Update task, finished");
                }
            }


            // A non-null restart block is inserted as the restartDate property after the last
            // property of the data object.
            var restartObj = scheduleRestart();
            if (restartObj != null)
            {
                ((JObject)newRsmDataObj["data"]).Last.AddAfterSelf(new JProperty(RESTART_DATE, restartObj));
            }


            // Check for updates available
            try
            {
                // Keeps the updates.available file in the data folder in step with the server's
                // shutdownAction. When installReady is true, the delayedPatchCount values of all
                // category entries are summed: 2 and 0 give 2, while a total of 0 is written as
                // -1. When not ready, the file is deleted; with no shutdownAction key it is left
                // untouched. Any failure is only logged.
                JObject agentRsmData = (JObject)newRsmDataObj["data"];
                if (agentRsmData.ContainsKey("shutdownAction"))
                {
                    var installReady = bool.Parse(((JValue)agentRsmData["shutdownAction"]["installReady"]).Value.ToString());

                    int updateCount = 0;

                    if (installReady)
                    {
                        foreach (JObject item in ((JArray)agentRsmData["category"]["list"]))
                        {
                            updateCount += int.Parse(((JValue)item["delayedPatchCount"]).Value.ToString());
                        }

                        log4.Debug("Updates ready, delayed: " + updateCount);

                        if (updateCount == 0)
                        {
                            updateCount = -1;
                        }

                        // The old file is deleted first; a failed delete is ignored and the write
                        // still follows.
                        var shutdownUpdatesAvailable = PathTools.getDataFolder("updates.available");
                        if (File.Exists(shutdownUpdatesAvailable))
                        {
                            try
                            {
                                File.Delete(shutdownUpdatesAvailable);
                            }
                            catch (Exception)
                            { }
                        }

                        FileTools.WriteAlltext(shutdownUpdatesAvailable, updateCount.ToString(), true);
                    }
                    else
                    {
                        var shutdownUpdatesAvailable = PathTools.getDataFolder("updates.available");
                        if(File.Exists(shutdownUpdatesAvailable))
                        {
                            File.Delete(shutdownUpdatesAvailable);
                        }
                    }
                }
            }
            catch (Exception exUA)
            {
                log4.Debug("Failed to write updates.available", exUA);
            }



            //Check for manipulated GP Policy
            try
            {
                // Conflicting settings are appended as a gpoConflicts array of objects with a name
                // field, and only when at least one was found.
                var gpoStack = detectedGPOConflicts(enableUpdates);

                if(gpoStack.Count > 0)
                {
                    JArray gpoArray = new JArray();
                    foreach (string item in gpoStack)
                    {
                        JObject element = new JObject();
                        element.Add("name", item);
                        gpoArray.Add(element);
                    }

                    ((JObject)newRsmDataObj["data"]).Last.AddAfterSelf(new JProperty("gpoConflicts", gpoArray));
                }
            }
            catch (Exception exGpo)
            {
                log4.Debug("Optional GPO policy check failed!", exGpo);
            }


            // Set after the restart and GPO additions so the result carries the fully extended
            // object.
            agentResult.setRsmData(newRsmDataObj);


            try
            {
                // Written after every run that gets this far, including ones that fell back to
                // cached or placeholder data. It drives both the 15-minute skip and the
                // outage-minute count.
                saveInDB("lastAgentRun", DateTime.Now.ToString());
            }
            catch (Exception)
            {
            }

            // Start the autofix process
            try
            {
                // AutoFix starts only when three conditions hold: enableAutoFix names a level
                // other than None, no script is running, and scriptSuccessfullyRun returns false.
                // That call gets the autoFixInterval days, or -1 when unset. An autoFixInterval
                // that int.Parse rejects skips AutoFix for this run.
                string autoFixLevel = "None";
                try
                {
                    if (!isParameterEmpty("enableAutoFix"))
                    {
                        autoFixLevel = Parameter["enableAutoFix"];
                    }
                }
                catch (Exception) { }
                int days = -1;

                if (!isParameterEmpty("autoFixInterval"))
                {
                    days = int.Parse(Parameter["autoFixInterval"]);
                }


                if (autoFixLevel != "None")
                {
                    AutoFix af = new AutoFix(autoFixLevel);

                    var autoFixRunning = af.isScriptRunning();

                    log4.Debug("AutoFix running? " + autoFixRunning);
                    if (!autoFixRunning)
                    {
                        if (!af.scriptSuccessfullyRun(days)) // if false start the script
                        {
                            log4.Debug("Execute AutoFix");
                            af.execute();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("AutoFix failed", ex);
            }


            log4.Debug("PM JSON: " + agentResult.ToString());
            return agentResult;
        }

        /// <summary>
        /// Reads minimalDelayInDays from the first entry of data.category.list. A data object
        /// without category, any missing piece or a parse failure returns -1, which execute treats
        /// as no delay to set.
        /// </summary>
        private int getMinimalDelayInDays(JObject rsm)
        {
            int result = -1;

            try
            {
                JObject agentRsmData = (JObject)rsm["data"];
                if (agentRsmData.ContainsKey("category"))
                {
                    var installReady = int.Parse(((JValue)agentRsmData["category"]["list"].First["minimalDelayInDays"]).Value.ToString());

                    result = installReady;
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Failed to get delays from rsm", ex);
            }

            return result;
        }
        /// <summary>
        /// Writes the day count as a DWORD into the Windows Update UX settings key. It also writes
        /// it into the policy key, together with DeferQualityUpdates set to 1. OpenSubKey returns
        /// null for a missing key, so SetValue then throws and the catch ends the method; a failure
        /// at the first key skips the second.
        /// </summary>
        private void setDefinedUpdateDelay(int days)
        {
            try
            {
                string path = "SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings";
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    regKey.SetValue("DeferQualityUpdatesPeriodInDays", days);
                }

                path = "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate";
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    regKey.SetValue("DeferQualityUpdates", 1);
                    regKey.SetValue("DeferQualityUpdatesPeriodInDays", days);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("setting Win11 delay failed!", ex);
            }
        }

        /// <summary>
        /// A missing deferral key or value counts as 0. Any other missing key or value throws, ends
        /// the check and returns whatever was collected so far.
        /// </summary>
        private List<string> detectedGPOConflicts(bool enableUpdates)
        {
            // Checks run in a fixed order, so a throw at the hiberboot or script step drops every
            // check after it. Quality-deferral values count only when enableUpdates is true,
            // feature-deferral values always count. A name can appear twice when both keys hold
            // it, as DeferFeatureUpdatesPeriodInDays can.
            List<string> policies = new List<string>();

            try
            {

                string path = "SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings";
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (enableUpdates && (readDwordOrZero(regKey, "DeferQualityUpdatesPeriodInDays") != 0))
                    {
                        policies.Add("DeferQualityUpdatesPeriodInDays");
                    }
                    if (readDwordOrZero(regKey, "DeferFeatureUpdatesPeriodInDays") != 0)
                    {
                        policies.Add("DeferFeatureUpdatesPeriodInDays");
                    }
                }

                bool hasNoShutdownScript = true;
                path = "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate";
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (enableUpdates)
                    {
                        if (readDwordOrZero(regKey, "DeferQualityUpdates") != 0)
                        {
                            policies.Add("DeferQualityUpdates");

                        }
                        if (readDwordOrZero(regKey, "DeferQualityUpdatesPeriodInDays") != 0)
                        {
                            policies.Add("DeferQualityUpdatesPeriodInDays");
                        }
                    }
                    if (readDwordOrZero(regKey, "DeferFeatureUpdates") != 0)
                    {
                        policies.Add("DeferFeatureUpdates");
                    }
                    if (readDwordOrZero(regKey, "DeferFeatureUpdatesPeriodInDays") != 0)
                    {
                        policies.Add("DeferFeatureUpdatesPeriodInDays");
                    }
                }

                //Check hibernate mode
                path = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power";
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (int.Parse(regKey.GetValue("HiberbootEnabled").ToString()) != 0)
                    {
                        policies.Add("HiberbootEnabled");
                    }
                }

                //Check shutdown script  HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State \Machine\Scripts\Shutdown\0\0 
                path = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Group Policy\\State\\Machine\\Scripts\\Shutdown\\0\\0";
                // Only the first shutdown script slot is inspected. An absent key adds
                // NoShutdownScript; a present key whose Script value doesn't contain
                // triggerPatchRun.cmd adds triggerPatchRun instead.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (regKey != null)
                    {
                        string value = regKey.GetValue("Script").ToString();
                        hasNoShutdownScript = false;

                        if (!value.Contains("triggerPatchRun.cmd"))
                        {
                            policies.Add("triggerPatchRun");
                        }
                    }
                }

                if (hasNoShutdownScript)
                {
                    policies.Add("NoShutdownScript");
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Optional GPO policy check failed!", ex);
            }

            return policies;
        }


        /// <summary>
        /// A null key or a missing value gives 0; any other value is read through its string form,
        /// so a non-numeric value throws.
        /// </summary>
        private static int readDwordOrZero(RegistryKey key, string name)
        {
            object value = key == null ? null : key.GetValue(name);
            return value == null ? 0 : int.Parse(value.ToString());
        }

        /// <summary>
        /// Keeps the patchUrl line of se3_su.conf in the config folder equal to url, creating an
        /// empty file first when none exists; failures are only logged.
        /// </summary>
        private void updateConfigUrl(string url)
        {
            try
            {
                var cfgPath = Path.Combine(PathTools.getConfigPath(), "se3_su.conf");

                if (!File.Exists(cfgPath))
                {
                    File.Create(cfgPath).Close();
                }
                writeProperty(cfgPath, "patchUrl", url);
            }
            catch (Exception ex)
            {
                log4.Debug("Could not update config url", ex);
            }
        }

        /// <summary>
        /// Replaces the first matching line in place. When none matched, or the rewrite failed, it
        /// appends a new name=value line in append mode.
        /// </summary>
        public void writeProperty(string fullpath, string propName, string value)
        {
            if (overwriteProperty(fullpath, propName, value))
                return;
            //open file stream
            try
            {
                using (StreamWriter file = new StreamWriter(File.Open(fullpath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                {
                    file.AutoFlush = true;
                    file.WriteLine(propName + "=" + value);
                }
            }
            catch(Exception ex)
            {
                log4.Error("Error writing property: " + propName, ex);
            }
        }

        /// <summary>
        /// Reads all lines, replaces the first line starting with propName by name=value and
        /// rewrites the whole file. FileMode.Create truncates it even when nothing matched.
        /// Matching is by prefix, so patchUrl also matches a line patchUrlOld=x. Any exception
        /// returns false, which makes writeProperty append.
        /// </summary>
        private bool overwriteProperty(string fullpath, string propName, string value)
        {
            bool isOverwrite = false;
            try
            {
                if (!File.Exists(fullpath))
                {
                    File.Create(fullpath).Close();
                }
                string[] lines = FileTools.ReadAllLines(fullpath);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith(propName))
                    {
                        lines[i] = propName + "=" + value;
                        isOverwrite = true;
                        break;
                    }
                }
                using (StreamWriter file = new StreamWriter(File.Open(fullpath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)))
                {
                    foreach (string line in lines)
                    {
                        file.WriteLine(line);
                    }
                }
            }
            catch
            {
                return false;
            }

            return isOverwrite;
        }
    }
}
