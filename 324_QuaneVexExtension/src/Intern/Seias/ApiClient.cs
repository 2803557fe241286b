/*
 * Thin REST client for the server's container interface, with one static method per endpoint and
 * no shared state between calls. Each method builds a new RestClient for config.IASUrl and applies
 * the proxy settings through setProxy. It then POSTs to config.ContextPath + a base path + an
 * endpoint suffix. Patch calls use the patch base path and the license call uses the virus base
 * path. Bodies are either JSON objects or multipart uploads with an "info" JSON part. The raw
 * response is returned without checking its status, so callers must inspect it.
 */
namespace QuaneVex.Extension.Intern.Seias
{
    using RestSharp;

    using System;
    using System.Reflection;
    using System.Text;
    using System.Net;
    using Newtonsoft.Json;
    using log4net;
    using QuaneVex.DataTypes;

    class ApiClient
    {

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static string SE_EXT_PATCH_BASE_PATH = "/rest/seext/patch/2.0";
        private static string SE_EXT_VIRUS_BASE_PATH = "/rest/seext/virus/1.0";
        /// <summary>
        /// Maps the configured proxy type onto client.Proxy. Null or DISABLED clears the proxy,
        /// DEFAULT takes the system proxy, and CUSTOM builds a WebProxy from host and port. Any
        /// other type leaves client.Proxy as RestClient set it.
        /// </summary>
        private static void setProxy(ProxyConfig proxy, RestClient client)
        {
            if (proxy == null || proxy.Type == DataTypes.Enums.ProxyType.DISABLED)
            {
                client.Proxy = null;
                logger.Debug("Proxy disabled");
            }
            else if (proxy.Type == DataTypes.Enums.ProxyType.DEFAULT)
            {
                client.Proxy = System.Net.WebRequest.GetSystemWebProxy();
                logger.Debug("Using system default proxy");
            }
            else if (proxy.Type == DataTypes.Enums.ProxyType.CUSTOM)
            {
                client.Proxy = new WebProxy(proxy.Host, proxy.Port);
                // Credentials are attached only when a user name or password is given. If both are
                // empty, the custom proxy is used without authentication.
                if (!string.IsNullOrEmpty(proxy.Username) || !string.IsNullOrEmpty(proxy.Password))
                {
                    if (!string.IsNullOrEmpty(proxy.Domain))
                    {
                        // The domain is folded into the user name rather than passed separately,
                        // e.g. Domain "CORP" and Username "svc" give the user "CORP\svc".
                        client.Proxy.Credentials = new NetworkCredential(string.Format("{0}\\{1}", proxy.Domain, proxy.Username), proxy.Password);
                        logger.Debug("Using custom proxy with domain\\user");
                    }
                    else
                    {
                        client.Proxy.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
                        logger.Debug("Using custom proxy");
                    }
                }
            }
        }

        /// <summary>
        /// Posts a progress report as JSON. The inherited ContainerId and Token of jobProgress are
        /// not filled in here, so the caller must set them.
        /// </summary>
        public static IRestResponse JobProgress(PatchManagementConfig config, Progress jobProgress)
        {   
            RestClient client = new RestClient(config.IASUrl);
            setProxy(config.Proxy, client);
            // With ContextPath "/ias" the request path is
            // "/ias/rest/seext/patch/2.0/container/job/progress", resolved against IASUrl.
            RestRequest req = new RestRequest(config.ContextPath + SE_EXT_PATCH_BASE_PATH + "/container/job/progress", Method.POST);
            req.RequestFormat = DataFormat.Json;
            req.AddBody(jobProgress);

            return client.Execute(req);
        }

        /// <summary>
        /// Like JobProgress, but posts a WELRATOProgress to the brctprogress endpoint. The caller
        /// again supplies ContainerId and Token.
        /// </summary>
        public static IRestResponse WELRATOProgress(PatchManagementConfig config, WELRATOProgress welraToProgress)
        {
            RestClient client = new RestClient(config.IASUrl);
            setProxy(config.Proxy, client);
            RestRequest req = new RestRequest(config.ContextPath + SE_EXT_PATCH_BASE_PATH + "/container/job/brctprogress", Method.POST);
            req.RequestFormat = DataFormat.Json;
            req.AddBody(welraToProgress);

            return client.Execute(req);
        }


        /// <summary>
        /// Uploads a job result as multipart. Credentials, job id and exit code go in a JSON "info"
        /// part, and the raw bytes go in a "jobResult" part.
        /// </summary>
        public static IRestResponse jobResult(PatchManagementConfig config, string jobId, byte[] jobResult, int exitCode)
        {   
            RestClient client = new RestClient(config.IASUrl);
            setProxy(config.Proxy, client);
            RestRequest req = new RestRequest(config.ContextPath + SE_EXT_PATCH_BASE_PATH + "/container/job/resultfile4", Method.POST);

            JobResultRequest jobResultRequest = new JobResultRequest();
            jobResultRequest.ContainerId = config.ContainerId;
            jobResultRequest.Token = config.Token;
            jobResultRequest.JobId = jobId;
            jobResultRequest.ExitCode = exitCode;

            // The metadata is serialized with Json.NET to UTF-8 bytes, because a multipart file
            // part carries bytes rather than an object body.
            var infoBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jobResultRequest));
            req.AddFile("info", infoBytes, "info", "application/json");
            req.AddFile("jobResult", jobResult, "jobResult");
            return client.Execute(req);
        }

        /// <summary>
        /// Same multipart pattern as jobResult. Here the "info" part names the blob key, and the
        /// "blob" part carries the bytes.
        /// </summary>
        public static IRestResponse jobAddBlob(PatchManagementConfig config, string jobId, string blobKey, byte[] blob)
        {
            RestClient client = new RestClient(config.IASUrl);
            setProxy(config.Proxy, client);
            RestRequest req = new RestRequest(config.ContextPath + SE_EXT_PATCH_BASE_PATH + "/container/job/addblob", Method.POST);

            JobAddBlobRequest jobResultRequest = new JobAddBlobRequest();
            jobResultRequest.ContainerId = config.ContainerId;
            jobResultRequest.Token = config.Token;
            jobResultRequest.JobId = jobId;
            jobResultRequest.BlobKey = blobKey;

            var infoBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jobResultRequest));
            req.AddFile("info", infoBytes, "info", "application/json");
            req.AddFile("blob", blob, "blob");
            return client.Execute(req);
        }

        /// <summary>
        /// Requests the install file for a job. The Accept header asks for octet-stream, so the
        /// payload is read from the response's raw bytes rather than deserialized.
        /// </summary>
        public static IRestResponse RequestInstallFile(PatchManagementConfig config, string jobId)
        {
            RestClient client = new RestClient(config.IASUrl);
            setProxy(config.Proxy, client);
            RestRequest req = new RestRequest(config.ContextPath + SE_EXT_PATCH_BASE_PATH + "/container/job/installfile", Method.POST);
            req.AddHeader("Accept", "application/octet-stream");
            req.RequestFormat = DataFormat.Json;
            req.AddBody(new InstallFileRequest { ContainerId = config.ContainerId, Token = config.Token, JobId = jobId });

            return client.Execute(req);
        }

        /// <summary>
        /// Polls for updates and deserializes the response into Update, giving the available
        /// updates and the job list. The caller-supplied system start time is sent along with the
        /// credentials.
        /// </summary>
        public static IRestResponse<Update> UpdateJobs(PatchManagementConfig config, DateTime systemStartTime)
        {
            
            RestClient client = new RestClient(config.IASUrl);
            setProxy(config.Proxy, client);
            RestRequest req = new RestRequest(config.ContextPath + SE_EXT_PATCH_BASE_PATH + "/container/update", Method.POST);
            req.RequestFormat = DataFormat.Json;
            req.AddBody(new UpdateRequest { ContainerId = config.ContainerId, Token = config.Token, SystemStartTime = systemStartTime });

            return client.Execute<Update>(req);
        }

        /// <summary>
        /// Requests a license file from the virus endpoint, sending the hash of the current license
        /// and its optional expiration date. The payload is returned as octet-stream.
        /// </summary>
        public static IRestResponse GetLicenseFile(AntiVirusManagementConfig config, string oldLicenseHash, DateTime? licenseExpirationDate)
        {
            RestClient client = new RestClient(config.IASUrl);
            setProxy(config.Proxy, client);
            RestRequest req = new RestRequest(config.ContextPath + SE_EXT_VIRUS_BASE_PATH + "/license/get", Method.POST);
            req.AddHeader("Accept", "application/octet-stream");
            req.RequestFormat = DataFormat.Json;
            req.AddBody(new LicenseFileRequest { ContainerId = config.ContainerId, Token = config.Token, ContainerType = config.ContainerType, MD5 = oldLicenseHash, ExpirationDate = licenseExpirationDate });

            // Only container id, type and hash are logged; the token is left out.
            logger.Debug(string.Format("GetLicense: cid={0} type={1} oldhash={2}", config.ContainerId, config.ContainerType, oldLicenseHash));

            return client.Execute(req);
        }

        /// <summary>
        /// job must not be null, since its JobId is read. reference is sent as Ref.
        /// </summary>
        public static IRestResponse ValidateJob(PatchManagementConfig config, Job job, string reference)
        {
            RestClient client = new RestClient(config.IASUrl);
            setProxy(config.Proxy, client);
            RestRequest req = new RestRequest(config.ContextPath + SE_EXT_PATCH_BASE_PATH + "/container/job/validate", Method.POST);
            req.RequestFormat = DataFormat.Json;
            req.AddBody(new JobValidationRequest { ContainerId = config.ContainerId, Token = config.Token, JobId = job.JobId, Ref = reference });

            return client.Execute(req);
        }
    }
}
