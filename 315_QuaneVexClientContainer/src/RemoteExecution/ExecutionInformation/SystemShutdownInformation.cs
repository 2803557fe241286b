using System;
using QuaneVex.Interfaces.RemoteExecution;

namespace QuaneVex.Client.Container.RemoteExecution.ExecutionInformation
{
    /// <summary>
    /// Shuts the machine down or restarts it on the server's request, through shutdown.exe with
    /// a one minute warning; force closes applications without asking.
    /// </summary>
    public class SystemShutdownInformation : GenericExecutionInformation
    {
        public SystemShutdownInformation(bool reboot, bool force)
        {
            base.Path = Environment.SystemDirectory;
            Name = "shutdown.exe";
            Args = (reboot ? "/r" : "/s") + (force ? " /f" : string.Empty) + " /t 60 /d p:0:0";
        }

        public override bool IsService => false;
        public override bool AdministratorRequired => true;
        public override bool ValidCredentialsRequired => false;
        public override bool WaitForFinish => true;
        public override bool fullfillRequirements() => true;

        public override bool initResult()
        {
            Result = new Result(true, Args);
            return true;
        }
    }
}
