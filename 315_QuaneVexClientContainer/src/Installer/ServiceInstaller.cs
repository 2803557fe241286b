using System;
using System.Runtime.InteropServices;
using log4net;
using System.Security.Principal;
using System.ServiceProcess;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.Installer
{
    /// <summary>
    /// Wraps the advapi32 service control manager calls. Every public method reports failure as
    /// false; the overloads without a machine pass null, which targets the local computer.
    /// </summary>
    public class ServiceInstaller
    {
        /// <summary>
        /// Public so callers can pass them to ChangeStartupType; the other constants are only used
        /// inside this class.
        /// </summary>
        public static readonly int SERVICE_AUTO_START = 0x00000002;
        public static readonly int SERVICE_DISABLED = 0x00000004;
        private const int SC_MANAGER_CONNECT = 0x00000001;
        private const int SC_MANAGER_CREATE_SERVICE = 0x00000002;
        private const int SC_MANAGER_ENUMERATE_SERVICE = 0x00000004;
        private const int SC_MANAGER_LOCK = 0x00000008;
        private const int SC_MANAGER_QUERY_LOCK_STATUS = 0x00000010;
        private const int SC_MANAGER_MODIFY_BOOT_CONFIG = 0x00000020;
        private const int SC_MANAGER_ALL_ACCESS = 0x000F003F;

        private const int GENERIC_WRITE = 0x40000000;
        private const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const int SERVICE_ERROR_NORMAL = 0x00000001;

        private const int STANDARD_RIGHTS_REQUIRED = 0x000F0000;

        private const int SERVICE_QUERY_CONFIG = 0x00000001;
        private const int SERVICE_CHANGE_CONFIG = 0x00000002;
        private const int SERVICE_QUERY_STATUS = 0x00000004;
        private const int SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
        private const int SERVICE_START = 0x00000010;
        private const int SERVICE_STOP = 0x00000020;
        private const int SERVICE_PAUSE_CONTINUE = 0x00000040;
        private const int SERVICE_INTERROGATE = 0x00000080;
        private const int SERVICE_USER_DEFINED_CONTROL = 0x00000100;

        private const int SERVICE_ALL_ACCESS = 0x000F01FF;

        [DllImport("advapi32.dll")]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int scParameter);
        [DllImport("Advapi32.dll")]
        public static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName, int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName, string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll")]
        public static extern Boolean ChangeServiceConfig(
            IntPtr SC_HANDLE,
            int dwServiceType,
            int dwStartType,
            int dwErrorControl,
            String lpPathName,
            String lpLoadOrderGroup,
            int lpdwTagId,
            String lpDependencies,
            String lpServiceStartName,
            String lpPassword,
            String ldDisplayName);

        [DllImport("advapi32.dll")]
        public static extern void CloseServiceHandle(IntPtr SCHANDLE);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int ControlService(IntPtr SVHANDLE, int dwControl);

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public int dwServiceType;
            public int dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int ControlService(IntPtr SVHANDLE, int dwControl, ref SERVICE_STATUS lpServiceStatus);

        [DllImport("advapi32.dll")]
        public static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwNumServiceArgs);

        [DllImport("advapi32.dll")]
        public static extern int DeleteService(IntPtr SVHANDLE);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        /* singleton */
        private ServiceInstaller()
        {
        }

        /// <summary>
        /// Created eagerly when the type is first used; the private constructor keeps this the only
        /// instance.
        /// </summary>
        public static ServiceInstaller Instance = new ServiceInstaller();

        /// <summary>
        ///  No message dialogs, Install Routine: For installing the Service dynamically. Returns true on success and false for any encountered error.
        /// </summary>
        /// <param name="svcPath"></param>
        /// <param name="svcName"></param>
        /// <param name="svcDispName"></param>
        /// <returns></returns>
        public bool Install(string svcPath, string svcName, string svcDispName)
        {
            return this.RemoteInstall(null, svcPath, svcName, svcDispName);
        }

        /// <summary>
        /// No message dialogs, Installation of the Service on the Remote machine. Returns true on success and false for any encountered error.
        /// </summary>
        /// <param name="machine"></param>
        /// <param name="svcPath"></param>
        /// <param name="svcName"></param>
        /// <param name="svcDispName"></param>
        /// <returns></returns>
        public bool RemoteInstall(string machine, string svcPath, string svcName, string svcDispName)
        {
            // A null user and password make CreateService run the service under the LocalSystem
            // account.
            return this.RemoteInstall(machine, svcPath, svcName, svcDispName, null, null);
        }

        /// <summary>
        /// Install Routine: For installing the Service dynamically. Returns true on success and false for any encountered error.
        /// </summary>
        /// <param name="svcPath"></param>
        /// <param name="svcName"></param>
        /// <param name="svcDispName"></param>
        /// <param name="svcUser"></param>
        /// <param name="svcPassword"></param>
        /// <returns></returns>
        public bool Install(string svcPath, string svcName, string svcDispName, string svcUser, string svcPassword)
        {
            return this.RemoteInstall(null, svcPath, svcName, svcDispName, svcUser, svcPassword);
        }

        /// <summary>
        /// Installation of the Service on the Remote machine. Returns true on success and false for any encountered error.
        /// </summary>
        /// <param name="machine"></param>
        /// <param name="svcPath"></param>
        /// <param name="svcName"></param>
        /// <param name="svcDispName"></param>
        /// <param name="svcUser"></param>
        /// <param name="svcPassword"></param>
        /// <returns></returns>
        public bool RemoteInstall(string machine, string svcPath, string svcName, string svcDispName, string svcUser, string svcPassword)
        {
            // Only the create-service right is requested on the manager; doInstall closes this
            // handle on every path that returns.
            IntPtr sc_handle = OpenSCManager(machine, null, SC_MANAGER_CREATE_SERVICE);

            return doInstall(sc_handle, svcPath, svcName, svcDispName, svcUser, svcPassword);
        }

        /// <summary>
        /// Registers the service as its own process with automatic start and normal error control,
        /// then starts it straight away. If the start fails, false is returned but the newly
        /// created service stays registered.
        /// </summary>
        private bool doInstall(IntPtr sc_handle, string svcPath, string svcName, string svcDispName, string svcUser, string svcPassword)
        {
            try
            {
                if (sc_handle.ToInt64() != 0)
                {

                    // All access is requested on the new service so the same handle can be passed
                    // to StartService without reopening it.
                    IntPtr sv_handle = CreateService(sc_handle, svcName, svcDispName,
                                                SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS,
                                                SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, svcPath,
                                                null, 0, null, svcUser, svcPassword);
                    if (sv_handle.ToInt64() == 0)
                    {
                        CloseServiceHandle(sv_handle);
                        CloseServiceHandle(sc_handle);
                        return false;
                    }
                    else
                    {
                        // No start arguments are passed, so the count is zero and the vector is
                        // null.
                        int i = StartService(sv_handle, 0, null);
                        // If the value i is zero, then there was an error starting the service.
                        // note: error may arise if the service is already running or some other problem.
                        if (i == 0)
                        {
                            CloseServiceHandle(sv_handle);
                            CloseServiceHandle(sc_handle);
                            return false;
                        }

                        // Successfully installed the service and started it
                        CloseServiceHandle(sv_handle);
                        CloseServiceHandle(sc_handle);
                        return true;
                    }
                }
                else
                {
                    CloseServiceHandle(sc_handle);
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /**
          * UnInstall Routine: For UnInstalling the Service dynamically. Returns true on success and false for any encountered error.
          */

        public bool UnInstall(string svcName)
        {
            return RemoteUnInstall(null, svcName);
        }


        /// <summary>
        /// UnInstallation of the Service on the Remote machine. Returns true on success and false for any encountered error.
        /// </summary>
        /// <param name="machine">The name of the machine where the service is to be uninstalled</param>
        /// <param name="svcName">Service Controll Manager name to be uninstalled</param>
        /// <returns></returns>
        public bool RemoteUnInstall(string machine, string svcName)
        {
            // doUnInstall asks for the DELETE right on the service itself; this handle only needs
            // to open it.
            IntPtr sc_hndl = OpenSCManager(machine, null, GENERIC_WRITE);
            bool returnValue;
            returnValue = doUnInstall(sc_hndl, svcName);
            // DeleteService only marks the service for deletion; it is removed once it has stopped
            // and all handles are closed, so the stop is requested afterwards. The stop result is
            // ignored and true is returned.
            if (returnValue)
            {
                RemoteStop(machine, svcName);
                return true;
            }
            else
                return false;
        }

        private bool doUnInstall(IntPtr sc_hndl, string svcName)
        {
            if (sc_hndl.ToInt64() != 0)
            {

                // DELETE access is Required to Delete the Service from the SCM.
                int DELETE = 0x10000;
                // DELETE is a standard access right, not a service-specific one, so it does not
                // appear among the constants above.
                IntPtr sv_hndl = OpenService(sc_hndl, svcName, DELETE);
                if (sv_hndl.ToInt64() != 0)
                {
                    int i = DeleteService(sv_hndl);
                    // If the value i is zero, then there was an error in deleting the Service from the SCM.
                    if (i == 0)
                    {
                        CloseServiceHandle(sv_hndl);
                        CloseServiceHandle(sc_hndl);
                        return false;
                    }
                    else
                    {

                        //Successfully deleted the service from the SCM database
                        CloseServiceHandle(sv_hndl);
                        CloseServiceHandle(sc_hndl);
                        return true;
                    }
                }
                else
                {

                    // Error opening the service with the intended AccessType value
                    CloseServiceHandle(sc_hndl);
                    CloseServiceHandle(sv_hndl);
                    return false;
                }
            }
            else
            {

                // Error in obtaining the handle to established connection to SCM database
                CloseServiceHandle(sc_hndl);
                return false;
            }
        }

        public bool Stop(string svcName)
        {
            return RemoteStop(null, svcName);
        }

        /// <summary>
        /// Stops a given service.
        /// </summary>
        /// <param name="machine">machine where service is installed</param>
        /// <param name="svcName">the service name</param>
        /// <returns>Returns true on success and false for any encountered error.</returns>
        public bool RemoteStop(string machine, string svcName)
        {
            IntPtr sc_hndl = OpenSCManager(machine, null, GENERIC_WRITE);

            return doStop(sc_hndl, svcName);
        }

        /// <summary>
        /// The local SERVICE_STOP hides the class constant of the same name. Here 1 is the stop
        /// control code for ControlService, while the field 0x20 is the access right that lets a
        /// handle stop the service.
        /// </summary>
        private bool doStop(IntPtr sc_hndl, string svcName)
        {
            try
            {
                if (sc_hndl.ToInt64() != 0)
                {
                    // SERVICE_STOP is Required to Stop the Service from the SCM.
                    int SERVICE_STOP = 0x00000001;
                    // All access includes the stop right that ControlService needs on this handle.
                    IntPtr sv_hndl = OpenService(sc_hndl, svcName, SERVICE_ALL_ACCESS);
                    if (sv_hndl.ToInt64() != 0)
                    {
                        // ControlService fills this structure with the service's status at the
                        // time of the request; the values are not read afterwards.
                        SERVICE_STATUS status = new SERVICE_STATUS();
                        var controlRes = ControlService(sv_hndl, SERVICE_STOP, ref status);
                        // If the value is zero, then there was an error in stopping the Service.
                        if (controlRes == 0)
                        {
                            CloseServiceHandle(sc_hndl);
                            CloseServiceHandle(sv_hndl);
                            return false;
                        }
                        else
                        {
                            //Successfully stopped the service
                            CloseServiceHandle(sc_hndl);
                            CloseServiceHandle(sv_hndl);
                            return true;
                        }
                    }
                    else
                    {
                        // Error opening the service with the intended AccessType value
                        CloseServiceHandle(sc_hndl);
                        CloseServiceHandle(sv_hndl);
                        return false;
                    }
                }
                else
                {
                    // Error in obtaining the handle to established connection to SCM database
                    CloseServiceHandle(sc_hndl);
                    return false;
                }
            }
            catch (Exception ex)
            {
                CloseServiceHandle(sc_hndl);
                return true;
            }
        }

        public bool ChangeStartupType(string svcName, int startuptype)
        {
            return RemoteChangeStartupType(null, svcName, startuptype);
        }

        /// <summary>
        /// Changes the startup type of a given service.
        /// </summary>
        /// <param name="machine">machine where service is installed</param>
        /// <param name="svcName">the service name</param>
        /// <param name="startuptype">the desired startup state of the service. use the static int SERVICE_AUTO_START int SERVICE_DISABLED </param>
        /// <returns>Returns true on success and false for any encountered error.</returns>
        public bool RemoteChangeStartupType(string machine, string svcName, int startuptype)
        {
            // Full manager access is requested, but the service itself is opened with only
            // SERVICE_CHANGE_CONFIG.
            IntPtr sc_handle = OpenSCManager(machine, null, SC_MANAGER_ALL_ACCESS);

            return doChangeStartupType(sc_handle, svcName, startuptype);
        }

        private bool doChangeStartupType(IntPtr sc_handle, string svcName, int startuptype)
        {
            try
            {
                if (sc_handle.ToInt64() != 0)
                {

                    IntPtr sv_handle = OpenService(sc_handle, svcName, SERVICE_CHANGE_CONFIG);
                    // Null strings and a zero tag pointer leave the path, group, dependencies,
                    // account, password and display name unchanged. The service type and error
                    // control are rewritten to own-process and normal, and the start type is set
                    // to startuptype.
                    bool changeServiceConfigResult = ChangeServiceConfig(sv_handle, SERVICE_WIN32_OWN_PROCESS, startuptype, SERVICE_ERROR_NORMAL, null, null, 0, null, null, null, null);
                    CloseServiceHandle(sv_handle);
                    CloseServiceHandle(sc_handle);
                    return changeServiceConfigResult;
                }
                else
                {
                    CloseServiceHandle(sc_handle);
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }

        /// <summary>
        /// Turns the last Win32 error into a readable message by letting Marshal throw for the
        /// matching HRESULT and returning the exception text. If the error is 0, nothing is thrown
        /// and the raw error number is returned as text.
        /// </summary>
        private string getHRESULTFromLastError()
        {
            try
            {
                Marshal.ThrowExceptionForHR(HRESULT_FROM_WIN32(GetLastError()));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return GetLastError().ToString();
        }

        /// <summary>
        /// Maps a Win32 error code into the FACILITY_WIN32 HRESULT range. Values of zero or below
        /// pass through unchanged, so 0 stays a success code.
        /// </summary>
        private int HRESULT_FROM_WIN32(int x)
        {
            int FACILITY_WIN32 = unchecked((int)0x80070000);

            // Only the low 16 bits are kept: 5 becomes 0x80070005, and 0x12345 becomes 0x80072345.
            return x <= 0 ? x : (x & 0x0000FFFF) | FACILITY_WIN32;
        }
    }//class
}
