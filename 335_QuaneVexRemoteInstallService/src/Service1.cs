/*
 * Runs a Windows service that silently installs two MSI packages in turn from c:\ files prefixed
 * with the job id, then stops itself. OnStart hands the work to a background thread. doInstall
 * calls Stop when done, and OnStop then writes a .done marker file. Each step appends a line to a
 * log tagged with the job id.
 */
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;
using System.IO;


namespace QuaneVex.RemoteInstall.Service {
    public partial class Service1 : ServiceBase {

        private Thread t;
        private string jobId;

        public Service1(string jobId) {
            this.jobId = jobId;
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {
            log("Service started");
            // A separate thread lets OnStart return promptly to the service controller.
            t = new Thread(doInstall);
            t.Start();
        }

        protected override void OnStop() {
            log("Service stopped");
            // For job 42 this writes an empty c:\42_QuaneVexRemoteInstall.done on every stop.
            File.WriteAllText(@"c:\" + jobId + @"_QuaneVexRemoteInstall.done", "");
        }

        private void doInstall() {
            log(@"Installing Vendor.msi");
            // /qn runs msiexec without UI and /norestart suppresses any reboot.
            Process proc = Process.Start(new ProcessStartInfo {
                FileName = @"msiexec",
                Arguments = @"/qn /norestart /i ""c:\" + jobId + @"_Vendor.msi"""
            });
            log(@"  install running");
            // WaitForExit waits until the install exits, so the next install starts only after
            // it has finished.
            proc.WaitForExit();
            log(@"  install finished");

            log(@"Installing QuaneVex");
            Process proc2 = Process.Start(new ProcessStartInfo {
                FileName = @"msiexec",
                Arguments = @"/qn /norestart /i ""c:\" + jobId + @"_QuaneVex.msi"""
            });
            log(@"  install running");
            proc2.WaitForExit();
            log(@"  install finished");

            // Stopping from the worker thread leads to OnStop and the marker file.
            Stop();
        }

        /// <summary>
        /// Returns true if the global MSI mutex is acquired within timeout milliseconds or cannot
        /// be opened, and false if the wait times out.
        /// </summary>
        private bool WaitAnotherMsiInstallation(int timeout) {
            log("waiting for " + timeout + "ms");
            try {
                using (var m = Mutex.OpenExisting(@"Global\_MSIExecute", MutexRights.Synchronize)) {
                    return m.WaitOne(timeout);
                }
            } catch (WaitHandleCannotBeOpenedException ) {
                log("mutex does not exist");
                return true;  // don't have to wait; the mutex doesn't exist anymore
            } catch (ObjectDisposedException) {
                log("mutex disposed");
                return true;  // don't have to wait either
            }
        }

        internal void log(object message) {
            using (StreamWriter w = File.AppendText("c:\\QuaneVexRemoteInstall.log")) {
                w.WriteLine("{0:s} - {1} - {2}", DateTime.Now, jobId, message.ToString());
            }
        }
    }
}
