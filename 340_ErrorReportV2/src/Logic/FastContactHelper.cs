/*
 * Controls the Fast Contact Windows service and its processes, and inspects hotfix archives for
 * its folder name. stopFastContact first stops the service through stopFastContactService, then
 * kills every process with the Fast Contact process name. startFastContactService stops a running
 * service before starting it, so it also works as a restart. Service waits run on a worker thread
 * through Task.Run with a 30-second limit, and failures are logged and reported as false instead
 * of thrown.
 */
using log4net;

using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace ErrorReportV2.Logic
{
    class FastContactHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Process name without the .exe extension, which is the form GetProcessesByName expects.
        /// </summary>
        private const string FAST_CONTACT_PROCESS_NAME = "FastContact";
        private const string FAST_CONTACT_SERVICE_NAME = "Fast Contact_Service";

        public const string FAST_CONTACT_DIRECTORY_NAME = "Fast Contact";
        /// <summary>
        /// Install folder under Program Files (x86). isFastContactInstalled only checks that this
        /// folder exists.
        /// </summary>
        private static readonly string FAST_CONTACT_SERVICE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), FAST_CONTACT_DIRECTORY_NAME);

        public static async Task<bool> stopFastContact()
        {
            // Goes on to kill processes even when stopping the service returned false. Returns
            // true when no process was running, though it logs that as an error. Returns false
            // only if listing or killing processes throws.
            try
            {
                await stopFastContactService();

                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(FAST_CONTACT_PROCESS_NAME);
                if (processes.Length > 0)
                {
                    foreach (System.Diagnostics.Process process in processes)
                    {
                        log.Debug("Stop process: " + process.ProcessName);
                        process.Kill();
                    }
                }
                else
                {
                    log.Error("Expected Fast Contact to be running, but it wasn't.");
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error($"Failed to stop fast contact: {e}");
            }
            return false;
        }

        public static async Task<bool> startFastContactService()
        {
            try
            {
                using (ServiceController serviceController = new ServiceController(FAST_CONTACT_SERVICE_NAME))
                {
                    // Start throws on a service that is already running, so a running service is
                    // stopped first, which makes this call a restart.
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        await stopFastContactService();
                    }

                    // Start and the blocking WaitForStatus run on a worker thread. If the service
                    // is not running within 30 seconds, WaitForStatus throws and the method
                    // returns false.
                    await Task.Run(() => {
                        serviceController.Start();
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30d));
                    });

                    return true;
                }
            }
            catch (Exception e)
            {
                log.Error($"Failed to start service '{FAST_CONTACT_SERVICE_NAME}': {e}");
                return false;
            }
        }

        private static async Task<bool> stopFastContactService()
        {
            try
            {
                using (ServiceController serviceController = new ServiceController(FAST_CONTACT_SERVICE_NAME))
                {
                    // A service in any state other than Running, such as Stopped or StartPending,
                    // is left alone and counts as success.
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        await Task.Run(() => {
                            serviceController.Stop();
                            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30d));
                        });
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Error($"Failed to stop service '{FAST_CONTACT_SERVICE_NAME}': {e}");
                return false;
            }
        }

        public static bool isFastContactHotfix(string path)
        {
            // The archive counts as a Fast Contact hotfix if any entry's full path contains the
            // directory name anywhere, as in Fast Contact/bin/x.dll or tools/Fast Contact.txt. An
            // empty archive gives false, and so does a missing or unreadable file, which is also
            // logged.
            try
            {
                using(ZipArchive archive = ZipFile.OpenRead(path))
                {
                    foreach(ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.FullName.Contains(FAST_CONTACT_DIRECTORY_NAME))
                        {
                            log.Info(path + " is a fast contact hotfix");
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error($"Checking if {path} is a fast contact hotfix failed: {e}");
                return false;
            }
            return false;
        }

        public static bool isFastContactServiceRunning()
        {
            try
            {
                // If the service is not installed, reading Status throws; that is logged and
                // reported as not running.
                using (ServiceController serviceController = new ServiceController(FAST_CONTACT_SERVICE_NAME))
                {
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error while trying to determine if the Fast Contact Service was running: ", e);
                return false;
            }
        }

        public static bool isFastContactInstalled()
        {
            return Directory.Exists(FAST_CONTACT_SERVICE_PATH);
        }
    }
}
