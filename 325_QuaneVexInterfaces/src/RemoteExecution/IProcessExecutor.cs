/*
 * Declares a disposable executor, startable plainly or with start and exit callbacks.
 */
using System;

namespace QuaneVex.Interfaces.RemoteExecution
{
    public interface IProcessExecutor : IDisposable
    {
        bool start();
        bool start(Func<bool> onStarted, Func<Exception, bool> onExit);
        bool stop();
    }
}
