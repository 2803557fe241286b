/*
 * Runs a helper executable from the service's folder with the given arguments, waits until it
 * exits or a timeout passes, and kills it on timeout. Subclasses name the file and may change the
 * folder or timeout. action logs every failure instead of throwing, so a caller's sequence of
 * steps carries on.
 */
using System;
using System.Diagnostics;
using System.IO;

using log4net;

namespace EmergencyRecoveryService.Executor {
    internal abstract class GenericExecutor {

        private readonly static ILog log = LogManager.GetLogger(typeof(GenericExecutor));

        protected abstract string getFile();

        protected virtual string getBasePath() {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        protected virtual int getTimeout() {
            // 600000 ms by default; the start and stop executors use 50 s.
            return (int)TimeSpan.FromMinutes(10).TotalMilliseconds;
        }

        public virtual void action(string parms) {
            string fullname = Path.Combine(getBasePath(), getFile());
            int timeout = getTimeout();
            log.InfoFormat("starting process {0} {1}", fullname, parms);
            try {
                using (Process proc = Process.Start(fullname, parms)) {
                    if (!proc.WaitForExit(timeout)) {
                        log.ErrorFormat("process {0} did not exit after {1}ms, killing it", fullname, timeout);
                        try {
                            proc.Kill();
                            // Waits up to 5 s more for the kill to take effect before the handle
                            // is disposed.
                            proc.WaitForExit(5000);
                        } catch (Exception e) {
                            log.ErrorFormat("Failed to kill process {0}: {1}", fullname, e);
                        }
                    } else {
                        log.InfoFormat("process {0} finished", fullname);
                    }
                }
            } catch (Exception e) {
                log.Error("can not execute " + fullname, e);
            }
        }
    }
}
