using QuaneVex.Interfaces.RemoteExecution;

namespace QuaneVex.Client.Container.RemoteExecution.ExecutionInformation
{
    /// <summary>
    /// (Re)starts the installed remote-support service.
    /// </summary>
    internal class PcVisitStartInformation : GenericExecutionInformation
    {
        internal const string SERVICE_NAME = "caloa agent service 1.5";

        public PcVisitStartInformation()
        {
            Name = SERVICE_NAME;
        }

        public override bool IsService => true;
        public override bool AdministratorRequired => true;
        public override bool ValidCredentialsRequired => false;
        public override bool WaitForFinish => false;
        public override bool fullfillRequirements() => true;

        public override bool initResult()
        {
            Result = new Result(true, "pcvisit started");
            return true;
        }
    }
}
