/*
 * Defines the enumerations for a mail-scanning agent: pattern kinds, risk levels, detection
 * sources and the numeric result codes for scan actions. There is no logic here; the integer
 * values are what matter, since other code compares or stores them. Changing a value alters what
 * every stored or exchanged number means.
 */
namespace QuaneVex.Agents.TrendMicroScanMailAgent
{
    /// <summary>
    /// Each value is a distinct power of two from 1 to 1024, so every member has its own bit and
    /// sums of members never collide; for example, Virus | Spam gives 5.
    /// </summary>
    public enum PatternType
    {
        Virus = 1,
        ScanEngine = 2,
        Spam = 4,
        AntiSpamEngine = 8,
        ThreathAdditional = 16,
        AntiSpamPattern = 32,
        IntelliTrap = 64,
        IntelliTrapException = 128,
        URL_Filtering_Engine = 256,
        SmartScanAgentPattern = 512,
        AdvancedThreatScanEngine = 1024,
    }
    /// <summary>
    /// Unknown is -1, outside the 0 to 4 range the other members fill, so default(RiskLevel), which
    /// is 0, reads as SuspiciousATSE rather than Unknown.
    /// </summary>
    public enum RiskLevel
    {
        SuspiciousATSE = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        SuspiciousDeepDiscoveryAdvisor = 4,
        Unknown = -1
    }

    /// <summary>
    /// Numbering starts at 1, so default(DetectionSource) is 0, which matches no member; Unknown is
    /// the explicit value 4.
    /// </summary>
    public enum DetectionSource
    {
        VirusScanEngine = 1,
        ATSE = 2,
        DeepDiscoveryAdvisor = 3,
        Unknown = 4
    }

    /// <summary>
    /// default(Action) is 0, which is ID_UNKNOWN. Each success code has a failure counterpart
    /// exactly 100 higher, for example DELETE_SUCCESS 22 and DELETE_FAIL 122.
    /// </summary>
    public enum Action
    {
        ID_UNKNOWN = 0,
        ID_SCAN_RESULT_CLEAN_SUCCESS = 21,
        ID_SCAN_RESULT_DELETE_SUCCESS = 22,
        ID_SCAN_RESULT_QUARANTINE_SUCCESS = 23,
        ID_SCAN_RESULT_PASS_SUCCESS = 25,
        ID_SCAN_RESULT_CLEAN_FAIL_PASS_SUCCESS = 26,
        ID_SCAN_RESULT_CLEAN_FAIL_DELETE_SUCCESS = 27,
        ID_SCAN_RESULT_CLEAN_FAIL_REPLACE_SUCCESS = 28,
        ID_SCAN_RESULT_CLEAN_FAIL_QUARANTINE_SUCCESS = 29,
        ID_SCAN_RESULT_REPLACE_SUCCESS = 32,
        ID_SCAN_RESULT_ARCHIVE_SUCCESS = 34,
        ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_PASS_SUCCESS = 56,
        ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_DELETE_SUCCESS = 57,
        ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_REPLACE_SUCCESS = 58,
        ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_QUARANTINE_SUCCESS = 59,
        /// <summary>
        /// The MESSAGE_ forms of codes 21 to 34 sit 50 higher, so 22 becomes 72. Codes 85 to 88
        /// have no non-MESSAGE form.
        /// </summary>
        ID_SCAN_RESULT_MESSAGE_CLEAN_SUCCESS = 71,
        ID_SCAN_RESULT_MESSAGE_DELETE_SUCCESS = 72,
        ID_SCAN_RESULT_MESSAGE_QUARANTINE_SUCCESS = 73,
        ID_SCAN_RESULT_MESSAGE_PASS_SUCCESS = 75,
        ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_PASS_SUCCESS = 76,
        ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_DELETE_SUCCESS = 77,
        ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_REPLACE_SUCCESS = 78,
        ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_QUARANTINE_SUCCESS = 79,
        ID_SCAN_RESULT_MESSAGE_REPLACE_SUCCESS = 82,
        ID_SCAN_RESULT_MESSAGE_ARCHIVE_SUCCESS = 84,
        ID_SCAN_RESULT_MESSAGE_TAG_AND_DELIVER_SUCCESS = 85,
        ID_SCAN_RESULT_MESSAGE_QUARANTINE_TO_USER_SPAM_FOLDER_SUCCESS = 86,
        ID_SCAN_RESULT_MESSAGE_TEMP_QUARANTINE_FOR_DDA_SUCCESS = 87,
        ID_SCAN_RESULT_MESSAGE_COPY_CONT_FOR_DDA_SUCCESS = 88,

        /// <summary>
        /// Each failure code here is its success code plus 100, so 121 pairs with 21 and 188 pairs
        /// with 88.
        /// </summary>
        ID_SCAN_RESULT_CLEAN_FAIL = 121,
        ID_SCAN_RESULT_DELETE_FAIL = 122,
        ID_SCAN_RESULT_QUARANTINE_FAIL = 123,
        ID_SCAN_RESULT_PASS_FAIL = 125,
        ID_SCAN_RESULT_CLEAN_FAIL_PASS_FAIL = 126,
        ID_SCAN_RESULT_CLEAN_FAIL_DELETE_FAIL = 127,
        ID_SCAN_RESULT_CLEAN_FAIL_REPLACE_FAIL = 128,
        ID_SCAN_RESULT_CLEAN_FAIL_QUARANTINE_FAIL = 129,
        ID_SCAN_RESULT_REPLACE_FAIL = 132,
        ID_SCAN_RESULT_ARCHIVE_FAIL = 134,
        ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_PASS_FAIL = 156,
        ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_DELETE_FAIL = 157,
        ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_REPLACE_FAIL = 158,
        ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_QUARANTINE_FAIL = 159,

        ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL = 171,
        ID_SCAN_RESULT_MESSAGE_DELETE_FAIL = 172,
        ID_SCAN_RESULT_MESSAGE_QUARANTINE_FAIL = 173,
        ID_SCAN_RESULT_MESSAGE_PASS_FAIL = 175,
        ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_PASS_FAIL = 176,
        ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_DELETE_FAIL = 177,
        ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_REPLACE_FAIL = 178,
        ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_QUARANTINE_FAIL = 179,
        ID_SCAN_RESULT_MESSAGE_REPLACE_FAIL = 182,
        ID_SCAN_RESULT_MESSAGE_ARCHIVE_FAIL = 184,
        ID_SCAN_RESULT_MESSAGE_TAG_AND_DELIVER_FAIL = 185,
        ID_SCAN_RESULT_MESSAGE_QUARANTINE_TO_USER_SPAM_FOLDER_FAIL = 186,
        ID_SCAN_RESULT_MESSAGE_TEMP_QUARANTINE_FOR_DDA_FAIL = 187,
        ID_SCAN_RESULT_MESSAGE_COPY_CONT_FOR_DDA_FAIL = 188,

        /// <summary>
        /// These two codes have no failure counterpart at 322 or 323.
        /// </summary>
        ID_SCAN_RESULT_MESSAGE_DISCONNECT_SUCESS = 222,
        ID_SCAN_RESULT_MESSAGE_PASS_CONNECTION_SUCESS = 223
    }
}
