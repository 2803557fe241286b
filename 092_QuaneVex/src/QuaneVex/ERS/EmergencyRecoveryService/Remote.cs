/*
 * Every 15 s, kills any EmergencyAction.exe instance still tracked from earlier ticks. It then
 * starts a new one from the service folder without a window and waits up to two minutes for it.
 * Because ticks overlap that wait, a run longer than the interval is killed by the next tick.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;

namespace QuaneVex.ERS.EmergencyRecoveryService {
    class Remote {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EmergencyRecoveryService));

        private Timer timer;
        private ProcessList processes;

        public Remote(int interval) {
            processes = new ProcessList();
            timer = new Timer(interval);
            timer.AutoReset = true;
            timer.Elapsed += timer_Elapsed;
            timer.Start();
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e) {
            try {
                log4.Debug("Killing all EmergencyAction processes");
                processes.killAll();
                try {
                    log4.Debug("Launching EmergencyAction.exe");
                    callEmergencyAction();
                } catch (Exception exc) {
                    log4.Error("EmergencyAction failed", exc);
                }
            } catch (Exception exc) {
                log4.Error("Error while killing EmergencyAction processes", exc);
            }
        }

        private void callEmergencyAction() {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmergencyAction.exe"));
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            Process p = new Process();
            p.StartInfo = info;
            // Added before Start, so a concurrent tick can find and kill it while this thread
            // waits.
            processes.Add(p);
            p.Start();
            p.WaitForExit(120000);
            // Disposing releases the handle; the object stays in the list until the next killAll
            // clears it.
            p.Dispose();
        }
    }
}
