/*
 * Base for modules: subclasses supply start, while stop disposes any process executor and clears
 * both state flags, and Dispose simply calls stop.
 */
using QuaneVex.Interfaces.RemoteExecution;

namespace QuaneVex.Interfaces.Module
{
    public abstract class GenericModule : IModule
    {
        protected IProcessExecutor processExecutor;

        protected bool isStarted = false;

        protected bool isRunning = false;

        public abstract IModule start();

        public IModule stop()
        {
            // With no executor assigned there is nothing to release, but the flags below are still
            // reset.
            if (processExecutor != null)
            {
                processExecutor.Dispose();
            }

            isStarted = false;
            isRunning = false;
            return this;
        }

        /// <summary>
        /// An override that skips stop leaves the executor undisposed and the flags set.
        /// </summary>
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
