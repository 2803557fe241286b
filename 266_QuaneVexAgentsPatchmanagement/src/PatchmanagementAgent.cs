/*
 * Runs a patch-management check each time execute is called. It first asks the container, over an
 * OCC message, whether patch management is enabled for this container, and stops with a NullResult
 * if the answer is "false". Otherwise it requires four parameters and rejects OS versions starting
 * with 5.0, 5.1 or 5.2. On other versions it initializes the IPatchManagement object once, drains
 * its queued notifications into the result and message, then calls Update. getRemoteData triggers
 * the same Update remotely, reusing the URL and token fields that execute stores.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Extension;
using QuaneVex.Extension.Notifications.PatchManagement;
using QuaneVex.Utilities;
using System;
using System.Text;

namespace QuaneVex.Agents.Patchmanagement
{
    [Agent("PatchmanagementAgent", "9537CBB5-9023-4248-AFF3-F1ACCC0CE7A4", true, Author = "Sample Author", Version = "1.0", CreateDate = "05.10.2015", Category = "Operating System")]
    public class PatchmanagementAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PatchmanagementAgent));

        /// <summary>
        /// Obtained from the factory in the constructor; its Initialized flag decides whether
        /// execute performs the one-time setup.
        /// </summary>
        private IPatchManagement pm;

        /// <summary>
        /// Set by execute after the argument check and passed again to pm.Update by getRemoteData.
        /// </summary>
        private string iasURL;
        private string accessToken;
        private string contextPath;
        private string wsusCabUrl;
        /// <summary>
        /// The {0} placeholder is filled with ContainerId in execute.
        /// </summary>
        private const string URL_ENABLE_CHECK = "0.1/settings/{0}/enablePatchManagement";

        public PatchmanagementAgent()
        {
            this.pm = QuaneVexExtensionFactory.GetPatchManagement();
        }

        public override void action()
        {
        }

        public override Result execute()
        {
            //check if patchmanagement is enabled
            bool enabled = true;
            // Any exception during the check is only logged and leaves enabled true, so a failing
            // endpoint does not switch the agent off.
            try {
                log4.Info("Checking if PM is enabled");
                string sendUrl = string.Format(URL_ENABLE_CHECK, ContainerId);
                String result = ContainerLink.sendOCCMessage(new HttpRequest(sendUrl));
                // Trimming lets a reply such as "false\n" still match; the comparison is
                // case-sensitive, so "False" keeps patch management enabled.
                result = result.Trim();
                log4.DebugFormat("Check result: {0}", result);
                if (result == "false") {
                    enabled = false;
                }
            } catch (Exception exc) {
                log4.Debug("Patchmanagement, enableCheck exception", exc);
            }
            if (!enabled) {
                log4.Info("Patchmanagement has been disabled remotely");
                // Returned before any parameter is read, so a disabled container needs no valid
                // parameters.
                return new NullResult();
            }

            Result result1 = new Result("main", 1, this.Guid);
            StringBuilder message = new StringBuilder();
            message.AppendLine("Patchmanagement Overview");
            message.AppendLine("------------------------");

            // Exits before Message is assigned, so an Error result carries no overview text.
            if (no_arguments()) {
                // Error, Exit Agent
                result1.State = ResultState.Error;
                return result1;
            }

            // Get Paramateters  
            this.iasURL = Parameter["iasUrl"];
            this.accessToken = Parameter["accessToken"];
            this.contextPath = Parameter["contextPath"];
            this.wsusCabUrl = Parameter["wsusCabUrl"];
            // These version prefixes skip initialization, notifications and Update entirely; only
            // the Failed result with version and name is reported.
            if (OsInformation.Instance.OsVersion.StartsWith("5.0")
                || OsInformation.Instance.OsVersion.StartsWith("5.1")
                || OsInformation.Instance.OsVersion.StartsWith("5.2"))
            {
                //OS not supported
                message.AppendLine("Patchmanagement is not supported on this Operating System.");
                message.AppendLine("OS needs to be Windows Vista or newer or Windows Server 2008 or newer.");
                ResultValue osNotSupported = new ResultValue(ResultState.Failed);
                osNotSupported.addValue("version", OsInformation.Instance.OsVersion);
                osNotSupported.addValue("name", OsInformation.Instance.OsName);
                result1.State = ResultState.Failed;
                result1.addValue("osNotSupported", osNotSupported);
            } else {
                // The check outside the lock avoids locking on every run, and the re-check inside
                // ensures that only one caller performs Initialize.
                if (!pm.Initialized) {
                    lock (pm) {
                        if (!pm.Initialized) {
                            string containerId = ContainerId;
                            // A non-empty containerId parameter overrides the container's own id
                            // for initialization only; the enable check above always uses
                            // ContainerId.
                            if (!isParameterEmpty("containerId")) {
                                containerId = Parameter["containerId"];
                            }
                            int wsusCacheTime;
                            try {
                                // Missing or unparsable values fall back to 6; the number is used
                                // as hours, so "12" becomes a 12:00:00 span.
                                wsusCacheTime = int.Parse(Parameter["wsusCabCacheTime"]);
                            } catch (Exception) {
                                log4.Debug("Could not parse wsusCabCacheTime parameter");
                                wsusCacheTime = 6;
                            }
                            int welratoCacheTime;
                            try {
                                welratoCacheTime = int.Parse(Parameter["welratoScanPrepCacheTime"]);
                            } catch (Exception) {
                                log4.Debug("Could not parse welratoScanPrepCacheTime parameter");
                                welratoCacheTime = 6;
                            }
                            string filedepot;
                            try {
                                filedepot = this.ContainerLink.findFiledepot();
                            } catch(Exception) {
                                log4.Debug("Could not get filedepot");
                                // An empty string is passed to Initialize when the filedepot
                                // lookup fails.
                                filedepot = "";
                            }
                            // Defaults to 168 hours and is replaced only by a non-empty value that
                            // parses, e.g. "48" gives a 48-hour retention span.
                            int filedepotRetentionHours = 168;
                            if(!isParameterEmpty("filedepotCacheRetentionHours") && int.TryParse(Parameter["filedepotCacheRetentionHours"], out int hours)) {
                                filedepotRetentionHours = hours;
                            }
                            String proxyData = this.ContainerLink.getProxyData();
                            ProxyConfig proxyConfig = null;
                            try {
                                // If the proxy JSON cannot be parsed, proxyConfig stays null, and
                                // that null is still assigned to pm.Proxy.
                                proxyConfig = ProxyConfig.fromJsonString(proxyData);
                            } catch (Exception) {
                               
                            }
                            this.pm.Initialize(containerId, this.iasURL, this.accessToken, this.contextPath, this.wsusCabUrl,
                                this.ContainerLink, new TimeSpan(wsusCacheTime, 0, 0),
                                new TimeSpan(welratoCacheTime, 0, 0), new TimeSpan(6, 0, 0), new TimeSpan(1, 0, 0),
                                false, true, new TimeSpan(0, 0, 10), new TimeSpan(24, 0, 0), new TimeSpan(1, 0, 0), filedepot, new TimeSpan(filedepotRetentionHours, 0, 0));
                            // Set inside the lock after Initialize, so the proxy is only applied
                            // during the one-time setup.
                            this.pm.Proxy = proxyConfig;
                        }
                    }
                }

                // Notifications are matched by runtime type name; types other than the two named
                // ones are dropped without effect.
                var notifications = pm.PopAllNotifications();
                foreach (var notification in notifications) {
                    switch (notification.GetType().Name) {
                        case "ErrorNotification":
                            ResultValue resultValueError = new ResultValue(ResultState.Failed);
                            resultValueError.addValue("msg", ((QuaneVex.Extension.Notifications.ErrorNotification)notification).Message);
                            // Once an error sets Failed, a later ResultNotification does not
                            // restore the state.
                            result1.State = ResultState.Failed;
                            result1.addValue("patchResult", resultValueError);
                            message.AppendLine("Error: " + ((QuaneVex.Extension.Notifications.ErrorNotification)notification).Message);
                            break;
                        case "ResultNotification":
                            ResultValue resultValue = new ResultValue(ResultState.Ok);
                            resultValue.addValue("msg", ((ResultNotification)notification).ResultMessage);
                            result1.addValue("patchResult", resultValue);
                            message.AppendLine((((ResultNotification)notification)).ToString());
                            break;
                    }
                }
                // Runs on every execute that passes the OS check, including the run that just
                // initialized pm.
                pm.Update(this.iasURL, this.accessToken, this.contextPath, this.wsusCabUrl);
            }
            // The summary copies the final state, so it is Failed after an unsupported OS or any
            // error notification.
            result1.addValue("summary", new ResultValue(result1.State));
            result1.Message = message.ToString();
            return result1;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData result = new RemoteData();
            // Only the exact string "update" is recognized; anything else yields an error entry.
            if(information == "update") {
                // An update is refused until some execute has initialized pm.
                if (pm.Initialized) {
                    pm.Update(this.iasURL, this.accessToken, this.contextPath, this.wsusCabUrl);
                    result.addValue("patch", "triggered");
                } else {
                    result.addValue("patch", "not_initialized");
                }
            } else {
                result.addValue("error", "unkown information");
            }

            return result;
        }

        /// <summary>
        /// True if any of the four required parameters is empty; execute treats that as an Error
        /// exit.
        /// </summary>
        public bool no_arguments()
        {
            // Check for arguments
            if (isParameterEmpty("iasUrl")
                || isParameterEmpty("accessToken")
                || isParameterEmpty("contextPath")
                || isParameterEmpty("wsusCabUrl")) {
                return true;
            } else
                return false;
        }
    }
}
