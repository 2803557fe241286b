using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.Module;
using QuaneVex.PatchManagement.Jobs;
using QuaneVex.PatchManagement.Jobs.Cleanup;
using QuaneVex.PatchManagement.Progress;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace QuaneVex.PatchManagement
{
    /// <summary>
    /// The Smart-Updates module of the client container (315 builds it, 060/316 drive it): on each
    /// patch event it asks the patch service for the jobs of this container, runs them one after
    /// the other through JobFactory, and cleans the patch download folder afterwards. It also owns
    /// the marker files shared with the update splash (337) and the service (060).
    /// </summary>
    public class PatchManager : GenericModule, IPatchManager
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PatchManager));

        /// <summary>
        /// The shutdown is a patch shutdown: written by ForceRestartManager and RebootNotifyJob, and by
        /// the splash (337) before it sends command 200. Removed by markAsDone.
        /// </summary>
        public static readonly string FORCEDSHUTDOWN = PathTools.getDataFolder("suEnabled.force");

        /// <summary>
        /// The splash must run at this shutdown (337 reads it; on servers it holds a time). Removed by
        /// the splash after its run and by markAsDone.
        /// </summary>
        public static readonly string SPLASH_REQUIRED = PathTools.getDataFolder("suSplashRequired.signal");

        /// <summary>
        /// The shutdown patch run is over ("done ..." from markAsDone, "skipped" from 060's
        /// preshutdown): the splash (337) waits for it and then closes.
        /// </summary>
        public static readonly string EXECUTION_MARKER = PathTools.getDataFolder("patchRun.done");

        /// <summary>
        /// The service took the shutdown command: the splash re-sends command 200 once if it is missing.
        /// </summary>
        public static readonly string SIGNAL_RECEIVED = PathTools.getDataFolder("suSignal.received");

        /// <summary>
        /// Patch service URL when se3_su.conf has no patchUrl (the default 265 writes there).
        /// </summary>
        public const string DEFAULT_PATCH_URL = "https://config.patchservice.example";

        private const string JOBS_ENDPOINT = "/{containerId}/job";

        private readonly IContainerLink link;
        private readonly ClientContainerProperties properties;
        private readonly ProgressHandler progressHandler;
        private readonly JobFactory jobFactory;
        private readonly object runLock = new object();
        private string sessionId = Guid.NewGuid().ToString();

        public PatchManager(IContainerLink link, ClientContainerProperties properties)
        {
            this.link = link;
            this.properties = properties;
            progressHandler = new ProgressHandler(this);
            jobFactory = new JobFactory(this);
        }

        public override IModule start()
        {
            isStarted = true;
            log4.InfoFormat("SmartUpdates module started, patch service {0}", getPatchUrl());
            return this;
        }

        public override void Dispose()
        {
            ForceRestartManager.DisposeInstance();
            base.Dispose();
        }

        /// <summary>
        /// One patch run; a second event waits until the running one is over.
        /// </summary>
        public void run(PatchContext context)
        {
            lock (runLock)
            {
                isRunning = true;
                try
                {
                    if (context == PatchContext.SHUTDOWN)
                    {
                        writeMarker(SIGNAL_RECEIVED, DateTime.Now.ToString("o"));
                    }
                    sessionId = Guid.NewGuid().ToString();
                    List<JObject> jobs = fetchJobs(context);
                    log4.InfoFormat("Patch run {0} ({1}): {2} job(s)", sessionId, context, jobs.Count);
                    foreach (JObject json in jobs)
                    {
                        Job job;
                        try
                        {
                            job = jobFactory.createJob(json);
                        }
                        catch (Exception e)
                        {
                            log4.Error("Could not create patch job " + json["jobId"], e);
                            continue;
                        }
                        bool success = job.execute();
                        log4.InfoFormat("Patch job {0} finished, success: {1}", job.JobId, success);
                    }
                    PatchDownloadCleaner.Run();
                }
                catch (Exception e)
                {
                    log4.Error("Patch run failed", e);
                }
                finally
                {
                    isRunning = false;
                }
            }
        }

        /// <summary>
        /// Ends a shutdown patch run: writes the execution marker the splash waits for and removes
        /// the force and splash signals, so that the next shutdown is an ordinary one again.
        /// </summary>
        public static void markAsDone()
        {
            writeMarker(EXECUTION_MARKER, "done " + DateTime.Now.ToString("o"));
            foreach (string signal in new[] { FORCEDSHUTDOWN, SPLASH_REQUIRED })
            {
                try
                {
                    File.Delete(signal);
                }
                catch (Exception e)
                {
                    log4.Warn("Could not remove " + signal, e);
                }
            }
        }

        private static void writeMarker(string path, string content)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, content);
            }
            catch (Exception e)
            {
                log4.Error("Could not write " + path, e);
            }
        }

        /// <summary>
        /// GET {patchUrl}/{containerId}/job with the context, the force flag and the session: a JSON
        /// array of job objects, or an object holding them under "jobs". None when the service fails.
        /// </summary>
        private List<JObject> fetchJobs(PatchContext context)
        {
            var result = new List<JObject>();
            IRestResult res = restGet(JOBS_ENDPOINT.FormatWith(new { containerId = getContainerId() }), new Dictionary<string, object>
            {
                { "context", context.ToString() },
                { "force", File.Exists(FORCEDSHUTDOWN) },
                { "sessionId", sessionId }
            });
            if (res == null || !res.IsOK)
            {
                log4.ErrorFormat("Could not get patch jobs: {0}", res?.StatusDescription);
                return result;
            }
            JArray jobs = res.JsonArray ?? res.Json?["jobs"] as JArray;
            if (jobs != null)
            {
                foreach (JToken job in jobs)
                {
                    if (job is JObject o)
                    {
                        result.Add(o);
                    }
                }
            }
            return result;
        }

        private string getPatchUrl()
        {
            try
            {
                string url = new PropertyReader("se3_su.conf").readProperty("patchUrl");
                return string.IsNullOrEmpty(url) ? DEFAULT_PATCH_URL : url;
            }
            catch (Exception)
            {
                return DEFAULT_PATCH_URL;
            }
        }

        private string resolve(string endpoint)
        {
            return endpoint != null && endpoint.StartsWith("/") ? getPatchUrl().TrimEnd('/') + endpoint : endpoint;
        }

        public string getContainerId()
        {
            return properties?.ContainerId;
        }

        public string getSessionId()
        {
            return sessionId;
        }

        public void sendProgress(Job job, ProgressType type, [Optional, DefaultParameterValue(true)] bool success, [Optional] string message, [Optional] object meta)
        {
            progressHandler.sendProgres(job, type, success, message, meta);
        }

        public bool uploadState(Job job, object state, string target)
        {
            IRestResult res = restPost(target.FormatWith(new { containerId = getContainerId(), jobId = job.JobId }), state);
            if (res == null || !res.IsOK)
            {
                log4.ErrorFormat("Upload to {0} failed: {1}", target, res?.StatusDescription);
                return false;
            }
            return true;
        }

        public IRestResult restPost(string endpoint, object data)
        {
            return link.restPost(resolve(endpoint), data);
        }

        public IRestResult restGet(string endpoint, Dictionary<string, object> data)
        {
            return link.restGet(resolve(endpoint), data);
        }

        public string findFileDepot()
        {
            try
            {
                return link.findFiledepot();
            }
            catch (Exception e)
            {
                log4.Info("No file depot found", e);
                return null;
            }
        }

        public void download(string url, TimeSpan cacheFor, Action<string> done, Action<Exception> fail, Action next)
        {
            link.download(url, cacheFor, done, fail, next);
        }

        public void downloadDirect(string url, Action<string> done, Action<Exception> fail, Action next)
        {
            link.downloadDirect(url, done, fail, next);
        }
    }
}
