namespace Solrovio.WELRATO.Consts
{
    internal static class ServiceConsts
    {
        /// <summary>
        /// Identifier for direct update from Microsoft
        /// </summary>
        internal static readonly string MicrosoftSearchserviceID = "7971F918-A847-4430-9279-4A52D1EFE18D";

        /// <summary>
        /// Windows Update service (wuauserv)
        /// </summary>
        internal static readonly string WindowsUpdateServiceName = "wuauserv";
        /// <summary>
        /// Used only in log messages; service calls always use WindowsUpdateServiceName.
        /// </summary>
        internal static readonly string WindowsUpdateServiceDisplayName = "Windows Update";
    }
}
