/*
 * Defines integer-backed status codes for a NAS device's disk SMART health, disk roles, RAID array
 * levels and backup jobs.
 */
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.BuffaloNASHealthAgent
{
    public enum DiskSmartState
    {
        /// <summary>
        /// The value -99 is repeated in DiskState and ArrayState, so these members match as
        /// integers across all three enums.
        /// </summary>
        NOT_AVAILABLE_SE = -99,
        UNAVAILABLE = -2,
        UNKNOWN = -1,
        NORMAL = 1,
        CAUTION = 2,
        FAIL = 3,
    };

    public enum DiskState
    {
        NOT_AVAILABLE_SE = -99,
        NOT_SUPPORTED = -1,
        NORMAL = 1,
        ARRAY1 = 2,
        ARRAY2 = 3,
        STANDBY = 4,
        DEGRADED = 5,
        REMOVE = 6,
        STANDBY_REMOVED = 7,
        DEGRADED_REMOVED = 8,
        REMOVE_REMOVED = 9,
        ARRAY3 = 10,
        ARRAY4 = 11,
        MEDIA_CARTRIDGE = 12,
        ARRAY5 = 13,
        ARRAY6 = 14,
    };

    public enum ArrayState
    {
        NOT_AVAILABLE_SE = -99,
        NOT_SUPPORTED = -1,
        OFF = 1,
        RAID0 = 2,
        RAID1 = 3,
        RAID5 = 4,
        RAID6 = 5,
        RAID10 = 6,
        RAID50 = 7,
        RAID51 = 8,
        RAID60 = 9,
        RAID61 = 10,
    };

    /// <summary>
    /// BackupState has no negative or unknown member, so casting any integer outside 1 to 4 gives
    /// an unnamed value.
    /// </summary>
    public enum BackupState
    {
        READY = 1,
        RUN = 2,
        DONE = 3,
        ERROR = 4,
    };
}
