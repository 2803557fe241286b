using System.Security;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.RemoteExecution.ExecutionInformation
{
    /// <summary>
    /// Opens a remote PowerShell terminal: the PowerShell wrapper beside the service hosts the
    /// session (QuaneVex.Powershell.Console) in the given context ("SYSTEM", "ENTRAID" or a local
    /// account); unless the server skips it, the account's credentials must be valid.
    /// </summary>
    internal class RemotePowershellInformation : GenericExecutionInformation
    {
        private const string NAME_EXE = "QuaneVexPowerShellWrapper.exe";
        private readonly bool skipCredentialsCheck;

        public RemotePowershellInformation(string context, bool skipCredentialsCheck, string user, SecureString password, object properties)
        {
            this.skipCredentialsCheck = skipCredentialsCheck;
            base.Path = PathTools.getServicePath();
            Name = NAME_EXE;
            Args = "\"" + context + "\" \"" + user + "\"";
        }

        public override bool IsService => false;
        public override bool AdministratorRequired => false;
        public override bool ValidCredentialsRequired => !skipCredentialsCheck;
        public override bool WaitForFinish => false;
        public override bool fullfillRequirements() => System.IO.File.Exists(System.IO.Path.Combine(base.Path, NAME_EXE));

        public override bool initResult()
        {
            Result = new Result(true, "remote powershell started");
            return true;
        }
    }
}
