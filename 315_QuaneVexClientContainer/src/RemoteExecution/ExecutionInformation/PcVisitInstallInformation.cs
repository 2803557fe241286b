using System.IO;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.RemoteExecution.ExecutionInformation
{
    /// <summary>
    /// Installs the remote-support host: the setup named by the server (its download address) is
    /// fetched into the temp folder and run; the result says whether the service is there then.
    /// </summary>
    internal class PcVisitInstallInformation : GenericExecutionInformation
    {
        private const string NAME_EXE = "pcvisit_RemoteHost_15_Setup.exe";
        private readonly string setupUrl;

        public PcVisitInstallInformation(string setupUrl)
        {
            this.setupUrl = setupUrl;
            base.Path = System.IO.Path.GetTempPath();
            Name = NAME_EXE;
            Args = string.Empty;
        }

        public override bool IsService => false;
        public override bool AdministratorRequired => true;
        public override bool ValidCredentialsRequired => false;
        public override bool WaitForFinish => true;

        public override bool fullfillRequirements()
        {
            string setup = System.IO.Path.Combine(base.Path, NAME_EXE);
            FileDownload.Instance.download(setupUrl, done: file => File.Copy(file, setup, true));
            return File.Exists(setup);
        }

        public override bool initResult()
        {
            var check = new PcVisitCheckInformation();
            check.initResult();
            Result = check.Result;
            return Result.Success;
        }
    }
}
