/*
 * Windows service whose constructor names the service, syncs its registry description, configures
 * log4net and creates two timer-driven workers. Remote relaunches EmergencyAction.exe every 15 s,
 * and Local checks marker files every 10 s. Their timers start in their own constructors, so work
 * begins as soon as the service object is built. The description comes from resources for the
 * current culture, with a built-in fallback, and is written to the registry only when it differs.
 */
using QuaneVex.ERS.EmergencyRecoveryService.Properties;
using System;
using System.ServiceProcess;

using log4net;
using log4net.Config;
using Microsoft.Win32;

namespace QuaneVex.ERS.EmergencyRecoveryService {
    public class EmergencyRecoveryService : ServiceBase {
        private const int RUN_INTERVAL_REMOTE = 15000;
        private const int RUN_INTERVAL_LOCAL = 10000;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EmergencyRecoveryService));

        private Remote remote;
        private Local local;
        private System.ComponentModel.IContainer components;

        public EmergencyRecoveryService() {
            InitializeComponent();
            // ServiceName must already be set by InitializeComponent, because it selects the
            // registry key under Services.
            SetServiceDescription(this.ServiceName);
            XmlConfigurator.Configure();
            remote = new Remote(RUN_INTERVAL_REMOTE);
            local = new Local(RUN_INTERVAL_LOCAL);
        }

        private string ServiceDescription {
            get {
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                return Resources.ResourceManager.GetString("serviceDescription", culture) ?? "The quanevex Emergency Recovery service monitors the Sensorhub and OCC Connector services and restarts them if they are terminated, ensuring that those two quanevex services can operate properly.";
            }
        }

        private void SetServiceDescription(string serviceName) {
            // A missing Description value gives null and a read failure gives an empty string;
            // both count as different and lead to a write.
            if (!ServiceDescription.Equals(GetServiceCurrentDescription(serviceName))) {
                try {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}", true)) {
                        key.SetValue("Description", ServiceDescription, RegistryValueKind.String);
                    }
                } catch (Exception ex) {
                    log4.Error("Failed to set service description", ex);
                }
            }
        }

        private string GetServiceCurrentDescription(string serviceName) {
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}")) {
                    if (key != null) {
                        return key.GetValue("Description")?.ToString();
                    }
                }
            } catch (Exception ex) {
                log4.Error("Failed to retrieve service description", ex);
            }
            return string.Empty;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.ServiceName = "SE3Recovery";
        }

    }
}
