/*
 * Runs patch management for one container. Initialize first handles any pending shutdown request
 * file, then sets up a shared configuration singleton, a queue of Solrovio commands, a
 * notification queue and a one-shot auto-scan timer. Update stores fresh server settings and hands
 * UpdateState to the thread pool. UpdateState calls the IAS update endpoint, turns each new job
 * into a Scan, Install or Restart command on the queue, and records per-group update counts.
 * Commands, the auto-scan callback and failed updates all report through onNotify, and callers
 * drain those notifications with PopNotification or PopAllNotifications.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Threading;
using RestSharp;

using log4net;
using System.Xml.Serialization;

using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.Extension.Handler.Solrovio;
using QuaneVex.Extension.Intern.Solrovio;
using QuaneVex.Extension.Intern.Avira;
using QuaneVex.Extension.Intern.Seias;
using QuaneVex.Extension.Notifications;

namespace QuaneVex.Extension.Intern {
    /// <summary>
    /// State here is touched by the caller's thread, by thread-pool work items queued by Update and
    /// by the auto-scan timer callback, which is why initialized is volatile and notifications go
    /// through a synchronized queue.
    /// </summary>
    internal class PatchManagement : IPatchManagement, IDisposable {

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used only to print scheduled scan times in debug logs, with a comma before the
        /// milliseconds.
        /// </summary>
        private const string DATETIME_FORMAT_MILLIS = "dd.MM.yyyy H:mm:ss,fff";

        /// <summary>
        /// Created in Initialize as Queue.Synchronized and filled only by onNotify. Operations that
        /// combine several steps, such as copy then clear, still lock SyncRoot.
        /// </summary>
        private Queue patchManagementNotifications;             // patch management notification queue

        /// <summary>
        /// signalUpdateState replaces the whole array and never edits it in place, so
        /// GetAvailableUpdateCount hands out a consistent set. It starts as emptyUpdateCounts.
        /// </summary>
        private KeyValuePair<string, int>[] updateCounts;       // patch management available updates

        /// <summary>
        /// One zero-length array that is reused whenever no counts are known, so an empty server
        /// response needs no new allocation.
        /// </summary>
        private KeyValuePair<string, int>[] emptyUpdateCounts;

        /// <summary>
        /// Refers to the PatchManagementConfig singleton, so writes made here and writes made
        /// through PatchManagementConfig.Instance in Update land on the same object.
        /// </summary>
        private PatchManagementConfig config;                   // configuration

        /// <summary>
        /// Started in Initialize and stopped in Dispose. isAlreadyKnownJob reads its queued
        /// commands to skip job ids it already holds.
        /// </summary>
        private CommandQueue<SolrovioCommand> patchManagementQueue;

        /// <summary>
        /// One-shot timer with period -1. It is created only when AutoScanOffset is positive, and
        /// autoScan re-arms it with Change after each run.
        /// </summary>
        private Timer autoScanTimer;                            // to trigger regularly scheduled AutoScans

        private volatile bool initialized = false;

        /// <summary>
        /// DateTime.MinValue means the boot time has not been read yet; SystemStartTimeUTC fills it
        /// in on first access.
        /// </summary>
        private DateTime systemStartTimeUTC = DateTime.MinValue;

        /// <summary>
        /// Passed to the timer as its state object. autoScan compares nextScheduledScan with the
        /// current time to detect an early firing.
        /// </summary>
        private AutoScanState AutoScanState { get; set; }

        /// <summary>
        /// Indicates when the Patch Management has been initialized.
        /// </summary>
        public bool Initialized {
            get {
                return initialized;
            }
            set {
                initialized = value;
            }
        }

        /// <summary>
        /// Number of notifications in the queue.
        /// </summary>
        public int NotificationCount {
            // Needs Initialize to have run, because the queue is created there.
            get { return patchManagementNotifications.Count; }
        }

        private DateTime SystemStartTimeUTC
        {
            get
            {
                // Queries WMI once for LastBootUpTime of the primary operating system and converts
                // it from DMTF format to local time, then to UTC. If the query throws, the current
                // UTC time is cached instead, so auto-scan scheduling then counts from first
                // access. If the query returns no rows, the field stays MinValue and is queried
                // again on the next read.
                if (systemStartTimeUTC.Equals(DateTime.MinValue)) {
                    try {
                        var localMachine = new ManagementObjectSearcher(new SelectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary = 'true'"));
                        foreach (ManagementObject mo in localMachine.Get()) {
                            systemStartTimeUTC = ManagementDateTimeConverter.ToDateTime(mo.Properties["LastBootUpTime"].Value.ToString());
                            systemStartTimeUTC = systemStartTimeUTC.ToUniversalTime();
                        }
                    }
                    catch (Exception ex) {
                        logger.Warn("Reading systemStartTime failed: " + ex.Message);
                        systemStartTimeUTC = DateTime.UtcNow;
                    }
                }
                return systemStartTimeUTC;
            }
        }

        public ProxyConfig Proxy {
            // Reads and writes pass straight through to the configuration, which exists only after
            // Initialize.
            get { return config.Proxy; }
            set { config.Proxy = value; }
        }

        /// <summary>
        /// Dispose and teardown queue, timers and settings.
        /// </summary>
        public void Dispose() {
            // Does nothing unless initialization finished. Clearing the singleton config affects
            // every holder of PatchManagementConfig.Instance. A timer callback already past its
            // Initialized check can still reach autoScanTimer.Change after the timer is disposed,
            // and autoScan catches ObjectDisposedException for that case.
            if (Initialized) {
                logger.Debug("patchmanagement disposed");

                config.Clear();
                patchManagementNotifications.Clear();
                patchManagementQueue.Stop();

                Initialized = false;

                if (autoScanTimer != null) {
                    autoScanTimer.Dispose();
                }
            }
        }

        /// <summary>
        /// Pass all available updates count for each object group.
        /// </summary>
        /// <returns>A KeyValuePair array with object group and update count.</returns>
        public KeyValuePair<string, int>[] GetAvailableUpdateCount() {
            // Returns the current array reference. After Initialize it is an empty array until
            // update data arrives.
            return updateCounts;
        }


        /// <summary>
        /// Init Patch Management request manager, update manager and event queue ressources. 
        /// </summary>
        /// <param name="containerId">The containerId.</param>
        /// <param name="iasUrl">The IAS URL.</param>
        /// <param name="accessToken"></param>
        /// <param name="contextPath"></param>
        /// <param name="wsusCabUrl"></param>
        /// <param name="containerLink">The Supporter Assistent Container Link.</param>
        /// <param name="wsusCabCacheTimeSpan"></param>
        /// <param name="welratoScanPrepCacheTimeSpan"></param>
        /// <param name="welratoTimeoutPatchInstall"></param>
        /// <param name="welratoTimeoutMswInstall"></param>
        /// <param name="welratoDryRun"></param>
        /// <param name="welratoAutoScan"></param>
        /// <param name="autoScanOffset"></param>
        /// <param name="autoScanInterval"></param>
        /// <param name="wsusCabDownloadTimeout"></param>
        public void Initialize(string containerId, string iasUrl, string accessToken,
            string contextPath, string wsusCabUrl, IContainerLink containerLink,
            TimeSpan wsusCabCacheTimeSpan, TimeSpan welratoScanPrepCacheTimeSpan,
            TimeSpan welratoTimeoutPatchInstall, TimeSpan welratoTimeoutMswInstall,
            bool welratoDryRun, bool welratoAutoScan, TimeSpan autoScanOffset,
            TimeSpan autoScanInterval, TimeSpan wsusCabDownloadTimeout) {
            // Forwards to the full overload with no file depot URL and a file depot retention of
            // 14 days.
            Initialize(containerId, iasUrl, accessToken,
            contextPath, wsusCabUrl, containerLink,
            wsusCabCacheTimeSpan, welratoScanPrepCacheTimeSpan,
            welratoTimeoutPatchInstall, welratoTimeoutMswInstall,
            welratoDryRun, welratoAutoScan, autoScanOffset,
            autoScanInterval, wsusCabDownloadTimeout, null, TimeSpan.FromDays(14));
        }

        public void Initialize(string containerId, string iasUrl, string accessToken, 
            string contextPath, string wsusCabUrl, IContainerLink containerLink, 
            TimeSpan wsusCabCacheTimeSpan, TimeSpan welratoScanPrepCacheTimeSpan, 
            TimeSpan welratoTimeoutPatchInstall, TimeSpan welratoTimeoutMswInstall, 
            bool welratoDryRun, bool welratoAutoScan, TimeSpan autoScanOffset, 
            TimeSpan autoScanInterval, TimeSpan wsusCabDownloadTimeout, string welratoFileDepotUrl, TimeSpan welratoFileDepotRetentionTime) {

            logger.Debug("called by: " + Thread.CurrentThread.Name + " id: " + Thread.CurrentThread.ManagedThreadId);

            try {
                // Calls after a successful initialization are ignored. Initialized is set only as
                // the last step, and any exception is logged and swallowed. A failed attempt
                // therefore leaves Initialized false, and a later call runs the whole sequence
                // again.
                if (Initialized == false) {
                    logger.Info(string.Format("Beginning Third Party Connector initialization v{0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));

                    logger.Info(string.Format("Container ID: {0}", containerId));
                    logger.Info(string.Format("IAS URI: {0} {1}", iasUrl, contextPath));
                    logger.Info(string.Format("Wsus {0} {1} {2} scanprep {3}", wsusCabUrl, wsusCabCacheTimeSpan, wsusCabDownloadTimeout, welratoScanPrepCacheTimeSpan));
                    logger.Info(string.Format("welrato autoScanOffset/Interval: {0}/{1}", autoScanOffset, autoScanInterval));
                    logger.Info(string.Format("welrato Timeouts patch/msw: {0}/{1}", welratoTimeoutPatchInstall, welratoTimeoutMswInstall));
                    logger.Info(string.Format("welrato DryRun: {0}", welratoDryRun));
                    logger.Info(string.Format("welrato AutoScan: {0}", welratoAutoScan));
                    logger.Info(string.Format("fileDepot: {0} / {1}", welratoFileDepotUrl, welratoFileDepotRetentionTime));

                    // cleanup moves a shutdown flag file from the program directory into the patch
                    // management data path, and checkForShutdownRequest then acts on it. Both run
                    // before the command queue exists, so a pending shutdown is triggered before
                    // any job is loaded.
                    cleanup();

                    checkForShutdownRequest();

                    // The queue must be started before initCheckJob enqueues into it.
                    patchManagementQueue = new CommandQueue<SolrovioCommand>("Solrovio");
                    patchManagementQueue.Start();

                    emptyUpdateCounts = new KeyValuePair<string, int>[0];
                    updateCounts = emptyUpdateCounts;

                    // The queue is recreated on each successful initialization, so notifications
                    // left from before a Dispose are not carried over.
                    patchManagementNotifications = Queue.Synchronized(new Queue());

                    this.AutoScanState = new AutoScanState();

                    // Settings are copied into the shared singleton. Commands reach them through
                    // Job.Config, which is set to this same object.
                    config = PatchManagementConfig.Instance;

                    config.ContainerId = containerId;
                    config.Token = accessToken;
                    config.IASUrl = iasUrl;
                    config.ContextPath = contextPath;
                    config.WsusCabUrl = wsusCabUrl;
                    config.ContainerLink = containerLink;
                    config.WsusCabCacheTimeSpan = wsusCabCacheTimeSpan;

                    config.WelratoScanPrepCacheTimeSpan = welratoScanPrepCacheTimeSpan;
                    config.WelratoTimeoutPatchInstall = welratoTimeoutPatchInstall;
                    config.WelratoTimeoutMswInstall = welratoTimeoutMswInstall;
                    config.WelratoDryRun = welratoDryRun;
                    config.WelratoAutoScan = welratoAutoScan;
                    config.AutoScanOffset = autoScanOffset;
                    config.AutoScanInterval = autoScanInterval;
                    config.WsusCabDownloadTimeout = wsusCabDownloadTimeout;
                    config.FileDeportUrl = welratoFileDepotUrl;
                    config.FileDepotRetentionTime = welratoFileDepotRetentionTime;
                    

                    updateCounts = emptyUpdateCounts;

                    // Enqueues the Check job, with ExecutionTime MinValue, before any server job
                    // that a later Update can add.
                    initCheckJob();

                    // The timer reads config.AutoScanOffset and AutoScanState, so it is created
                    // only after both are set.
                    initAutoScanTimer();

                    Initialized = true;
                    logger.Info("Initialization completed");
                }
            }
            catch (Exception e) {
                logger.Error("Error during initialization.", e);
            }
        }

        private void cleanup()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string shutdownRequestedFlagFilePath = Path.Combine(baseDir, "ShutdownRequested");

            // If a flag file already exists at the destination, File.Move throws. The error is
            // logged and the source file stays where it is.
            if (File.Exists(shutdownRequestedFlagFilePath))
            {
                EnsurePatchManagementDirectoryExists();
                try
                {
                    File.Move(shutdownRequestedFlagFilePath, PatchManagementConfig.Instance.ShutDownRequestFilePath);
                }
                catch (Exception e)
                {
                    logger.Error("Error moving shutdown request file.", e);
                }
            }
        }

        public static void EnsurePatchManagementDirectoryExists()
        {
            // The data directory is taken from the directory part of the shutdown flag path, so
            // the flag can be moved there.
            string patchManagementDataPath = Path.GetDirectoryName(PatchManagementConfig.Instance.ShutDownRequestFilePath);
            if (!Directory.Exists(patchManagementDataPath))
            {
                logger.Info("Creating missing patch management data directory.");
                Directory.CreateDirectory(patchManagementDataPath);
            }

        }

        /// <summary>
        /// Copying and clearing under the SyncRoot lock stops a concurrent onNotify from adding an
        /// item between ToArray and Clear that would then be lost. Entries that are not
        /// Notification objects are dropped.
        /// </summary>
        public List<QuaneVex.Extension.Notifications.Notification> PopAllNotifications() {
            lock (patchManagementNotifications.SyncRoot) {
                List<QuaneVex.Extension.Notifications.Notification> result = new List<QuaneVex.Extension.Notifications.Notification>();
                foreach (Object o in patchManagementNotifications.ToArray()) {
                    QuaneVex.Extension.Notifications.Notification notification = o as QuaneVex.Extension.Notifications.Notification;
                    if (notification != null) {
                        result.Add(notification);
                    }
                }
                patchManagementNotifications.Clear();
                return result;
            }
        }

        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        public QuaneVex.Extension.Notifications.Notification PopNotification() {
            if (patchManagementNotifications.Count > 0) {
                lock (patchManagementNotifications.SyncRoot) {
                    return (QuaneVex.Extension.Notifications.Notification)patchManagementNotifications.Dequeue();
                }
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Called to schedule regular update manager
        /// update cycle.
        /// </summary>
        public void Update(string iasUrl, string accessToken, string contextPath, string wsusCabUrl) {
            // Before Initialize completes, this call only logs a warning, and the server settings
            // passed in are not stored.
            if (Initialized == false) {
                logger.Warn("Update call suppressed, patch management is not initialized");
                return;
            }

            // The new URL, token, context path and CAB URL are written to the singleton before the
            // work item is queued, so UpdateState uses them.
            PatchManagementConfig cfg = PatchManagementConfig.Instance;
            cfg.IASUrl = iasUrl;
            cfg.Token = accessToken;
            cfg.ContextPath = contextPath;
            cfg.WsusCabUrl = wsusCabUrl;

            logger.Debug("queue update() call");
            // Returns at once. The server call and job processing run on a thread-pool thread, and
            // their failures surface only as notifications.
            ThreadPool.QueueUserWorkItem(UpdateState);
        }

        /*
         * initialize the auto scan timer
         */ 
        private void initAutoScanTimer() {

            // A zero or negative offset disables auto-scan completely: no timer is created, so
            // autoScan never runs even if AutoScanInterval is positive.
            if (config.AutoScanOffset.TotalMilliseconds > 0) {

                // Example: boot at 08:00 UTC with an offset of 10 minutes. At 08:04 the delay is 6
                // minutes and the timer fires at 08:10. At 11:00 the planned time has passed, so
                // the timer fires 10 minutes after now, at 11:10, while nextScheduledScan still
                // holds 08:10.
                DateTime plannedInitialAutoScanStart = this.SystemStartTimeUTC.Add(config.AutoScanOffset);
                TimeSpan timeToNextScan = plannedInitialAutoScanStart.Subtract(DateTime.UtcNow);
                AutoScanState.nextScheduledScan = plannedInitialAutoScanStart;

                logger.Debug(string.Format("init autoscan timer, planned timespan to scan based on boottime {0} with offset {1} is {2} (at {3})", this.SystemStartTimeUTC, config.AutoScanOffset, timeToNextScan, plannedInitialAutoScanStart.ToString(DATETIME_FORMAT_MILLIS)));
                
                if (timeToNextScan > TimeSpan.Zero) { // plannedInitialAutoScanStart time is in near future
                    logger.Debug(string.Format("start autoscan timer for planned initial time in {0}", timeToNextScan));
                    // A period of -1 makes the timer fire once; further firings come only from
                    // Change in autoScan.
                    this.autoScanTimer = new Timer(new TimerCallback(autoScan), AutoScanState, (long)timeToNextScan.TotalMilliseconds, -1);
                } else { // scheduled initial time missed, start cycle based on offset and wait interval
                    logger.Debug(string.Format("missed initial autoscan time, start timer with offset {0}", config.AutoScanOffset));
                    this.autoScanTimer = new Timer(new TimerCallback(autoScan), AutoScanState, (long)config.AutoScanOffset.TotalMilliseconds, -1);
                }

            } else {
                logger.Debug("autoscan deactivated");
            }
        }

        /*
         * calculates the offset to the next scheduled auto scan execution
         * NOTE: just call if autoscan timer is initialized and no current run
         */ 
        private TimeSpan calculateTimeToNextAutoScan() {

            // Slots fall at boot time plus offset plus whole intervals. Example: boot at 08:00,
            // offset 10 minutes, interval 60 minutes, now 09:35. The first slot is 08:10 and the
            // difference is 85 minutes; 85 mod 60 leaves 25, so the result is 60 - 25 = 35
            // minutes, pointing at the 10:10 slot.
            DateTime nextScheduledScan = this.SystemStartTimeUTC.Add(config.AutoScanOffset);

            logger.Debug(string.Format("systemStartTimeUTC {0} plannedInitialAutoScanStart {1}", SystemStartTimeUTC, nextScheduledScan));

            TimeSpan timeDiffToFirstStart = DateTime.UtcNow.Subtract(nextScheduledScan);

            // Before the first slot, the remaining time to it is returned as a positive span.
            if (timeDiffToFirstStart.TotalMilliseconds <= 0) {
                logger.Debug(string.Format("time diff to next autoscan is in future {0}", timeDiffToFirstStart));
                return timeDiffToFirstStart.Negate();
            }

            // The modulo divides by AutoScanInterval, so the interval must be positive; autoScan
            // calls this only in that case. When now falls exactly on a slot, the remainder is 0
            // and a full interval is returned.
            long elapsedIntervalToFirstRun = (long)timeDiffToFirstStart.TotalMilliseconds % (long)config.AutoScanInterval.TotalMilliseconds;

            TimeSpan offsetToNextScheduledScan = TimeSpan.FromMilliseconds(config.AutoScanInterval.TotalMilliseconds - elapsedIntervalToFirstRun);

            logger.Debug(string.Format("time to next autoscan {0}, still elapsed interval millis {1} from timediff {2}", offsetToNextScheduledScan, elapsedIntervalToFirstRun, timeDiffToFirstStart));

            return offsetToNextScheduledScan;
        }

        /*
         * callback for autoscan timer, the autoscan timer is a one shot timer, 
         * after every execution the timer is adjusted based on the interval and
         * the missed executions if a large part of interval time has elapsed
         * 
         * NOTE: stateInfo must be an AutoScanState
         */
        private void autoScan(object stateInfo) {

            // When not initialized, this returns without scanning and without re-arming the timer,
            // which ends the chain of one-shot firings.
            if (Initialized == false) {
                logger.Error("autoscan timer for not initialized instance");
                return;
            }

            // An early firing is only logged; the scan attempt goes ahead anyway.
            TimeSpan diffToScheduledStartTime = DateTime.UtcNow.Subtract((stateInfo as AutoScanState).nextScheduledScan);

            if (diffToScheduledStartTime < TimeSpan.Zero) {
                logger.Debug(string.Format("autoscan triggered too early {0} {1}", diffToScheduledStartTime, (stateInfo as AutoScanState).nextScheduledScan.ToString(DATETIME_FORMAT_MILLIS)));
            }                    

            Job newAutoScanJob = new Job();
            newAutoScanJob.JobId = Guid.NewGuid().ToString();

            try {

                // The server decides whether this scan may run. A freshly generated GUID
                // identifies the request.
                IRestResponse response = ApiClient.ValidateJob(config, newAutoScanJob, "autoscan");
                
                if (response != null) {

                    logger.Debug(string.Format("new autoScan jId:{0} validation response {1} {2}", newAutoScanJob.JobId, response.StatusCode, response.ErrorMessage));
                
                    bool allowed = false;
                    // Only 200 and 404 let the scan go ahead; 406, 409, 500 and every other status
                    // skip it. A null response also skips it. In all these cases, and after an
                    // exception, the timer is still re-armed below.
                    switch (response.StatusCode) {
                        case HttpStatusCode.OK: /* 200 allowed */
                        case HttpStatusCode.NotFound: /* 404 SKIP */
                            allowed = true; break;
                        case HttpStatusCode.NotAcceptable: /* 406 autoscan disabled */
                        case HttpStatusCode.Conflict: /* 409 maintenance job exists */
                        case HttpStatusCode.InternalServerError: /* 500 internal failure */
                            allowed = false; break;
                        default:
                            allowed = false; break;
                    }

                    if (allowed == true) { // newAutoScanJob allowed

                        newAutoScanJob.State = JobState.Queued;
                        newAutoScanJob.Config = config;
                        newAutoScanJob.ClientId = config.ContainerId;
                        newAutoScanJob.Command = "Scan"; // the UPDATE system just supports "Scan"
                        newAutoScanJob.ExecutionTime = DateTime.UtcNow; // ASAP
                        newAutoScanJob.LastUpdated = DateTime.UtcNow; // for local job tracking
                        newAutoScanJob.ThirdPartyJobId = "";
                        newAutoScanJob.PostAction = PostAction.NOTHING;  // no update is triggered
                    
                        SolrovioCommand command = new Intern.Solrovio.Scan(newAutoScanJob);
                        // Subscribing onNotify routes the command's progress into the notification
                        // queue read by the Pop methods.
                        command.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(onNotify);

                        logger.Debug(string.Format("Enqueue auto{0} job {1} timed for {2}", newAutoScanJob.Command, newAutoScanJob.JobId, newAutoScanJob.ExecutionTime));
                        patchManagementQueue.Enqueue(command);

                    } else { // newAutoScanJob not allowed
                        logger.Debug(string.Format("autoscan {0} not allowed: {1}", newAutoScanJob.JobId, response.StatusCode));
                    }
                
                } else {
                    logger.Debug(string.Format("new autoScan jId:{0} validation response was null", newAutoScanJob.JobId));
                }

            } catch (Exception ex) {
                logger.Error(string.Format("exception on in autoscan timer jId{0}", newAutoScanJob.JobId), ex);
            }

            
            // Re-arming needs a positive interval and an existing timer. Otherwise this firing is
            // the last one.
            if (config.AutoScanInterval.TotalMilliseconds > 0 && autoScanTimer != null) {

                TimeSpan timeDiffToNextScheduledScan = calculateTimeToNextAutoScan();
                // One extra minute is added, so the firing lands after the slot boundary. In the
                // earlier example, 35 minutes becomes 36 and the timer fires at 10:11.
                timeDiffToNextScheduledScan = TimeSpan.FromMinutes(timeDiffToNextScheduledScan.TotalMinutes + 1);

                // This time is stored so the next firing can compare against it.
                DateTime nextScheduledScan = DateTime.UtcNow.Add(timeDiffToNextScheduledScan);

                this.AutoScanState.nextScheduledScan = nextScheduledScan;

                logger.Debug(string.Format("change autoscan timer {0} (at {1})", timeDiffToNextScheduledScan, nextScheduledScan.ToString(DATETIME_FORMAT_MILLIS)));

                try {
                    autoScanTimer.Change((long)timeDiffToNextScheduledScan.TotalMilliseconds, -1);
                } catch (ObjectDisposedException) {
                    logger.Debug("autoscan timer already disposed, no further autoscan scheduled");
                }
            } else {
                logger.Debug(string.Format("suppress autoscan interval: {0}", config.AutoScanOffset));
            }
        }

        /*
         * Runs the IAS synCheck
         */ 
        private void UpdateState(object stateInfo) {
            try {
                logger.Debug(string.Format("IAS update({0})", this.SystemStartTimeUTC));
                
                // The request sends the boot time along with the container configuration.
                IRestResponse<Update> response = ApiClient.UpdateJobs(config, this.SystemStartTimeUTC);

                // Only 200 counts as success. Jobs and update counts are handled independently, so
                // a null job list does not block the counts.
                if (response.StatusCode == HttpStatusCode.OK) {
                    logger.Debug("update success");
                    if (response.Data != null) {
                        if (response.Data.Jobs != null) {
                            processJobs(response.Data.Jobs);
                        } else {
                            logger.Warn("Received Jobs null");
                        }

                        if (response.Data.AvailableUpdates != null) {
                            signalUpdateState(response.Data.AvailableUpdates);
                        } else {
                            logger.Warn("Received available updates null");
                        }
                    } else {
                        logger.Warn("Response data null");
                    }
                } else {
                    // Any other status becomes an IasUpdateError notification rather than an
                    // exception. The notification carries the status, description, server URL,
                    // context path and proxy.
                    string errortxt = "IAS update failed with HTTPStatusCode " + response.StatusCode.ToString() + " (" +
                                      response.StatusDescription + "):  " + response.ErrorMessage;
                    errortxt = errortxt + " IASUrl: " + config.IASUrl + "; ContextPath: " + config.ContextPath +
                               "/rest/seext/patch/2.0/container/update;";
                    errortxt = errortxt + " Proxy: " + config.Proxy;
                    ErrorNotification evt =
                        new ErrorNotification(ErrorType.IasUpdateError, errortxt);
                    onNotify(this, evt);
                }
            }
            catch (Exception e) {
                // Exceptions from the request or from processJobs, such as an unknown job state or
                // an unparsable date, are reported the same way. Jobs after the failing one in the
                // list are not enqueued in that run.
                ErrorNotification evt =
                    new ErrorNotification(ErrorType.IasUpdateError, "IAS update failed: " + e.Message);
                onNotify(this, evt);
            }
        }

        private void signalUpdateState(List<Pair> updateState) {
            // An empty list resets the counts to the shared empty array.
            if (updateState.Count > 0) {
                logger.Debug(string.Format("received {0} update infos", updateState.Count));
                List<KeyValuePair<string, int>> newUpdateCounts = new List<KeyValuePair<string, int>>();

                int n = 0;
                foreach (Pair item in updateState) {
                    // A value that is not an integer gives 0, because int.TryParse writes 0 to n
                    // on failure. For example, key A with value 3 becomes (A, 3), while value x
                    // becomes (A, 0).
                    n = -1;
                    int.TryParse(item.Value, out n);

                    newUpdateCounts.Add(new KeyValuePair<string, int>(item.Key, n));
                }

                // The new array is swapped in with a single assignment, so readers see either the
                // old set or the new one.
                updateCounts = newUpdateCounts.ToArray();
            } else {
                logger.Debug("received empty update info");
                updateCounts = emptyUpdateCounts;
            }
        }


        /// <summary>
        /// process jobs received by IAS Update call
        /// </summary>
        /// <param name="jobs"></param>
        private void processJobs(List<JsonExtJob> jobs) {

            Job newjob = null;

            logger.Debug(string.Format("received {0} jobs", jobs.Count));

            foreach (JsonExtJob job in jobs) {
                // Jobs whose JobId is still in the command queue are skipped, so repeated updates
                // that return the same job do not queue it twice.
                if (isAlreadyKnownJob(job) == false) {

                    // State must name a JobState member exactly, including case. Otherwise
                    // Enum.Parse throws, processing stops and UpdateState reports the failure.
                    JobState state = (JobState)Enum.Parse(typeof(JobState), job.State);

                    newjob = new Job();
                    newjob.State = state;
                    newjob.Config = config;
                    newjob.ClientId = config.ContainerId;
                    newjob.Command = job.Command;
                    // ExecutionTime is converted to UTC; LastUpdated is kept as parsed.
                    newjob.ExecutionTime = DateTime.Parse(job.ExecutionTime).ToUniversalTime();
                    newjob.LastUpdated = DateTime.Parse(job.LastUpdated);
                    newjob.JobId = job.JobId;
                    newjob.ThirdPartyJobId = job.ThirdPartyJobId;

                    logger.Debug("job post action: "+job.PostAction);
                    // A null or empty post action leaves PostAction unset here. Names are matched
                    // case-insensitively, and an unknown name falls back to NOTHING.
                    if (!String.IsNullOrEmpty(job.PostAction)) {
                        try {
                            newjob.PostAction = (PostAction) Enum.Parse(typeof (PostAction), job.PostAction, true);
                        }
                        catch (ArgumentException) {
                            logger.Error("parsing post action failed, set to NOTHING");
                            newjob.PostAction = PostAction.NOTHING;
                        }
                    }

                    SolrovioCommand command = null;                    

                    // parameter validation is handled within Solrovio commands. 
                    if ("Install".Equals(newjob.Command)) {
                        command = new Intern.Solrovio.Install(newjob);
                    }
                    else if ("Scan".Equals(newjob.Command)) {
                        command = new Intern.Solrovio.Scan(newjob);
                    }
                    else if ("Reboot".Equals(newjob.Command)) {
                        command = new Intern.Solrovio.Restart(newjob);
                    }

                    if (command != null) {
                        command.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(onNotify);
                        logger.Debug(string.Format("Enqueue {0} job {1} timed for {2}", newjob.Command, newjob.JobId, newjob.ExecutionTime));
                        // If the queue reports the job as already executed, the server is told it
                        // is Cancelled. Otherwise, a job the server lists as Running is reported
                        // back as Queued, since it is now waiting in the local queue again.
                        if(patchManagementQueue.Enqueue(command) == EnqueueState.ALREADY_EXECUTED) {
                            command.UpdateJobState(JobState.Cancelled, "Job was already executed");
                        } else if (command != null && newjob.State == JobState.Running) {
                            command.UpdateJobState(JobState.Queued, "reset Job to queued");
                        }
                    } else {
                        logger.Warn(string.Format("job {0} with unkown command {1} received", newjob.JobId, newjob.Command));
                    }
                }
            }
        }

        private bool isAlreadyKnownJob(JsonExtJob jsonJob) {

            // The queued commands are copied into an array before the search.
            SolrovioCommand[] queuedCommands = patchManagementQueue.getQueuedCommands().ToArray();

            // search queue for jobId
            foreach (SolrovioCommand cmd in queuedCommands) {

                // Only Scan, Install and Restart commands are compared; other command types, such
                // as Check, never match.
                if (cmd is Intern.Solrovio.Scan) {
                    Intern.Solrovio.Scan scanCommand = cmd as Intern.Solrovio.Scan;
                    if (jsonJob.JobId == scanCommand.Job.JobId) {
                        logger.Debug(string.Format("job {0} already queued", jsonJob.JobId));
                        return true;
                    }
                }

                if (cmd is Intern.Solrovio.Install) {
                    Intern.Solrovio.Install installCommand = cmd as Intern.Solrovio.Install;
                    if (jsonJob.JobId == installCommand.Job.JobId) {
                        logger.Debug(string.Format("job {0} already queued", jsonJob.JobId));
                        return true;
                    }
                }

                if (cmd is Intern.Solrovio.Restart) {
                    Intern.Solrovio.Restart restartCommand = cmd as Intern.Solrovio.Restart;
                    if (jsonJob.JobId == restartCommand.Job.JobId) {
                        logger.Debug(string.Format("job {0} already queued", jsonJob.JobId));
                        return true;
                    }
                }
            }
            return false;
        }

        /*
        * When a notification occurs the event is put in a queue.
        */
        private void onNotify(object sender, QuaneVex.Extension.Notifications.Notification e) {
            // Serves both as the event handler for commands and as a direct call from UpdateState.
            // The lock pairs with the one in PopAllNotifications.
            lock (patchManagementNotifications.SyncRoot) {
                patchManagementNotifications.Enqueue(e);
            }

            logger.Debug("Notify: " + e.ToString());
        }

        private void checkForShutdownRequest() {
            logger.Info("check shutdown request "+PatchManagementConfig.Instance.ShutDownRequestFilePath);
            try {
                // The flag is deleted and confirmed gone before the shutdown starts, so the next
                // start does not shut the machine down again. If deletion fails, no shutdown is
                // triggered.
                if (File.Exists(PatchManagementConfig.Instance.ShutDownRequestFilePath)) {
                    logger.Info("found shutdown request");
                    File.Delete(PatchManagementConfig.Instance.ShutDownRequestFilePath);
                    if (!File.Exists(PatchManagementConfig.Instance.ShutDownRequestFilePath)) {
                        logger.Info("shutdown request deleted trigger shutdown");
                        WmiHelper.Shutdown(false, true);
                    }
                    else {
                        logger.Error("shutdown request deletion failed");
                    }
                }
                else {
                    logger.Info("no shutdown request");
                }
            }
            catch (Exception ex) {
                // Errors are only logged, so initialization continues.
                logger.Error("checking shutdown request failed " +ex.Message);
            }
        }

        private void initCheckJob() {
            // The Check job is built locally with a fixed id and ExecutionTime MinValue. Unlike
            // auto-scans, it is enqueued without a server validation call.
            Job newjob = new Job();
            newjob.State = JobState.Queued;
            newjob.Config = config;
            newjob.ClientId = config.ContainerId;
            newjob.Command = "Check";
            newjob.ExecutionTime = DateTime.MinValue;
            newjob.LastUpdated = DateTime.UtcNow;
            newjob.JobId = "00000000-0000-0000-0000-000000000000";
            newjob.ThirdPartyJobId = "0";
            newjob.PostAction = PostAction.NOTHING;

            SolrovioCommand command = new Intern.Solrovio.Check(newjob);
            // Its notifications go to the same queue as those of server jobs.
            command.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(onNotify);
            logger.Debug(string.Format("Enqueue {0} job {1} timed for {2}", newjob.Command, newjob.JobId, newjob.ExecutionTime));
            patchManagementQueue.Enqueue(command);

        }
    }
}
