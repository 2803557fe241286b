/*
 * Base for timer-driven tasks: a subclass's start calls doStart, which first runs stop so only one
 * timer is held, then creates the new one. stop disposes the timer, swallowing any error, and
 * clears isStarted; isRunning and setting isStarted are left to subclasses.
 */
using System.Threading;
using QuaneVex.Interfaces.Task;

namespace QuaneVex.Interfaces.Task
{
    public abstract class GenericTask : ITask
    {
        private Timer timer;

        protected bool isStarted = false;

        protected bool isRunning = false;

        public abstract ITask start();

        protected ITask doStart(TimerCallback callback, object state, long dueTime, long period)
        {
            stop();
            // Times are milliseconds; a period of Timeout.Infinite makes the callback fire only
            // once.
            timer = new Timer(callback, state, dueTime, period);
            return this;
        }

        public ITask stop()
        {
            if (timer != null)
            {
                try
                {
                    timer.Dispose();
                }
                catch
                {
                    // ignored
                }
            }
            
            timer = null;
            isStarted = false;
            return this;
        }

        public virtual void Dispose()
        {
            stop();
        }

        public bool IsStarted
        {
            get { return isStarted; }
        }

        public bool IsRunning
        {
            get { return isRunning; }
        }
    }
}
