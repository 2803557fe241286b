namespace QuaneVex.RemoteInstall.Installer
{
    public enum ResultState
    {
        OK = 0,
        WARNING = 1,
        ERROR = 2
    }

    /// <summary>
    /// Outcome of one installer step. A default value has State OK and a null Message.
    /// </summary>
    public struct Result
    {
        public string Message;
        public ResultState State;

        public Result(bool success, string message)
        {
            if (success)
            {
                this.State = ResultState.OK;
            }
            else
            {
                this.State = ResultState.ERROR;
            }

            this.Message = message;
        }
        public Result(ResultState state, string message)
        {
            this.State = state;
            this.Message = message;
        }

        /// <summary>
        /// A warning still counts as success. Only ERROR makes Error true.
        /// </summary>
        public bool Success
        {
            get
            {
                return (this.State == ResultState.OK || this.State == ResultState.WARNING);
            }
        }

        public bool Error
        {
            get
            {
                return (this.State == ResultState.ERROR);
            }
        }

        /// <summary>
        /// Both properties return a new value with an empty message on each access.
        /// </summary>
        public static Result True
        {
            get { return new Result(true, ""); }
        }

        public static Result False
        {
            get { return new Result(false, ""); }
        }

        public static bool operator true(Result r)
        {
            return r.Success;
        }

        public static bool operator false(Result r)
        {
            return r.Error;
        }

        /// <summary>
        /// The negation operator follows Error, so !result is true only for ERROR, not for WARNING.
        /// </summary>
        public static bool operator !(Result r)
        {
            return r.Error;
        }
    }
}
