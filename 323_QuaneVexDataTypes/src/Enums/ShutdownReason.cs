using System;

namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// Major codes take bits 16 to 23, minor codes the low byte, and the two flags the top bits. A
    /// reason is built as major | minor | flags; for example, HARDWARE | DISK | PLANNED gives
    /// 0x80010007.
    /// </summary>
    [Flags]
    public enum ShutdownReason : uint{
        /// <summary>
        /// Several names share the same value, such as OTHER and NONE at zero, so ToString may
        /// return either name.
        /// </summary>
        SHTDN_REASON_MAJOR_OTHER = 0x00000000,
        SHTDN_REASON_MAJOR_NONE = 0x00000000,
        SHTDN_REASON_MAJOR_HARDWARE = 0x00010000,
        SHTDN_REASON_MAJOR_OPERATINGSYSTEM = 0x00020000,
        SHTDN_REASON_MAJOR_SOFTWARE = 0x00030000,
        SHTDN_REASON_MAJOR_APPLICATION = 0x00040000,
        SHTDN_REASON_MAJOR_SYSTEM = 0x00050000,
        SHTDN_REASON_MAJOR_POWER = 0x00060000,
        SHTDN_REASON_MAJOR_LEGACY_API = 0x00070000,

        SHTDN_REASON_MINOR_OTHER = 0x00000000,
        /// <summary>
        /// MINOR_NONE is 0xff, not zero, so it is not the same as MINOR_OTHER.
        /// </summary>
        SHTDN_REASON_MINOR_NONE = 0x000000ff,
        SHTDN_REASON_MINOR_MAINTENANCE = 0x00000001,
        SHTDN_REASON_MINOR_INSTALLATION = 0x00000002,
        SHTDN_REASON_MINOR_UPGRADE = 0x00000003,
        SHTDN_REASON_MINOR_RECONFIG = 0x00000004,
        SHTDN_REASON_MINOR_HUNG = 0x00000005,
        SHTDN_REASON_MINOR_UNSTABLE = 0x00000006,
        SHTDN_REASON_MINOR_DISK = 0x00000007,
        SHTDN_REASON_MINOR_PROCESSOR = 0x00000008,
        /// <summary>
        /// This is 9, not zero, so it is not the same as MINOR_OTHER.
        /// </summary>
        SHTDN_REASON_MINOR_NETWORKCARD = 0x00000009,
        SHTDN_REASON_MINOR_POWER_SUPPLY = 0x0000000a,
        SHTDN_REASON_MINOR_CORDUNPLUGGED = 0x0000000b,
        SHTDN_REASON_MINOR_ENVIRONMENT = 0x0000000c,
        SHTDN_REASON_MINOR_HARDWARE_DRIVER = 0x0000000d,
        SHTDN_REASON_MINOR_OTHERDRIVER = 0x0000000e,
        SHTDN_REASON_MINOR_BLUESCREEN = 0x0000000F,
        SHTDN_REASON_MINOR_SERVICEPACK = 0x00000010,
        SHTDN_REASON_MINOR_HOTFIX = 0x00000011,
        SHTDN_REASON_MINOR_SECURITYFIX = 0x00000012,
        SHTDN_REASON_MINOR_SECURITY = 0x00000013,
        SHTDN_REASON_MINOR_NETWORK_CONNECTIVITY = 0x00000014,
        SHTDN_REASON_MINOR_WMI = 0x00000015,
        SHTDN_REASON_MINOR_SERVICEPACK_UNINSTALL = 0x00000016,
        SHTDN_REASON_MINOR_HOTFIX_UNINSTALL = 0x00000017,
        SHTDN_REASON_MINOR_SECURITYFIX_UNINSTALL = 0x00000018,
        SHTDN_REASON_MINOR_MMC = 0x00000019,
        /// <summary>
        /// Minor codes jump from 0x19 to 0x20, so the numbers between are not named.
        /// </summary>
        SHTDN_REASON_MINOR_TERMSRV = 0x00000020,

        SHTDN_REASON_FLAG_USER_DEFINED = 0x40000000,
        SHTDN_REASON_FLAG_PLANNED = 0x80000000,

        SHTDN_REASON_UNKNOWN  = SHTDN_REASON_MINOR_NONE,
        SHTDN_REASON_LEGACY_API  = (SHTDN_REASON_MAJOR_LEGACY_API | SHTDN_REASON_FLAG_PLANNED),



        /// <summary>
        /// Short names used by the notifier (328): the planned flag, and an operating-system
        /// upgrade as major and minor reason (together 0x80020003, "Operating System: Upgrade
        /// (Planned)").
        /// </summary>
        M_FLAG_PLANNED = SHTDN_REASON_FLAG_PLANNED,
        R_FLAG_UPGRADE = SHTDN_REASON_MAJOR_OPERATINGSYSTEM | SHTDN_REASON_MINOR_UPGRADE,

        /// <summary>
        /// Short names used by the patch engine (329's ForceRestartManager): software as major
        /// reason, installation as minor reason (together 0x00030002, "Software: Installation").
        /// </summary>
        MajorSoftware = SHTDN_REASON_MAJOR_SOFTWARE,
        MinorInstallation = SHTDN_REASON_MINOR_INSTALLATION,

        /// <summary>
        /// Keeps both flag bits and the low 24 bits and clears bits 24 to 29; for example,
        /// 0xFFFFFFFF &amp; mask gives 0xC0FFFFFF.
        /// </summary>
        SHTDN_REASON_VALID_BIT_MASK  = 0xC0FFFFFF
    }
}
