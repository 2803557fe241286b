// Replacement for the SMO enums and marker types 228 and 231 name: DatabaseStatus and
// Agent.CompletionResult (SqlEnum) with SMO's values, and Sdk.Sfc.SqlRequest, which they only use
// to find the assembly.
using System;

namespace Microsoft.SqlServer.Management.Smo
{
    [Flags]
    public enum DatabaseStatus
    {
        Normal = 1,
        Restoring = 2,
        RecoveryPending = 4,
        Recovering = 8,
        Suspect = 16,
        Offline = 32,
        Standby = 64,
        Shutdown = 128,
        EmergencyMode = 256,
        AutoClosed = 512,
        Inaccessible = 992
    }
}

namespace Microsoft.SqlServer.Management.Smo.Agent
{
    public enum CompletionResult
    {
        Failed = 0,
        Succeeded = 1,
        Retry = 2,
        Cancelled = 3,
        InProgress = 4,
        Unknown = 5
    }
}

namespace Microsoft.SqlServer.Management.Sdk.Sfc
{
    public class SqlRequest
    {
    }
}
