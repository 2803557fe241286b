using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace QuaneVex.Client.SensorhubService {
    /// <summary>
    /// Windows service preshutdown (control 0x0F): the service asks the SCM for preshutdown
    /// notifications with a timeout, and while its work runs it keeps reporting "stop pending"
    /// so Windows waits for it before stopping the listed services (wuauserv) and shutting down.
    /// </summary>
    public class PreshutdownHandler {
        private const int SERVICE_CONFIG_PRESHUTDOWN_INFO = 7;
        private const int SERVICE_ACCEPT_PRESHUTDOWN = 0x100;
        private const int SERVICE_CONTROL_PRESHUTDOWN = 0x0F;
        private const int SERVICE_STOP_PENDING = 3;
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(PreshutdownHandler));

        private readonly ServiceBase service;
        private readonly List<string> dependencies;
        private readonly uint timeout;
        private readonly ManualResetEvent completed = new ManualResetEvent(false);

        public PreshutdownHandler(ServiceBase service, List<string> dependencies, uint timeout) {
            this.service = service;
            this.dependencies = dependencies;
            this.timeout = timeout;
        }

        /// <summary>
        /// The work to do before the machine shuts down; the service runs it when notified.
        /// </summary>
        public Action PreshutdownCallback { get; set; }

        public void RegisterPreshutdownSupport() {
            var info = new SERVICE_PRESHUTDOWN_INFO { dwPreshutdownTimeout = timeout };
            var handle = (IntPtr)typeof(ServiceBase).GetProperty("ServiceHandle", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
            if (!ChangeServiceConfig2(handle, SERVICE_CONFIG_PRESHUTDOWN_INFO, ref info)) {
                throw new InvalidOperationException("can not set preshutdown timeout, error " + Marshal.GetLastWin32Error());
            }
            FieldInfo accepted = typeof(ServiceBase).GetField("acceptedCommands", BindingFlags.Instance | BindingFlags.NonPublic);
            accepted.SetValue(service, (int)accepted.GetValue(service) | SERVICE_ACCEPT_PRESHUTDOWN);
            log4.InfoFormat("preshutdown registered, timeout {0} ms, before {1}", timeout, string.Join(",", dependencies));
        }

        /// <summary>
        /// On a preshutdown notification reports "stop pending" every 10 s until SignalComplete,
        /// Stop or the timeout.
        /// </summary>
        public void HandleCustomCommand(int command, IntPtr serviceHandle) {
            if (command != SERVICE_CONTROL_PRESHUTDOWN) {
                return;
            }
            completed.Reset();
            new Thread(() => {
                var status = new SERVICE_STATUS { dwServiceType = 0x10, dwCurrentState = SERVICE_STOP_PENDING, dwWaitHint = 20000 };
                DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
                while (!completed.WaitOne(10000) && DateTime.UtcNow < end) {
                    status.dwCheckPoint++;
                    SetServiceStatus(serviceHandle, ref status);
                }
            }) { IsBackground = true }.Start();
        }

        public void SignalComplete() {
            completed.Set();
        }

        public void Stop() {
            completed.Set();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_PRESHUTDOWN_INFO {
            public uint dwPreshutdownTimeout;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS {
            public int dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode, dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr hService, int dwInfoLevel, ref SERVICE_PRESHUTDOWN_INFO lpInfo);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr hServiceStatus, ref SERVICE_STATUS lpServiceStatus);
    }
}
