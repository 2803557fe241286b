/*
 * Base description of a process run: subclasses state service, administrator, credential and wait
 * requirements, and this class adds a fixed timeout, a lazily started clock and a write-once
 * result that HasResult and ExecRequired report on.
 */
using System;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Interfaces.Result;

namespace QuaneVex.Interfaces.RemoteExecution
{
    public abstract class GenericExecutionInformation : IExecutionInformation
    {
        protected DateTime startedAt;
        protected IExecutionResult result;

        public abstract bool IsService { get; }

        public abstract bool AdministratorRequired { get; }

        public abstract bool ValidCredentialsRequired { get; }

        public abstract bool WaitForFinish { get; }

        public int Timeout
        {
            get
            {
                // 600000 ms equals ten minutes.
                return 600000;
            }
        }

        public bool Timedout
        {
            get
            {
                // The clock starts on the first Timedout read, which therefore always returns
                // false.
                if (startedAt == default(DateTime))
                {
                    startedAt = DateTime.UtcNow;
                }

                var now = DateTime.UtcNow;
                return startedAt.AddMilliseconds(Timeout) < now;
            }
        }

        public string Path { get; set; }
        public string Name { get; set; }
        public string Args { get; set; }

        public IExecutionResult Result
        {
            get
            {
                return result;
            }
            set
            {
                // Once set, the result sticks until reset; later assignments are silently ignored.
                if (result == null) result = value;
            }
        }

        public bool HasResult
        {
            get
            {
                if (result != null)
                {
                    return true;
                }
                return false;
            }
        }

        public bool ExecRequired
        {
            get { return !HasResult; }
        }

        public bool reset()
        {
            // Only the result is cleared; startedAt stays, so the timeout clock is not restarted.
            result = null;
            return true;
        }

        public abstract bool fullfillRequirements();

        public abstract bool initResult();
    }
}
