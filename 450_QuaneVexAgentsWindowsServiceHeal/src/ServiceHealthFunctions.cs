/*
 * Checks the health of Windows services: each automatically started service that is not running is
 * reported as critical, unless the caller's list or one of the built-in lists excludes it.
 * Services that are not automatic are only checked for whether they appear in a second caller
 * list; any that do are reported as disabled and also make the result critical. getServiceHealth
 * writes its findings into the Result it is given, as named values and as a text message, and
 * returns that same object. getServices builds a name-to-status map of automatic services, adds
 * some fixed wildcard entries and sorts it by key.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.ServiceInfo;

namespace QuaneVex.Agents.WindowsServiceHealthAgent
{
    public class ServiceHealthFunctions
    {
        /// <summary>
        /// Both classes get their logger from the agent type, so their messages share one logger
        /// name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(WindowsServiceHealthAgent));
        /// <summary>
        /// These built-in names are only consulted for automatic services that are not running, and
        /// a match drops the service without any entry. List.Contains compares strings
        /// case-sensitively, so entries that differ only in case are separate matches.
        /// </summary>
        private List<string> internalIgnoreListExact = new List<string> { "sppsvc", "SysmonLog", "ShellHWDetection", "WLMS", "TBS", "RemoteRegistry", "GDBackupSvc", "swi_update", "CCService", "MACService", "HomeGroupProvider", "TrustedInstaller", "initMonitor", "AutoAcceptAgent", "StiSvc", "WbioSrvc", "Gupdate", "Ualsvc", "scardsvr", "Tiledatamodelsvc", "MapsBroker", "edgeupdate", "VeeamVssSupport", "gupdate", "BITS", "DoSvc", "PcaSvc", "AdobeARMservice", "GD_SetupService_MMS", "AGMService", "MicrosoftSearchInBing", "LocalKdc", "InventorySvc", "VeeamGuestHelper" };
        /// <summary>
        /// Prefix matches: any service name that begins with an entry here, such as "cbdhsvc_1a2b",
        /// is dropped the same way as an exact match.
        /// </summary>
        private List<string> internalIgnoreListStarts = new List<string> { "cbdhsvc" };
        /// <summary>
        /// Substring matches: an entry can occur anywhere in the service name.
        /// </summary>
        private List<string> internalIgnoreListContains = new List<string> { "clr_optimization_" };

        /// <summary>
        /// The first list holds exact or wildcard service names to report as ignored. The second
        /// holds names that are expected to start automatically. This method only ever sets
        /// result.State to critical, so a healthy run leaves the caller's initial state unchanged.
        /// </summary>
        public Result getServiceHealth(List<string> ignoreThisShit, List<string> deactivatedAware, Result result)
        {
            StringBuilder resultStatement = new StringBuilder();
            
            //string svcName, string dispName
            Dictionary<string, string> faultyDisabled = new Dictionary<string, string>();

            resultStatement.AppendLine("Windows Service Health");
            resultStatement.AppendLine("------------------------------------");

            try
            {
                string faultyServices = string.Empty;
                bool critical = false;
                // An exception raised outside the inner try blocks leaves this loop and goes to
                // the outer handler, which ends the scan.
                foreach (ServiceController service in ServiceController.GetServices())
                {
                    ServiceControllerEx serviceController = null;

                    try
                    {
                        // If the extended controller cannot be built for a service, that service
                        // is skipped and appears in no list.
                        serviceController = new ServiceControllerEx(service.ServiceName);
                    }
                    catch (Exception)
                    {
                        log4.Debug("skipped service: " + service.ServiceName);
                        continue;
                    }

                    // A service that is not automatic is never checked for its running state; it
                    // is only recorded when the second list names it.
                    if (!serviceController.isAutomatic())
                    {
                        if (deactivatedAware.Count > 0 && deactivatedAware.Contains(service.ServiceName))
                        {
                            try
                            {
                                // Dictionary.Add throws on a duplicate key; that exception is
                                // caught and only logged.
                                faultyDisabled.Add(service.ServiceName, service.DisplayName);
                            }
                            catch (Exception)
                            {
                                log4.Debug("Could not add " + service.DisplayName + " (" + service.ServiceName + ")");
                            }
                        }
                        continue;
                    }
                   

                    // withStar marks a service whose wildcard form is in the first list, so it is
                    // treated as ignored exactly like a service matched by its plain name.
                    bool withStar = false;
                    //support for new wildcard feature
                    if (Services.hasWildcardName(service.ServiceName))
                    {
                        string svcStarName = Services.changeServiceNameToWildCardName(service.ServiceName);
                        if (ignoreThisShit.Contains(svcStarName))
                        {
                            withStar = true;
                        }
                    }

                    
                    //Some wildcards have been added before WebInterface introduced the array based wildcard list. Due to that reason,
                    //due to the UUID with an unique end/prefix, we cannot use the Services class. Therefore we ignore these services
                    //here in the following addition statements (feel free to update the service as it does not look for starting with but the
                    //removed prefix/suffix: GoogleUpdaterService{929ad903-c840-4a93-beb7-8bb74ca4a4fd} -> GoogleUpdater, use same
                    //directive name 929ad903-c840-4a93-beb7-8bb74ca4a4fd is randomly generated on installation of google updater), google update service is linked windows service as it sets when the browser is not open.
                    bool toIgnore = false;
                    // Each of these blocks applies only when the caller's list contains that exact
                    // starred entry, and then matches it as a case-sensitive substring anywhere in
                    // the service name. For example, the entry "OneSyncSvc*" ignores a service
                    // named "OneSyncSvc_3f2a".
                    if (ignoreThisShit.Contains("GoogleUpdater*"))
                    {
                        if (service.ServiceName.Contains("GoogleUpdater"))
                        {
                            log4.Debug("skip google updater");
                            toIgnore = true;
                        }
                    }
                    if (ignoreThisShit.Contains("DropboxUpdaterInternalService*"))
                    {
                        if (service.ServiceName.Contains("DropboxUpdaterInternalService"))
                        {
                            log4.Debug("skip DropboxUpdaterInternalService updater");
                            toIgnore = true;
                        }
                    }
                    if (ignoreThisShit.Contains("DropboxUpdaterService*"))
                    {
                        if (service.ServiceName.Contains("DropboxUpdaterService"))
                        {
                            log4.Debug("skip DropboxUpdaterService updater");
                            toIgnore = true;
                        }
                    }
                    if (ignoreThisShit.Contains("PrismaAccessBrowserUpdaterInternalService*"))
                    {
                        if (service.ServiceName.Contains("PrismaAccessBrowserUpdaterInternalService"))
                        {
                            log4.Debug("skip PrismaAccessBrowserUpdaterInternalService updater");
                            toIgnore = true;
                        }
                    }
                    if (ignoreThisShit.Contains("PrismaAccessBrowserUpdaterService*"))
                    {
                        if (service.ServiceName.Contains("PrismaAccessBrowserUpdaterService"))
                        {
                            log4.Debug("skip PrismaAccessBrowserUpdaterService updater");
                            toIgnore = true;
                        }
                    }
                    if (ignoreThisShit.Contains("OneSyncSvc*"))
                    {
                        if (service.ServiceName.Contains("OneSyncSvc"))
                        {
                            log4.Debug("skip OneSyncSvc");
                            toIgnore = true;
                        }
                    }

                    // Services ignored here get the same info entry under "ignoreList" as the
                    // exact and wildcard matches below; this branch also writes a debug line.
                    if (toIgnore)
                    {
                        log4.Debug("Ignoring " + service.ServiceName + "/" + service.DisplayName);
                        ResultValue value = new ResultValue(ResultState.info);
                        value.addValue("svcName", service.ServiceName);
                        value.addValue("dispName", service.DisplayName);

                        result.addValue("ignoreList", value);
                    }
                    else
                    {

                        // The non-short-circuit | evaluates both operands, and either an exact
                        // name match or the wildcard flag makes the service ignored.
                        if (ignoreThisShit.Contains(service.ServiceName) | withStar)
                        {
                            ResultValue value = new ResultValue(ResultState.info);
                            value.addValue("svcName", service.ServiceName);
                            value.addValue("dispName", service.DisplayName);

                            result.addValue("ignoreList", value);
                        }
                        else 
                        {
                            // A service the caller ignores is listed whether or not it runs. A
                            // service on a built-in list is dropped only when it is not running.
                            if (service.Status != ServiceControllerStatus.Running)
                            {

                                if (internalIgnoreListExact.Contains(service.ServiceName))
                                    continue;

                                // The flag is set by a match in either list, and any single match
                                // is enough to skip the service.
                                bool ignore = false;
                                foreach (string s in internalIgnoreListStarts)
                                {
                                    if (service.ServiceName.StartsWith(s))
                                        ignore = true;
                                }

                                foreach (string s in internalIgnoreListContains)
                                {
                                    if (service.ServiceName.Contains(s))
                                        ignore = true;
                                }

                                if (ignore)
                                    continue;

                                // One failing service makes the overall result critical.
                                result.State = ResultState.critical;

                                ResultValue value = new ResultValue(ResultState.critical);
                                value.addValue("svcName", service.ServiceName);
                                value.addValue("dispName", service.DisplayName);
                                value.addValue("svcState", service.Status.ToString());

                                faultyServices = faultyServices + service.ServiceName + ",";

                                result.addValue("failedSvcList", value);
                                // The message looks like "--ERROR: Service Print Spooler (Spooler)
                                // has state Stopped", with the display name first and the service
                                // name in parentheses.
                                resultStatement.AppendLine(string.Format("--ERROR: Service {0} ({1}) has state {2}", service.DisplayName, service.ServiceName, service.Status));
                                critical = true;
                            }
                            service.Close();
                        }
                    }
                }

                // critical tracks only stopped automatic services, so "allsvcok" can be added even
                // when the disabled-service section below still sets the state to critical.
                if (!critical)
                {
                    resultStatement.AppendLine("Service Health is OK" + Environment.NewLine + "All automatically started services are running!");
                    result.addValue("allsvcok", new ResultValue(ResultState.ok));
                }

                if (faultyDisabled.Count > 0)
                {
                    resultStatement.AppendLine("");
                    resultStatement.AppendLine("Disabled services");
                    resultStatement.AppendLine("------------------------------------");

                    // A service named in the second list is reported only when it exists and is
                    // not automatic; a name with no matching service on the machine produces
                    // nothing.
                    result.State = ResultState.critical;
                    foreach (KeyValuePair<string, string> item in faultyDisabled)
                    {
                        ResultValue value = new ResultValue(ResultState.critical);
                        value.addValue("disabledSvcName", item.Key);
                        value.addValue("disabledSvcDispName", item.Value);

                        result.addValue("disabledService", value);
                        resultStatement.AppendLine("--ERROR: Service " + item.Key + " (" + item.Value + ") is NOT active!");
                    }
                }

            }
            catch (Exception ex)
            {
                // Values added before the failure stay in the result; the state becomes critical
                // and an "unknownErr" entry is added.
                log4.Error("ServiceHealth functions", ex);
                result.State = ResultState.critical;
                result.addValue("unknownErr", new ResultValue(ResultState.critical));
                resultStatement.AppendLine("--Error: An unknown error has occured during the execution of our windows service health check!");
            }
            // The message is assigned after the try block, so the header and any lines written
            // before an exception are kept.
            result.Message = resultStatement.ToString();

            return result;
        }

        // Returns a dictionary of automatically started system services.
        // Key = service name, value = service status
        public Dictionary<string, string> getServices()
        {
            // Values are status names such as "Running", except for the wildcard entries added
            // after the loop.
            Dictionary<string, string> services = new Dictionary<string, string>();
            foreach (ServiceController service in ServiceController.GetServices())
            {
                try
                {
                    ServiceControllerEx svcCtrlr = new ServiceControllerEx(service.ServiceName);

                    // Only automatic services are returned. If building the controller fails, the
                    // catch below skips the service.
                    if (!svcCtrlr.isAutomatic())
                        continue;

                    //support for new wildcard feature
                    if (Services.hasWildcardName(service.ServiceName))
                    {
                        string svcStarName = Services.changeServiceNameToWildCardName(service.ServiceName);
                        // Services that share a wildcard form collapse into one key, and the
                        // status of the first one seen is kept.
                        if (!services.ContainsKey(svcStarName))
                            services.Add(svcStarName, service.Status.ToString());
                    }
                    else
                    {
                        // Plain names are added without a check; if Add throws, the catch below
                        // logs the service as skipped.
                        services.Add(service.ServiceName, service.Status.ToString());
                    }
                    service.Close();
                }
                catch (Exception)
                {
                    log4.Debug("skipped service " + service.ServiceName);
                }

            }

            //Add wildcard automagically for google updater: exists since Chrome installation, even if Chrome is or has never been installed on system.
            services.Add("GoogleUpdater*", "GoogleUpdater*");

            try
            {
                // The try covers the case where enumeration has already produced this key.
                services.Add("OneSyncSvc*", "OneSyncSvc*");
            }
            catch {
               //tried to add OneSyncSvc twice?
            }

            //Add wildcards automagically for the Dropbox updater services when Dropbox services exist.
            if (services.Keys.Any(k => k.Contains("Dropbox")))
            {
                // These wildcard keys are added only when some collected key contains the
                // substring tested above. Their values equal their keys, so they mark wildcard
                // names rather than real statuses.
                try
                {
                    services.Add("DropboxUpdaterService*", "DropboxUpdaterService*");
                    services.Add("DropboxUpdaterInternalService*", "DropboxUpdaterInternalService*");
                }
                catch
                {
                    //tried to add double services
                }
            }
            //Add wildcards automagically for the Prisma Access Browser updater services when its services exist.
            if (services.Keys.Any(k => k.Contains("PrismaAccessBrowser")))
            {
                // Works the same way as the block above, for keys that contain the other
                // substring.
                try
                {
                    services.Add("PrismaAccessBrowserUpdaterInternalService*", "PrismaAccessBrowserUpdaterInternalService*");
                    services.Add("PrismaAccessBrowserUpdaterService*", "PrismaAccessBrowserUpdaterService*");
                }
                catch
                {
                }
            }


            //order by service name
            services = services.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value);

            // Keys are sorted with the default string comparer before the dictionary is rebuilt.
            return services;
        }
    }
}
