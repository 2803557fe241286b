/*
 * Install-file request body: the inherited credentials plus the job id.
 */
namespace QuaneVex.Extension.Intern.Seias
{
    class InstallFileRequest: AuthInfo
    {
        public string JobId { get; set; }

    }
}
