/*
 * Manages a locally installed antivirus product for an agent. Initialize checks which security
 * software is present, validates or installs the product and its launcher, then starts a WMI event
 * watcher and a command queue. Later requests (SetConfig, ScheduleJobs, StartScan, Update) become
 * commands on that queue, and most of them do nothing until Initialize has set Initialized.
 * Commands, the watcher and the install checks all report through OnNotification into one
 * synchronized queue, which callers drain with PopNotification or PopAllNotifications. Selected
 * WMI events are also posted to a remote event API, and the shared AntiVirusManagementConfig
 * singleton carries the settings to every command.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.Management;
using System.Reflection;
using System.Xml;
using System.Net.NetworkInformation;
using System.Globalization;
using QuaneVex.Extension.Notifications.Avira;
using QuaneVex.Extension.Notifications;
using QuaneVex.Extension.Avira;
using QuaneVex.Extension.Handler.Avira.IAS.Api;
using QuaneVex.Extension.Handler.Avira.WMI;
using QuaneVex.Extension.Intern.Avira;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;

namespace QuaneVex.Extension.Intern
{
    /// <summary>
    /// Avira antivirus management.
    /// Schedules jobs, checks for updated licenses, sends events.
    /// </summary>
    class VirusManagement : IVirusManagement, IDisposable
    {
        /// <summary>
        /// Logger named after this class; initialization, detection and command handling are all
        /// logged through it.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// REST path suffix that Initialize appends to the IAS base address and context path to
        /// form the base address of both API clients.
        /// </summary>
        private static readonly string SE_EXT_VIRUS_BASE_PATH = "/rest/seext/virus/1.0";

        /// <summary>
        /// Synchronized queue that OnNotification fills from the WMI event thread, from queued
        /// commands and from the install checks. PopNotification and PopAllNotifications drain it,
        /// locking its SyncRoot for multi-step access.
        /// </summary>
        private Queue aviraNotifications;
        /// <summary>
        /// Commands run only after Start is called in Initialize. Each command put here has
        /// OnNotification attached, so its results reach aviraNotifications.
        /// </summary>
        private CommandQueue<QuaneVex.Extension.Intern.ICommand> aviraCommandQueue;
        /// <summary>
        /// Created by RegisterForNotifications; it stays null when Initialize aborts before that
        /// step, which is why Dispose checks it.
        /// </summary>
        private ManagementEventWatcher watcher;
        /// <summary>
        /// Shared settings singleton. Initialize and Update write into it, and commands receive
        /// this same instance.
        /// </summary>
        private AntiVirusManagementConfig config;
        /// <summary>
        /// Jobs last read from the scheduler by LoadJobs or last handed to ScheduleJobs; new job
        /// lists are compared against it so that unchanged schedules are skipped.
        /// </summary>
        private AviraJob[] scheduledJobs;

        /// <summary>
        /// Posts selected WMI events; built once in Initialize and never rebuilt.
        /// </summary>
        private EventApi eventApi;
        /// <summary>
        /// Fetches the registry filter used to detect other products on containers that are not
        /// clients.
        /// </summary>
        private RegistryFilterApi filterApi;

        /// <summary>
        /// Volatile because it is written on the initializing thread and read by callers and by
        /// Dispose, possibly on other threads.
        /// </summary>
        private volatile bool initialized;
        /// <summary>
        /// Flag representing whether initialization occurred.
        /// </summary>
        public bool Initialized
        {
            get
            {
                return this.initialized;
            }
            set
            {
                this.initialized = value;
            }
        }

        /// <summary>
        /// Time the last license update was enqueued. It starts at DateTime.MinValue, so the first
        /// CheckLicense call enqueues an update whenever an interval is set.
        /// </summary>
        private DateTime LastUpdateCheck { get; set; }

        public VirusManagement()
        {
            // Created here but started only in Initialize; the queue's own notifications go into
            // the same shared notification queue.
            this.aviraCommandQueue = new CommandQueue<ICommand>("Avira");
            this.aviraCommandQueue.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(OnNotification);
            // Queue.Synchronized makes single Enqueue and Dequeue calls thread-safe; sequences of
            // calls still lock SyncRoot.
            this.aviraNotifications = Queue.Synchronized(new Queue());
            this.config = AntiVirusManagementConfig.Instance;
            this.LastUpdateCheck = DateTime.MinValue;
        }

        public int NotificationCount
        {
            get
            {
                // Read without locking, so the count may change as soon as it is returned.
                return this.aviraNotifications.Count;
            }
        }

        public int CommandQueueSize
        {
            get
            {
                return this.aviraCommandQueue.Count;
            }
        }

        /// <summary>
        /// Reads and writes the proxy directly on the shared config, so commands built afterwards
        /// use the new value.
        /// </summary>
        public QuaneVex.DataTypes.ProxyConfig Proxy
        {
            get { return config.Proxy; }
            set { config.Proxy = value; }
        }


        /// <summary>
        /// Initialize avira management.
        /// </summary>
        /// <param name="containerId">Id of observer.</param>
        /// <param name="accessToken">Quanevex access token.</param>
        /// <param name="containerType">Type of container (server | client).</param>
        /// <param name="iasUrl">IAS instance url.</param>
        /// <param name="workstationSetupUrl">URL of Avira workstation client setup.</param>
        /// <param name="serverSetupUrl">URL of Avira server client setup.</param>
        /// <param name="definitionsUpdateUrl">URL for update definitions.</param>
        /// <param name="licenseCheckInterval">Sleep time between license checks (optional) default = 1h.</param>
        /// <param name="contextPath">context path for ias access</param>
        /// <param name="licenseOwnerPattern">regex filter to validate license owner</param>
        /// <param name="containerLink">Container link that identifies if the container is used outside the local network of th observer</param>
        /// <param name="virusSetupCacheTimeSpan">Time span for the caching of the avira installer cached on the observer</param>
        public void Initialize(
            string containerId,
            string accessToken,
            SEContainerType containerType,
            string iasUrl,
            string workstationSetupUrl,
            string serverSetupUrl,
            string definitionsUpdateUrl,
            TimeSpan? licenseCheckInterval,
            string contextPath,
            string licenseOwnerPattern,
            IContainerLink containerLink,
            TimeSpan virusSetupCacheTimeSpan
            )
        {
            // Overload without a download timeout: it sets the installer download timeout to one
            // hour and forwards every other argument unchanged.
            Initialize(containerId, accessToken, containerType, iasUrl, workstationSetupUrl, serverSetupUrl, definitionsUpdateUrl, licenseCheckInterval, contextPath, licenseOwnerPattern, containerLink, virusSetupCacheTimeSpan, TimeSpan.FromHours(1));
        }

        public void Initialize(
            string containerId,
            string accessToken,
            SEContainerType containerType,
            string iasUrl,
            string workstationSetupUrl,
            string serverSetupUrl,
            string definitionsUpdateUrl,
            TimeSpan? licenseCheckInterval,
            string contextPath,
            string licenseOwnerPattern,
            IContainerLink containerLink,
            TimeSpan virusSetupCacheTimeSpan,
            TimeSpan virusSetupDownloadTimeout
            )
        {
            logger.Debug("called by: " + Thread.CurrentThread.Name + " id: " + Thread.CurrentThread.ManagedThreadId.ToString());

            try
            {
                // A second call after a successful run only logs a warning and ignores its
                // arguments; Update is the way to change settings later.
                if (this.Initialized)
                {
                    logger.Warn("Initializing antivirus management stopped, already initialized.");
                    return;
                }
                logger.Info(string.Format("Initializing antivirus management v{0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                logger.Info(string.Format("Container ID: {0}", containerId));
                logger.Info(string.Format("IAS URI: {0} {1}", iasUrl, contextPath));
                logger.Info(string.Format("Container type: {0}", containerType));
                logger.Info(string.Format("Setup Url {0} {1}", workstationSetupUrl, serverSetupUrl));
                logger.Info(string.Format("Timeouts {0} {1} {2}", virusSetupCacheTimeSpan, virusSetupDownloadTimeout, licenseCheckInterval));
                logger.Info(string.Format("Def Url {0} {1}", licenseOwnerPattern, definitionsUpdateUrl));

                // Builds the base address with exactly one slash between its parts. With iasUrl
                // "base/" and contextPath "ctx" the result is "base" + "/" + "ctx" + the REST
                // path. With contextPath "/ctx/" no slash is added and the trailing one is
                // trimmed, giving "base/ctx" + the REST path. A null argument throws here; the
                // catch below logs it and the instance stays uninitialized.
                this.eventApi = new QuaneVex.Extension.Handler.Avira.IAS.Api.EventApi(iasUrl.TrimEnd('/') + (contextPath.StartsWith("/") ? "" : "/") + contextPath.TrimEnd('/') + SE_EXT_VIRUS_BASE_PATH);
                this.filterApi = new QuaneVex.Extension.Handler.Avira.IAS.Api.RegistryFilterApi(iasUrl.TrimEnd('/') + (contextPath.StartsWith("/") ? "" : "/") + contextPath.TrimEnd('/') + SE_EXT_VIRUS_BASE_PATH);

                this.config.ContainerId = containerId;
                this.config.Token = accessToken;
                this.config.IASUrl = iasUrl;
                this.config.ContextPath = contextPath;
                this.config.ContainerType = containerType;
                this.config.LicenseOwnerPattern = licenseOwnerPattern;
                this.config.WorkstationSetupUrl = workstationSetupUrl;
                this.config.ServerSetupUrl = serverSetupUrl;
                // The trailing slash is trimmed, so the stored update address never ends with one.
                this.config.VirusUpdateUrl = definitionsUpdateUrl.TrimEnd('/');
                this.config.UpdateInterval = licenseCheckInterval;
                this.config.ContainerLink = containerLink;
                this.config.VirusSetupCacheTimeSpan = virusSetupCacheTimeSpan;
                this.config.VirusSetupDownloadTimeout = virusSetupDownloadTimeout;

                // Moves a license hash left next to the executable into the managed license
                // location before the installation and license check that follow.
                this.Cleanup();


                // A valid, matching install only has its launcher validated. No product, or an
                // unknown state, validates the launcher and then installs, aborting if
                // installation fails. An invalid install or another product sends an
                // InstallationError and aborts. Every abort returns before Initialized is set, so
                // later requests stay suppressed.
                switch (this.CheckInstallationState())
                {
                    case AntiVirusInstallationState.ValidAviraInstallation:
                        logger.Info("Valid avira installation found. Stepping over installation.");
                        this.ValidateAviraConnect();
                        break;
                    case AntiVirusInstallationState.NoAntiVirusInstalled:
                    case AntiVirusInstallationState.Unknown:
                        this.ValidateAviraConnect();
                        if (!this.InstallAvira())
                        {
                            logger.Warn("Installation failed, initialization aborted.");
                            return;
                        }
                        break;
                    case AntiVirusInstallationState.InvalidAviraInstallation:
                    case AntiVirusInstallationState.OtherAntiVirusInstalled:
                        OnNotification(this, new InstallationError(InstallationState.InstallationFailedOtherAntiVirusInstalled, -1));
                        logger.Warn("Initialization aborted other antivirus product is already installed.");
                        return;
                    default:
                        logger.Error("Initialization aborted.");
                        return;
                }

                // The watcher and the queue start before Initialized is set, and CheckLicense
                // enqueues onto the already running queue. LoadJobs comes last, so the job
                // snapshot reflects the state after installation.
                this.RegisterForNotifications();
                this.aviraCommandQueue.Start();

                this.Initialized = true;

                logger.Info("Initialization completed successfully.");

                this.CheckLicense();

                logger.Info("load jobs");
                this.LoadJobs();
                logger.Info("load jobs successful");
            }
            catch(Exception ex)
            {
                // Any exception ends initialization here. If it happens before Initialized is set,
                // the instance stays uninitialized and a later call can try again.
                logger.Error(ex);
            }
        }

        private void ValidateAviraConnect()
        {
            // Program Files locations come from environment variables, with fixed default paths
            // when a variable is missing or empty.
            string PFx86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            string PF = Environment.GetEnvironmentVariable("ProgramFiles");
            if (String.IsNullOrEmpty(PFx86))
            {
                PFx86 = @"C:\Program Files (x86)";
            }
            if (String.IsNullOrEmpty(PF))
            {
                PF = @"C:\Program Files";
            }

            // The two candidate launcher config paths are checked in this order, and the first one
            // that exists is read.
            string connectConfigPath32 = System.IO.Path.Combine(PF, @"Avira\Launcher\OESettings.config");
            string connectConfigPath64 = System.IO.Path.Combine(PFx86, @"Avira\Launcher\OESettings.config");

            string viewValue = null;
            if (System.IO.File.Exists(connectConfigPath32))
            {
                logger.Debug($"Reading avira connect config from [{connectConfigPath32}]");
                viewValue = getDefaultViewValue(connectConfigPath32);
            }
            else if (System.IO.File.Exists(connectConfigPath64))
            {
                logger.Debug($"Reading avira connect config from [{connectConfigPath64}]");
                viewValue = getDefaultViewValue(connectConfigPath64);
            }
            else
            {
                // The installation runs synchronously and its outcome is not examined here; its
                // notifications go to the shared queue.
                logger.Info("Avira connect is not installed, starting installation");
                InstallAviraConnect();
                return;
            }
            // A null value means the config file has no defaultView entry.
            if (viewValue == null)
            {
                logger.Warn("Avira Connect configuration has invalid format, starting installation of current version.");
                InstallAviraConnect();
                return;
            }

            // Only the exact, case-sensitive value "antivirus" counts as valid; any other value
            // triggers a change installation.
            if (viewValue != "antivirus")
            {
                logger.Warn("Avira connect configuration invalid, starting change installation");
                InstallAviraConnect();
                return;
            }
            logger.Info("Avira connect configuration validated");

        }

        private string getDefaultViewValue(string launcherConfigPath)
        {
            XmlDocument xDoc = new XmlDocument();
            // A null XmlResolver stops the loader from fetching external resources, such as DTDs,
            // that the file refers to.
            xDoc.XmlResolver = null;
            // Load errors, such as a missing or malformed file, are not caught here and propagate
            // up to the catch in Initialize.
            xDoc.Load(launcherConfigPath);
            // The absolute XPath needs appSettings as the root element and picks the add element
            // whose key is defaultView; it returns null when there is none.
            XmlNode defaultViewNode = xDoc.DocumentElement.SelectSingleNode("/appSettings/add[@key='defaultView']");
            if (defaultViewNode == null)
            {
                return null;
            }
            // If the element exists but has no value attribute, the indexer returns null and this
            // line throws.
            return defaultViewNode.Attributes["value"].InnerText;
        }

        private void InstallAviraConnect()
        {
            logger.Info("Starting Avira connect installation.");
            // Executed synchronously on the calling thread, not through the command queue.
            ICommand install = new QuaneVex.Extension.Intern.Avira.InstallAviraConnect(this.config);
            install.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(OnNotification);
            install.Execute();
        }

        private void Cleanup()
        {
            // Looks for a file named avlicense in the application base directory.
            string newHashFilePath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "avlicense"));
            if (File.Exists(newHashFilePath))
            {
                // The destination directory is created first, so the move cannot fail because the
                // directory is missing.
                UpdateLicense.EnsureAvManagementDirExists();
                logger.Info($"Moving antivirus license hash to {UpdateLicense.LicenseHashFilePath}");
                try
                {
                    // File.Move throws when the destination already exists; the error is only
                    // logged and the source file stays where it is.
                    File.Move(newHashFilePath, UpdateLicense.LicenseHashFilePath);
                }
                catch (Exception ex)
                {
                    logger.Error("Error moving license hash file.", ex);
                }
            }
        }

        /// <summary>
        /// Reads each job from the scheduler over WMI into an AviraJob. Optional properties keep
        /// their defaults when TryGet returns null.
        /// </summary>
        private void LoadJobs()
        {
            List<AviraJob> jobs = new List<AviraJob>();
            try
            {
                // An exception on any job ends the whole loop, but the jobs collected before it
                // are still stored below.
                foreach (ManagementBaseObject o in Scheduler.GetScheduledJobs())
                {
                    AviraJob job = new AviraJob();
                    job.JobName = o.TryGet("Job_Name");
                    job.JobDescription = o.TryGet("Job_Description");
                    // Job_Enabled is parsed without a null check, so a job that lacks it throws
                    // and stops the loop.
                    job.JobEnabled = Boolean.Parse(o.TryGet("Job_Enabled"));
                    if (o.TryGet("Job_Type") != null)
                    {
                        job.JobType = (JobType)Enum.Parse(typeof(JobType), o.TryGet("Job_Type"));
                    }
                    if (o.TryGet("Mode") != null)
                    {
                        job.Mode = (QuaneVex.Extension.Avira.Mode)Enum.Parse(typeof(QuaneVex.Extension.Avira.Mode), o["Mode"].ToString());
                    }
                    job.Interval = o.TryGet("Interval");
                    if (o.TryGet("Days_of_Week") != null)
                    {
                        job.DaysOfWeek = new DaysOfWeek(Int32.Parse(o.TryGet("Days_of_Week")));
                    }
                    if (o.TryGet("Start_Time") != null)
                    {
                        try
                        {
                            // Start_Time uses the WMI DMTF datetime form. The first 21 characters
                            // are yyyyMMddHHmmss.ffffff, and the next four are a sign plus a
                            // three-digit offset in minutes. For example, the suffix "+060" parses
                            // to 60, giving a one-hour offset. dto.DateTime then yields the clock
                            // time without the offset. A bad value only logs a warning, and the
                            // job is kept without a StartTime.
                            DateTime d = DateTime.ParseExact(o.TryGet("Start_Time").Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
                            string offset = o.TryGet("Start_Time").Substring(21, 4);
                            DateTimeOffset dto = new DateTimeOffset(d, new TimeSpan(0, Int32.Parse(offset), 0));
                            job.StartTime = dto.DateTime;
                        }
                        catch (Exception)
                        {
                            logger.Warn("Parsing job date failed.");
                        }
                    }
                    if (o.TryGet("GUI_Mode") != null)
                    {
                        job.GuiMode = (GuiMode)Enum.Parse(typeof(GuiMode), o.TryGet("GUI_Mode"));
                    }
                    if (o.TryGet("Inet_Connection") != null)
                    {
                        job.InetConnection = Boolean.Parse(o.TryGet("Inet_Connection"));
                    }
                    if (o.TryGet("Start_Missed_Job") != null)
                    {
                        job.StartMissedJob = Boolean.Parse(o.TryGet("Start_Missed_Job"));
                    }
                    if (o.TryGet("Product_Update") != null)
                    {
                        job.ProductUpdate = Boolean.Parse(o.TryGet("Product_Update"));
                    }
                    if (o.TryGet("Profile_Name") != null)
                    {
                        job.ProfileName = o.TryGet("Profile_Name");
                    }
                    if (o.TryGet("Shutdown") != null)
                    {
                        job.Shutdown = Boolean.Parse(o.TryGet("Shutdown"));
                    }

                    jobs.Add(job);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Unhandled exception during avira job loading.", ex);
            }

            // The snapshot is always replaced, with an empty array when nothing could be read.
            this.scheduledJobs = jobs.ToArray();
        }

        private bool InstallAvira()
        {
            logger.Info("Starting Avira installation.");
            // Runs synchronously; its boolean result decides whether Initialize continues.
            InstallAvira install = new InstallAvira(this.config);
            install.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(OnNotification);
            return install.Execute();
        }

        public void TryUninstall()
        {
            logger.Info("Trying to uninstall avira");
            // Uninstalls only when the product is installed and its license owner matches the
            // configured pattern, so installs licensed to others are left alone.
            if (AviraUtils.IsInstalled() && AviraUtils.CheckLicenseOwner(this.config.LicenseOwnerPattern))
            {
                logger.Info("Valid avira installation found.");

                // Initialized is cleared and the queue stopped before removal, so later requests
                // are suppressed and Dispose returns early.
                this.Initialized = false;
                this.aviraCommandQueue.Stop();

                Uninstall removeCommand = new QuaneVex.Extension.Intern.Avira.Uninstall();
                removeCommand.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(OnNotification);
                // The removal runs synchronously on the caller's thread.
                removeCommand.Execute();
            }
            else
            {
                logger.Info("Uninstall failed, no valid installation found.");
            }
        }

        /// <summary>
        /// Decides in three stages. First the license owner is checked over WMI. Then client
        /// containers query SecurityCenter2. All other containers use the registry filter fetched
        /// from the IAS. The first stage returns only when the license info loads.
        /// </summary>
        private AntiVirusInstallationState CheckInstallationState()
        {
            License_Info licenseInfo;

            try
            {
                logger.Debug("loading license info");
                // If license info cannot be read, the catch below logs a warning and control falls
                // through to the detection stages.
                licenseInfo = License_Info.GetLicenseInfo();
                logger.Debug("license info loaded");
                logger.Debug("Checking License Info.");
                if (AviraUtils.CheckLicenseOwner(this.config.LicenseOwnerPattern))
                {
                    logger.Debug("Valid avira installation found.");
                    return AntiVirusInstallationState.ValidAviraInstallation;
                }
                else
                {
                    // The foreign license owner is reported both to the notification queue and to
                    // the log.
                    OnNotification(this, new TextNotification(string.Format("Error: Avira is already installed and licensed to {0}.", licenseInfo.License_Owner)));
                    logger.Warn(string.Format("Avira license owner {0} does not match pattern {1}.", licenseInfo.License_Owner, this.config.LicenseOwnerPattern));
                    return AntiVirusInstallationState.InvalidAviraInstallation;
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Avira WMI license check failed.", ex);
            }

            // For client containers this block returns in every case, so the registry filter below
            // is used only for other container types.
            if (this.config.ContainerType == SEContainerType.Client)
            {
                string wmiNameSpace = @"\\" + Environment.MachineName + @"\root\SecurityCenter2";

                try
                {
                    ManagementObjectSearcher productSearcher = new ManagementObjectSearcher(wmiNameSpace, "SELECT * FROM AntivirusProduct");
                    ManagementObjectCollection productsFound = productSearcher.Get();
                    // An empty product list means no antivirus is installed.
                    if (productsFound.Count == 0)
                    {
                        return AntiVirusInstallationState.NoAntiVirusInstalled;
                    }

                    foreach (ManagementObject product in productsFound)
                    {
                        try
                        {
                            logger.Info("AntiVirus installation found: " + product.GetPropertyValue("displayName")?.ToString());
                            // The built-in Defender entry counts as "no product" only when it is
                            // the only entry. When other entries are present, it goes through the
                            // file check below like any other entry.
                            if (product.GetPropertyValue("displayName") as string == "Windows Defender" && productsFound.Count == 1)
                            {
                                return AntiVirusInstallationState.NoAntiVirusInstalled;
                            }

                            // An entry counts as installed only if its signed product or reporting
                            // executable exists on disk; entries with missing files are skipped.
                            // File.Exists returns false for a null path.
                            if (File.Exists(product.GetPropertyValue("pathToSignedProductExe") as string)
                                || File.Exists(product.GetPropertyValue("pathToSignedReportingExe") as string))
                            {
                                OnNotification(this, new TextNotification(string.Format("Error: Found installed Antivirus product: {0}", product.GetPropertyValue("displayName"))));
                                return AntiVirusInstallationState.OtherAntiVirusInstalled;
                            }
                        }
                        catch (Exception)
                        {
                            // Any error while reading an entry's properties is treated as an
                            // unknown product, which blocks installation.
                            logger.Info("Unkown AntiVirus found");
                            OnNotification(this, new TextNotification("Error: Found unkown Antivirus product."));
                            return AntiVirusInstallationState.OtherAntiVirusInstalled;
                        }
                    }
                    // Reached when every entry was skipped, so no product counts as installed.
                    return AntiVirusInstallationState.NoAntiVirusInstalled;
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    // A failed query gives Unknown, which Initialize handles like "no product" and
                    // then installs.
                    return AntiVirusInstallationState.Unknown;
                }
            }

            // A failed filter request yields null, which is reported as "no product found".
            var reg_filter = getRegistryFilter();
            if (reg_filter != null && findAntivirusInstallationInRegistry(reg_filter.Wildcards, reg_filter.Exceptions, reg_filter.SpecificNames))
            {
                return AntiVirusInstallationState.OtherAntiVirusInstalled;
            }

            return AntiVirusInstallationState.NoAntiVirusInstalled;
        }

        private QuaneVex.Extension.Handler.Avira.IAS.Model.AntivirusRegistryFilter getRegistryFilter()
        {
            try
            {
                // The request authenticates with the container id and token from the shared
                // config.
                var tokenAuth = new QuaneVex.Extension.Handler.Avira.IAS.Model.TokenAuthRequest { ContainerId = this.config.ContainerId, Token = this.config.Token };
                return this.filterApi.FilterPost(tokenAuth);
            }
            catch (Exception ex)
            {
                logger.Error("Getting antivirus filter data from ias failed.", ex);
                return null;
            }
        }

        private bool findAntivirusInstallationInRegistry(string[] wildcards, string[] exceptions, string[] specificName)
        {
            try
            {
                // Both the native and the Wow6432Node uninstall keys are scanned, covering 64-bit
                // and 32-bit registrations.
                string registry_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

                string registry_key2 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

                // The || operator short-circuits, so the second key is scanned only when the first
                // finds nothing. Any exception, including one from the first scan, is caught below
                // and reported as no match.
                return scanRegistryKey(registry_key, wildcards, exceptions, specificName) || scanRegistryKey(registry_key2, wildcards, exceptions, specificName);
            }
            catch (Exception ex)
            {
                logger.Error("Checking registry failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Checks each uninstall entry that has a DisplayName. A whole-name, case-sensitive match
        /// in specificName reports a product. Otherwise a case-insensitive substring match with any
        /// wildcard reports one, unless the name also contains an exception entry. For example,
        /// wildcard "anti" with exception "antique" ignores "Antique Viewer" but reports
        /// "AntiMalware Suite". The method returns true at the first reported product.
        /// </summary>
        private bool scanRegistryKey(string registry_key, string[] wildcards, string[] exceptions, string[] specificName)
        {
            // OpenSubKey returns null when the key is missing; the next line then throws, and the
            // caller catches it.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registry_key))
            {
                foreach (String subkey_name in key.GetSubKeyNames())
                {
                    using (RegistryKey subkey = key.OpenSubKey(subkey_name))
                    {

                        string current_key = subkey.GetValue("DisplayName") as string;
                        if (current_key != null)
                        {
                            if (Array.IndexOf(specificName, current_key) != -1)
                            {
                                logger.Info("Found Antivirus (exact match): " + current_key);
                                OnNotification(this, new TextNotification(string.Format("Error: Found installed Antivirus product: {0}", current_key)));
                                return true;
                            }

                            foreach (string wildcard in wildcards)
                            {
                                if (current_key.ToString().ToLower().Contains(wildcard.ToLower()))
                                {
                                    string exceptionMatch = null;
                                    foreach (string exception in exceptions)
                                    {
                                        if (current_key.ToLower().Contains(exception.ToLower()))//wenn name = NOD32Reporter und Exception = NOD32 dann wird Meldung unterdrückt
                                        {
                                            exceptionMatch = exception;
                                            break;
                                        }
                                    }
                                    // A suppressed name moves on to the next wildcard, but it
                                    // still contains the same exception, so it stays suppressed
                                    // for every wildcard.
                                    if (String.IsNullOrEmpty(exceptionMatch))
                                    {
                                        logger.Info("Found Antivirus (wildcard): " + current_key);
                                        OnNotification(this, new TextNotification(string.Format("Error: Found installed Antivirus product: {0}", current_key)));
                                        return true;
                                    }
                                    else
                                    {
                                        logger.Info(string.Format("Ignoring match {0} according to exception {1} ", current_key, exceptionMatch));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        private void RegisterForNotifications()
        {
            logger.Info("Initializing avira event listener");
            // Watches AviraWMIClass.Event_Notification. The handler runs on a WMI thread, which is
            // why the notification queue is synchronized.
            this.watcher = WmiHelper.GetManagementEventWatcher(AviraWMIClass.Event_Notification);
            this.watcher.EventArrived += new EventArrivedEventHandler(Watcher_EventArrived);
            this.watcher.Start();
        }

        private void Watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject event_noti = e.NewEvent;

            QuaneVex.Extension.Notifications.Avira.Event_Notification result = new QuaneVex.Extension.Notifications.Avira.Event_Notification(event_noti);

            // Every event is queued locally first, whether or not it is posted.
            OnNotification(this, result);

            try
            {
                // Posting errors, including date parsing errors in createAviraEvent, are only
                // logged; the event remains in the local queue.
                if (shouldSendEvent(result))
                {
                    this.eventApi.EventPost(this.createAviraEvent(result));
                    logger.Info("Sending event succeeded");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Sending event to api failed: " + ex.Message);
            }
        }

        private bool shouldSendEvent(QuaneVex.Extension.Notifications.Avira.Event_Notification not)
        {
            // Posts detections, any event from the scanner or updater module, and events whose
            // action id is 13.
            return not.Event_Type == EventType.Detection || not.Module_ID == QuaneVex.Extension.Notifications.Avira.Module.Scanner || not.Module_ID == QuaneVex.Extension.Notifications.Avira.Module.Updater || not.Action_ID == 13;
        }

        private QuaneVex.Extension.Handler.Avira.IAS.Model.AviraEvent createAviraEvent(QuaneVex.Extension.Notifications.Avira.Event_Notification e)
        {
            QuaneVex.Extension.Handler.Avira.IAS.Model.AviraEvent ev_noti_req = new QuaneVex.Extension.Handler.Avira.IAS.Model.AviraEvent();
            ev_noti_req.ContainerId = config.ContainerId;
            ev_noti_req.Token = config.Token;
            ev_noti_req.ActionID = e.Action_ID.ToString();
            DateTime result;
            // Parses the first 14 characters of Event_Date; a shorter string throws, and
            // Watcher_EventArrived catches it. A parsed date is converted to UTC, and a failed
            // parse uses the current UTC time. Either way, the date is sent in the sortable "s"
            // form, to the second and without an offset.
            if (DateTime.TryParseExact(e.Event_Date.Substring(0, 14), "yyyyMMddHmmss", null, System.Globalization.DateTimeStyles.AdjustToUniversal, out result))
            {
                logger.Debug("AviraDate tryParse ok 1: " + result.ToString());
                result = result.ToUniversalTime();
                logger.Debug("AviraDate tryParse ok 2: " + result.ToString());
            }
            else
            {
                logger.Debug("AviraDate tryParse failed: " + result.ToString());
                result = DateTime.UtcNow;
            }
            ev_noti_req.EventDate = result.ToString("s");
            // The enums are cast to uint so that the API receives their numeric values as strings.
            ev_noti_req.EventType = ((uint)e.Event_Type).ToString();
            ev_noti_req.ModuleID = ((uint)e.Module_ID).ToString();
            ev_noti_req.P1 = e.P1;
            ev_noti_req.P2 = e.P2;
            ev_noti_req.P3 = e.P3;
            ev_noti_req.P4 = e.P4;
            ev_noti_req.P5 = e.P5;
            ev_noti_req.P6 = e.P6;
            ev_noti_req.P7 = e.P7;

            return ev_noti_req;
        }

        public List<QuaneVex.Extension.Notifications.Notification> PopAllNotifications()
        {
            // The lock is held across the snapshot and Clear. OnNotification takes the same lock,
            // so no notification can arrive in between and be lost.
            lock (this.aviraNotifications.SyncRoot)
            {
                List<QuaneVex.Extension.Notifications.Notification> aviraNotifications = new List<QuaneVex.Extension.Notifications.Notification>();
                foreach (object obj in this.aviraNotifications.ToArray())
                {
                    // Objects that are not a Notification are dropped, and they are cleared along
                    // with the rest.
                    if (obj as QuaneVex.Extension.Notifications.Notification != null)
                    {
                        aviraNotifications.Add(obj as QuaneVex.Extension.Notifications.Notification);
                    }
                }
                this.aviraNotifications.Clear();
                return aviraNotifications;
            }
        }

        public QuaneVex.Extension.Notifications.Notification PopNotification()
        {
            QuaneVex.Extension.Notifications.Notification result;
            // Returns null when the queue is empty.
            if (aviraNotifications.Count > 0)
            {
                lock (aviraNotifications.SyncRoot)
                {
                    result = (QuaneVex.Extension.Notifications.Notification)aviraNotifications.Dequeue();
                }
            }
            else
            {
                return null;
            }

            return result;
        }

        public void ScheduleJobs(AviraJob[] jobs)
        {
            logger.Info("Schedule Jobs called");
            // Requests before initialization are logged and dropped, not kept for later.
            if (this.Initialized)
            {
                try
                {
                    logger.Info("Comparing avira jobs");
                    // Only a changed job list produces a command.
                    if (!jobsEquals(this.scheduledJobs, jobs))
                    {
                        logger.Info("Jobs changed. Planing update.");
                        ICommand command = new QuaneVex.Extension.Handler.Avira.Command.ScheduleJobsCommand(jobs);
                        command.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(OnNotification);
                        this.aviraCommandQueue.Enqueue(command);
                        // The snapshot is updated at enqueue time, before the command runs, so
                        // repeating the same jobs is skipped even while the command is still
                        // pending.
                        this.scheduledJobs = jobs;
                    }
                    else
                    {
                        logger.Info("Jobs up to date ");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Unhandled exception during avira job scheduling.", ex);
                }
            }
            else
            {
                logger.Warn("Suppress execution, not Initialized");
            }
        }

        /// <summary>
        /// Returns true when every new job has an old job with the same name and all thirteen
        /// fields equal. Only new jobs are walked, so old jobs absent from newJobs do not matter,
        /// and an empty newJobs gives true. The first old job with a matching name decides: any
        /// differing field returns false at once, and a name with no old match also returns false.
        /// </summary>
        private bool jobsEquals(AviraJob[] oldJobs, AviraJob[] newJobs)
        {
            foreach (AviraJob nj in newJobs)
            {
                bool jobfound = false;
                foreach (AviraJob cj in oldJobs)
                {
                    if (cj.JobName == nj.JobName)
                    {
                        // DaysOfWeek values are equal when both are null, or when both are set and
                        // their GetDaysOfWeek() results are equal.
                        bool condition1 = (cj.DaysOfWeek != null && nj.DaysOfWeek != null && cj.DaysOfWeek.GetDaysOfWeek() == nj.DaysOfWeek.GetDaysOfWeek())
                            || (cj.DaysOfWeek == null && nj.DaysOfWeek == null);
                        bool condition2 = cj.GuiMode == nj.GuiMode;
                        bool condition3 = cj.InetConnection == nj.InetConnection;
                        bool condition4 = cj.Interval == nj.Interval;
                        bool condition5 = cj.JobDescription == nj.JobDescription;
                        bool condition6 = cj.JobEnabled == nj.JobEnabled;
                        bool condition7 = cj.JobType == nj.JobType;
                        bool condition8 = cj.Mode == nj.Mode;
                        bool condition9 = cj.ProductUpdate == nj.ProductUpdate;
                        bool condition10 = cj.ProfileName == nj.ProfileName;
                        bool condition11 = cj.Shutdown == nj.Shutdown;
                        bool condition12 = cj.StartMissedJob == nj.StartMissedJob;
                        // Start times are compared through their default string form, so
                        // differences that form hides, such as milliseconds, are ignored.
                        bool condition13 = cj.StartTime.ToString() == nj.StartTime.ToString();

                        // The & operator evaluates every condition, but the result is the same as
                        // with &&.
                        if (condition1
                            & condition2
                            & condition3
                            & condition4
                            & condition5
                            & condition6
                            & condition7
                            & condition8
                            & condition9
                            & condition10
                            & condition11
                            & condition12
                            & condition13
                            )
                        {
                            jobfound = true;
                            break;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                if (!jobfound)
                {
                    return false;
                }
            }
            return true;
        }

      
        public void SetConfig(AviraConfigKeys cfg, string value)
        {
            // Values of keys marked as logging-restricted appear as *** in the log.
            logger.Info($"Settings cfg: {cfg.ToString()}={(cfg.IsLoggingRestricted() ? "***" : value)}");
            if (!this.Initialized)
            {
                logger.Warn("Suppress execution, not Initialized");
                return;
            }

            // A key that is not supported for this container type produces a text notification,
            // and no command is queued.
            if (!cfg.IsSupportedForPlattform(config.ContainerType))
            {
                OnNotification(this, new TextNotification(cfg.GetNotSupportedMessage()));
                return;
            }

            if (cfg.IsNoConfig())
            {
                // NoConfig keys accept only "0" (false) or "1" (true). Any other value, for
                // example "yes", sends a failed SetConfigNotification with -1 and queues nothing.
                if (value == "0" || value == "1")
                {
                    bool boolValue = value == "1";
                    ICommand command = new QuaneVex.Extension.Handler.Avira.Command.NoConfigCommand(cfg, boolValue);
                    command.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(OnNotification);
                    EnqueueOrReplace(command);
                }
                else
                {
                    OnNotification(this, new SetConfigNotification(cfg, false, value, -1));
                    logger.Info(string.Format("Invalid config value for {0}, valid values are 0 and 1", cfg.ToString()));
                }
            }
            else
            {
                // All other keys are passed through unchanged as a string value.
                ICommand command2 = new QuaneVex.Extension.Intern.Avira.WriteStringToActiveConfig(cfg, value);
                command2.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(OnNotification);
                EnqueueOrReplace(command2);
            }
        }

        /// <summary>
        /// Keeps one pending effect per key: a still-queued command of the same kind and key takes
        /// the new value, and a new command is enqueued only when none was updated.
        /// </summary>
        private void EnqueueOrReplace(ICommand newCommand)
        {
            if (!ReplaceCommand(newCommand))
            {
                this.aviraCommandQueue.Enqueue(newCommand);
            }
        }

        private bool ReplaceCommand(ICommand newCommand)
        {
            bool replaced = false;
            try
            {
                // Only commands still in the QUEUED state are changed, never running or finished
                // ones. The loop updates every match instead of stopping at the first.
                foreach (var command in this.aviraCommandQueue.getQueuedCommands())
                {
                    if (command.State == Command.CommandState.QUEUED)
                    {
                        // Requiring the same runtime type makes the casts of newCommand below
                        // valid.
                        if (command.GetType() == newCommand.GetType())
                        {
                            if (command is WriteStringToActiveConfig)
                            {
                                if ((command as WriteStringToActiveConfig).Key == (newCommand as WriteStringToActiveConfig).Key)
                                {
                                    (command as WriteStringToActiveConfig).Value = (newCommand as WriteStringToActiveConfig).Value;
                                    replaced = true;
                                }
                            }
                            else if (command is QuaneVex.Extension.Handler.Avira.Command.NoConfigCommand)
                            {
                                if ((command as QuaneVex.Extension.Handler.Avira.Command.NoConfigCommand).Key == (newCommand as QuaneVex.Extension.Handler.Avira.Command.NoConfigCommand).Key)
                                {
                                    (command as QuaneVex.Extension.Handler.Avira.Command.NoConfigCommand).Value = (newCommand as QuaneVex.Extension.Handler.Avira.Command.NoConfigCommand).Value;
                                    replaced = true;
                                }
                            }
                            else if (command is QuaneVex.Extension.Handler.Avira.Command.ScheduleJobsCommand)
                            {
                                (command as QuaneVex.Extension.Handler.Avira.Command.ScheduleJobsCommand).Jobs = (newCommand as QuaneVex.Extension.Handler.Avira.Command.ScheduleJobsCommand).Jobs;
                                // A queued ScheduleJobsCommand takes the new job list with no key
                                // check, because jobs are replaced as a whole.
                                replaced = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // After an error, replaced keeps any match found before it; if that is true, no
                // new command is added.
                logger.Warn("Error replacing command. Adding new one.");
            }

            if (replaced)
            {
                logger.Info("Replaced cfg");
            }

            return replaced;
        }
       
        /// <summary>
        /// Event handler for notifications. 
        /// 
        /// Locks the shared notification queue and appends the notification.
        /// </summary>
        /// <param name="sender">Sender of notification.</param>
        /// <param name="e">Notification.</param>
        private void OnNotification(object sender, QuaneVex.Extension.Notifications.Notification e)
        {
            // Takes the same SyncRoot as PopAllNotifications, so an enqueue cannot fall between
            // its snapshot and its Clear.
            lock (this.aviraNotifications.SyncRoot)
            {
                logger.Debug(string.Format("Enqueue notification: {0}", e.ToString()));
                this.aviraNotifications.Enqueue(e);
            }
        }

       
        public void StartScan(string profile)
        {
            logger.Info("Start Avira scan with profile " + profile);
            if (!this.Initialized)
            {
                logger.Warn("Suppress execution, not Initialized");
                return;
            }
            
            // Scans are enqueued without replacement, so every call queues its own scan.
            StartScan command = new QuaneVex.Extension.Intern.Avira.StartScan(profile);
            command.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(OnNotification);
            this.aviraCommandQueue.Enqueue(command);
        }

        public void Dispose()
        {
            logger.Info("Dispose()");
            // Disposing before a successful Initialize, or after TryUninstall, does nothing at
            // all, including leaving the watcher undisposed.
            if (!this.Initialized)
            {
                logger.Warn("Not Initialized");
                return;
            }

            if (this.watcher != null)
            {
                this.watcher.Dispose();
            }

            // The watcher is disposed before the queue is stopped, and Initialized is cleared
            // afterwards so later requests are suppressed.
            this.aviraCommandQueue.Stop();

            this.Initialized = false;
        }

        public void Update(
            string accessToken,
            string iasUrl,
            string workstationSetupUrl,
            string serverSetupUrl,
            string definitionsUpdateUrl,
            TimeSpan? licenseCheckInterval,
            string contextPath,
            string licenseOwnerPattern)
        {
            logger.Info("Update()");
            if (!this.Initialized)
            {
                logger.Warn("Suppress execution, not Initialized");
                return;
            }
            // Container id, type and link stay as Initialize set them. The API clients also keep
            // the base address built there, so the new IASUrl and ContextPath reach only code that
            // reads config.
            this.config.Token = accessToken;
            this.config.IASUrl = iasUrl;
            this.config.WorkstationSetupUrl = workstationSetupUrl;
            this.config.ServerSetupUrl = serverSetupUrl;
            this.config.VirusUpdateUrl = definitionsUpdateUrl.TrimEnd('/');
            this.config.UpdateInterval = licenseCheckInterval;
            this.config.ContextPath = contextPath;
            this.config.LicenseOwnerPattern = licenseOwnerPattern;
            // The new interval applies at once: the next check is due at LastUpdateCheck plus the
            // new interval.
            this.CheckLicense();
        }

        private void CheckLicense()
        {
            DateTime now = DateTime.Now;
            // This is a lifted comparison. A null UpdateInterval makes the sum null and the
            // comparison false, so no update is ever enqueued. With a one-hour interval and a last
            // check at 10:00, a call at 10:30 only logs, while a call at 11:01 enqueues an update.
            if (now > (this.LastUpdateCheck + this.config.UpdateInterval))
            {
                logger.Info("Checking for avira license update");
                ICommand updateLicenseCommand = new QuaneVex.Extension.Intern.Avira.UpdateLicense(this.config, false);
                updateLicenseCommand.Notification += new EventHandler<QuaneVex.Extension.Notifications.Notification>(OnNotification);
                this.aviraCommandQueue.Enqueue(updateLicenseCommand);
                // The timestamp records the enqueue time, not the time the update finishes.
                this.LastUpdateCheck = DateTime.Now;
            }
            else
            {
                logger.Debug("Next update check in " + (this.LastUpdateCheck + this.config.UpdateInterval));
            }
        }



        private void CheckAndNotifyAviraPendingReboot()
        {
            // A text notification is queued only when the pending-reboot marker file exists.
            if (CheckAviraPendingRebootFile())
            {
                logger.Debug("Avira requires a reboot");
                OnNotification(this, new TextNotification(string.Format("[Information] Avira requires a reboot")));
            }
        }

        private bool CheckAviraPendingRebootFile()
        {
            try
            {
                // Any error during the check is logged below and treated as "no reboot pending".
                return File.Exists(AntiVirusManagementConfig.Instance.AviraPendingRebootFile);
            }
            catch (Exception ex)
            {
                logger.Error("check for Avira pending reboot failed with:", ex);
            }

            return false;
        }
    }
}
