/*
 * Add-blob metadata: credentials, the job id and the key the blob is stored under.
 */
namespace QuaneVex.Extension.Intern.Seias
{
    class JobAddBlobRequest : AuthInfo
    {
        public string JobId { get; set; }

        public string BlobKey { get; set; }
    }
}
