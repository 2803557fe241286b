/*
 * Declares a startable process with started and running flags and a settable execution result.
 */
using QuaneVex.Interfaces.Result;

namespace QuaneVex.Interfaces.RemoteExecution
{
    public interface IExecutionProcess
    {
        bool start();

        bool IsRunning { get; }
        bool IsStarted { get; }

        IExecutionResult Result { get; set; }
    }
}
