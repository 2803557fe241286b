/*
 * Schedules remote-install jobs as a singleton. createProxy gives each job a GUID, registers the
 * proxy, and queues it. doStartProxy then moves queued proxies into the running set and starts
 * them, either right away or when the 10-second timer fires. A proxy is not started while the
 * setup packages need downloading. downloadSetup fetches Vendor.msi and then QuaneVex.msi, and
 * writes a version marker file only after both finish. Proxies report completion through
 * proxyFinished, which frees their running slot. getLogs merges live proxies with jobs known only
 * from the log database.
 */
using QuaneVex.Database;
using QuaneVex.RemoteInstall.Installer;
using QuaneVex.Utilities;
using QuaneVex.Vendor;
using System;
using System.Collections.Generic;
using System.Security;
using System.Net;
using System.Security.AccessControl;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using log4net;
using System.Timers;

namespace QuaneVex.RemoteInstall.Proxy
{
    /// <summary>
    /// All shared collections are changed under lock(this), because proxies finish on their own
    /// threads and the timer fires on thread-pool threads.
    /// </summary>
    public sealed class ProxyFactory
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProxyFactory));
        private static readonly ProxyFactory instance = new ProxyFactory();
        /// <summary>
        /// Holds the version the packages were downloaded for. Its content is what isDownloadNeeded
        /// compares against.
        /// </summary>
        private static readonly String doneFile = Path.Combine(PathTools.getRemoteInstallSetupPath(), "download.done");
        private const int MAX_SIMULTANEOUS_INSTALLS = 5;
        /// <summary>
        /// String = JobId
        /// </summary>
        private Dictionary<string, Proxy> proxies;
        /// <summary>
        /// Proxies waiting for a free slot or for the download to finish, taken in FIFO order.
        /// </summary>
        private Queue<Proxy> toBeInstalledQueue;
        /// <summary>
        /// Proxies whose start() has been called. They are removed through the finished callback.
        /// </summary>
        private HashSet<Proxy> runningInstalls;
        /// <summary>
        /// Non-null while a download is running. downloadSetup and deleteCachedPackages test these
        /// two fields to detect a download in progress.
        /// </summary>
        private WebClient downloadCore;
        private WebClient downloadVendor;
        private RemoteInstallLogDB logDB;
        /// <summary>
        /// Fires every 10 seconds while the queue holds proxies, so waiting jobs are retried once a
        /// slot frees up or the download completes.
        /// </summary>
        private System.Timers.Timer timer;


        private ProxyFactory()
        {
            log4.Debug("Initializing ProxyFactory singleton instance.");
            logDB = new RemoteInstallLogDB();
            proxies = new Dictionary<string, Proxy>();
            toBeInstalledQueue = new Queue<Proxy>();
            runningInstalls = new HashSet<Proxy>();
            timer = new System.Timers.Timer(10000);
            timer.AutoReset = true;
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            log4.Debug("ProxyFactory initialized. Timer set to 10 seconds.");
        }

        /// <summary>
        /// Stops the timer once the queue is empty, and otherwise tries to start one proxy per
        /// tick. createProxy starts the timer again for new work.
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            log4.Debug($"Timer elapsed. Queue count: {toBeInstalledQueue.Count}");
            lock (this)
            {
                if (toBeInstalledQueue.Count == 0)
                {
                    log4.Debug("No proxies in queue. Stopping timer.");
                    timer.Stop();
                    return;
                }
            }
            log4.Debug("Attempting to start next proxy from queue.");
            doStartProxy();
        }

        /// <summary>
        /// Starts at most one proxy per call. The unlocked check skips the lock when there is
        /// nothing to do. The check is repeated under the lock, together with isDownloadNeeded,
        /// before dequeuing.
        /// </summary>
        private void doStartProxy()
        {
            try
            {
                log4.Debug($"doStartProxy called. Queue: {toBeInstalledQueue.Count}, Running: {runningInstalls.Count}");
                if (toBeInstalledQueue.Count > 0 && runningInstalls.Count <= MAX_SIMULTANEOUS_INSTALLS)
                {
                    Proxy p = null;
                    lock (this)
                    {
                        // A proxy is dequeued only when the running set holds at most
                        // MAX_SIMULTANEOUS_INSTALLS entries and the packages are up to date.
                        // Otherwise it stays queued for the next timer tick.
                        if (toBeInstalledQueue.Count > 0 && runningInstalls.Count <= MAX_SIMULTANEOUS_INSTALLS && !isDownloadNeeded())
                        {
                            p = toBeInstalledQueue.Dequeue();
                            runningInstalls.Add(p);
                            log4.Debug($"Proxy dequeued and added to runningInstalls. JobId: {p.JobId}");
                        }
                        else if (isDownloadNeeded())
                        {
                            log4.Debug("Download needed. No proxy started.");
                        }
                    }
                    if (p != null)
                    {
                        log4.Debug($"Starting proxy with JobId: {p.JobId}");
                        // Called outside the lock, because start() can block for up to about 20
                        // seconds. A TimeoutException from start() lands in the catch below, and
                        // by then the proxy has already removed itself from the running set
                        // through proxyFinished.
                        p.start();
                    }
                }
                else
                {
                    log4.Debug("No proxies started. Either queue is empty or max simultaneous installs reached.");
                }
            }
            catch (Exception e)
            {
                log4.Warn("Something went wrong in the remote install scheduler.", e);
            }

        }

        /// <summary>
        /// The finished callback given to every proxy. It frees the slot, but the proxy remains in
        /// the proxies dictionary.
        /// </summary>
        internal void proxyFinished(Proxy p)
        {
            lock (this)
            {
                runningInstalls.Remove(p);
                log4.Debug($"Proxy finished and removed from runningInstalls. JobId: {p.JobId}");
            }
        }

        public static ProxyFactory Instance
        {
            get
            {
                log4.Debug("ProxyFactory.Instance accessed.");
                return instance;
            }
        }

        /// <summary>
        /// Returns results for the selected job IDs. A null or empty set means all jobs.
        /// </summary>
        public JArray getLogs(HashSet<string> selectedJobIds)
        {
            log4.Debug("getLogs called.");
            JArray ret = new JArray();
            if (selectedJobIds != null && selectedJobIds.Count == 0)
            {
                selectedJobIds = null;
            }
            // Read before taking the lock. Live proxies are then removed from this set, so no job
            // appears twice.
            HashSet<string> jobs = logDB.readAllJobs();
            lock (this)
            {
                // Jobs still held in memory are reported live, with archived set to false.
                foreach (Proxy p in proxies.Values)
                {
                    jobs.Remove(p.JobId);
                    if (selectedJobIds == null || selectedJobIds.Contains(p.JobId))
                    {
                        ret.Add(p.getResultObject());
                    }
                }
            }
            // Jobs known only from the database are rebuilt from their stored properties and
            // marked archived.
            foreach (string jobId in jobs)
            {
                if (selectedJobIds == null || selectedJobIds.Contains(jobId))
                {
                    string host = logDB.loadProperty(jobId, "host");
                    string state = logDB.loadProperty(jobId, "state");
                    string createdAt = logDB.loadProperty(jobId, "createdAt");
                    JArray log = logDB.readLog(jobId);
                    ret.Add(Proxy.createResultObject(jobId, host, state, log, createdAt, true));
                }
            }
            log4.Debug($"getLogs returning {ret.Count} log entries.");
            return ret;
        }

        /// <summary>
        /// Creates and queues a proxy under a new GUID job ID. It tries a start immediately and
        /// starts the timer, so the job runs now or on a later tick.
        /// </summary>
        public Proxy createProxy(string host, string customer, string secret, string parent, string username, SecureString password, string domain)
        {
            string jobId = Guid.NewGuid().ToString();
            log4.Debug($"Creating new proxy. JobId: {jobId}, Host: {host}, Customer: {customer}");
            // The Proxy constructor already writes the host, creation time and WAITING state to
            // the log database.
            Proxy proxy = new Proxy(jobId, proxyFinished, host, customer, secret, parent, username, password, domain);
            lock (this)
            {
                proxies.Add(jobId, proxy);
                toBeInstalledQueue.Enqueue(proxy);
                log4.Debug($"Proxy added to proxies and toBeInstalledQueue. Queue size: {toBeInstalledQueue.Count}");
            }
            doStartProxy();
            // Starting the timer is harmless if it is already running. The tick stops it again
            // once the queue is empty.
            timer.Start();
            log4.Debug("Timer started for proxy processing.");
            return proxy;
        }

        /// <summary>
        /// Starts only the Vendor.msi download. Its completion handler then starts the QuaneVex.msi
        /// download, so the two files always arrive one after the other. A second call while either
        /// WebClient exists does nothing.
        /// </summary>
        public void downloadSetup()
        {
            log4.Debug("downloadSetup called.");
            // If download is needed, only start the Vendor download
            if (downloadCore == null && downloadVendor == null && isDownloadNeeded())
            {
                log4.Debug("Download needed. Starting Vendor.msi download.");
                downloadVendor = new WebClient();
                downloadVendor.DownloadFileCompleted += downloadVendor_DownloadFileCompleted;
                downloadVendor.DownloadFileAsync(new Uri(Url.DOWNLOAD_VENDOR), Path.Combine(PathTools.getRemoteInstallSetupPath(), "Vendor.msi"));
                return;
            }
            log4.Debug("Download not needed or already in progress.");
        }

        public void downloadSetup(string jobId)
        {
            log4.Info("Downloading RemoteInstall setup files");
            // Records the download in the job's log before delegating to the parameterless
            // overload.
            logDB.addLog(jobId, Messages.DOWNLOADING_PACKAGES.asJson().ToString(Formatting.None));
            downloadSetup();
        }

        /// <summary>
        /// Returns false only when QuaneVex.msi exists and the trimmed marker text equals the
        /// current SeVersion. A missing MSI, a missing or empty marker, a different version, or a
        /// read error all return true. Vendor.msi is not checked.
        /// </summary>
        public bool isDownloadNeeded()
        {
            log4.Debug("isDownloadNeeded called.");
            log4.Info("Checking version of install files.");

            // Creates the setup directory on every call, so the later File.Exists checks and the
            // downloads have a target folder.
            Directory.CreateDirectory(PathTools.getRemoteInstallSetupPath());
            bool download = true;
            //check version of MSIs
            string msiPath = Path.Combine(PathTools.getRemoteInstallSetupPath(), "QuaneVex.msi");
            if (File.Exists(msiPath))
            {
                log4.Debug($"MSI file found at: {msiPath}");
                // Check if doneFile exists
                if (File.Exists(doneFile))
                {
                    log4.Debug($"doneFile found at: {doneFile}");
                    try
                    {
                        string version = File.ReadAllText(doneFile);
                        if (!String.IsNullOrEmpty(version))
                        {
                            version = version.Trim();
                            log4.Debug($"doneFile contains version: {version}");
                            // The marker is trimmed before comparing, so a trailing newline in the
                            // file still counts as a match.
                            if (version == OsInformation.Instance.SeVersion.ToString())
                            {
                                download = false;
                                log4.Info("Install files are up to date. No download required.");
                            }
                            else
                            {
                                log4.Info($"doneFile version '{version}' does not match required SeVersion '{OsInformation.Instance.SeVersion}'. Download will be started.");
                            }
                        }
                    }
                    catch (Exception)
                    {
                        log4.Error("Failed to parse version from doneFile. Download will be started.");
                        download = true;
                    }
                }
                else
                {
                    log4.Info("doneFile does not exist. Download will be started.");
                }
                return download;
            }
            else
            {
                log4.Warn("MSI file not found. Download will be started.");
                return true; // If MSI does not exist, download is needed
            }
        }

        /// <summary>
        /// Deletes the downloaded setup packages (OCC action "deleteDownload", 315 MasterContainer),
        /// the version marker first, so a later job downloads them again. While a download is
        /// running nothing is deleted.
        /// </summary>
        public void deleteCachedPackages()
        {
            // Either WebClient being set means a download chain is running. Deleting files then
            // could leave a marker without the packages it refers to.
            if (downloadCore != null || downloadVendor != null)
            {
                log4.Warn("A download of the setup packages is running; cached packages are kept.");
                return;
            }
            // The marker is listed first, so that if a later delete throws, isDownloadNeeded still
            // returns true for the files that are left.
            foreach (string file in new[] { doneFile, Path.Combine(PathTools.getRemoteInstallSetupPath(), "QuaneVex.msi"), Path.Combine(PathTools.getRemoteInstallSetupPath(), "Vendor.msi") })
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                    log4.InfoFormat("deleted cached package file {0}", file);
                }
            }
        }

        /// <summary>
        /// Runs when QuaneVex.msi finishes, as the last step of the chain. The marker is written
        /// only on success, so a failed or cancelled download leaves isDownloadNeeded returning
        /// true.
        /// </summary>
        private void downloadCore_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Cancelled || e.Error != null)
                {
                    log4.Error("Could not download QuaneVex.msi", e.Error);
                    return; // Prevents further execution if there was an error
                }

                File.WriteAllText(doneFile, OsInformation.Instance.SeVersion.ToString());
            }
            catch (Exception ex)
            {
                log4.Error("Could not download core", ex);
            }
            finally
            {
                // Clearing the field ends the in-progress state seen by downloadSetup and
                // deleteCachedPackages.
                downloadCore.Dispose();
                downloadCore = null;
            }
        }

        /// <summary>
        /// Runs when Vendor.msi finishes. On success it starts the QuaneVex.msi download. On error
        /// or cancel the chain stops and no marker is written.
        /// </summary>
        private void downloadVendor_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Cancelled || e.Error != null)
                {
                    log4.Error("Could not download Vendor.msi", e.Error);
                    return; // Prevents further execution if there was an error
                }
                // downloadCore is set before downloadVendor is cleared in the finally block, so at
                // no point do both fields read null while the chain is still running.
                downloadCore = new WebClient();
                downloadCore.DownloadFileCompleted += downloadCore_DownloadFileCompleted;
                downloadCore.DownloadFileAsync(new Uri(Url.DOWNLOAD_CORE), Path.Combine(PathTools.getRemoteInstallSetupPath(), "QuaneVex.msi"));
            }
            catch (Exception ex)
            {
                log4.Error("Could not download Vendor", ex);
            }
            finally
            {
                downloadVendor.Dispose();
                downloadVendor = null;
            }
        }

        /// <summary>
        /// Counts queued plus running jobs, read without the lock.
        /// </summary>
        public int activeJobs
        {
            get
            {
                return runningInstalls.Count + toBeInstalledQueue.Count;
            }
        }
    }
}
