/*
 * Declares what a runner needs about a process: path, name and arguments, requirement flags,
 * timeout state, and a result slot with initResult, reset and fullfillRequirements hooks.
 */
using QuaneVex.Interfaces.Result;

namespace QuaneVex.Interfaces.RemoteExecution
{
    public interface IExecutionInformation
    {
        int Timeout { get; }
        bool Timedout { get; }
        bool IsService { get; }
        bool AdministratorRequired { get; }
        bool ValidCredentialsRequired { get; }
        string Path { get; }
        string Name { get; }
        string Args { get; }
        IExecutionResult Result { get; set; }
        bool HasResult { get; }
        bool ExecRequired { get; }
        bool WaitForFinish { get; }

        bool initResult();
        bool reset();
        bool fullfillRequirements();
    }
}
