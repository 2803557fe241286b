/*
 * Stops and starts the file depot by delegating service control to ServiceHelper and, when
 * stopping, killing any file depot processes still alive. stopFileDepot returns false and skips
 * the process kill when the services do not stop. startFileDepot runs a forced restart and then
 * reports whether the services are running.
 */
using log4net;

using QuaneVex.Utilities;

using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace ErrorReportV2.Logic
{
    public static class FileDepotHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly string SE_SERVICE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "QuaneVex", "service");

        private const string FILEDEPOT_PROCESSNAME = "QuaneVex.Filedepot";

        public static bool stopFileDepot()
        {
            try
            {
                ServiceHelper sh = new ServiceHelper();
                // When the services fail to stop, the method returns right away and leaves any
                // file depot processes untouched.
                if (!sh.stopServices())
                {
                    log.Error("Failed to stop services");
                    return false;
                }

                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(FILEDEPOT_PROCESSNAME);
                if (processes.Length > 0)
                {
                    foreach (System.Diagnostics.Process process in processes)
                    {
                        log.Debug("Stop process: " + process.ProcessName);
                        process.Kill();
                    }
                }
                // The services stopped; any file-depot process still running has been killed.
                return true;
            }
            catch (Exception e)
            {
                log.Error($"Failed to stop filedepot: {e}");
            }
            return false;
        }

        public static async Task<bool> startFileDepot()
        {
            // There is no try/catch here, so an exception from the restart reaches the caller
            // instead of becoming false.
            ServiceHelper serviceHelper = new ServiceHelper();
            await serviceHelper.forceRestartAllServices();

            if (!serviceHelper.areServicesRunning())
            {
                return false;
            }

            return true;
        }
    }
}
