using Newtonsoft.Json.Linq;
using QuaneVex.Interfaces.Result;

namespace QuaneVex.Client.Container.RemoteExecution
{
    /// <summary>
    /// Immutable execution outcome; Data defaults to an empty JArray so that readers can enumerate
    /// it without a null check.
    /// </summary>
    public class Result : IExecutionResult
    {
        public Result(bool success) : this(success, string.Empty) { }
        public Result(bool success, string message) : this(success, message, new JArray()) { }
        public Result(bool success, string message, JArray data)
        {
            this.success = success;
            this.message = message;
            this.data = data;
        }
        private bool success;
        public bool Success {
            get
            {
                return this.success;
            }
        }
        private string message = string.Empty;
        public string Message {
            get
            {
                return this.message;
            }
        }
        private JArray data = new JArray();
        public JArray Data {
            get
            {
                return this.data;
            }
        }
    }
}
