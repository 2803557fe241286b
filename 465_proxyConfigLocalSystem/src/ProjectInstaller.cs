/*
 * Registers the service with the installer framework so that InstallUtil can install it. The
 * constructor builds a process installer that runs the service under the LocalSystem account and a
 * service installer that sets the service name, description and manual start type. It then adds
 * both to Installers, where the framework picks them up. Main only prints a usage line and the
 * current account name.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Security.Principal;
using System.ServiceProcess;

namespace proxyConfigLocalSystem
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller processInstaller;
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            processInstaller = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            // With LocalSystem, the install does not need a user name or password.
            processInstaller.Account = ServiceAccount.LocalSystem;
            // This prints the identity of whoever runs the installer, not the account the service
            // will later run as.
            Console.WriteLine(WindowsIdentity.GetCurrent().Name);

            // With manual start, the service never starts at boot. It has to be started
            // explicitly, and OnStart needs at least one argument.
            serviceInstaller1.StartType = ServiceStartMode.Manual;
            serviceInstaller1.ServiceName = "ProxyConfigService";
            serviceInstaller1.Description = @"A service which starts ProxyConfigTest in LocalSystem";

            Installers.Add(serviceInstaller1);
            Installers.Add(processInstaller);
        }


        public static void Main()
        {
            Console.WriteLine("Usage: InstallUtil.exe [<service>.exe]");
            Console.WriteLine(WindowsIdentity.GetCurrent().Name);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container is disposed only when it was created and disposal is explicit.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "ProxyConfService";

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        #endregion
    }
}
