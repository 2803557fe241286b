using System;
using System.Management;
using System.ServiceProcess;

namespace QuaneVex.Agents.ProtectMeFromLockyAgent.AppLocker
{
    /// <summary>
    /// Service settings ServiceController cannot change.
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// Sets the start mode of the service (WMI Win32_Service.ChangeStartMode); a refusal throws.
        /// </summary>
        public static void SetStartMode(ServiceController svc, ServiceStartMode mode)
        {
            using (ManagementObject service = new ManagementObject("Win32_Service.Name='" + svc.ServiceName + "'"))
            {
                object ret = service.InvokeMethod("ChangeStartMode", new object[] { mode.ToString() });
                if (Convert.ToInt32(ret) != 0)
                {
                    throw new InvalidOperationException("ChangeStartMode of " + svc.ServiceName + " to " + mode + " failed with " + ret);
                }
            }
        }
    }
}
