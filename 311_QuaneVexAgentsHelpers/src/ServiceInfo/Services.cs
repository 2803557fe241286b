/*
 * Queries Windows services through the service control manager and the registry. The two list
 * methods enumerate every installed service and keep those whose display name, or optionally
 * service name, contains a search key; all services pass when the key list is empty. They then
 * filter by start mode through ServiceControllerEx. The other helpers test for a service by exact
 * name, read its registry Type value, and turn a name with an underscore suffix into a wildcard
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Win32;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.Helpers.ServiceInfo
{
    public static class Services
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(Services));
        
        /// <summary>
        /// With no keys the filter admits every service, and displayNameOnly has no effect.
        /// </summary>
        public static List<ServiceController> getAutomaticServices()
        {
            return getAutomaticServices(new List<string>(), false);
        }

        /// <summary>
        /// Returns true only when the service's registry key exists and its Type value parses to
        /// 224. A missing key gives false. A missing or non-numeric Type throws inside the try,
        /// which also yields false.
        /// </summary>
        public static bool hasWildcardName(string svcName)
        {
            RegistryKey svcInfo = null;
            bool result = false;
            try
            {
                svcInfo = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\" + svcName);

                if (svcInfo != null)
                {
                    if (int.Parse(svcInfo.GetValue("Type").ToString()) == 224)
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (svcInfo != null)
                    {
                        svcInfo.Close();
                        svcInfo = null;
                    }
                }
                catch (Exception e) { }
            }

            return result;
        }

        public static string changeServiceNameToWildCardName(string svcName)
        {
            string wildCardName = svcName;
            
            // Drops everything from the last underscore on and appends "*". For example,
            // "Svc_a1b2" becomes "Svc*" and "a_b_c" becomes "a_b*". Names without an underscore
            // come back unchanged.
            if (svcName.Contains("_"))
            {
                wildCardName = svcName.Remove(svcName.LastIndexOf("_")) + "*";
            }

            return wildCardName;
        }
        
        public static List<ServiceController> getAutomaticServices(List<string> searchKeys, bool displayNameOnly)
        {
            List<ServiceController> services = new List<ServiceController>();
            ServiceController[] serviceControllers = ServiceController.GetServices();
            foreach (var ctrl in serviceControllers)
            {
                // isOvoControl stays true until some key matches. Matching uses case-sensitive
                // String.Contains, so the key "sql" doesn't match "SQL Server".
                bool isOvoControl = true;
                if (searchKeys.Count > 0)
                {
                    foreach (var key in searchKeys)
                    {

                        if (displayNameOnly)
                        {
                            if (ctrl.DisplayName.Contains(key))
                            {
                                isOvoControl = false;
                            }
                        }
                        else
                        {
                            if (ctrl.DisplayName.Contains(key) || ctrl.ServiceName.Contains(key))
                            {
                                isOvoControl = false;
                            }
                        }
                    }
                }
                else //if nothing is provided to search - all is found
                {
                    isOvoControl = false;
                }

                if (!isOvoControl)
                {
                    var serviceControllerExtended = new ServiceControllerEx(ctrl.ServiceName);
                    // The Contains check skips a controller already in the list. The start-mode
                    // test is delegated to a ServiceControllerEx built from the service name.
                    if (serviceControllerExtended.isAutomatic() && !services.Contains(ctrl))
                        services.Add(ctrl);
                }
                // Close is called for every enumerated controller, including those just added to
                // the result.
                ctrl.Close();
            }
            return services;
        }

        /// <summary>
        /// Uses the same key filtering as getAutomaticServices, but keeps services that
        /// ServiceControllerEx reports as manual.
        /// </summary>
        public static List<ServiceController> getManualServices(List<string> searchKeys, bool displayNameOnly)
        {
            List<ServiceController> services = new List<ServiceController>();
            ServiceController[] serviceControllers = ServiceController.GetServices();
            foreach (var ctrl in serviceControllers)
            {
                bool isOvoControl = true;
                if (searchKeys.Count > 0)
                {
                    foreach (var key in searchKeys)
                    {

                        if (displayNameOnly)
                        {
                            if (ctrl.DisplayName.Contains(key))
                            {
                                isOvoControl = false;
                            }
                        }
                        else
                        {
                            if (ctrl.DisplayName.Contains(key) || ctrl.ServiceName.Contains(key))
                            {
                                isOvoControl = false;
                            }
                        }
                    }
                }
                else //if nothing is provided to search - all is found
                {
                    isOvoControl = false;
                }

                if (!isOvoControl)
                {
                    var serviceControllerExtended = new ServiceControllerEx(ctrl.ServiceName);
                    if (serviceControllerExtended.isManual() && !services.Contains(ctrl))
                        services.Add(ctrl);
                }
                ctrl.Close();
            }
            return services;
        }

        /// <summary>
        /// Compares service names exactly and case-sensitively. Any exception during enumeration is
        /// swallowed and reported as false.
        /// </summary>
        public static bool IsServiceInstalled(string serviceName)
        {
            bool found = false;
            try
            {
                foreach (ServiceController ctrl in ServiceController.GetServices())
                {
                    if (ctrl.ServiceName == serviceName)
                    {
                        found = true;
                        ctrl.Close();
                        break;

                    }
                    ctrl.Close();
                }
            }
            catch (Exception ex)
            {
            }

            return found;
        }
    }

}
