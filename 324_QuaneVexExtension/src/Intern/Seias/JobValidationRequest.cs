/*
 * Job-validation body: credentials, the job id and a caller-given reference.
 */
namespace QuaneVex.Extension.Intern.Seias
{
    class JobValidationRequest : AuthInfo
    {
        public string JobId { get; set; }

        public string Ref { get; set; }

    }
}
