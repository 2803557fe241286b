namespace QuaneVex.Agents.SymantecEndpointProtectionAgent
{
    #region enums for logCollector
    /// <summary>
    /// Numeric values must match the codes in the source data and must not be renumbered.
    /// </summary>
    public enum InfectedState
    {
        No = 0,
        Yes = 1
    }

    public enum VirusLevel
    {
        /// <summary>
        /// Minus one stands for a missing level and sits apart from the 1 to 5 range.
        /// </summary>
        NotAvailable = -1,
        Low = 1,
        Medium = 2,
        High = 3,
        Extreme = 4,
        VerySevere = 5
    }

    public enum VirusType
    {
        Viral = 0,
        NonViralMalicious = 1,
        Malicious = 2,
        AntivirusHeuristic = 3,
        SecurityRisk = 4,
        HackTool = 5,
        Spyware = 6,
        Trackware = 7,
        Dialer = 8,
        RemoteAccess = 9,
        Adware = 10,
        Jokeware = 11,
        ClientCompliancy = 12,
        GenericLoadPoint = 13,
        ProactiveThreatScanHeuristic = 14,
        Cookie = 15
    }

    /// <summary>
    /// Several names differ only in spelling but keep separate codes, so none may be merged.
    /// </summary>
    public enum SecondaryVirusType
    {
        BootVirus = 0,
        FileVirus = 1,
        MutationVirus = 2,
        MacroVirus = 3,
        File_Virus = 4,
        Filevirus = 5,
        MemoryVirus = 6,
        MemoryOSVirus = 7,
        MemoryMCBVirus = 8,
        MemoryHightesVirus = 9,
        VirusBehavior = 10,
        Virus_Behavior = 11,
        CompressedFile = 12,
        Heuristic = 13
    }

    public enum ActualAction
    {
        /// <summary>
        /// The numbering has gaps, with no 8 and jumps to 98, 110, 500 and 1000. Any value not
        /// listed here won't map to a named member.
        /// </summary>
        Action_INVALID = -1,
        Quarantine = 1,
        Renamed = 2,
        Deleted = 3,
        LeftAlone = 4,
        Cleaned = 5,
        CleandedOrMacrosDeleted = 6,
        Saved = 7,
        MovedBack = 9,
        RenamedBack = 10,
        Undone = 11,
        Bad = 12,
        BackUp = 13,
        PendingRepair = 14,
        PartiallyRepair = 15,
        ProcessTerminationPendingRestart = 16,
        Excluded = 17,
        RestartProcessing = 18,
        CleanedByDeleting = 19,
        AccessDenied = 20,
        ProcessTerminated = 21,
        NoRepairAvailable = 22,
        AllActionsFailed = 23,
        Suspicious = 98,
        DetailsPending = 99,
        IDSBlock = 100,
        FWViolation = 101,
        AllowedByUser = 102,
        DetectingUsingCommercialList = 110,
        ForcedDetectionUsingFilename = 111,
        ForcedDetectionUsingHash = 1000,
        NotApplicable = 500
    }
    #endregion

    #region enums for configurationCollector
    /// <summary>
    /// Its ToString name, Offline or Online, is the text sent for each client in the remote data.
    /// </summary>
    public enum OnlineStatus
    {
        Offline = 0,
        Online = 1
    }

    /// <summary>
    /// Describes the SEP Health checkcode for a firewall
    /// </summary>
    public enum HiStatusCode
    {
        /// <summary>
        /// Health is failing
        /// </summary>
        Fail = 0,

        /// <summary>
        /// Health check succeeded
        /// </summary>
        Success = 1,
        
        /// <summary>
        /// Whenever health check is triggered this reasoncode will be sent as well
        /// </summary>
        Pending = 2,
        
        /// <summary>
        /// When the health check is disabled this reasoncode accompanis the disablement
        /// </summary>
        Disabled = 3,
        
        /// <summary>
        /// Health check is ignored
        /// </summary>
        Ignore = 4
    }

    /// <summary>
    /// Provides the information on why a health check has failed
    /// </summary>
    public enum HiReasonCode
    {
        /// <summary>
        /// Zero means the check passed; every failure reason has a code from 101 upward.
        /// </summary>
        Pass                     =   0,
        Antivirus_out_of_Date    = 101,
        Antivirus_not_running    = 102,
        Script_failed            = 103,
        Check_is_incomplete      = 104,
        Check_is_disabled        = 105,
        /// <summary>
        /// The code jumps from 105 to 127, so a value between them has no named member.
        /// </summary>
        Location_changed         = 127
    }
    #endregion
}
