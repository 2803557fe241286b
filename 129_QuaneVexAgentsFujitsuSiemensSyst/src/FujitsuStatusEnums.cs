/*
 * Gives names to numeric status, severity and update codes as int-backed enumerations with
 * explicit values, so a received integer can be cast directly to its member. No enumeration
 * defines zero, so a default or unset field holds 0, which matches no member and prints as "0".
 */
namespace QuaneVex.Agents.FujitsuSiemensSystemhealthAgent
{
    /// <summary>
    /// The same name can carry different numbers in different enumerations: Unknown is 1 here but 5
    /// in OverallSubSystemStatus, so cast each code through its own type.
    /// </summary>
    public enum ComponentStatus : int
    {
        Unknown = 1,
        OK = 2,
        Identify = 3,
        PreFailure = 4,
        Failure = 5,
        NotPresent = 6,
    }

    public enum MessageSeverity : int
    {
        Info = 1,
        Minor = 2,
        Major = 3,
        Critical = 4,
    }

    public enum OverallSubSystemStatus : int
    {
        OK = 1,
        Degraded = 2,
        Error = 3,
        Failed = 4,
        Unknown = 5,
    }

    public enum OverallSystemStatus : int
    {
        OK = 1,
        Warning = 2,
        Error = 3,
        Failed = 4,
        Unknown = 5,
    }

    public enum Repo2InstallStatus : int
    {
        Unknown = 1,
        RepositoryIsNewest = 2,
        RepositoryIsNewer = 3,
        Equal = 4,
        HighestDowngrade = 5,
        RepositoryIsOlder = 6,
    }

    public enum SubComponentStatus : int
    {
        OK = 1,
        Degraded = 2,
        Error = 3,
        Failed = 4,
        Unknown = 5,
        NotPresent = 6,
        NotManageable = 7,
    }

    public enum UpdateConfigStatus : int
    {
        OK = 1,
        AccessModeIllegal = 2,
        RepositoryAccessFailled = 3,
        RepositoryCreationOrAccessFailed = 4,
        DeleteNotAllowed = 5,
        UpdateNotAllowed = 6,
        UpdateFailed = 7,
        /// <summary>
        /// This value sits outside the 1 to 7 run, so a range check ending at 7 would miss it.
        /// </summary>
        CheckIsRunning = 101,
    }

    public enum UpdateLastUpdErr : int
    {
        OK = 1,
        MissingInventory = 2,
        AccessRepositoryFailed = 3,
    }

    public enum UpdateServerStatus : int
    {
        OK = 1,
        Warning = 2,
        Critical = 3,
        Unknown = 4,
    }

    public enum UpdateStatus : int
    {
        OK = 1,
        Error = 2,
        Downloading = 3,
        Checking = 4,
    }
}
