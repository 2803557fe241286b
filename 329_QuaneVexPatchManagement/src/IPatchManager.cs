using QuaneVex.Interfaces.Communicator;
using QuaneVex.PatchManagement.Jobs;
using QuaneVex.PatchManagement.Progress;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace QuaneVex.PatchManagement
{
    /// <summary>
    /// What a job sees of the engine that runs it: the patch service (progress, result uploads, REST)
    /// and the container's downloads and file depot.
    /// </summary>
    public interface IPatchManager
    {
        string getContainerId();

        /// <summary>
        /// Id of the current patch run; every progress message of the run carries it.
        /// </summary>
        string getSessionId();

        /// <summary>
        /// Posts a progress message for the job. message and meta are left out of the message when
        /// not given (meta then arrives as Type.Missing, which ProgressHandler checks for).
        /// </summary>
        void sendProgress(Job job, ProgressType type, [Optional, DefaultParameterValue(true)] bool success, [Optional] string message, [Optional] object meta);

        /// <summary>
        /// Uploads a job result (a scan result as JSON, or Base64 text) to target, a path of the
        /// patch service with {containerId} and {jobId} placeholders. True when the service took it.
        /// </summary>
        bool uploadState(Job job, object state, string target);

        /// <summary>
        /// POST to the patch service; an endpoint starting with '/' is taken relative to its URL.
        /// </summary>
        IRestResult restPost(string endpoint, object data);

        /// <summary>
        /// GET; an endpoint starting with '/' is taken relative to the patch service's URL.
        /// </summary>
        IRestResult restGet(string endpoint, Dictionary<string, object> data);

        /// <summary>
        /// URL of the file depot to download through, null or empty when there is none.
        /// </summary>
        string findFileDepot();

        /// <summary>
        /// Download through the file depot (cached for cacheFor); done gets the local file, fail the
        /// error, next runs in either case.
        /// </summary>
        void download(string url, TimeSpan cacheFor, Action<string> done, Action<Exception> fail, Action next);

        /// <summary>
        /// Download straight from the origin, no cache.
        /// </summary>
        void downloadDirect(string url, Action<string> done, Action<Exception> fail, Action next);
    }
}
