namespace QuaneVex.Agents.HPInsightHardDiskCheckAgent
{
    /// <summary>
    /// Numbering starts at 1, so a zero or unset value maps to no member; HOTSPARE jumps to 10 with
    /// nothing defined between 5 and 9.
    /// </summary>
    public enum CommonNewIDAStatus
    {
      UNKNOWN = 1,
      OK = 2,
      DEGRADED = 3,
      FAILED = 4,
      HOTSPARE = 10, // 0x0000000A
    }

    /// <summary>
    /// Values are explicit and not contiguous: 26 and 28 are skipped, so casting those numbers
    /// yields an unnamed enum value and Enum.IsDefined returns false for them.
    /// </summary>
    public enum IDAControllerModel
    {
      other = 0,
      ida = 1,
      idaExpansion = 2,
      ida2 = 3,
      smart = 4,
      smart2e = 5,
      smart2p = 6,
      smart2sl = 7,
      smart3100es = 8,
      smart3200 = 9,
      smart2dh = 10, // 0x0000000A
      smart221 = 11, // 0x0000000B
      sa4250es = 12, // 0x0000000C
      sa4200 = 13, // 0x0000000D
      saintegrated = 14, // 0x0000000E
      sa431 = 15, // 0x0000000F
      sa5300 = 16, // 0x00000010
      raidLc2 = 17, // 0x00000011
      sa5i = 18, // 0x00000012
      sa532 = 19, // 0x00000013
      sa5312 = 20, // 0x00000014
      sa641 = 21, // 0x00000015
      sa642 = 22, // 0x00000016
      sa6400 = 23, // 0x00000017
      sa6400em = 24, // 0x00000018
      sa6i = 25, // 0x00000019
      sageneric = 27, // 0x0000001B
      sap600 = 29, // 0x0000001D
      sap400 = 30, // 0x0000001E
      sae200 = 31, // 0x0000001F
      sae200i = 32, // 0x00000020
      sap400i = 33, // 0x00000021
      sap800 = 34, // 0x00000022
      sae500 = 35, // 0x00000023
      sap700m = 36, // 0x00000024
      sap212 = 37, // 0x00000025
      sap410 = 38, // 0x00000026
      sap410i = 39, // 0x00000027
      sap411 = 40, // 0x00000028
      sab110i = 41, // 0x00000029
      sap712m = 42, // 0x0000002A
      sap711m = 43, // 0x0000002B
      sap812 = 44, // 0x0000002C
      sw1210m = 45, // 0x0000002D
      sap220i = 46, // 0x0000002E
      sap222 = 47, // 0x0000002F
      sap420 = 48, // 0x00000030
      sap420i = 49, // 0x00000031
      sap421 = 50, // 0x00000032
      sab320i = 51, // 0x00000033
      sap822 = 52, // 0x00000034
      sap721m = 53, // 0x00000035
      sab120i = 54, // 0x00000036
      hps1224 = 55, // 0x00000037
      hps1228 = 56, // 0x00000038
      hps1228m = 57, // 0x00000039
      sap822se = 58, // 0x0000003A
      hps1224e = 59, // 0x0000003B
      hps1228e = 60, // 0x0000003C
      hps1228em = 61, // 0x0000003D
      sap230i = 62, // 0x0000003E
      sap430i = 63, // 0x0000003F
      sap430 = 64, // 0x00000040
      sap431 = 65, // 0x00000041
      sap731m = 66, // 0x00000042
      sap830i = 67, // 0x00000043
      sap830 = 68, // 0x00000044
      sap831 = 69, // 0x00000045
      sap530 = 70, // 0x00000046
      sap531 = 71, // 0x00000047
      sap244br = 72, // 0x00000048
      sap246br = 73, // 0x00000049
      sap440 = 74, // 0x0000004A
      sap440ar = 75, // 0x0000004B
      sap441 = 76, // 0x0000004C
      sap741m = 77, // 0x0000004D
      sap840 = 78, // 0x0000004E
      sap841 = 79, // 0x0000004F
      shh240ar = 80, // 0x00000050
      shh244br = 81, // 0x00000051
      shh240 = 82, // 0x00000052
      shh241 = 83, // 0x00000053
      sab140i = 84, // 0x00000054
      shgeneric = 85, // 0x00000055
    }

    /// <summary>
    /// Unlike the other status enums this one starts at 0, so NOT_DEFINED is also the default for
    /// an unset field, and OK is 2 only because of implicit numbering.
    /// </summary>
    public enum ControllerIDABoardStatus
    {
      NOT_DEFINED,
      OTHER,
      OK,
      GENERAL_FAILURE,
      CABLE_PROBLEM,
      POWERED_OFF,
      CACHE_MODULE_MISSING,
      /// <summary>
      /// From here values are pinned explicitly; inserting a member above this line would shift
      /// OTHER through CACHE_MODULE_MISSING but not the rest.
      /// </summary>
      DEGRADED = 7,
      ENABLED = 8,
      DISABLED = 9,
      STANDBY_OFFLINE = 10, // 0x0000000A
      STANDBY_SPARE = 11, // 0x0000000B
      NTEST = 12, // 0x0000000C
      STARTING = 13, // 0x0000000D
      ABSENT = 14, // 0x0000000E
      UNAVAILABLEOFFLINE = 15, // 0x0000000F
      DEFERRING = 16, // 0x00000010
      QUIESCED = 17, // 0x00000011
      UPDATING = 18, // 0x00000012
      QUALIFIED = 19, // 0x00000013
    }

    /// <summary>
    /// Shares numbers 1 to 5 with ControllerIDABoardStatus, so a raw value can be cast to either
    /// type and keep the same meaning in that range.
    /// </summary>
    public enum ControllerBoardStatus
    {
      OTHER = 1,
      OK = 2,
      GENERAL_FAILURE = 3,
      CABLE_PROBLEM = 4,
      POWERED_OFF = 5,
    }
}
