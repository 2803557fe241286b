/*
 * Declares enums for Avira scheduling, window display, job kinds and configuration keys; members
 * are numbered implicitly from zero except where a value is set.
 */
namespace QuaneVex.Extension.Avira
{
    public enum Mode
    {
        Immediately,
        Daily,
        Weekly,
        AtIntervals,
        Once,
        None,
        /// <summary>
        /// Interval shares value 3 with AtIntervals, so both names parse to the same value, and
        /// ToString on 3 may return either name.
        /// </summary>
        Interval = AtIntervals
    }

    public enum GuiMode
    {
        NotVisible,
        Minimized,
        Maximized
    }

    public enum JobType
    {
        Scan,
        Update,
        /// <summary>
        /// Backup is pinned to 3, so value 2 has no member.
        /// </summary>
        Backup = 3,
    }

    public enum AviraConfigKeys
    {
        GuardEnabled,
        MailGuardEnabled,
        WebGuardEnabled,
        GuardOnAccessExcludedProcessX,
        GuardPathX,
        SkipFilesPathX,
        UpdateProxyAddress,
        UpdateProxyPort,
        UpdateProxyLogin,
        UpdateProxyPwd,
        UpdateProxyEnabled,
        UpdateInternetPriorityUrl,
        ReportingLevel,
        ProtectProcesses,
        UserAccountScanAllowed,
        ExclListUrlX,
        DeviceProtection,
        IS_GUARD_ENABLED,
        IS_WEBGUARD_ENABLED,
        IS_PERIODIC_SCAN_DISABLED,
        IS_QUARANTAINE_DISABLED,
        BLOCKED_URLS,
        BLOCK_OTHERS_PROTOCOL,
        RESTRICT_OTHERS_PROTOCOL,
        GUARD_EXCLUSION_DIRECTORIES,
        PROXY_PASS
    }
}
