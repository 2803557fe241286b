/*
 * Runs an external SNMP discovery program as a scheduled task and kills a copy that is still
 * running when the task is disposed. Each run of startDiscoverProcess launches the executable from
 * the application base directory, hidden, with the configured SNMP community as its argument. It
 * then waits a limited time. The launched process is kept in currentProcess so that Dispose can
 * kill it.
 */
using log4net;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Task;
using QuaneVex.Utilities;
using System;
using System.Diagnostics;
using System.IO;

namespace QuaneVex.Client.Container.Networking
{
    internal class SNMPDiscoverTask : GenericTask, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SNMPDiscoverTask));
        private MasterContainerProperties properties;
        private Boolean disposed = false;
        private Process currentProcess = null;

        public SNMPDiscoverTask(MasterContainerProperties properties)
        {
            this.properties = properties;
        }

        ~SNMPDiscoverTask()
        {
            Dispose(disposing: false);
        }

        #region ITask impl

        public override void Dispose()
        {
            base.Dispose();
            // Runs after the base cleanup. SuppressFinalize then stops the finalizer from running
            // this again.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(Boolean disposing)
        {
            try
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        if (currentProcess != null)
                        {
                            log.Debug("SNMPDiscover process is not null");

                            if (!currentProcess.HasExited)
                            {
                                log.Debug("SNMPDiscover process is not exited, so kill");
                                currentProcess.Kill();

                                log.Debug("SNMPDiscover process is not exited, killed");
                            }
                        }
                    }
                    disposed = true;
                }
            }
            catch (Exception)
            {
                // Kill can throw, for example if the process exits just after the HasExited check.
                // Because the flag is set after the kill, disposed then stays false.
                log.Debug("SNMPDiscover process kill fail");
            }
        }

        public override ITask start()
        {
            // The callback gets a null state. The last two arguments are 0 and 1440 minutes (one
            // day), converted to milliseconds by GetMSecByMin.
            return base.doStart(startDiscoverProcess, null, 0, Constants.GetMSecByMin(1440));
        }

        private void startDiscoverProcess(object state)
        {
            try
            {
                log.Debug("in start discover process");
                String path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaneVex.Snmp.Discover.exe");

                log.Debug("PATH: " + path);
                ProcessStartInfo pInfo = new ProcessStartInfo(path, properties.SnmpCommunity);

                pInfo.CreateNoWindow = true;
                pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pInfo.UseShellExecute = false;
                Process proc = new Process();
                proc.StartInfo = pInfo;
                proc.Start();

                currentProcess = proc;
                // Waits at most 120000 ms, which is two minutes. If the program is still running
                // after that, it keeps running and stays in currentProcess for Dispose to kill.
                proc.WaitForExit(120000);
                log.Debug("finished snmp discovery task!");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed launch does not leave the task
                // callback as an exception.
                log.Error("SNMPDiscover Task, error", ex);
            }
        }

        #endregion ITask impl
    }
}
