/*
 * Job-result metadata: credentials, the job id and the job's exit code.
 */
namespace QuaneVex.Extension.Intern.Seias
{
    class JobResultRequest : AuthInfo
    {
        public string JobId { get; set; }

        public int ExitCode { get; set; }
    }
}
