using log4net;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using QuaneVex.Utilities;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuaneVex.RemoteInstall.Installer
{
    /// <summary>
    /// Copies a helper service to the target's C$ share, creates and starts it through the remote
    /// service control manager, then waits for the helper to write a marker file.
    /// </summary>
    class RemoteServiceInstallerStrategy : InstallerStrategy
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RemoteServiceInstallerStrategy));

        const int SC_MANAGER_CREATE_SERVICE = 0x0002;
        const int GENERIC_WRITE = 0x40000000;
        const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        const int SERVICE_DEMAND_START = 0x00000003;
        const int SERVICE_ERROR_NORMAL = 0x00000001;
        const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        const int SERVICE_QUERY_CONFIG = 0x00000001;
        const int SERVICE_CHANGE_CONFIG = 0x00000002;
        const int SERVICE_QUERY_STATUS = 0x00000004;
        const int SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
        const int SERVICE_START = 0x00000010;
        const int SERVICE_STOP = 0x00000020;
        const int SERVICE_PAUSE_CONTINUE = 0x00000040;
        const int SERVICE_INTERROGATE = 0x00000080;
        const int SERVICE_USER_DEFINED_CONTROL = 0x00000100;
        /// <summary>
        /// 983551 is 0xF01FF: STANDARD_RIGHTS_REQUIRED 0xF0000 combined with all nine
        /// service-specific bits 0x1FF.
        /// </summary>
        const int SERVICE_ALL_ACCESS = 983551;
        const int SERVICE_AUTO_START = 0x00000002;

        private readonly string doneFile;
        private readonly string remoteServiceFile;
        private readonly string remoteServiceConfigFile;

        //Loader Specific Stuff
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager")]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int scParameter);
        [DllImport("advapi32.dll", EntryPoint = "CreateService")]
        public static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName, int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName, string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);
        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
        public static extern void CloseServiceHandle(IntPtr SCHANDLE);
        [DllImport("advapi32.dll", EntryPoint = "ControlService", SetLastError = true)]
        public static extern int ControlService(IntPtr SVHANDLE, int dwControl);
        [DllImport("advapi32.dll", EntryPoint = "StartService")]
        public static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);
        [DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwNumServiceArgs);
        [DllImport("advapi32.dll", EntryPoint = "DeleteService")]
        public static extern int DeleteService(IntPtr SVHANDLE);
        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        public static extern int GetLastError();



        public RemoteServiceInstallerStrategy(Installer context) : base(context)
        {
            // Every remote file name is prefixed with the job id, so concurrent jobs against one
            // host do not collide. For example job 42 on host pc1 gives
            // \\pc1\c$\42_QuaneVexRemoteInstall.done.
            doneFile = "\\\\" + installer.host + "\\c$\\" + installer.jobId + "_QuaneVexRemoteInstall.done";

            remoteServiceFile = "\\\\" + installer.host + "\\c$\\" + installer.jobId + "_RemoteInstallService.exe";
            remoteServiceConfigFile = "\\\\" + installer.host + "\\c$\\" + installer.jobId + "_RemoteInstallService.exe.config";
        }

        public override Result installFramework()
        {
            return Result.False;
        }

        public override Result installCore()
        {
            return install();
        }

        public override Result installVendor()
        {
            return Result.True;
        }

        private Result install()
        {
            string localService = Path.Combine(PathTools.getServicePath(), "QuaneVex.RemoteInstall.Service.exe");
            string localServiceConfig = localService + ".config";

            // This is the service binary path as seen on the target, followed by the job id as its
            // single argument, for example c:\42_RemoteInstallService.exe 42.
            string remoteService = Path.Combine("c:\\", installer.jobId + "_RemoteInstallService.exe") + " " + installer.jobId;

            installer.doCopyFile(localService, remoteServiceFile);
            installer.doCopyFile(localServiceConfig, remoteServiceConfigFile);

            //Remote-Service erstellen
            IntPtr SCMHandle = OpenSCManager(installer.host, null, SC_MANAGER_CREATE_SERVICE);
            try
            {
                // OpenSCManager returns zero when the remote SCM cannot be opened, for example
                // because of rights or reachability.
                if (SCMHandle.ToInt64() != 0)
                {
                    IntPtr Service = CreateService(SCMHandle, installer.jobId + "_QuaneVexRemoteInstaller", "QuaneVex Remote Installer " + installer.jobId, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL, remoteService, null, 0, null, null, null);
                    if (Service.ToInt64() == 0)
                    {
                        CloseServiceHandle(Service);
                        CloseServiceHandle(SCMHandle);

                        return new Result(false, "The Installer service could not be created.");
                    }
                    else
                    {
                        int ok = StartService(Service, 0, null);
                        if (ok == 0)
                        {
                            CloseServiceHandle(Service);
                            CloseServiceHandle(SCMHandle);

                            return new Result(false, "The Installer service could not be started.");
                        }
                        CloseServiceHandle(Service);
                        CloseServiceHandle(SCMHandle);
                    }
                }
                else
                {
                    CloseServiceHandle(SCMHandle);

                    return new Result(false, "The service control manager could not be accessed");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }


            // The loop polls up to 1001 times at 500 ms, so it waits about 500 seconds for the
            // done file before it gives up.
            for (int i = 0; i <= 1000; i++)
            {
                if (System.IO.File.Exists(doneFile))
                {
                    return Result.True;
                }
                Thread.Sleep(500);
            }

            return new Result(false, "QuaneVex could not be installed on the remote system in the given time.");
        }



        public override Result uninstall()
        {
            return Result.False;
        }

        /// <summary>
        /// Sets the start type through ServiceControllerEx and always reports success.
        /// </summary>
        public override Result enableService(string serviceName)
        {
            var sc = new ServiceControllerEx(serviceName, installer.host, "");
            sc.StartupType = "Automatic";
            return Result.True;
        }

        public override Result startService(string serviceName)
        {
            doStartService(serviceName);
            return Result.True;
        }

        /// <summary>
        /// The helper service is deleted first. A failure there is ignored so the file cleanup
        /// below still runs.
        /// </summary>
        public override Result cleanUp()
        {

            try
            {
                doDeleteService(installer.jobId + "_QuaneVexRemoteInstaller");
            }
            catch (Exception)
            {

            }

            deleteFile(doneFile);
            deleteFile(remoteServiceFile);

            // Copies the helper's log from the target to the local log folder before deleting it
            // there. The copy fails if that file already exists locally.
            var log = "\\\\" + installer.host + "\\c$\\QuaneVexRemoteInstall.log";
            try
            {
                System.IO.File.Copy(log, Path.Combine(PathTools.getLogPath(), "QuaneVexRemoteInstall.log"));
            }
            catch (Exception e)
            {
                RemoteServiceInstallerStrategy.log.Error("could not copy remote log file", e);
            }
            deleteFile(log);


            return Result.True;
        }

        /// <summary>
        /// Cleanup is best effort. A file that cannot be deleted is only logged.
        /// </summary>
        private void deleteFile(String filename)
        {
            try
            {
                System.IO.File.Delete(filename);
            }
            catch (Exception)
            {
                log.InfoFormat("Couldn't delete '{0}'.", filename);
            }
        }

        /// <summary>
        /// Errors from the SCM calls are logged, not returned. Only exceptions propagate.
        /// </summary>
        private void doDeleteService(string name)
        {
            IntPtr SCMHandle = OpenSCManager(installer.host, null, SC_MANAGER_CREATE_SERVICE);
            try
            {

                if (SCMHandle.ToInt64() != 0)
                {

                    IntPtr Service = OpenService(SCMHandle, name, SERVICE_ALL_ACCESS);
                    if (Service.ToInt64() == 0)
                    {
                        CloseServiceHandle(Service);
                        CloseServiceHandle(SCMHandle);
                        log.Error("couldn't open service");
                    }
                    else
                    {
                        int ok = DeleteService(Service);
                        if (ok == 0)
                        {
                            CloseServiceHandle(Service);
                            CloseServiceHandle(SCMHandle);
                            log.Error("couldn't delete service");
                        }

                        CloseServiceHandle(Service);
                        CloseServiceHandle(SCMHandle);
                    }
                }
                else
                {
                    CloseServiceHandle(SCMHandle);
                    log.Error("couldn't connect to remote service manager");
                }
            }
            catch (Exception ex)
            {
                log.Error("fatal error while deleteing a service", ex);
                throw ex;
            }
        }

        private void doStartService(string name)
        {
            IntPtr SCMHandle = OpenSCManager(installer.host, null, SC_MANAGER_CREATE_SERVICE);
            try
            {

                if (SCMHandle.ToInt64() != 0)
                {

                    IntPtr Service = OpenService(SCMHandle, name, SERVICE_ALL_ACCESS);
                    if (Service.ToInt64() == 0)
                    {
                        CloseServiceHandle(Service);
                        CloseServiceHandle(SCMHandle);
                        log.Error("couldn't start service");
                    }
                    else
                    {
                        int ok = StartService(Service, 0, null);
                        if (ok == 0)
                        {
                            CloseServiceHandle(Service);
                            CloseServiceHandle(SCMHandle);
                            log.Error("couldn't start service");
                        }
                        CloseServiceHandle(Service);
                        CloseServiceHandle(SCMHandle);
                    }
                }
                else
                {
                    CloseServiceHandle(SCMHandle);
                    log.Error("couldn't connect to remote service manager");
                }
            }
            catch (Exception ex)
            {
                log.Error("fatal error while starting a service", ex);
                throw ex;
            }
        }
    }
}
