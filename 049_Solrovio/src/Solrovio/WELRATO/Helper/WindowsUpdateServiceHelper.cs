/*
 * Manages the Windows Update service around a scan. RunWindowsUpdateService returns a disposable
 * runner whose constructor switches a disabled service to Manual, remembers that, and then
 * restarts the service. Disposing the runner stops the service and sets it back to Disabled only
 * when the constructor enabled it. Stops and starts wait with timeouts and log failures instead of
 * throwing, and start types are changed through the WMI Win32_Service ChangeStartMode method.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using log4net;

namespace Solrovio.WELRATO.Helper
{
    internal class WindowsUpdateServiceHelper
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(WindowsUpdateServiceHelper));

        /// <summary>
        /// The undo step lives in Dispose, so a using block around the scan restores the disabled
        /// state even when the scan throws.
        /// </summary>
        private class WindowsUpdateServiceRunner : IDisposable
        {
            /// <summary>
            /// True only when this runner changed the start type from Disabled to Manual; otherwise
            /// Dispose leaves the service as it is.
            /// </summary>
            private bool _disableWindowsUpdateServiceAfterScan;

            ///<summary>Set the necessary state for the "Windows Update" scanning</summary>
            public WindowsUpdateServiceRunner()
            {
                using (ServiceController sc = new ServiceController(Consts.ServiceConsts.WindowsUpdateServiceName, Environment.MachineName))
                {
                    // Enabling comes before the restart, because Windows refuses to start a
                    // disabled service.
                    _disableWindowsUpdateServiceAfterScan = EnsureServiceIsEnabled(sc);
                }

                // Stop and start failures inside the restart are logged, not thrown.
                RestartWindowsUpdate();
            }

            public void Dispose()
            {
                if (_disableWindowsUpdateServiceAfterScan)
                {
                    _log.Info($"Stopping and disabling '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service again.");
                    using (var sc = new ServiceController(Consts.ServiceConsts.WindowsUpdateServiceName))
                    {
                        // The stop result is not checked, so the start type is set to Disabled
                        // even if the service did not stop within five minutes.
                        StopService(sc, timeout: TimeSpan.FromMinutes(5));
                    }
                    ChangeWindowsUpdateServiceStartType(ServiceStartMode.Disabled);
                }
            }
        }

        /// <summary>
        /// The caller owns the returned runner and must dispose it to undo a temporary enabling.
        /// </summary>
        public static IDisposable RunWindowsUpdateService()
        {
            return new WindowsUpdateServiceRunner();
        }

        /// <summary>Restarts the Windows Update service.</summary>
        public static void RestartWindowsUpdate()
        {
            using (Log4NetExtensions.Method(_log))
            {
                using (var sc = new ServiceController(Consts.ServiceConsts.WindowsUpdateServiceName))
                {
                    var stopTimeout = TimeSpan.FromMinutes(5);
                    var startTimeout = TimeSpan.FromSeconds(30);

                    // If the stop fails or times out, the restart is abandoned. A service that was
                    // not running counts as stopped, so it is then started with the 30-second
                    // timeout.
                    if (!StopService(sc, stopTimeout)) return;
                    StartService(sc, startTimeout);
                }
            }
        }

        /// <summary>Sets the startup type of the "Windows Update" service from "Disabled" to "Manual" if it is disabled.</summary>
        /// <returns>Whether the service was disabled or not.</returns>
        private static bool EnsureServiceIsEnabled(ServiceController sc)
        {
            // True is returned only when this call changed the start type; the runner uses that to
            // decide whether to disable the service again.
            if (sc.StartType == ServiceStartMode.Disabled)
            {
                ChangeWindowsUpdateServiceStartType(ServiceStartMode.Manual);

                return true;
            }

            return false;
        }

        /// <summary>Stops the service pointed to by the service controller.</summary>
        /// <returns>Returns whether the service has stopped or not.</returns>
        private static bool StopService(ServiceController sc, TimeSpan timeout)
        {
            // Any status other than Running, including StopPending or Paused, counts as already
            // stopped and returns true without waiting.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                _log.Debug($"Skipped stopping '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service because it is not running.");
                return true;
            }

            try
            {
                _log.Debug($"Stopping '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service ...");
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout: timeout);
                _log.Debug($"Successfully stopped '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service.");
            }
            catch (InvalidOperationException ioe) when (ioe.InnerException is Win32Exception && (ioe.InnerException as Win32Exception).NativeErrorCode == 1062)
            {
                // Native error 1062 is logged as already stopped and counts as success; other
                // Win32 errors, timeouts and all other exceptions return false.
                _log.Debug($"Failed to stop '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service because it is already stopped.");
                return true;
            }
            catch (InvalidOperationException ioe) when (ioe.InnerException is Win32Exception)
            {
                _log.Warn($"Failed to stop '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service: {ioe.InnerException.Message}");
                return false;
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                _log.Warn($"Failed to stop '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service within '{timeout}' - problems may occur during scanning.");
                return false;
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to stop '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service - problems may occur during scanning: {(ex.InnerException ?? ex).Message}");
                return false;
            }

            return true;
        }

        /// <summary>Starts the service pointed to by the service controller.</summary>
        private static void StartService(ServiceController sc, TimeSpan timeout)
        {
            // Unlike StopService, failures here are only logged and nothing is returned, so
            // callers cannot tell whether the service started.
            if (sc.Status == ServiceControllerStatus.Running)
            {
                _log.Debug($"Skipped starting '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service because it is already running.");
                return;
            }

            try
            {
                _log.Debug($"Starting '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service ...");
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout: timeout);
                _log.Debug($"Successfully started '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service.");
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                _log.Warn($"Failed to start '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service within '{timeout}' - problems may occur during scanning.");
            }
            catch (InvalidOperationException ioe) when (ioe.InnerException is Win32Exception && (ioe.InnerException as Win32Exception).NativeErrorCode == 1056)
            {
                // Native error 1056 is logged at Debug as already running; every other failure,
                // including a timeout, is logged as a warning.
                _log.Debug($"Failed to start '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service because it is already running.");
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to start '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service - problems may occur during scanning: {(ex.InnerException ?? ex).Message}");
            }
        }

        /// <summary>Changes the startup type of the "Windows Update" service to the specified type.</summary>
        private static void ChangeWindowsUpdateServiceStartType(ServiceStartMode startType)
        {
            // WMI is used because ServiceController exposes StartType only for reading.
            using (var obj = new ManagementObject($@"Win32_Service.Name=""{Consts.ServiceConsts.WindowsUpdateServiceName}"""))
            {
                _log.Info($"Setting '{Consts.ServiceConsts.WindowsUpdateServiceDisplayName}' service startup type to '{startType}'.");
                obj.InvokeMethod("ChangeStartMode", new object[] { startType });
            }
        }
    }
}
