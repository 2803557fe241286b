/*
 * Base for the install strategies: each one implements the remote install, service and cleanup
 * steps as Results, and reaches the job's host, id and answer channel through the Installer passed
 * to its constructor.
 */
using System;

namespace QuaneVex.RemoteInstall.Installer
{
    abstract class InstallerStrategy
    {
        protected readonly Installer installer;

        public abstract Result installCore();

        public abstract Result installVendor();

        public abstract Result uninstall();

        public abstract Result enableService(String serviceName);

        public abstract Result startService(String serviceName);

        public abstract Result cleanUp();

        public abstract Result installFramework();

        public InstallerStrategy(Installer context)
        {
            this.installer = context;
        }

        private InstallerStrategy()
        {
        }
    }
}
