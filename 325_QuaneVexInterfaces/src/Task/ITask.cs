/*
 * Declares a disposable task with chainable start and stop and state flags.
 */
using System;

namespace QuaneVex.Interfaces.Task
{
    public interface ITask : IDisposable
    {
        ITask start();

        ITask stop();

        bool IsStarted { get; }
        bool IsRunning { get;}
    }
}
