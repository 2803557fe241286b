/*
 * Base for all jobs: it keeps the raw JSON payload, the job id taken from its jobId field and the
 * patch manager, and wraps each subclass's doExecute in execute. execute sends JOB_START, runs
 * doExecute, restores registry settings and then sends JOB_FINISH with the success flag, skipping
 * every progress message when no manager is set.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.PatchManagement.Progress;
using QuaneVex.Utilities;
using System;

namespace QuaneVex.PatchManagement.Jobs
{
    public abstract class Job
    {
        private ILog log = LogManager.GetLogger(typeof(Job));
        protected JObject json;

        protected abstract bool doExecute();

        internal string JobId
        {
            get;
            set;
        }

        protected IPatchManager Manager
        {
            get;
        }

        protected Job(JObject json, IPatchManager manager)
        {
            this.json = json;
            this.Manager = manager;
            // A missing jobId leaves JobId null instead of throwing, while a null json throws
            // here.
            JobId = json["jobId"]?.ToString();
        }

        public string replaceCommonPaths(string s)
        {
            // Fills named placeholders such as {welratoPath} in s with local folders; null input
            // returns null.
            return s?.FormatWith
            (
                new
                {
                    servicePath = PathTools.getServicePath(),
                    welratoPath = PathTools.getWelratoPath(),
                    downloadPath = PathTools.getDownloadPath(),
                    dataFolder = PathTools.getDataFolder(),
                    logPath = PathTools.getLogPath()
                }
            );
        }

        internal bool execute()
        {
            log.Debug("Starting generic job execution.");
            if(Manager != null)
                Manager.sendProgress(this, ProgressType.JOB_START);
            bool success = doExecute();
            // Runs after both success and failure, but an exception from doExecute skips it and
            // the finish message and propagates to the caller.
            Helpers.RegistryHelpers.restoreRegistrySettings();
            if (success)
            {
                if(Manager != null)
                    Manager.sendProgress(this, ProgressType.JOB_FINISH);
                log.Debug("Job successfully executed.");
            }
            else
            {
                if (Manager != null)
                    Manager.sendProgress(this, ProgressType.JOB_FINISH, false, "Check Progress for further details.");
            }
            log.Debug("Ending generic job execution.");
            return success;
        }
    }
}
