/*
 * Integer-backed enumerations for drive status and detected storage kind, each member with an
 * explicit value starting at 1; a raw number cast to one of them that has no member still converts
 * but matches no name.
 */
namespace QuaneVex.Agents.HPInsightHardDiskCheckAgent
{
    public enum CommonStatus
    {
      UNKNOWN = 1,
      OK = 2,
      DEGRADED = 3,
      FAILED = 4,
    }

    public enum IDALogicalDriveStatus
    {
      OTHER = 1,
      OK = 2,
      FAILED = 3,
      UNCONFIGURED = 4,
      RECOVERING = 5,
      READY_FOR_REBUILD = 6,
      REBUILDING = 7,
      WRONG_DRIVE = 8,
      BAD_CONNECT = 9,
      OVERHEATING = 10, // 0x0000000A
      SHUTDOWN = 11, // 0x0000000B
      EXPANDING = 12, // 0x0000000C
      NOT_AVAILABLE = 13, // 0x0000000D
      QUEUED_FOR_EXPANSION = 14, // 0x0000000E
    }

    public enum SCSILogicalDriveStatus
    {
      other = 1,
      ok = 2,
      failed = 3,
      unconfigured = 4,
      recovering = 5,
      readyRebuild = 6,
      rebuilding = 7,
      wrongDrive = 8,
      badConnect = 9,
      /// <summary>
      /// Codes 1 to 9 name the same states as the IDA logical drive enum, but 10 is degraded here
      /// and OVERHEATING there.
      /// </summary>
      degraded = 10, // 0x0000000A
      disabled = 11, // 0x0000000B
    }

    public enum DetectedStorage
    {
      NotDetected = 1,
      IDA = 2,
      IDE = 3,
      SCSI = 4,
      UNKNOWN = 5,
      IDA2 = 6,
    }
}
