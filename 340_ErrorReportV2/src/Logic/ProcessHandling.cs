/*
 * Thin static wrappers over Process.GetProcessesByName for checking, counting and killing
 * processes by name. The name is given without the ".exe" extension.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Reflection;

namespace ErrorReportV2.Logic
{
    public static class ProcessHandling
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool isProcessRunning(string processName)
        {
            if (Process.GetProcessesByName(processName).Length == 0)
                return false;

            return true;
        }

        public static int getNumberOfRunningProcesses(string processName)
        {
            return Process.GetProcessesByName(processName).Length;
        }

        /// <summary>
        /// Kills each matching process without waiting for it to exit. An exception from one Kill
        /// is logged and ends the loop, so any later matches stay running.
        /// </summary>
        public static void stopProcessByName(string processName)
        {
            try
            {
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    log.Info($"Stopping process: {processName}");
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error while stopping process: {processName}", ex);
            }
        }
    }
}
