using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace QuaneVex.ERS.StartService {
	internal class StartService {

		private const int WAIT_BEFORE_KILL = 45 * 1000; // miliseconds
		private const int WAIT_FOR_SERVICE_START = 30 * 1000; // miliseconds

		private const string TYPE_CAC = "cc";
		private const string TYPE_MAC = "mac";
		private const string TYPE_ERS = "ers";

		private const string NAME_CAC = "CCService";
		private const string NAME_MAC = "MACService";
		private const string NAME_ERS = "SE3Recovery";

		private const string PROCESS_CAC = "ClientAgentContainerService";
		private const string PROCESS_MAC = "MasterAgentContainerService";
		private const string PROCESS_ERS = "EmergencyRecoveryService";

		private static readonly ILog log4 = LogManager.GetLogger(typeof(StartService));
		private Timer killTimer;

		/// <summary>
		/// Start the service in servicetype.
		/// </summary>
		/// <param name="serviceType"> Value is cc, mac or ers. </param>
		private StartService(String serviceType) {
			log4.Debug("begin start service");

			initKillService();

			string serviceName;
			// The comparison is case-sensitive, so "CC" is rejected as unknown.
			if (serviceType.Equals(TYPE_CAC))
				serviceName = NAME_CAC;
			else if (serviceType.Equals(TYPE_MAC))
				serviceName = NAME_MAC;
			else if (serviceType.Equals(TYPE_ERS))
				serviceName = NAME_ERS;
			else {
				log4.ErrorFormat("unkown service type {0}", serviceType);
				return;
			}

			try {
				log4.InfoFormat("search service {0}", serviceName);
				using (ServiceController service = new ServiceController(serviceName)) {
					startService(service);
				}
			} catch (Exception e) {
				log4.Error("have not been able to start service", e);
			}

			log4.InfoFormat("finished start service {0}", serviceName);
		}

		/// <summary>
		/// Initialize the kill process. <br></br>
		/// Waits [WAIT_BEFORE_KILL] to kill the process after the program runs.
		/// </summary>
		private void initKillService() {
			// Fires once, 45 s after start, and kills every process named StartService, this one
			// included if it is still running. The field keeps the timer referenced so it is not
			// collected before it fires.
			killTimer = new Timer(b => {
				killProcess("StartService");
			}, null, WAIT_BEFORE_KILL, Timeout.Infinite);
		}

		/// <summary>
		/// Check if the service is already started. Start if needed.
		/// </summary>
		/// <param name="ctrl"> Service which will be started. </param>
		private void startService(ServiceController ctrl) {
			string serviceName = ctrl.ServiceName;
			ServiceStartMode start = getStartMode(serviceName);

			// Start is only called when the service is neither running nor already starting.
			// Manual or disabled services are left alone.
			if (start == ServiceStartMode.Automatic
					&& ctrl.Status != ServiceControllerStatus.Running
					&& ctrl.Status != ServiceControllerStatus.StartPending) {
				log4.InfoFormat("start service {0}", serviceName);
				try {
					ctrl.Start();
					// Waits at most 30 s and throws on timeout, which the catch below logs. This
					// is shorter than the 45 s kill delay, so the wait normally ends before the
					// timer fires.
					ctrl.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(WAIT_FOR_SERVICE_START));
					log4.InfoFormat("started service {0}", serviceName);
				} catch (Exception e) {
					log4.ErrorFormat("start service {0} failed", serviceName);
					log4.Error(e);
				}
			} else {
				log4.InfoFormat("service {0} can not be started. It is disabled or start pending.", serviceName);
			}
		}

		/// <summary>
		/// Return the StartMode from a service.
		/// </summary>
		/// <param name="serviceName"> The service. </param>
		private ServiceStartMode getStartMode(String serviceName) {
			using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName)) {
				if (service != null) {
					// The registry Start value maps onto ServiceStartMode, so Automatic here means
					// the service is set to start at boot.
					return (ServiceStartMode) service.GetValue("Start");
				}
			}

			// A service with no registry key counts as disabled, so nothing is started.
			return ServiceStartMode.Disabled;
		}

		/// <summary>
		/// Kill a given process.
		/// </summary>
		/// <param name="processName"> Name of the process. </param>
		private void killProcess(String processName) {
			Process[] processes = Process.GetProcessesByName(processName);
			if (processes.Length < 1) {
				log4.InfoFormat("no process {0} found", processName);
				return;
			}

			log4.InfoFormat("{0} processes {1} found", processes.Length, processName);
			foreach (Process proc in processes) {
				log4.InfoFormat("kill process {0} {1}", proc.Id, processName);

				try {
					proc.Kill();
					// Waits up to 5 s per process before moving on to the next one.
					if (!proc.WaitForExit(5000)) {
						log4.WarnFormat("{0} process kill timeouted; process maybe still running;", processName);
					}
				} catch (Exception e) {
					log4.Error("killing the process failed", e);
				} finally {
					try {
						// Errors from Dispose are ignored so the remaining processes are still
						// handled.
						proc.Dispose();
					} catch { }
				}
			}
		}

		/// <summary>
		/// Starts an instance of the given serivce.
		/// </summary>
		/// <param name="args"> First parameter is type of service that will be started. </param>
		private static void Main(string[] args) {
			log4net.Config.XmlConfigurator.Configure();
			try {
				// With no arguments or more than one, the cc service is used.
				if (args.Length == 1) {
					new StartService(args[0]);
				} else {
					new StartService(TYPE_CAC);
				}
			}catch(Exception e) {
				log4.Error("", e);
			}
			
		}
	}
}
