/*
 * Schedules and carries out a forced restart of the machine through one shared instance. The
 * constructor sets the deadline to now plus a delay, starts a timer and launches a notifier
 * process in the users' sessions that shows the deadline. Each timer tick kills the visible
 * notifier and reads an optional result file whose date text moves the deadline. It then shows the
 * notice again, pushes the deadline back after a standby gap, or restarts the system. The timer,
 * the deadline and the notificationVisible flag are the state that the constructor, the tick
 * handler and showRestartNotification share.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Notifier;
using QuaneVex.Notifier.UserControls;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using System.Timers;

namespace QuaneVex.PatchManagement
{
    /// <summary>
    /// One instance at a time lives in the static field, built by createInstance and torn down by
    /// DisposeInstance or by the timer itself.
    /// </summary>
    public class ForceRestartManager
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ForceRestartManager));

        /// <summary>
        /// Stays null until createInstance runs and goes back to null in DisposeInstance, so a
        /// later createInstance can build a fresh manager.
        /// </summary>
        private static ForceRestartManager instance = null;

        private Timer timer;
        /// <summary>
        /// Set when a notifier is launched; it blocks a second launch until the next tick clears
        /// it.
        /// </summary>
        private bool notificationVisible = false;
        /// <summary>
        /// When true, the next tick only disposes the instance and does nothing else.
        /// </summary>
        private bool dispose = false;

        private string company;
        private string hotline;

        private DateTime date_plannedRestart;
        private TimeSpan timeSpan_untilRestart;
        private bool hasDelayed = false;
        private TimeSpan delay; //for example 10 minutes
        /// <summary>
        /// Handed to the notifier as a semicolon-joined string; it is not used anywhere else here.
        /// </summary>
        private List<TimeSpan> delayOptions;
        /// <summary>
        /// If this file holds a parsable date when a tick runs, that date becomes the new restart
        /// time; the file is deleted once it has been read.
        /// </summary>
        private string forceRestartResultPath = Path.Combine(PathTools.getDataFolder(), "notifier", "QuaneVex.ForceRestartResult.txt");


        /// <summary>
        /// Creates Singleton instance of ForceRestartManager
        /// </summary>
        public static ForceRestartManager createInstance(TimeSpan delay, TimeSpan requiredBootTime, List<TimeSpan> delayOptions)
        {
            // A second call keeps the existing instance and ignores the new arguments.
            if (instance == null)
            {
                instance = new ForceRestartManager(delay, requiredBootTime, delayOptions);
            }
            else
            {
                log4.Info("ForceRestartManager already exists. Not creating a new one.");
            }
            return instance;
        }

        /// <summary>
        /// Disposes the Singleton instance of the ForceRestartManager
        /// </summary>
        public static void DisposeInstance()
        {
            if (instance != null)
            {
                log4.Info("Dispose ForceRestartManager");
                // Stopping the timer and removing the handler first keeps a queued tick from
                // running on a disposed timer.
                instance.timer.Stop();
                instance.timer.Elapsed -= instance.Timer_Elapsed;
                instance.timer.Dispose();
                log4.Info("ForceRestartManager disposed");
                instance = null;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private ForceRestartManager(TimeSpan delay, TimeSpan requiredBootTime, List<TimeSpan> delayOptions)
        {
            // The result file's folder has to exist before anything writes the file.
            if (!Directory.Exists(Path.GetDirectoryName(forceRestartResultPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(forceRestartResultPath));
            }

            this.delay = delay;
            this.delayOptions = delayOptions;

            // The first tick is due at the deadline itself; for example, a 10 minute delay gives a
            // 600000 ms interval.
            date_plannedRestart = DateTime.Now.Add(delay);
            timeSpan_untilRestart = date_plannedRestart - DateTime.Now;

            // Registry.GetValue returns the default text when the value is missing and null when
            // the key is missing; the null case is handled by the ?. calls when the command line
            // is built.
            company = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\QuaneVex", "companyName", "[Unknown company]");
            hotline = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\QuaneVex", "phone", "[Unknown number]");

            log4.Info("ForceRestartManager started");

            log4.Info("ForceRestartManager - start timer");

            timer = new Timer();
            timer.Elapsed += Timer_Elapsed;

            //check if server was recently started
            DateTime lastBootup = getLastBootupTime();
            // If the boot time could not be read it is DateTime.MinValue, so this span is huge and
            // the machine never counts as recently started.
            TimeSpan fromBootupToNow = DateTime.Now - lastBootup;
            log4.Info(string.Format("Minutes since latest bootup: {0}", fromBootupToNow.TotalMinutes));

            // For example, with requiredBootTime at 30 minutes and a boot 12 minutes ago, the
            // restart is abandoned.
            if (fromBootupToNow < requiredBootTime && fromBootupToNow != TimeSpan.MinValue)
            {
                log4.Info("System was recently started. Cancelling process and disposing ForceRestartManager after Timer_Elapse is called.");
                timer.Interval = 1000; //must be called once to gracefully shutdown the Timer and notifier
                timer.Start();
                dispose = true;
                return;
            }
            else
            {
                // The first tick comes at the deadline; the notice shown below lets the user delay
                // until then.
                timer.Interval = timeSpan_untilRestart.TotalMilliseconds;
                timer.Start();
            }
            log4.Info("ForceRestartManager - timer started");

            // A result file left over from an earlier run is removed so it cannot move the new
            // deadline.
            if (File.Exists(forceRestartResultPath))
            {
                File.Delete(forceRestartResultPath);
            }

            log4.Info("ForceRestartManager initialized");

            // Only this first notice passes allowDelay as true; every later notice from the tick
            // handler passes false.
            showRestartNotification(true, false);
        }

        /// <summary>
        /// called every time the timer elapses
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Timers.Timer raises Elapsed on a thread-pool thread and repeats by default, so the
            // handler stops it and restarts it with a new interval on each path that continues.
            log4.Info("ForceRestartManager Timer elapsed");
            //stop timer, so it wont trigger this method again before it is done
            timer.Stop();

            //shutdown timer and notifier
            if (dispose == true)
            {
                // This path is only taken when the constructor found a recent boot.
                ForceRestartManager.DisposeInstance(); //this will shutdown timer and kill notifier
                return; //stop execution here
            }

            //kill visible notifier
            if (processRunning("QuaneVex.Notifier"))
            {
                // The notice is relaunched below with fresh data, so the old window is closed
                // first.
                log4.Info("Killing notifier process");
                killProcess("QuaneVex.Notifier");
            }
            // Reset on every tick, also when the notifier already exited, so that
            // showRestartNotification does not skip the next notice.
            notificationVisible = false;


            //frch = "ForceRestartConfigurationHelper"
            //this part must happen outside if statement, so it is still checked even when we already decided to restart.
            //in that case this can stop the restart
            string result;
            // Read before the deadline check, so a date in the file can still cancel a restart
            // that is already due.
            if (File.Exists(forceRestartResultPath))
            {
                log4.Info("ForceRestartResult file found");

                try
                {
                    result = File.ReadAllText(forceRestartResultPath);
                    // The file is consumed on the first read, so each date in it moves the
                    // deadline only once.
                    File.Delete(forceRestartResultPath);
                    if (!string.IsNullOrEmpty(result))
                    {
                        log4.Info("Read result file: " + result);
                        //reschedule restart if result contains valid datetime
                        DateTime newPlannedRestart;
                        // DateTime.TryParse uses the current culture; text that does not parse
                        // falls through to the normal deadline check.
                        if (DateTime.TryParse(result, out newPlannedRestart))
                        {
                            date_plannedRestart = newPlannedRestart;
                            log4.Info(string.Format("New restart time: {0}", date_plannedRestart));
                            hasDelayed = true;
                            // The next tick is set one delay before the new deadline so the notice
                            // can show again in time, and never sooner than one second; for
                            // example, a new time 60 minutes away with a 10 minute delay gives a
                            // tick in 50 minutes.
                            timer.Interval = Math.Max(((date_plannedRestart - DateTime.Now).TotalMilliseconds - delay.TotalMilliseconds), 1000);
                            timer.Start();
                            return;
                        }
                    }
                }
                catch (Exception err)
                {
                    log4.Error("Could not read ForceRestartResult file: " + err.Message);
                }
            }
            //frch = "ForceRestartConfigurationHelper"

            //recalculate time till the restart. This is important, if some frch config file was found and maybe changed the date_plannedRestart
            //recalculating is alwys important, because a restart cannot happen earlier
            timeSpan_untilRestart = date_plannedRestart - DateTime.Now;
            
            // The span is recomputed from the clock, because the timer can fire late and the
            // deadline may have moved.
            if (timeSpan_untilRestart <= TimeSpan.Zero)
            {
                // A tick more than one minute past the deadline is taken as a wake from standby,
                // so the user gets a fresh 15 minute notice instead of an immediate restart.
                if (timeSpan_untilRestart <= TimeSpan.Zero - new TimeSpan(0, 1, 0))
                {
                    // Computer was on standby
                    log4.Info("System was on standby. Delaying restart by 15 minutes.");
                    // The new deadline is counted from now, not from the old deadline.
                    date_plannedRestart = DateTime.Now + new TimeSpan(0, 15, 0);
                    timeSpan_untilRestart = date_plannedRestart - DateTime.Now;
                    showRestartNotification(false, false);
                    timer.Interval = timeSpan_untilRestart.TotalMilliseconds;
                    timer.Start();
                    return;
                }
                else
                {
                    // Restart system
                    log4.Info("Force Restart system:");
                    // A tick that is due, or up to one minute late, restarts the machine;
                    // restartSystem also disposes the instance, so the timer is not started again.
                    this.restartSystem();
                    //dispose object
                    return;
                }
            }
            else
            {
                
                // A result file still present here is one that held empty or unparsable text, or
                // could not be read, so it is removed.
                if (File.Exists(forceRestartResultPath))
                {
                    File.Delete(forceRestartResultPath);
                }

                // Show notification
                log4.Info(string.Format("Seconds until forced restart: {0}", timeSpan_untilRestart.TotalSeconds));
                log4.Info("Show forced restart notification");

                showRestartNotification(false, false);
                // The next tick lands on the deadline, with a floor of one second so the interval
                // stays positive.
                timer.Interval = Math.Max(timeSpan_untilRestart.TotalMilliseconds, 1000);
                timer.Start();
            }
        }

        /// <summary>
        /// Shows the Notifier with the UserControl ForceRestart
        /// </summary>
        /// <param name="allowDelay">If true then user can delay the restart</param>
        public void showRestartNotification(bool allowDelay, bool allowClose)
        {
            // Cleared in Timer_Elapsed on every tick, whether or not a notifier process was
            // found and killed.
            if (notificationVisible) //dont show it twice
            {
                // The flag is only set once a launch is attempted, so after a failed attempt it
                // stays true until the next tick.
                return;
            }

            try
            {
                //kill processes in the user session
                while (processRunning("QuaneVex.Notifier"))
                {
                    // This repeats until the process lookup finds no notifier left in any session.
                    log4.Info("Notifier already running. Killing process.");
                    killProcess("QuaneVex.Notifier");
                }

                // The flag is set before the launch; if the launch throws, the catch below leaves
                // it set.
                notificationVisible = true;
                log4.Info("Show restart notification");

                //forceReboot
                List<string> users = UserByProcess.ListUsers(Environment.MachineName);
                // The command line is the notifier executable followed by the forceReboot verb and
                // six quoted arguments in a fixed order: company, hotline, deadline, allowDelay,
                // allowClose and the delay options.
                StringBuilder builder = new StringBuilder();
                builder.Append(@Path.Combine(PathTools.getServicePath(), "QuaneVex.Notifier.exe"));
                builder.Append(" ");
                builder.Append("forceReboot");
                builder.Append(" ");
                // Double quotes inside the registry text are escaped with a backslash so each
                // value stays one quoted argument.
                builder.AppendFormat("\"{0}\"", company?.Replace("\"", "\\\""));
                builder.Append(" ");
                builder.AppendFormat("\"{0}\"", hotline?.Replace("\"", "\\\""));
                builder.Append(" ");
                // The deadline uses the default DateTime format of the current culture.
                builder.AppendFormat("\"{0}\"", date_plannedRestart.ToString());
                builder.Append(" ");
                // bool.ToString gives "True" or "False".
                builder.AppendFormat("\"{0}\"", allowDelay.ToString());
                builder.Append(" ");
                builder.AppendFormat("\"{0}\"", allowClose.ToString());
                builder.Append(" ");
                // For example, options of 10 and 30 minutes give "00:10:00;00:30:00;", with a
                // trailing semicolon.
                builder.AppendFormat("\"{0}\"", convertDelayOptionsToString());
                string cmd = builder.ToString();

                log4.DebugFormat("will try to launch cmd command: {0}", cmd);
                // The command is launched together with the user list that UserByProcess.ListUsers
                // returns for this machine.
                ProcessAsUser.Launch(cmd, users);
            }
            catch (Exception err)
            {
                log4.Error("Could not show restart notification: " + err.Message);
            }
        }

        /// <summary>
        /// Finds running processes
        /// </summary>
        /// <param name="process">Process to search for</param>
        /// <returns></returns>
        private bool processRunning(string process)
        {
            // GetProcessesByName matches the process name without its ".exe" extension, across all
            // sessions.
            if (System.Diagnostics.Process.GetProcessesByName(process).Length > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Kills running processes
        /// </summary>
        /// <param name="process">Name of process</param>
        /// <returns></returns>
        private bool killProcess(string process)
        {
            try
            {
                // Every process with this name is killed, not only the first one found.
                System.Diagnostics.Process[] p = System.Diagnostics.Process.GetProcessesByName(process);

                foreach (System.Diagnostics.Process k in p)
                {
                    // An exception from any Kill ends the loop, so processes after that one keep
                    // running and the method returns false.
                    k.Kill();
                }
                // Callers here ignore the return value.
                return true;
            }
            catch (Exception err)
            {
                log4.Error("Could not kill process " + process + ": " + err.Message);
                return false;
            }
        }

        /// <summary>
        /// Restarts the system
        /// </summary>
        private void restartSystem()
        {
            log4.Info("Restarting system");
            try
            {
                // An empty marker file is written; each marker is written in its own try so that a
                // failure does not block the shutdown call.
                File.WriteAllText(Path.Combine(PathTools.getDataFolder(), "suEnabled.force"), String.Empty);
                log4.Info("Wrote suEnabled.force before forced restart");
            }
            catch (Exception e)
            {
                log4.Error("Could not write suEnabled.force: " + e.Message);
            }
            try
            {
                if (OsInformation.Instance.IsServer)
                {
                    // Only on server systems, the signal file holds a time five minutes ahead in a
                    // sortable local format.
                    File.WriteAllText(Path.Combine(PathTools.getDataFolder(), "suSplashRequired.signal"), DateTime.Now.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ss"));
                    log4.Info("Wrote suSplashRequired.signal before forced restart");
                }
            }
            catch (Exception err)
            {
                log4.Error("Could not write suSplashRequired.signal: " + err.Message);
            }
            try
            {
                // If this throws, the error is logged and the instance is still disposed below.
                OSTools.Shutdown(
                    true,
                    true,
                    NotifierLanguageData.restartMessage,
                    ShutdownReason.MajorSoftware | ShutdownReason.MinorInstallation,
                    60u);
            }
            catch (Exception err)
            {
                log4.Error("Could not restart system: " + err.Message);
            }

            // The instance is torn down even when the shutdown call failed, so no further tick
            // runs.
            DisposeInstance();
        }

        /// <summary>
        /// Returns the LastBootUpTime of the system
        /// </summary>
        private DateTime getLastBootupTime()
        {
            // MinValue is returned when WMI fails or gives no value; the constructor then does not
            // treat the boot as recent.
            DateTime result = DateTime.MinValue;
            try
            {
                // Only the primary operating system entry is queried, so at most one row is
                // expected.
                using (var finder = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary=true"))
                {
                    using (ManagementObjectCollection osCollection = finder.Get())
                    {
                        foreach (ManagementObject mo in osCollection)
                        {
                            string lastboot = mo["LastBootUpTime"]?.ToString();
                            if (!string.IsNullOrEmpty(lastboot))
                            {
                                // WMI gives a CIM datetime string; ManagementDateTimeConverter
                                // turns it into a local DateTime.
                                result = ManagementDateTimeConverter.ToDateTime(lastboot);
                                log4.Info(string.Format("Last Bootup Time: {0}", result));
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                log4.Error("Could not get Bootup time: " + err.Message);
            }

            return result;
        }

        /// <summary>
        /// converts the TimeSpans of delayOptions to one string
        /// </summary>
        /// <returns></returns>
        private string convertDelayOptionsToString()
        {
            // An empty options list gives an empty string, which the notifier receives as "".
            StringBuilder builder = new StringBuilder();
            foreach (TimeSpan option in delayOptions)
            {
                // TimeSpan.ToString uses the constant format, so 10 minutes becomes "00:10:00".
                builder.Append(option.ToString());
                builder.Append(";");
            }
            return builder.ToString();
        }
    }
}
