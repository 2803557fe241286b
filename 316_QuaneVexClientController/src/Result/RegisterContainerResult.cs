using QuaneVex.Interfaces.Result;

namespace QuaneVex.Client.Controller.Result {
    /// <summary>
    /// Outcome of registering a container: on success the id the server gave it.
    /// </summary>
    public class RegisterContainerResult : IRegisterContainerResult {
        public RegisterContainerResult(bool success) : this(success, null) { }

        public RegisterContainerResult(bool success, string containerId) {
            Success = success;
            ContainerId = containerId;
        }

        public bool Success { get; }
        public string ContainerId { get; }
    }
}
