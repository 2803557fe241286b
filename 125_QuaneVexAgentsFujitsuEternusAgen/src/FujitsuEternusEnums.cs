/*
 * Defines integer-backed status codes for storage components, the array's overall state, disks and
 * RAID groups. Each enum starts at 1, and members without an explicit value count up by one from
 * the previous member.
 */
namespace QuaneVex.Agents.FujitsuEternusAgent {
    public enum FujitsuComponentStatus {
        Normal = 1,
        Alarm,
        Warning,
        Invalid,
        Maintenance,
        Undefined
    }

    public enum EternusGlobalState {
        Unknown = 1,
        Unused,
        OK,
        Warning,
        Failed
    }

    public enum FujitsuDiskStatus {
        Available = 1,
        Broken,
        NotAvailable,
        NotSupported,
        Present,
        Readying,
        Recovering,
        /// <summary>
        /// Numbering restarts here, so Spare is 65, Formatting 66, Unformatted 67, NotExist 68 and
        /// Copying 69; values 8 to 63 have no name.
        /// </summary>
        Partbroken = 64,
        Spare,
        Formatting,
        Unformatted,
        NotExist,
        Copying
    }

    public enum FujitsuRaidStatus {
        Unknown = 1,
        OK,
        // From SNIA: degraded
        // Source: http://www.snia.org/smi/alt_codes/GSPEntityOperationalStatus.htm
        Degraded,
        /// <summary>
        /// OK is 2 and Degraded is 3, so 4 and 5 have no name in this enum.
        /// </summary>
        Error = 6,
        // From SNIA: dormant
        // Source: http://www.snia.org/smi/alt_codes/GSPEntityOperationalStatus.htm
        Dormant = 15
    }
}
