/*
 * Checks the health of a local mail archive server, either a standard install or the
 * multi-instance SPE variant. It fills the caller's Result with structured ResultValue entries and
 * a plain-text report in result.Message. Each public entry point resets the shared report builder,
 * the request-error flag and the MailStoreHelper field, then detects the installation and checks
 * the Windows service. It then calls the private archive-job, store and internal-job checks, which
 * append to the same report and update the same Result. Failed checks set result.State to ERROR,
 * and no code here sets it back to OK. Because the report, helper and flag are instance fields,
 * one instance must run only one check at a time.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Data_Log = QuaneVex.DataTypes.Agents.ResultState;

namespace QuaneVex.Agents.MailStoreHealthAgent
{
    public class MailStoreHealthFuncs
    {
        /// <summary>
        /// The logger is registered under the agent type rather than this class, so these messages
        /// appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MailStoreHealthAgent));
        /// <summary>
        /// Windows service name that getMailStoreHealthV2 looks up through ServiceController. If no
        /// service has this name, reading its status throws, and the method falls into the
        /// noSvcInfo error branch.
        /// </summary>
        private string SERVICE = "MailStoreServer";
        /// <summary>
        /// Windows service name that getMailStoreSPEHealth looks up. A missing service leads to the
        /// noSvcInfo error branch in the same way.
        /// </summary>
        private string SERVICE_SPE = "MailStoreManagementServer";
        /// <summary>
        /// Plain-text report shared by the public methods and the private checks. Each public
        /// method replaces it at the start and copies it into result.Message at the end, so the
        /// private checks only ever append to it.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Each public method assigns this before any private check runs. The private checks
        /// dereference it without a null test, so they must only be called after that assignment.
        /// </summary>
        private MailStoreHelper mailstoreHelper;
        /// <summary>
        /// Set to true by the archive-job and internal-job checks when the helper throws a
        /// MailStoreException. Each public method resets it at the start and reads it to decide
        /// whether to skip the later API-based checks.
        /// </summary>
        bool requestErrorOccured = false;

        private const int WSAECONNREFUSED = 10061; //Using a WSA error code, because Mono does not support SocketException.NativeErrorCode.
        private const int WSAETIMEDOUT = 10060; //Using a WSA error code, because Mono does not support SocketException.NativeErrorCode.

        /// <summary>
        /// Nothing is set up here; the helper and the report are created fresh by each public
        /// method call.
        /// </summary>
        public MailStoreHealthFuncs()
        {
        }

        /// <summary>
        /// Monitoring SPE with all new features, we use the new checkup functions that needed to pass all parameters manually, with MSP we could use the SPEStatus to gather all infos
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="instanceID"></param>
        /// <param name="port"></param>
        /// <param name="maxFailedArchiveCount"></param>
        /// <param name="maxDaysWithoutAJob"></param>
        /// <param name="timeToCheck"></param>
        /// <param name="ignoreOffice365Jobs"></param>
        /// <param name="ignoreWarnings"></param>
        /// <param name="includeManualProfiles"></param>
        /// <param name="monitorInternalJobs"></param>
        /// <param name="timeToCheckEvents"></param>
        /// <param name="ignoreSPEInstanceAndMail"></param>
        /// <returns></returns>

        public Result getMailStoreSPEHealth(string username, string password, string instanceID, int port, int maxFailedArchiveCount, double maxDaysWithoutAJob, int timeToCheck, bool ignoreOffice365Jobs, bool ignoreWarnings, bool includeManualProfiles, bool monitorInternalJobs, int timeToCheckEvents, bool ignoreSPEInstanceAndMail, int maxDaysLeftCertificate, int minArchivedMessages, Result result)
        {
            // A new builder on every call keeps text from a previous run out of this report.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("MailStore SPE Health");
            oldMessage.AppendLine("--------------------------------------------------");
            requestErrorOccured = false;
            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this setting affects
                // every later HTTPS request in the process, not only the helper's. It is set
                // before the helper is constructed.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The SPE path passes the instance ID and a final true. The standard path passes
                // an empty ID and false.
                mailstoreHelper = new MailStoreHelper(username, password, instanceID, port, true);
                // When no installation is detected, the state becomes ERROR. The gate below then
                // skips every check, and the report holds only the header and this line.
                if (!mailstoreHelper.isMailStoreSPEInstalled())
                {
                    result.addValue("notInstalled", new ResultValue(Data_Log.ERROR));
                    result.State = ResultState.ERROR;
                    oldMessage.AppendLine("--No MailStore SPE installation found!");
                }
            }
            catch (Exception ex)
            {
                // Any exception during helper construction or detection is treated as "not
                // installed". The gate below then keeps the possibly unset helper from being used.
                log4.Error("MailStore SPE detect install", ex);
                result.addValue("notInstalled", new ResultValue(Data_Log.ERROR));
                result.State = ResultState.ERROR;
                oldMessage.AppendLine("--No MailStor SPE installation found!");
            }

            // Every check below runs only when the state is still OK at this point. A Result
            // passed in with any other state skips all checks and returns just the header text.
            if (result.State == ResultState.OK)
            {
                try
                {
                    // A failure to read the version is swallowed and the checks continue without a
                    // versionInfo entry. A version string of "0.0" is treated as unknown and left
                    // out.
                    string version = mailstoreHelper.Version.ToString();
                    if (version != "0.0")
                    {
                        ResultValue versVal = new ResultValue(Data_Log.INFO);
                        versVal.addValue("vers", version);
                        result.addValue("versionInfo", versVal);
                    }
                }
                catch (Exception ex)
                {
                }
                //SPE SERVICE!
                try
                {
                    // Only one service is checked, but it goes through a list so the output has
                    // the same items/startCnt shape as the other overview values. For example, a
                    // running service gives svcCnt 1 against a list count of 1 (OK); a stopped one
                    // gives 0 against 1 (ERROR).
                    ServiceController sc = new ServiceController(SERVICE_SPE);
                    ResultValue svcVal = null;
                    int svcCnt = 0;
                    List<ResultValue> svcList = new List<ResultValue>();
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        oldMessage.AppendLine("ERROR: " + sc.DisplayName + " is not running");
                        result.State = ResultState.ERROR;
                        svcVal = new ResultValue(Data_Log.ERROR);
                    }
                    else
                    {
                        oldMessage.AppendLine("OK: " + sc.DisplayName + " is running");
                        svcVal = new ResultValue(Data_Log.OK);
                        svcCnt++;
                    }
                    svcVal.addValue("svcName", sc.ServiceName);
                    svcVal.addValue("dispName", sc.DisplayName);
                    svcVal.addValue("svcState", sc.Status.ToString());
                    svcList.Add(svcVal);


                    ResultValue svcOVVal = null;

                    if (svcCnt != svcList.Count)
                    {
                        result.State = ResultState.ERROR;
                        svcOVVal = new ResultValue(Data_Log.ERROR);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(Data_Log.OK);
                    }
                    svcOVVal.addValue("startCnt", svcCnt);
                    svcList.ForEach(item =>
                    {
                        svcOVVal.addValue("items", item);
                    });

                    result.addValue("svcInfo", svcOVVal);
                }
                catch (Exception ex)
                {
                    // This also catches a service name unknown to the system, because
                    // ServiceController throws when its status is read for a missing service.
                    log4.Error("MailStore SPE svc infos not available", ex);
                    oldMessage.AppendLine("--ERROR: No service information available");
                    result.State = ResultState.ERROR;
                    result.addValue("noSvcInfo", new ResultValue(Data_Log.ERROR));
                }
                oldMessage.AppendLine();
                oldMessage.AppendLine("SPE Service Status");
                oldMessage.AppendLine("-------------------------------------------");
                // These two helper calls sit outside any try block, so an exception from either
                // one leaves this method, and the caller receives no Result from this call.
                ServiceStatus status = mailstoreHelper.getMailStoreSPEServiceStatus();
                List<MailStoreInstance> instanceList = mailstoreHelper.getMailStoreSPEInstances();
                MailStoreInstance targetInstance = null;
                // instanceID is matched by exact, case-sensitive string equality. If no instance
                // matches, targetInstance stays null, and the selected instance is then treated
                // as not running below.
                foreach (MailStoreInstance ins in instanceList)
                {
                    if (ins.instanceID == instanceID)
                    {
                        targetInstance = ins;
                        break;
                    }
                }

                // mailSvcVal collects the management and client-access fields, the summary state
                // and one nested entry per instance host, and is added to the result as instInfo.
                ResultValue mailSvcVal = new ResultValue(Data_Log.INFO);

                bool overAllIssue = false;

                oldMessage.AppendLine("--Version: " + status.Version);
                bool instanceStopped = false;
                List<ResultValue> instanceList_rv = new List<ResultValue>();

                // Entries are matched on their Type string, and types other than the three handled
                // below are ignored. Several instanceHost entries each produce a nested value, and
                // all of them are judged against the same targetInstance.
                foreach (ServerInfo info in status.ServerInfos)
                {
                    if (info.Type == "instanceHost")
                    {
                        ResultValue nestVal = new ResultValue();
                        // In ignore mode every sub-state is INFO and no error is raised. The
                        // report text here says "active" without reading info.IsActive.
                        if (ignoreSPEInstanceAndMail)
                        {
                            nestVal.addValue("instHostState", ResultState.INFO);
                            oldMessage.AppendLine("--INFO: Instance Host Status is active");
                        }
                        else
                        {
                            if (info.IsActive) //instance host status active!
                            {
                                nestVal.addValue("instHostState", ResultState.OK);
                                oldMessage.AppendLine("--OK: Instance Host Status is active");
                                nestVal.addValue("isActive", 1);
                            }

                            else
                            {
                                result.State = ResultState.ERROR;
                                oldMessage.AppendLine("--ERROR: Instance Host Status is not active");
                                overAllIssue = true;
                                nestVal.addValue("instHostState", ResultState.ERROR);
                            }
                        }
                        nestVal.addValue("instName", info.Name);
                        if (ignoreSPEInstanceAndMail)
                        {
                            nestVal.addValue("instRunState", ResultState.INFO);
                            oldMessage.AppendLine("--INFO: Selected Instance is running");
                        }
                        else
                        {
                            // The null-conditional yields null when no instance matched, which is
                            // not equal to "running". A missing instance therefore takes the error
                            // branch and is reported as "not found".
                            if (targetInstance?.status == "running") //selected instance running!
                            {
                                nestVal.addValue("instRun", 1);
                                nestVal.addValue("instRunState", ResultState.OK);
                                oldMessage.AppendLine("--OK: Selected Instance is running");
                            }

                            else
                            {
                                // instanceStopped later suppresses the archive, store and
                                // internal-job checks. In ignore mode it is never set, so those
                                // checks always run.
                                instanceStopped = true;
                                overAllIssue = true;
                                nestVal.addValue("instRunState", ResultState.ERROR);
                                result.State = ResultState.ERROR;
                                oldMessage.AppendLine("--ERROR: Selected Instance is " + (targetInstance?.status ?? "not found"));
                            }
                        }

                        // instState is the helper's raw status string, or an empty string when the
                        // configured instance ID matched no instance.
                        nestVal.addValue("instState", targetInstance?.status ?? string.Empty);
                        nestVal.addValue("version", status.Version);

                        instanceList_rv.Add(nestVal);
                    }

                    if (info.Type == "managementServer")
                    {
                        mailSvcVal.addValue("mgmtName", info.Name);
                        if (ignoreSPEInstanceAndMail)
                        {
                            mailSvcVal.addValue("mgmtRunState", ResultState.INFO);
                            oldMessage.AppendLine("--INFO: Management server (" + info.Name + ") ");
                        }
                        else
                        {
                            if (info.IsActive) //Management server active
                            {
                                mailSvcVal.addValue("mgmtIsActive", 1);
                                mailSvcVal.addValue("mgmtRunState", ResultState.OK);
                                oldMessage.AppendLine("--OK: Management server (" + info.Name + ") Status is active");
                            }
                            else
                            {
                                overAllIssue = true;
                                result.State = ResultState.ERROR;
                                mailSvcVal.addValue("mgmtRunState", ResultState.ERROR);
                                oldMessage.AppendLine("--ERROR: Management server (" + info.Name + ") Status is not active");
                            }
                        }
                    }
                    if (info.Type == "clientAccessServer")
                    {
                        mailSvcVal.addValue("casName", info.Name);
                        if (ignoreSPEInstanceAndMail)
                        {
                            mailSvcVal.addValue("casRunState", ResultState.INFO);
                            oldMessage.AppendLine("--INFO: Client access  server (" + info.Name + ")");
                        }
                        else
                        {
                            if (info.IsActive) //Client access server active
                            {
                                mailSvcVal.addValue("casIsActive", 1);
                                mailSvcVal.addValue("casRunState", ResultState.OK);
                                oldMessage.AppendLine("--OK: Client access server (" + info.Name + ") Status is active");
                            }
                            else
                            {
                                overAllIssue = true;
                                result.State = ResultState.ERROR;
                                mailSvcVal.addValue("casRunState", ResultState.ERROR);
                                oldMessage.AppendLine("--ERROR: Client access  server (" + info.Name + ") Status is not active");
                            }
                        }
                    }
                }
                // The summary is ERROR if any host, selected instance, management server or client
                // access server was found inactive, OK otherwise, and INFO in ignore mode
                // regardless of the findings.
                if (ignoreSPEInstanceAndMail)
                {
                    mailSvcVal.addValue("summaryState", ResultState.INFO);
                }
                else
                {
                    if (overAllIssue)
                    {
                        mailSvcVal.addValue("summaryState", ResultState.ERROR);
                    }
                    else
                    {
                        mailSvcVal.addValue("summaryState", ResultState.OK);
                    }
                }
                // Nested instance entries are attached only after the summary state is set, in the
                // order the host entries were read.
                instanceList_rv.ForEach(item =>
                {
                    mailSvcVal.addValue("instances", item);
                });

                result.addValue("instInfo", mailSvcVal);
                // Job and store checks run only when the selected instance is running, or in
                // ignore mode. The store check is additionally skipped when the archive check hit
                // a MailStoreException. The internal-job check is not gated by that flag here.
                if (instanceStopped == false)
                {

                    // timeToCheck is the look-back window in hours for both the archive-job and
                    // internal-job queries.
                    result = checkArchiveJobStatus(timeToCheck, maxDaysWithoutAJob, maxFailedArchiveCount, ignoreOffice365Jobs, ignoreWarnings, includeManualProfiles, minArchivedMessages, result); //Checking Archive status and last backups!
                    if (!requestErrorOccured)
                    {
                        // Passing true skips the per-store item scan, which checkStoreStatus
                        // performs only for the standard server.
                        result = checkStoreStatus(true, result); //checking all stores
                    }
                    if (monitorInternalJobs) //Checking internal jobs
                    {
                        result = checkInternalJobStatus(timeToCheck, ignoreWarnings, result);
                    }
                }

                // The event section runs even when the selected instance is stopped, because it is
                // outside the instanceStopped gate.
                try
                {
                    oldMessage.AppendLine("");
                    oldMessage.AppendLine("Event Summary (" + timeToCheckEvents.ToString() + "hours)");
                    oldMessage.AppendLine("------------------------------------");
                    // The hour count is negated so the span reaches back in time; for example, 24
                    // becomes a TimeSpan of -24 hours.
                    int timeToCheckEventsN = timeToCheckEvents * -1;
                    List<QuaneVex.Agents.Helpers.EventLog.EventData> mailstorelist = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", "MailStoreInstanceHost", new TimeSpan(timeToCheckEventsN, 0, 0));
                    // Every returned entry, whatever its level or text, sets the state to ERROR
                    // and is added as its own "events" value.
                    if (mailstorelist.Count > 0)
                    {
                        result.State = ResultState.ERROR;
                        foreach (QuaneVex.Agents.Helpers.EventLog.EventData entry in mailstorelist)
                        {
                            ResultValue evVal = new ResultValue(Data_Log.ERROR);
                            oldMessage.AppendLine("---Ocurred at " + entry.EventWritten.ToString());
                            oldMessage.AppendLine("---Message:   " + entry.FullMsg);
                            evVal.addValue("date", entry.EventWritten);
                            evVal.addValue("msg", entry.FullMsg);
                            result.addValue("events", evVal);
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("No bad events occured in the last" + timeToCheckEvents.ToString() + " hours");
                        result.addValue("nobadEv", new ResultValue(Data_Log.OK));
                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading events is only logged: the state is unchanged and
                    // neither events nor nobadEv is added.
                    log4.Error("MailStore Raid get Events", ex);
                }
                // A negative threshold disables the certificate check entirely. A threshold of 0
                // still requires each certificate to expire later than now.
                if (maxDaysLeftCertificate >= 0)
                {
                    oldMessage.AppendLine("");
                    oldMessage.AppendLine("Certificate check");
                    oldMessage.AppendLine("------------------------------------");
                    try
                    {
                        List<MailStoreCertificate> certList = mailstoreHelper.GetCertificates();
                        // An empty certificate list adds a noCerts entry and a report line but
                        // leaves result.State unchanged.
                        if (certList.Count == 0)
                        {
                            oldMessage.AppendLine("--ERROR: No certificates found");
                            result.addValue("noCerts", new ResultValue(Data_Log.ERROR));
                        }
                        else
                        {
                            int goodCnt = 0;
                            foreach (MailStoreCertificate cert in certList)
                            {
                                // Example: with a threshold of 30, a certificate expiring in 20
                                // days is not later than UtcNow plus 30 days, so it is marked not
                                // OK; one expiring in 45 days is counted as good.
                                if (cert.CertificateExpirationDate > DateTime.UtcNow.AddDays(maxDaysLeftCertificate))
                                {
                                    goodCnt++;
                                    // The flag is stored on the certificate object so the detail
                                    // loop below can pick OK or ERROR per certificate without
                                    // repeating the date comparison.
                                    cert.IsNotExpired = true;
                                }
                                else
                                {
                                    cert.IsNotExpired = false;
                                }
                            }
                            ResultValue certOvVal = null;
                            List<ResultValue> certValList = new List<ResultValue>();
                            // The overall certificate value is OK only when every certificate
                            // passed. For example, 2 good out of 3 gives ERROR and sets the result
                            // state.
                            if (goodCnt == certList.Count)
                            {
                                oldMessage.AppendLine("--OK: Certificates valid");
                                certOvVal = new ResultValue(Data_Log.OK);
                            }
                            else
                            {
                                oldMessage.AppendLine("--ERROR: Certificates expired");
                                certOvVal = new ResultValue(Data_Log.ERROR);
                                result.State = ResultState.ERROR;
                            }
                            oldMessage.AppendLine("--Certificate details:");
                            foreach (MailStoreCertificate cert in certList)
                            {
                                ResultValue certVal = null;
                                if (cert.IsNotExpired)
                                {
                                    certVal = new ResultValue(Data_Log.OK);
                                }
                                else
                                {
                                    certVal = new ResultValue(Data_Log.ERROR);
                                }
                                certVal.addValue("certDesc", cert.Description);
                                certVal.addValue("certExp", cert.CertificateExpirationDate);
                                certValList.Add(certVal);
                                oldMessage.AppendLine("----Description: " + cert.Description);
                                oldMessage.AppendLine("----Expiry date: " + cert.CertificateExpirationDate);
                                oldMessage.AppendLine("");
                            }
                            // Per-certificate details are attached only after the overall value
                            // exists, and succCnt records how many certificates passed.
                            certValList.ForEach(certVal =>
                            {
                                certOvVal.addValue("item", certVal);
                            });
                            certOvVal.addValue("succCnt", goodCnt);
                            result.addValue("certificates", certOvVal);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors while fetching certificates are only logged, so the result state
                        // and entries stay as they were.
                        log4.Error("MailStore get Certificate section ", ex);
                    }
                }
            }
            // The report is copied into Message on every path, including the not-installed path
            // where only the header was written.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// We check now with the new classes and features in MailStore
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="port"></param>
        /// <param name="maxDaysLeftLicense"></param>
        /// <param name="maxFailedArchiveCount"></param>
        /// <returns></returns>
        public Result getMailStoreHealthV2(string username, string password, int port, int maxDaysLeftLicense, int maxFailedArchiveCount, bool ignoreUserLimit, bool checkConnectionPorts, double maxDaysWithoutAJob, string timeToCheck, bool ignoreOffice365Jobs, bool ignoreWarnings, bool includeManualProfiles, bool monitorInternalJobs, int maxLicenseSeatUsed, int timeToCheckEvents, int maxDaysLeftCertificate, int minArchivedMessages, Result result)
        {
            // The header is written inside the try below, so a fresh builder is needed before
            // anything is appended.
            oldMessage = new StringBuilder();

            List<SimpleUserInfo> userList = new List<SimpleUserInfo>();
            // The job window defaults to 24 hours when timeToCheck does not parse as an integer.
            // For example, "48" gives 48, while "abc", "1.5" or null leave 24, because the
            // exception is swallowed.
            int timeToCheckEventsL = 24;

            try
            {
                timeToCheckEventsL = int.Parse(timeToCheck);
            }
            catch
            {
            }
            requestErrorOccured = false;
            try
            {
                // This sets the same process-wide protocol setting as the SPE path, before the
                // helper is built.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                oldMessage.AppendLine("MailStore Health Overview");
                oldMessage.AppendLine("------------------------------------");
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; //Or we could get Could not create SSL/TLS secure channel.
                // An empty instance ID and false select the standard server mode of the helper.
                mailstoreHelper = new MailStoreHelper(username, password, string.Empty, port, false);

                // An empty local install path means no installation was found. The API check runs
                // only when a path exists.
                if (mailstoreHelper.InstallPathLocal == String.Empty)
                {
                    result.addValue("notInstalled", new ResultValue(Data_Log.ERROR));
                    result.State = ResultState.ERROR;
                    oldMessage.AppendLine("--No MailStore Server installation found!");
                }
                else
                {
                    // A disabled API is treated as a hard error, so the gate below skips every
                    // remaining check.
                    if (!mailstoreHelper.isLocalMailStoreAPIEnabled())
                    {
                        result.addValue("noAPI", new ResultValue(Data_Log.ERROR));
                        result.State = ResultState.ERROR;
                        oldMessage.AppendLine("--MailStore API seems to be not activated. Please activate the API in the Server Settings and restart the MailStore Service.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from helper construction, path lookup or the API check is reported
                // as "not installed".
                log4.Error("MailStore detect install", ex);
                result.addValue("notInstalled", new ResultValue(Data_Log.ERROR));
                result.State = ResultState.ERROR;
                oldMessage.AppendLine("--No MailStor Server installation found!");
            }
            // Every check below runs only if installation and API detection left the state OK.
            if (result.State == ResultState.OK)
            {
                try
                {
                    String version = mailstoreHelper.Version.ToString();

                    // Here a version string of "0" is treated as unknown and not reported; read
                    // failures are swallowed.
                    if (version != "0")
                    {
                        ResultValue versVal = new ResultValue(Data_Log.INFO);
                        versVal.addValue("vers", version);
                        result.addValue("versionInfo", versVal);
                    }
                }
                catch (Exception ex)
                {
                }
                try
                {
                    // This follows the same single-service pattern as the SPE path: the overall
                    // value is OK only when the listed service is running.
                    ServiceController sc = new ServiceController(SERVICE);
                    ResultValue svcVal = null;
                    int svcCnt = 0;
                    List<ResultValue> svcList = new List<ResultValue>();

                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        oldMessage.AppendLine("ERROR: " + sc.DisplayName + " is not running");
                        result.State = ResultState.ERROR;
                        svcVal = new ResultValue(Data_Log.ERROR);
                    }
                    else
                    {
                        svcCnt++;
                        oldMessage.AppendLine("OK: " + sc.DisplayName + " is running");
                        svcVal = new ResultValue(Data_Log.OK);
                    }
                    svcVal.addValue("svcName", sc.ServiceName);
                    svcVal.addValue("dispName", sc.DisplayName);
                    svcVal.addValue("svcState", sc.Status.ToString());
                    svcList.Add(svcVal);


                    ResultValue svcOVVal = null;

                    if (svcCnt != svcList.Count)
                    {
                        result.State = ResultState.ERROR;
                        svcOVVal = new ResultValue(Data_Log.ERROR);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(Data_Log.OK);
                    }
                    svcOVVal.addValue("startCnt", svcCnt);
                    svcList.ForEach(item =>
                    {
                        svcOVVal.addValue("items", item);
                    });

                    result.addValue("svcInfo", svcOVVal);

                    // The port checks sit inside the service try but have their own catch. An
                    // exception from isPortOpen is only logged and adds no entry.
                    if (checkConnectionPorts)
                    {
                        try
                        {
                            bool anyPortDown = false;
                            // isPortOpen returns true only when the loopback connection is
                            // refused. So true here means nothing accepts connections on the port,
                            // and the port goes into portErrList as an error.
                            if (isPortOpen(8460))
                            {
                                result.State = ResultState.ERROR;
                                anyPortDown = true;
                                oldMessage.AppendLine("Error: Port 8460 is not in use!");
                                ResultValue portVal1 = new ResultValue(Data_Log.ERROR);
                                portVal1.addValue("port", 8460);
                                result.addValue("portErrList", portVal1);
                            }
                            if (isPortOpen(8462))
                            {
                                result.State = ResultState.ERROR;
                                anyPortDown = true;
                                oldMessage.AppendLine("Error: Port 8462 is not in use!");
                                ResultValue portVal2 = new ResultValue(Data_Log.ERROR);
                                portVal2.addValue("port", 8462);
                                result.addValue("portErrList", portVal2);
                            }

                            // allCommPortsOK is added only when neither probe was refused. If the
                            // first probe throws, the second is never tried and neither entry is
                            // added.
                            if (!anyPortDown)
                            {
                                oldMessage.AppendLine("OK: All communication ports (8640,8641,8642) are responding");
                                result.addValue("allCommPortsOK", new ResultValue(Data_Log.OK));
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("MailStoreHealth new port check//error", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("MailStore svc infos not available", ex);
                    oldMessage.AppendLine("--ERROR: No service information available");
                    result.State = ResultState.ERROR;
                    result.addValue("noSvcInfo", new ResultValue(Data_Log.ERROR));
                }

                // The archive check runs even when the service is stopped. The parsed timeToCheck
                // hours serve as its window.
                result = checkArchiveJobStatus(timeToCheckEventsL, maxDaysWithoutAJob, maxFailedArchiveCount, ignoreOffice365Jobs, ignoreWarnings, includeManualProfiles, minArchivedMessages, result); //Checking Archive status and last backups!
                // A MailStoreException in the archive check skips the store, internal-job, license
                // and event sections for this run.
                if (!requestErrorOccured)
                {
                    // Passing false enables the per-store item scan that flags items needing a
                    // rebuild.
                    result = checkStoreStatus(false, result); //checking all stores
                    if (monitorInternalJobs)
                    {
                        result = checkInternalJobStatus(timeToCheckEventsL, ignoreWarnings, result); //Checking internal jobs
                    }

                    try
                    {
                        oldMessage.AppendLine("");
                        oldMessage.AppendLine("License information");
                        oldMessage.AppendLine("------------------------------------");

                        // A null license writes "skipped" to the report only. licInfo is added to
                        // the result only in the non-null branch below.
                        MailStoreLicense license = mailstoreHelper.getMailStoreLicense();
                        ResultValue licVal = new ResultValue(Data_Log.INFO);
                        bool anyLicIssue = false;

                        if (license == null)
                        {
                            oldMessage.AppendLine("License check Skipped");
                            licVal.addValue("licSkipped", "true");
                        }
                        else
                        {
                            log4.Debug("Support-Date: " + license.supportExpiryDate);

                            // DateTime.MinValue acts as the "no date" marker. supportExpiryDate is
                            // preferred and validTo is the fallback. DateTime.Parse uses the
                            // current culture, and an unparsable date throws into the catch below,
                            // which reports noLicInfo.
                            DateTime lastDateE = DateTime.MinValue;
                            if (String.IsNullOrEmpty(license.supportExpiryDate))
                            {
                                if (!String.IsNullOrEmpty(license.validTo))
                                {
                                    lastDateE = DateTime.Parse(license.validTo);
                                }
                            }
                            else
                            {
                                lastDateE = DateTime.Parse(license.supportExpiryDate);
                            }
                            if (lastDateE != DateTime.MinValue)
                            {


                                // Days left are rounded to one decimal. For example, an expiry
                                // 10.26 days ahead gives 10.3; with maxDaysLeftLicense 14 that is
                                // an error reading "will expire in 10.3 days". A negative value
                                // means the date has already passed.
                                double daysLeft = Math.Round((lastDateE - DateTime.Now).TotalDays, 1);
                                // -1 disables the expiry threshold: licState is INFO and no error
                                // is raised, but expiryDate and daysLeft are still reported.
                                if (maxDaysLeftLicense != -1)
                                {
                                    if (daysLeft < maxDaysLeftLicense)
                                    {
                                        result.State = ResultState.ERROR;
                                        anyLicIssue = true;
                                        licVal.addValue("licState", ResultState.ERROR);
                                        if (daysLeft < 0)
                                        {
                                            oldMessage.AppendLine("ERROR: License is expired on " + lastDateE.ToString());
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("ERROR: License will expire in " + daysLeft.ToString() + " days");
                                        }
                                    }
                                    else
                                    {
                                        licVal.addValue("licState", ResultState.OK);
                                        oldMessage.AppendLine("OK: License will expire in " + daysLeft.ToString() + " days");
                                    }
                                }
                                else
                                {
                                    licVal.addValue("licState", ResultState.INFO);
                                }
                                licVal.addValue("expiryDate", lastDateE.ToString());
                                licVal.addValue("daysLeft", daysLeft);
                                // Seat usage is evaluated only when the user limit is not ignored
                                // and the license has a usable expiry date.
                                if (!ignoreUserLimit)
                                {
                                    // A maxNamedUsers of -1 means no named-user limit. In that
                                    // case licUsers is reported as -1 with INFO and no user list
                                    // is fetched.
                                    if (license.maxNamedUsers != -1)
                                    {
                                        try
                                        {
                                            // If fetching users throws, userList stays the empty
                                            // list created at the top, so usedSeats becomes -1,
                                            // which never exceeds the limit, and the seat check
                                            // reports OK.
                                            userList = mailstoreHelper.getMailStoreUsers();
                                        }
                                        catch (Exception ex)
                                        {

                                        }

                                        // One entry is subtracted from the count, which the debug
                                        // line below describes as the admin account.
                                        int usedSeats = userList.Count - 1;
                                        log4.Debug("userList.count: " + userList.Count.ToString() + " (including 1 Admin)");
                                        log4.Debug("maxUsers: " + license.maxNamedUsers.ToString());
                                        //special feature, seatCnt onQuaneVex Portal (if low license will be used, high seat can be setup!)
                                        if (maxLicenseSeatUsed == -1)
                                        {
                                            // When no portal seat count is set (-1), the license
                                            // maximum is the limit. Otherwise the portal value is
                                            // used, for example 40 seats on a 50-seat license.
                                            maxLicenseSeatUsed = license.maxNamedUsers;
                                        }
                                        // Example: 46 listed users with a limit of 40 gives
                                        // usedSeats 45 > 40, which is an ERROR. The report still
                                        // shows "45 of 50", because the text uses the license
                                        // maximum rather than the limit compared against.
                                        if (userList.Count - 1 > maxLicenseSeatUsed)
                                        {
                                            if (ignoreUserLimit == true)
                                            {
                                                licVal.addValue("licUserState", Data_Log.INFO.ToString());
                                                oldMessage.AppendLine("INFO: licensed user limit is reached: " + usedSeats + " of " + license.maxNamedUsers);
                                            }
                                            else
                                            {
                                                anyLicIssue = true;
                                                result.State = ResultState.ERROR;
                                                oldMessage.AppendLine("ERROR: licensed user limit is reached: " + usedSeats + " of " + license.maxNamedUsers);
                                                licVal.addValue("licUserState", ResultState.ERROR);
                                            }
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("OK: licensed users: " + usedSeats + " of " + license.maxNamedUsers);
                                            licVal.addValue("licUserState", ResultState.OK);
                                        }
                                        licVal.addValue("licUsers", usedSeats);
                                        licVal.addValue("licUsersMax", license.maxNamedUsers);
                                    }
                                    else
                                    {
                                        licVal.addValue("licUsers", -1);
                                        licVal.addValue("licUserState", Data_Log.INFO);
                                        licVal.addValue("licUsersMax", license.maxNamedUsers);
                                    }
                                }
                            }
                            else
                            {
                                log4.Debug(" skipped 2, expiry" + lastDateE);
                                oldMessage.AppendLine("License check Skipped");
                                licVal.addValue("licSkipped", "true");
                            }
                            // The license summary is ERROR if either the expiry check or the seat
                            // check failed.
                            if (!anyLicIssue)
                            {
                                licVal.addValue("summaryState", ResultState.OK);
                            }
                            else
                            {
                                licVal.addValue("summaryState", ResultState.ERROR);
                            }

                            result.addValue("licInfo", licVal);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the license section, including an unparsable date, is
                        // reported as ERROR with noLicInfo.
                        log4.Error("MailStor license info not available", ex);
                        oldMessage.AppendLine("--ERROR: No license information available");
                        result.State = ResultState.ERROR;
                        result.addValue("noLicInfo", new ResultValue(Data_Log.ERROR));
                    }
                    try
                    {
                        oldMessage.AppendLine("");
                        oldMessage.AppendLine("Event Summary (" + timeToCheckEvents.ToString() + "hours)");
                        oldMessage.AppendLine("------------------------------------");
                        // The event window here is timeToCheckEvents, which is separate from the
                        // job window parsed from timeToCheck.
                        List<EventData> mailstorelist = readEventHealthV2(timeToCheckEvents);
                        // Every returned event sets ERROR and is added as its own "events" value
                        // with date and message.
                        if (mailstorelist.Count > 0)
                        {
                            result.State = ResultState.ERROR;
                            foreach (EventData entry in mailstorelist)
                            {
                                ResultValue evVal = new ResultValue(Data_Log.ERROR);
                                oldMessage.AppendLine("---Ocurred at " + entry.Occured);
                                oldMessage.AppendLine("---Message:   " + entry.Text);
                                evVal.addValue("date", entry.Occured);
                                evVal.addValue("msg", entry.Text);
                                result.addValue("events", evVal);
                            }
                        }
                        else
                        {
                            oldMessage.AppendLine("No bad events occured in the last" + timeToCheckEvents.ToString() + " hours");
                            result.addValue("nobadEv", new ResultValue(Data_Log.OK));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors reading events, including malformed Wevtutil output, are only
                        // logged and change no state.
                        log4.Error("MailStore Raid get Events", ex);
                    }
                }
            }

            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Adds the archive-job section. It counts job outcomes in the hour window, compares
        /// failures with maxFailedArchiveCount and archived items with minArchivedMessages, and
        /// then optionally flags profiles whose last job is older than maxDaysWithoutAJob.
        /// </summary>
        private Result checkArchiveJobStatus(int hoursToCheck, double maxDaysWithoutAJob, int maxFailedArchiveCount, bool ignoreOffice365Jobs, bool ignoreWarnings, bool includeManualJobs, int minArchivedMessages, Result result)
        {
            StringBuilder sb_top_results = new StringBuilder();

            try
            {
                oldMessage.AppendLine();
                oldMessage.AppendLine("Archive Job Summary (" + hoursToCheck.ToString() + " hours)");
                oldMessage.AppendLine("------------------------------------");
                List<ArchiveJob> jobs = mailstoreHelper.getMailStoreArchiveJobs(hoursToCheck);
                // With no jobs in the window, an INFO entry is added only when maxDaysWithoutAJob
                // is negative. Otherwise no archInfo is added, and only the profile-age check
                // below can raise an error.
                if (jobs.Count == 0)
                {
                    if (maxDaysWithoutAJob < 0)
                    {
                        oldMessage.AppendLine("No archive job has been running");
                        result.addValue("noArchJobRun", new ResultValue(Data_Log.INFO));
                    }
                }
                else
                {
                    int failedJobs = 0;
                    int successJobs = 0;
                    int archivedItems = 0;
                    bool someWarnings = false;
                    StringBuilder small_log = new StringBuilder();
                    foreach (ArchiveJob job in jobs)
                    {
                        // The placeholder keeps the Contains calls below from failing on a null
                        // name. It changes the job object itself, so the report shows "N/A".
                        if (string.IsNullOrEmpty(job.profileName))
                            job.profileName = "N/A";
                        // When ignoreOffice365Jobs is set, journaling-profile jobs that completed
                        // with warnings are skipped entirely: they count as neither success nor
                        // failure, and their items are not summed. Journaling jobs with other bad
                        // results are still counted as failures.
                        if (((job.profileName.Contains("Exchange-Journal service") || job.profileName.Contains("Exchange-Journal") || (job.profileName.Contains("Office 365 Journaling"))) & ignoreOffice365Jobs) && job.result == "completedWithWarnings")
                        {
                            //ignore
                        }
                        else
                        {
                            // Any result other than "succeeded" is a failure, except
                            // "completedWithWarnings" while ignoreWarnings is set, which counts as
                            // a success and sets someWarnings.
                            if (job.result != "succeeded")
                            {
                                if (job.result == "completedWithWarnings" & ignoreWarnings)
                                {
                                    someWarnings = true;
                                    successJobs++;
                                }
                                else
                                {
                                    failedJobs++;
                                    // failedJobs is already incremented here, so only failures 1
                                    // to 19 get detail lines. For example, 25 failures give 19
                                    // failedArchList entries, while "failed" reports 25.
                                    if (failedJobs < 20)
                                    {
                                        small_log.AppendLine("ERROR: Job with id " + job.id + " has a bad state ( " + job.result + " ) ");
                                        small_log.AppendLine("----Profile Name: " + job.profileName + " , Items archived: " + job.itemsArchived);
                                        ResultValue item = new ResultValue(Data_Log.INFO);
                                        item.addValue("id", job.id);
                                        if (!string.IsNullOrEmpty(job.profileName))
                                        {
                                            item.addValue("name", job.profileName);
                                        }
                                        else
                                        {
                                            item.addValue("name", "N/A");
                                        }

                                        item.addValue("itemCnt", job.itemsArchived);
                                        item.addValue("result", job.result);
                                        result.addValue("failedArchList", item);
                                    }
                                }
                            }
                            else
                            {
                                successJobs++;

                            }
                            // Items archived by failed jobs are added to the total as well, so
                            // they count toward minArchivedMessages.
                            archivedItems += job.itemsArchived;
                        }
                    }
                    if (someWarnings)
                    {
                        log4.Debug("We have found some warnings!");
                        result.addValue("archWarnings", new ResultValue(Data_Log.INFO));
                    }
                    bool anyArchiveJobIssue = false;
                    ResultValue archiveVal = null;
                    // The comparison is strictly greater-than. With maxFailedArchiveCount 2, two
                    // failures still pass and three fail; with 0, any failure is an error and the
                    // detail log is written to the report.
                    if (failedJobs > maxFailedArchiveCount)
                    {
                        result.State = ResultState.ERROR;
                        anyArchiveJobIssue = true;
                        oldMessage.AppendLine(small_log.ToString());

                    }
                    else
                    {
                        // The count shown is jobs.Count, which also includes skipped journaling
                        // jobs and any failures within the allowed number.
                        oldMessage.AppendLine("OK: " + jobs.Count.ToString() + " jobs has been successfully executed ( " + archivedItems + " messages archived )");
                    }
                    //Check number archived items total
                    ResultState overallCntItemState = Data_Log.OK;
                    // A minimum of 0 or less disables this check. For example, a minimum of 100
                    // with 80 items archived sets ERROR. It is evaluated only when at least one
                    // job was returned.
                    if (archivedItems < minArchivedMessages && minArchivedMessages > 0)
                    {
                        overallCntItemState = Data_Log.ERROR;
                        result.State = ResultState.ERROR;
                        anyArchiveJobIssue = true;
                    }
                    if (anyArchiveJobIssue)
                    {
                        archiveVal = new ResultValue(Data_Log.ERROR);
                        result.State = ResultState.ERROR;
                    }
                    else
                    {
                        archiveVal = new ResultValue(Data_Log.OK);
                    }

                    archiveVal.addValue("archiveCntState", overallCntItemState);
                    archiveVal.addValue("archiveCnt", archivedItems);
                    archiveVal.addValue("successfull", successJobs);
                    archiveVal.addValue("failed", failedJobs);
                    archiveVal.addValue("timeToCheckJobs", hoursToCheck);
                    result.addValue("archInfo", archiveVal);
                }

                // The profile-age check runs whether or not jobs were found. A value of 0 or less
                // disables it.
                if (maxDaysWithoutAJob > 0)
                {
                    Dictionary<string, DateTime> errorProf = mailstoreHelper.getMailStoreProfilesWithLastJob(includeManualJobs);
                    if (errorProf.Count > 0)
                    {
                        foreach (KeyValuePair<string, DateTime> item in errorProf)
                        {
                            // With ignoreOffice365Jobs set, journaling profiles are skipped
                            // whatever their last job date.
                            if (((item.Key.Contains("Exchange-Journal service") || item.Key.Contains("Exchange-Journal") || (item.Key.Contains("Office 365 Journaling"))) & ignoreOffice365Jobs))
                            {
                                //ignore journaling profiles
                            }
                            else
                            {
                                // Whether a profile's last job is recent enough is decided by
                                // BackupDate.backupValidForTimeSpan. Each profile that fails adds
                                // its own oldProfiles entry and sets ERROR.
                                if (!QuaneVex.Agents.Helpers.Sensor.BackupDate.backupValidForTimeSpan(item.Value, maxDaysWithoutAJob))
                                {
                                    ResultValue jobVal = new ResultValue(Data_Log.ERROR);
                                    result.State = ResultState.ERROR;
                                    oldMessage.AppendLine("--ERROR: Profile " + item.Key + " last archive job is too old, " + item.Value);
                                    jobVal.addValue("name", item.Key);
                                    jobVal.addValue("date", item.Value.ToString());
                                    result.addValue("oldProfiles", jobVal);
                                }
                            }
                        }
                    }
                }
                if (sb_top_results.ToString() != string.Empty)
                {
                    oldMessage.AppendLine();
                    oldMessage.AppendLine(sb_top_results.ToString());
                }
            }
            catch (MailStoreException msEx)
            {
                // The flag makes the callers skip their later API-based checks. Only credential
                // and username errors mark the result as ERROR; other reasons are logged at debug
                // level and leave the state unchanged.
                requestErrorOccured = true;
                switch (msEx.ErrorReason)
                {
                    case MailStoreError.CredentialError:
                        ResultValue errVal = new ResultValue(Data_Log.ERROR);
                        oldMessage.AppendLine("ERROR: No access to MailStore, please verify your credentials with the MailStore API Tester: http://de.help.mailstore.com/Administration_API_-_Using_the_API");
                        result.addValue("credErr", errVal);
                        result.State = ResultState.ERROR;
                        break;

                    case MailStoreError.UsernameInvalid:
                        ResultValue credVal = new ResultValue(Data_Log.ERROR);
                        oldMessage.AppendLine("ERROR: No access to MailStore, please check your entered username and verify your credentials with the MailStore API Tester: http://de.help.mailstore.com/Administration_API_-_Using_the_API");
                        result.addValue("credUserErr", credVal);
                        result.State = ResultState.ERROR;
                        break;

                    default:

                        log4.Debug("Unknown MailStore exception: " + msEx.Message);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Other exceptions do not set requestErrorOccured, so the callers still go on to
                // the store and later checks.
                log4.Error("MailStor archive info not available", ex);
                oldMessage.AppendLine("--ERROR: No archive information available");
                result.State = ResultState.ERROR;
                result.addValue("noArchInfo", new ResultValue(Data_Log.ERROR));
            }
            return result;
        }

        /// <summary>
        /// Adds the internal-job section. Only the listed maintenance actions are judged, and
        /// unlike the archive check, any failure among them is an error.
        /// </summary>
        private Result checkInternalJobStatus(int hoursToCheck, bool ignoreWarnings, Result result)
        {
            StringBuilder sb_top_results = new StringBuilder();
            try
            {
                oldMessage.AppendLine();
                oldMessage.AppendLine("Internal Job Summary (" + hoursToCheck.ToString() + " hours)");
                oldMessage.AppendLine("------------------------------------");
                List<InternalJob> jobs = mailstoreHelper.getMailStoreInternalJobs(hoursToCheck);
                // No internal jobs in the window is INFO only and never an error.
                if (jobs.Count == 0)
                {
                    oldMessage.AppendLine("No internal job has been running");
                    result.addValue("noInternJobRun", new ResultValue(Data_Log.INFO));
                }
                else
                {
                    int failedJobs = 0;
                    int successJobs = 0;
                    bool someWarnings = false;
                    StringBuilder small_log = new StringBuilder();
                    foreach (InternalJob job in jobs)
                    {
                        // The placeholder keeps the action comparisons below from failing on a
                        // null action.
                        if (string.IsNullOrEmpty(job.action))
                            job.action = "N/A";
                        // Jobs whose action is not in this set count as neither success nor
                        // failure. Contains is used for VerifyStores and CreateBackup, so any
                        // action name that includes those words is judged.
                        if (job.action == "RenewMasterKey" || job.action == "ProcessRetentionPolicies" || job.action.Contains("VerifyStores") || job.action == "MaintainFileSystemDatabases" || job.action == "SyncUsersWithDirectoryServices" || job.action == "RebuildSelectedStoreIndexes" || job.action.Contains("CreateBackup"))
                        {
                            if (job.result != "succeeded")
                            {
                                if (job.result == "completedWithWarnings" & ignoreWarnings)
                                {
                                    someWarnings = true;
                                    successJobs++;
                                }
                                else
                                {
                                    // As in the archive check, only failures 1 to 19 get detail
                                    // entries; the failed count stays exact.
                                    failedJobs++;
                                    if (failedJobs < 20)
                                    {
                                        small_log.AppendLine("ERROR: Job with id " + job.jobResultId + " has a bad state ( " + job.result + " ) ");
                                        small_log.AppendLine("----Action Name: " + job.action);
                                        ResultValue item = new ResultValue(Data_Log.INFO);
                                        item.addValue("id", job.jobResultId);
                                        if (!string.IsNullOrEmpty(job.action))
                                        {
                                            item.addValue("name", job.action);
                                        }
                                        else
                                        {
                                            item.addValue("name", "N/A");
                                        }
                                        item.addValue("completeTime", job.completeTime);
                                        item.addValue("result", job.result);
                                        result.addValue("intJobArchList", item);
                                    }
                                }
                            }
                            else
                            {
                                successJobs++;
                            }
                        }
                    }
                    if (someWarnings)
                    {
                        log4.Debug("We have found some warnings!");
                        result.addValue("intJobWarnings", new ResultValue(Data_Log.INFO));
                    }
                    ResultValue intJobVal = null;

                    // There is no failure threshold here: a single failed maintenance job sets
                    // ERROR.
                    if (failedJobs > 0)
                    {
                        result.State = ResultState.ERROR;
                        oldMessage.AppendLine(small_log.ToString());
                        intJobVal = new ResultValue(Data_Log.ERROR);
                    }
                    else
                    {
                        intJobVal = new ResultValue(Data_Log.OK);
                        // The count shown is jobs.Count, which includes actions that were not
                        // judged.
                        oldMessage.AppendLine("OK: " + jobs.Count.ToString() + " jobs has been successfully executed");
                    }
                    intJobVal.addValue("successfull", successJobs);
                    intJobVal.addValue("failed", failedJobs);
                    intJobVal.addValue("timeToCheckJobs", hoursToCheck);
                    result.addValue("intJobInfo", intJobVal);
                }
                if (sb_top_results.ToString() != string.Empty)
                {
                    oldMessage.AppendLine();
                    oldMessage.AppendLine(sb_top_results.ToString());
                }
            }
            catch (MailStoreException msEx)
            {
                // Handled the same way as in the archive check: the flag is set, and only
                // credential and username errors mark ERROR.
                requestErrorOccured = true;
                switch (msEx.ErrorReason)
                {
                    case MailStoreError.CredentialError:
                        ResultValue errVal = new ResultValue(Data_Log.ERROR);
                        oldMessage.AppendLine("ERROR: No access to MailStore, please verify your credentials with the MailStore API Tester: http://de.help.mailstore.com/Administration_API_-_Using_the_API");
                        result.addValue("credErr", errVal);
                        result.State = ResultState.ERROR;
                        break;

                    case MailStoreError.UsernameInvalid:
                        ResultValue credVal = new ResultValue(Data_Log.ERROR);
                        oldMessage.AppendLine("ERROR: No access to MailStore, please check your entered username and verify your credentials with the MailStore API Tester: http://de.help.mailstore.com/Administration_API_-_Using_the_API");
                        result.addValue("credUserErr", credVal);
                        result.State = ResultState.ERROR;
                        break;

                    default:
                        log4.Debug("Unknown MailStore exception: " + msEx.Message);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any other exception adds noIntJobInfo and sets ERROR without setting the flag.
                log4.Error("MailStor internal job info not available", ex);
                oldMessage.AppendLine("--ERROR: No internal job information available");
                result.State = ResultState.ERROR;
                result.addValue("noIntJobInfo", new ResultValue(Data_Log.ERROR));
            }
            return result;
        }

        /// <summary>
        /// Adds the store section. Each store is judged on its upgrade need and requested state,
        /// and for the standard server also on whether any item needs a rebuild. The result is one
        /// overall value listing every store.
        /// </summary>
        private Result checkStoreStatus(bool isSPE, Result result)
        {
            try
            {
                oldMessage.AppendLine();
                oldMessage.AppendLine("Store Summary");
                oldMessage.AppendLine("------------------------------------");
                // If the store list cannot be fetched, the catch at the end reports noStorInfo and
                // sets ERROR.
                List<StoreInfo> stores = mailstoreHelper.getMailStoreStores();
                Dictionary<int, long> itemSize = new Dictionary<int, long>();
                List<ResultValue> storeList = new List<ResultValue>();
                int succStoreCnt = 0;

                foreach (StoreInfo store in stores)
                {
                    ResultValue storeVal = new ResultValue(Data_Log.INFO);
                    bool stateIssue = false;
                    oldMessage.AppendLine("Name: " + store.name);
                    storeVal.addValue("name", store.name);
                    // A store that needs an upgrade is an error for both server variants.
                    if (store.needsUpgrade)
                    {
                        result.State = ResultState.ERROR;
                        oldMessage.AppendLine("ERROR: Needs to be upgraded!");
                        stateIssue = true;
                        storeVal.addValue("needsUpgr", "true");
                        storeVal.addValue("upgrState", Data_Log.ERROR);
                    }
                    else
                    {
                        oldMessage.AppendLine("OK: No upgrade needed!");
                        storeVal.addValue("upgrState", Data_Log.OK);
                    }
                    // Only "current", "normal" and "writeProtected" are accepted. Any other
                    // requested state, including an empty one, is an error.
                    if (store.requestedState != "current" && store.requestedState != "normal" && store.requestedState != "writeProtected")
                    {
                        result.State = ResultState.ERROR;
                        oldMessage.AppendLine("ERROR:Request state is bad ( " + store.requestedState + " )");
                        stateIssue = true;
                        storeVal.addValue("reqState", Data_Log.ERROR);
                    }
                    else
                    {
                        oldMessage.AppendLine("OK:Request state is good ( " + store.requestedState + " )");
                        storeVal.addValue("reqState", Data_Log.OK);
                    }
                    storeVal.addValue("reqStateStr", store.requestedState);

                    if (itemSize.ContainsKey(store.id))
                    {
                        log4.Error("storeId: " + store.id.ToString());
                        itemSize.Add(store.id, store.statistics.size);
                    }

                    //Check items in non-SPE: 
                    if (!isSPE)
                    {
                        // A failure fetching one store's items is handled per store, so the
                        // remaining stores are still checked.
                        try
                        {
                            List<StoreItem> items = mailstoreHelper.getMailStoreStoreItems(store.id.ToString());
                            StoreItem largestItem = null;
                            bool anyBadItem = false;
                            foreach (StoreItem item in items)
                            {
                                // Either rebuild flag marks the item bad. Each bad item adds an
                                // itemsBad JObject holding its folder name.
                                if (item.rebuildRecommended || item.rebuildRequired)
                                {
                                    anyBadItem = true;
                                    oldMessage.AppendLine("ERROR:Item " + item.folder + " needs to be rebuilded!");
                                    JObject badItem = new JObject();
                                    badItem.Add("folder", item.folder);
                                    storeVal.addValue("itemsBad", badItem);
                                }
                                if (largestItem == null)
                                {
                                    largestItem = item;
                                }
                                else
                                {
                                    if (item.statistics.size > largestItem.statistics.size)
                                    {
                                        largestItem = item;
                                    }
                                }
                            }
                            if (anyBadItem)
                            {
                                stateIssue = true;
                                result.State = ResultState.ERROR;
                                storeVal.addValue("itemState", Data_Log.ERROR);
                            }
                            else
                            {
                                oldMessage.AppendLine("OK: No items needs to be rebuilded");
                                storeVal.addValue("itemsOK", "true");
                                storeVal.addValue("itemState", Data_Log.OK);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed item fetch sets ERROR and adds noStorItemInfo but does not
                            // set stateIssue, so the store still counts toward succCnt.
                            log4.Error("MailStore store items failed", ex);
                            oldMessage.AppendLine("No store item information available");
                            result.State = ResultState.ERROR;
                            result.addValue("noStorItemInfo", new ResultValue(Data_Log.ERROR));
                        }
                    }
                    if (!stateIssue)
                    {
                        succStoreCnt++;
                    }
                    storeList.Add(storeVal);
                }
                ResultValue storOVVal = null;

                // Example: with 3 stores, one of which needs an upgrade, succCnt is 2, which
                // differs from 3, so the result is ERROR. An empty store list gives 0 against 0,
                // which is OK.
                if (succStoreCnt != storeList.Count)
                {
                    result.State = ResultState.ERROR;
                    storOVVal = new ResultValue(Data_Log.ERROR);
                }
                else
                {
                    storOVVal = new ResultValue(Data_Log.OK);
                }
                storOVVal.addValue("succCnt", succStoreCnt);
                storeList.ForEach(item =>
                {
                    storOVVal.addValue("items", item);
                });

                result.addValue("storInfo", storOVVal);
            }
            catch (Exception ex)
            {
                log4.Error("MailSToreHealth, store info", ex);
                oldMessage.AppendLine("--ERROR: No store information available");
                result.State = ResultState.ERROR;
                result.addValue("noStorInfo", new ResultValue(Data_Log.ERROR));
            }
            return result;
        }

        /// <summary>
        /// Probes a loopback TCP port. It returns true only when the connection is refused and
        /// false when it is accepted. A timeout or any other socket error is rethrown as a plain
        /// Exception carrying only a message, and the caller's catch handles it.
        /// </summary>
        private bool isPortOpen(int port)
        {
            bool retVal = false;
            TcpClient tcpClient = null;
            try
            {
                // Only the local machine is probed, because the services being checked run on this
                // host.
                IPAddress ip = IPAddress.Parse("127.0.0.1");
                tcpClient = new TcpClient();
                tcpClient.Connect(ip, port);
                retVal = false; //Are listening on that port
            }
            catch (SocketException ex)
            {
                log4.Debug("MailStoreHealth portError", ex);
                if (ex.ErrorCode == WSAECONNREFUSED)
                    retVal = true; //Connection refused.
                else if (ex.ErrorCode == WSAETIMEDOUT)
                    throw new Exception("Unable to scan port, timeout..");
                else
                    throw new Exception(ex.Message);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                try
                {
                    // The client is always closed. The inner catch absorbs any error while
                    // closing, including a null client when construction failed.
                    tcpClient.Close();
                    tcpClient = null;
                }
                catch (Exception) { }
            }
            return retVal;
        }

        /// <summary>
        /// Returns recent warning and error events as EventData entries. Newer systems are read
        /// through Wevtutil's XML output and older systems through a WMI event query.
        /// </summary>
        private List<EventData> readEventHealthV2(int timeToCheckEvents)
        {
            List<EventData> retVal = new List<EventData>();
            QuaneVex.Agent.Common.OSInformation.OSInformation os_info = new QuaneVex.Agent.Common.OSInformation.OSInformation();
            string os_version = os_info.getOSVersionString(false);

            // isOldOS selects the reading method. The OS version string fetched above does not
            // affect this choice.
            if (!os_info.isOldOS())
            {
                // Event XML uses this default namespace, so every MoveToChild below must pass it
                // or the child is not found.
                string namesp = "http://schemas.microsoft.com/win/2004/08/events/event";
                // /e:Log wraps all events in one Log root element so the output parses as a single
                // XML document. /f:RenderedXml adds RenderingInfo with the message text, which is
                // rendered for the de-DE locale. The query keeps only the two provider names and
                // levels 1 to 3.
                ProcessStartInfo procStart = new ProcessStartInfo("Wevtutil", "qe Application /f:RenderedXml  /l:de-DE /e:Log /q:\"*[System[Provider[@Name='MailStore Server Auditing' or @Name='MailStoreServer'] and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= 86400000]]]\"");
                procStart.CreateNoWindow = true;
                procStart.UseShellExecute = false;
                procStart.RedirectStandardOutput = true;
                Process proc = new Process() { StartInfo = procStart };
                proc.Start();
                // The wait is at most two seconds, after which the output is read whether or not
                // the process has exited. ReadToEnd itself blocks until the output stream closes.
                proc.WaitForExit(2000);
                string result = proc.StandardOutput.ReadToEnd();
                XmlDocument doc = new XmlDocument();
                // Empty or malformed output makes LoadXml throw. The exception leaves this method
                // and reaches the caller's event catch, which only logs it.
                doc.LoadXml(result);

                XPathNavigator nav = doc.CreateNavigator();
                XPathNodeIterator It = nav.Select("/Log");
                while (It.MoveNext())
                {
                    XPathNavigator itt = It.Current;

                    // With no events, the Log element has no children and the loop stops with an
                    // empty list.
                    if (!itt.MoveToFirstChild())
                    {
                        break;
                    }
                    do
                    {
                        itt.MoveToChild("System", namesp); //we need the namespace within the query, to query for the System node in Event
                        itt.MoveToChild("TimeCreated", namesp);
                        // The first attribute of TimeCreated is read as the event time, as a
                        // DateTime.
                        itt.MoveToFirstAttribute();
                        DateTime D = itt.ValueAsDateTime;
                        // The navigator was moved into System, TimeCreated and its attribute, so
                        // it climbs back by name to Event before descending into RenderingInfo.
                        while (itt.Name != "Event")
                        {
                            itt.MoveToParent();
                        }
                        itt.MoveToChild("RenderingInfo", namesp);
                        itt.MoveToChild("Message", namesp);
                        string message = itt.Value;
                        // This climbs back up to RenderingInfo, so the Level read next is
                        // RenderingInfo's Level child, the rendered level text, rather than
                        // System/Level.
                        while (itt.Name != "RenderingInfo")
                        {
                            itt.MoveToParent();
                        }


                        itt.MoveToChild("Level", namesp);
                        string levelX = itt.Value;

                        int timeToCheckEventsN = timeToCheckEvents * -1;

                        // The query's own time bound is applied first, and this keeps only events
                        // newer than the requested window. For example, timeToCheckEvents 12 keeps
                        // events after now minus 12 hours.
                        if (D > DateTime.Now.AddHours(timeToCheckEventsN))
                        {
                            EventData ev = new EventData();
                            ev.Occured = D.ToString();
                            ev.Text = message;
                            ev.Severity = levelX;
                            retVal.Add(ev);
                        }

                    } while (nav.MoveToNext());
                }
            }
            else
            {
                // The WMI fallback is used on older systems and queries the cimv2 namespace
                // through the shared WMI helper.
                QuaneVex.Agent.Common.WMI.WMI wmi = new QuaneVex.Agent.Common.WMI.WMI(@"cimv2");
                try
                {
                    int timeToCheckEventsN = timeToCheckEvents * -1;
                    // WMI compares TimeGenerated as a DMTF datetime string, so the window start is
                    // converted to that format before being placed in the query.
                    string fileTime = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddHours(timeToCheckEventsN));
                    // This query selects System-log entries with EventCode 11 from the "disk" or
                    // "Disk" source, not the archive server's own providers used in the Wevtutil
                    // branch.
                    ManagementObjectCollection events = wmi.query(string.Format("SELECT * FROM Win32_NTLogEvent WHERE (SourceName = 'disk'  or SourceName = 'Disk') and TimeGenerated > '{0}' and EventCode = 11 and Logfile = 'System')", fileTime));
                    foreach (ManagementBaseObject obj in events)
                    {
                        EventData ev = new EventData();
                        // The first 12 characters of the DMTF value are parsed as yyyyMMddHHmm,
                        // which drops seconds. If parsing fails, parsedDate stays
                        // DateTime.MinValue, and that value is reported as the time.
                        DateTime.TryParseExact(obj["TimeGenerated"].ToString().Substring(0, 12), "yyyyMMddHHmm", null, DateTimeStyles.None, out DateTime parsedDate);
                        ev.Text = Convert.ToString(obj["Message"]);
                        ev.Occured = parsedDate.ToString();
                        // EventType 1, 2 and 3 map to Error, Warning and Information; any other
                        // number stays "Unknown".
                        int eventType = int.Parse(obj["EventType"].ToString());
                        string evStx = "Unknown";

                        switch (eventType)
                        {
                            case 1:
                                evStx = "Error";
                                break;

                            case 2:
                                evStx = "Warning";
                                break;

                            case 3:
                                evStx = "Information";
                                break;

                            default:
                                break;
                        }
                        // Only entries of type 2 or 3 are added, so type 1 entries and unknown
                        // types are left out of the list.
                        if (eventType == 2 || eventType == 3)
                        {
                            ev.Severity = evStx;
                            retVal.Add(ev);
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
            // Exceptions in the WMI branch are swallowed, so the list may be partial or empty. An
            // empty list makes the caller report that no bad events occurred.
            return retVal;
        }
    }
}
