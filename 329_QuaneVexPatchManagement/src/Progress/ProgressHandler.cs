/*
 * Posts a job's progress to a REST endpoint built from the container id and the job id. The body
 * is an ExpandoObject holding the type, the success flag, the session id and, when supplied, a
 * message and meta data. Jobs with the EMPTY_JOB id are skipped, and any exception is logged and
 * turned into a null result.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.PatchManagement.Jobs;
using QuaneVex.Utilities;
using System;
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace QuaneVex.PatchManagement.Progress
{
    internal class ProgressHandler
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProgressHandler));

        private IPatchManager manager;

        /// <summary>
        /// FormatWith fills the braces from the property names of the anonymous object passed in.
        /// </summary>
        private string basePath = "/{containerId}/job/{jobId}/progress";

        public ProgressHandler(IPatchManager manager)
        {
            this.manager = manager;
        }

        public IRestResult sendProgres(Job job, ProgressType type, bool success, [Optional] string message, [Optional] object meta)
        {
            try
            {
                // The placeholder EmptyJob has no job id known to the server, so nothing is
                // posted.
                if (job.JobId == EmptyJob.EMPTY_JOB)
                {
                    return null;
                }

                string endpoint = basePath.FormatWith(new { containerId = manager.getContainerId(), jobId = job.JobId });

                dynamic progressObject = new ExpandoObject();
                // For example, ProgressType.DOWNLOAD_START is sent as "DOWNLOAD_START".
                progressObject.type = type.ToString().ToUpper();
                progressObject.success = success;
                progressObject.sessionId = manager.getSessionId();
                // An omitted message arrives as null, which fails the type test, so the property
                // is left out.
                if (message is string)
                {
                    progressObject.message = message;
                }
                // An omitted object parameter marked [Optional] arrives as Missing.Value, so meta
                // is added only when the caller passed one, and an explicit null is still added.
                if (!(meta is Missing))
                {
                    progressObject.meta = meta;
                }

                return manager.restPost(endpoint, progressObject);
            }
            catch (Exception e)
            {
                log4.Error("Could not send progress data", e);
                return null;
            }
        }
    }
}
