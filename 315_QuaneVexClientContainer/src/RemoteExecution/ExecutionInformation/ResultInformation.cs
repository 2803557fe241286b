using QuaneVex.Interfaces.RemoteExecution;

namespace QuaneVex.Client.Container.RemoteExecution.ExecutionInformation
{
    /// <summary>
    /// An execution that is already decided: it carries its result and runs nothing.
    /// </summary>
    internal class ResultInformation : GenericExecutionInformation
    {
        public ResultInformation(bool success, string message)
        {
            Result = new Result(success, message);
        }

        public override bool IsService => false;
        public override bool AdministratorRequired => false;
        public override bool ValidCredentialsRequired => false;
        public override bool WaitForFinish => false;
        public override bool fullfillRequirements() => false;
        public override bool initResult() => Result.Success;
    }
}
