/*
 * Plain message payloads with only settable properties and no logic: initialization data, a token
 * refresh, and a shutdown request and report.
 */
namespace QuaneVex.SmartDeploy.Intercom {
    public class InitData {
        public string ContainerId { get; set; }
        public string ConfigUrl { get; set; }
        public string Token { get; set; }
    }

    public class InitRequest {
    }

    public class RefreshToken {
        public string Token { get; set; }
    }

    public class ShutdownReport {
        public string Reason { get; set; }

        /// <summary>
        /// Nullable, so a report can leave the exit code unset.
        /// </summary>
        public int? ExitCode { get; set; }

        public bool WasExpected { get; set; }
    }

    public class ShutdownRequest {
        public string Reason { get; set; }
    }
}
