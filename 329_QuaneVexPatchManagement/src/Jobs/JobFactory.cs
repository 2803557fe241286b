/*
 * Maps the jobType string of an incoming JSON job to a concrete Job subclass, passing the shared
 * patch manager to each so they can report progress.
 */
using log4net;
using Newtonsoft.Json.Linq;

namespace QuaneVex.PatchManagement.Jobs
{
    class JobFactory
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(JobFactory));
        private readonly IPatchManager manager;

        public JobFactory(IPatchManager manager)
        {
            this.manager = manager;
        }

        public Job createJob(JObject json)
        {
            // Unknown or missing types fall through to this EmptyJob, so callers always get a
            // non-null job and the error is only logged.
            Job job = new EmptyJob();
            string jobType = json["jobType"]?.ToString();
            log4.InfoFormat("Found Job, type: {0}", jobType);
            switch (jobType)
            {
                // DOWNLOAD and DOWNLOAD_WELRATO build different classes; the latter also records
                // the payload in the download history when constructed.
                case "DOWNLOAD":
                    job = new DownloadJob(json, manager);
                    break;
                case "SCAN_WINDOWS":
                    // Both scan types share ScanJob and differ only in the enum, which picks the
                    // result file and upload target.
                    job = new ScanJob(json, manager, ScanJob.scanJobType.SCAN_WINDOWS);
                    break;
                case "SCAN_THIRD_PARTY":
                    job = new ScanJob(json, manager, ScanJob.scanJobType.SCAN_THIRD_PARTY);
                    break;
                case "INSTALL":
                    job = new InstallJob(json, manager);
                    break;
                case "DOWNLOAD_WELRATO":
                    job = new DownloadWelrato(json, manager);
                    break;
                case "REBOOT_NOTIFY":
                    job = new RebootNotifyJob(json, manager);
                    break;
                case "FORCE_REBOOT":
                    job = new ForceRebootJob(json, manager);
                    break;
                default:
                    log4.ErrorFormat("unkown patch job type {0}", jobType);
                    break;
            }
            return job;
        }
    }
}
