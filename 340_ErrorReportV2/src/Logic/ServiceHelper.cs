using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using ErrorReportV2.Logic.SEConfig;
using log4net;

namespace ErrorReportV2.Logic
{
    class ServiceHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One ProcessHandler per agent service, keyed by the enum and named by its ToString(), so
        /// each enum member name must match the installed Windows service name.
        /// </summary>
        public static readonly Dictionary<Services, ProcessHandler> processesDictionary = new Dictionary<Services, ProcessHandler>
        {
            { Services.SE3Recovery, new ProcessHandler(Services.SE3Recovery.ToString()) },
            { Services.CCService, new ProcessHandler(Services.CCService.ToString()) },
            { Services.MACService, new ProcessHandler(Services.MACService.ToString()) }
        };

        /// <summary>
        /// Taken from the shared SE3Recovery handler when the instance is created; it does not
        /// follow later changes to ServiceFolder.
        /// </summary>
        public string se3RecoveryPath = processesDictionary[Services.SE3Recovery].ServiceFolder;

        /// <summary>
        /// Static, so every ServiceHelper instance shares one result; restartServices sets it to
        /// true first and the background steps can only clear it.
        /// </summary>
        private static bool isServiceRestarted = false;

        /// <summary>
        /// Stops every service in dictionary order and returns false at the first failure, leaving
        /// any later services running and skipping the wait and the process cleanup.
        /// </summary>
        public bool stopServices()
        {
            foreach (KeyValuePair<Services, ProcessHandler> serviceProcess in processesDictionary)
            {
                try
                {
                    log.Info("Stopping '" + serviceProcess.Value.ServiceName + "'");

                    serviceProcess.Value.stopService();
                }
                catch (System.ServiceProcess.TimeoutException e)
                {
                    log.Error("A timeout exception while trying to stop the service " + serviceProcess.Value.ServiceName + " occured: " + e.Message);
                    return false;
                }
                catch(Exception e)
                {
                    log.Error("A exception while trying to stop the service " + serviceProcess.Value.ServiceName + " occured", e);
                    return false;
                }
            }

            // Wait if there is a failover
            System.Threading.Thread.Sleep(30000);

            // Runs only after all stops succeeded and the 30 second wait, so any process a
            // failover started in that time is ended too.
            terminateQuaneVexProcesses();

            return true;
        }

        /// <summary>
        /// Kills every process whose name contains "QuaneVex." except this tool's own assembly name;
        /// a failure on one process ends the loop, and the rest are left running.
        /// </summary>
        private void terminateQuaneVexProcesses()
        {
            try
            {
                // Get the current Type ErrorReport to make sure it stays running
                string currentAppName = Assembly.GetExecutingAssembly().GetName().Name;

                // Loop through all running processes
                Process[] processList = Process.GetProcesses();

                foreach (Process process in processList)
                {
                    // Contains is case-sensitive, while the self-check ignores case, so only the
                    // exact "QuaneVex." spelling is matched.
                    if (process.ProcessName.Contains("QuaneVex.") && !process.ProcessName.Equals(currentAppName, StringComparison.OrdinalIgnoreCase))
                    {
                        log.Info("Terminating process: " + process.ProcessName);
                        process.Kill();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to terminate QuaneVex processes", e);
            }
        }

        /// <summary>
        /// The MAC service is expected only where se3_mac.conf exists in the config folder read
        /// from the registry; the restart methods use this check.
        /// </summary>
        public static Boolean isOccConnector()
        {
            log.Info("Checking if machine is OCC Connector by testing if se3_mac.conf exists on the machine");
            bool fileExists = File.Exists(Path.Combine(SEConfigHelper.getConfigPathWithRegistry(), "se3_mac.conf"));
            log.Info("se3_mac.conf found: " + fileExists);
            return fileExists;
        }

        /// <summary>
        /// The MAC service is skipped where se3_mac.conf is absent; any other service that is missing
        /// or cannot be queried counts as not running; one non-running service is enough to return false.
        /// </summary>
        public bool areServicesRunning()
        {
            foreach(KeyValuePair<Services, ProcessHandler> serviceProcess in processesDictionary)
            {
                if (serviceProcess.Key == Services.MACService && !isOccConnector())
                {
                    continue;
                }

                try
                {
                    ServiceController serviceController = new ServiceController(serviceProcess.Value.ServiceName);
                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Failed to check if service " + serviceProcess.Value.ServiceName + " is running", e);

                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Restarts only when no service is still running, in the fixed order SE3Recovery, then
        /// CCService, then MACService. If a service is still running nothing is restarted and
        /// isServiceRestarted is cleared.
        /// </summary>
        private void restartServicesInThread()
        {
            bool stillRunning = false;

            try
            {
                foreach (KeyValuePair<Services, ProcessHandler> serviceProcess in processesDictionary)
                {
                    if (serviceProcess.Value.isRunning)
                    {
                        log.Info("Service " + serviceProcess.Key.ToString() + " is still running. ERROR");
                        stillRunning = true;
                    }
                    else
                    {
                        log.Info("Service " + serviceProcess.Key.ToString() + " is not running. OK");
                    }
                }
                

                if (!stillRunning)
                {
                    processesDictionary[Services.SE3Recovery].restartService();
                    log.Info("SE3Recovery service restarted successfully");
                    processesDictionary[Services.CCService].restartService();
                    log.Info("CCService service restarted successfully");
                    // A MACService failure is caught here, so it neither clears isServiceRestarted
                    // nor hides the two restarts that already succeeded.
                    try
                    {
                        if (isOccConnector())
                        {
                            processesDictionary[Services.MACService].restartService();
                            log.Info("MACService service restarted successfully");
                        }
                        else
                        {
                            log.Info("MACService not restarted due to missing se3_mac.conf");
                        }
                    }
                    catch(Exception e)
                    {
                        log.Error("Info: Could not restart MACService: " + e.Message);
                    }
                }
                else
                {
                    isServiceRestarted = false;
                }
            }
            catch (Exception e)
            {
                log.Error("Info: Could not restart service! " + e.Message);
                isServiceRestarted = false;
            }
        }

        /// <summary>
        /// Force restart all services without checking the run state.
        /// Only to be used in reports where all services are stopped.
        /// </summary>
        public async Task forceRestartAllServices()
        {
            try {

                // Services are handled one after another in dictionary order; any exception, also
                // a service that does not reach its state within 30 seconds, stops the loop, so
                // later services are not restarted.
                foreach (KeyValuePair<Services, ProcessHandler> serviceProcess in processesDictionary)
                {
                    ServiceController serviceController = new ServiceController(serviceProcess.Value.ServiceName);

                    // Checked before the status, so the MAC service is never touched on a machine
                    // without se3_mac.conf.
                    if(serviceProcess.Key == Services.MACService && !isOccConnector())
                    {
                        log.Info("MACService not restarted due to missing se3_mac.conf");
                        continue;
                    }

                    // If the service is running, restart it
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    { 
                        // Stop the service
                        await Task.Run(() =>
                        {
                            serviceController.Stop();
                            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        });

                        // Start the service
                        await Task.Run(() =>
                        {
                            serviceController.Start();
                            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        });

                    } else if (serviceController.Status == ServiceControllerStatus.Stopped)
                    {
                        // Start the service directly
                        await Task.Run(() =>
                        {
                            serviceController.Start();
                            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        });
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to force restart all services", e);
                isServiceRestarted = false;
            }
        }

        /// <summary>
        /// Runs the restart on its own thread and waits for it to finish. Exceptions inside
        /// restartServicesInThread are caught there, so the retry after 30 seconds runs only if
        /// creating, starting or joining the thread fails.
        /// </summary>
        public bool restartServices()
        {
            isServiceRestarted = true;
            try
            {
                Thread t = new Thread(new ThreadStart(restartServicesInThread));
                t.Start();
                t.Join();
            }
            catch (Exception e)
            {
                log.Error("Could not restart process, trying again... (after 30000 ms sleep): ", e);
                try
                {
                    System.Threading.Thread.Sleep(30000);
                    Thread t = new Thread(new ThreadStart(restartServicesInThread));
                    t.Start();
                    t.Join();
                }
                catch (Exception ex)
                {
                    isServiceRestarted = false;
                    log.Error("Could not restart process: " + ex.Message);
                }
            }

            return isServiceRestarted;
        }

        public enum Services
        {
            CCService,
            MACService,
            SE3Recovery
        }
    }
}
