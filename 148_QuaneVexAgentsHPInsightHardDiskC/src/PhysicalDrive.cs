/*
 * Integer-backed enumerations for physical drive, SMART, IDE logical drive, SCSI controller and
 * spare states, each member with an explicit value. The same number means different things across
 * them: 3 is FAILED for IDA physical drives but SMART_ERROR for ATA drives.
 */
namespace QuaneVex.Agents.HPInsightHardDiskCheckAgent
{
    public enum IDAPhsyicalDriveStatus
    {
      OTHER = 1,
      OK = 2,
      FAILED = 3,
      PREDICTIVE_FAILURE = 4,
      ERASING = 5,
      ERASE_DONE = 6,
      ERASE_QUEUED = 7,
      SSD_WEAR_OUT = 8,
      NOT_AUTHENTICATED = 9,
      HOTSPARE = 10, // 0x0000000A
    }

    public enum SMARTStatus
    {
      OTHER = 1,
      OK = 2,
      REPLACE_DRIVE = 3,
      REPLACE_DRIVE_SSD_WEAR_OUT = 4,
    }

    public enum ATAPhysicalDriveStatus
    {
      Other = 1,
      OK = 2,
      SMART_ERROR = 3,
      FAILED = 4,
      SSDWearOut = 5,
    }

    public enum IDELogicalDriveStatus
    {
      Other = 1,
      OK = 2,
      DEGRADED = 3,
      REBUILDING = 4,
      FAILED = 5,
    }

    public enum SCSIPhysicalDriveStatus
    {
      other = 1,
      ok = 2,
      failed = 3,
      notConfigured = 4,
      badCable = 5,
      missingWasOk = 6,
      missingWasFailed = 7,
      /// <summary>
      /// predictiveFailure is 8 here, but PREDICTIVE_FAILURE is 4 in the IDA physical drive enum,
      /// so casting a value from one enum to the other changes its meaning.
      /// </summary>
      predictiveFailure = 8,
      missingWasPredictiveFailure = 9,
      offline = 10, // 0x0000000A
      missingWasOffline = 11, // 0x0000000B
      hardError = 12, // 0x0000000C
    }

    public enum SCSIControllerModel
    {
      OTHER = 1,
      cpqs710 = 2,
      cpqs94 = 3,
      cpqs810p = 4,
      cpqs825e = 5,
      cpqs825p = 6,
      cpqs974p = 7,
      cpqs875p = 8,
      extended = 9,
      cpqs895p = 10, // 0x0000000A
      cpqs896p = 11, // 0x0000000B
      cpqa789x = 12, // 0x0000000C
      cpqs876t = 13, // 0x0000000D
      hpu320 = 14, // 0x0000000E
      hpu320r = 15, // 0x0000000F
      generic = 16, // 0x00000010
      hp1u320g2 = 17, // 0x00000011
      hp1u320g1 = 18, // 0x00000012
      hpSc11Xe = 19, // 0x00000013
    }

    /// <summary>
    /// SimpleStatus has no DEGRADED member, so 3 means FAILED here, while CommonStatus uses 3 for
    /// DEGRADED and 4 for FAILED.
    /// </summary>
    public enum SimpleStatus
    {
      UNKNOWN = 1,
      OK = 2,
      FAILED = 3,
    }

    public enum SpareStatus
    {
      OTHER = 1,
      INVALID = 2,
      FAILED = 3,
      INACTIVE = 4,
      BUILDING = 5,
      ACTIVE = 6,
    }
}
