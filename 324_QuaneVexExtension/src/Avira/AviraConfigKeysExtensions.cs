namespace QuaneVex.Extension.Avira
{
    /// <summary>
    /// How a setting is applied: the IS_ switches are kept outside Avira's active configuration and
    /// take "1" or "0"; the others are written into it.
    /// </summary>
    public static class AviraConfigKeysExtensions
    {
        /// <summary>
        /// Passwords, whose values are not logged.
        /// </summary>
        public static bool IsLoggingRestricted(this AviraConfigKeys key)
        {
            return key == AviraConfigKeys.PROXY_PASS || key == AviraConfigKeys.UpdateProxyPwd;
        }

        /// <summary>
        /// Every key applies to workstations and servers alike (RESTRICT_OTHERS_PROTOCOL and
        /// BLOCK_OTHERS_PROTOCOL both take the same setting).
        /// </summary>
        public static bool IsSupportedForPlattform(this AviraConfigKeys key, SEContainerType containerType)
        {
            return true;
        }

        public static string GetNotSupportedMessage(this AviraConfigKeys key)
        {
            return string.Format("[Information] Setting {0} is not supported on this platform.", key);
        }

        public static bool IsNoConfig(this AviraConfigKeys key)
        {
            return key == AviraConfigKeys.IS_GUARD_ENABLED || key == AviraConfigKeys.IS_WEBGUARD_ENABLED
                || key == AviraConfigKeys.IS_PERIODIC_SCAN_DISABLED || key == AviraConfigKeys.IS_QUARANTAINE_DISABLED;
        }
    }
}
