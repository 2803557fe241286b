/*
 * Terminates every running process with one fixed name and reports through a bool whether that
 * finished without an exception.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace ErrorReportV2.Logic
{
    class ManagedDeployHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const String MD_PROCESSNAME = "quanevex.ManagedDeploy";

        /// <summary>
        /// Returns true when no such process is running. Kill does not wait for exit. The first
        /// exception ends the loop, so later processes stay running and false is returned.
        /// </summary>
        public static bool stopManagedDeploy()
        {
            log.Info("Stopping managed deploy");

            try
            {
                Process[] proc = Process.GetProcessesByName(MD_PROCESSNAME);

                if (proc.Count() > 0)
                {
                    foreach (Process p in proc)
                    {
                        log.Debug("Stop process: " + p.ProcessName);
                        p.Kill();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                log.Error($"Failed to stop managed deploy: {e}");
            }

            return false;
        }
    }
}
