using System.Management;

namespace QuaneVex.Agents.HyperVStatusAgent
{
    /// <summary>
    /// WMI helper of the Hyper-V funcs.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// The (single) instance of the WMI service class serviceName in scope, e.g. Msvm_VirtualSystemManagementService;
        /// null when the scope has none.
        /// </summary>
        public static ManagementObject GetServiceObject(ManagementScope scope, string serviceName)
        {
            using (ManagementClass serviceClass = new ManagementClass(scope, new ManagementPath(serviceName), null))
            {
                foreach (ManagementObject service in serviceClass.GetInstances())
                {
                    return service;
                }
            }
            return null;
        }
    }
}
