using Newtonsoft.Json.Linq;
using QuaneVex.PatchManagement.Progress;

namespace QuaneVex.PatchManagement.Jobs
{
    /// <summary>
    /// Job if something goes wrong durign execution of GetJobDetails
    /// </summary>
    internal class EmptyJob : Job
    {
        public static readonly string EMPTY_JOB = "EMPTY_JOB";

        /// <summary>
        /// The placeholder JSON only satisfies the base constructor; ProgressHandler drops all
        /// progress for the EMPTY_JOB id, so the null manager is never used there.
        /// </summary>
        internal EmptyJob() : base(JObject.Parse("{json:'0'}"), null)
        {
            JobId = EMPTY_JOB; 
        }

        /// <summary>
        /// Always reports failure.
        /// </summary>
        protected override bool doExecute()
        {
            return false;
        }
    }
}
