using System.Collections.Generic;
using System.ComponentModel;

namespace Solrovio.WELRATO.Helper
{
    /// <summary>
    /// Texts for Windows Update and Windows Installer result codes. Callers look a code up in the
    /// two maps (ExitCodeEvaluator) or ask for a text for any Win32/HRESULT code
    /// (WindowsUpdateAgentWrapper, PatchScanModule, PatchesProcessor).
    /// </summary>
    public static class ExitCodeHelper
    {
        /// <summary>Windows Update Agent HRESULTs (WU_E_*), keyed as unsigned values.</summary>
        public static readonly Dictionary<uint, string> WindowsUpdateExitCodeMap = new Dictionary<uint, string>
        {
            { 0x80240009, "WU_E_OPERATIONINPROGRESS: Another conflicting operation was in progress." },
            { 0x80240016, "WU_E_INSTALL_NOT_ALLOWED: Operation tried to install while another installation was in progress or the system was pending a mandatory restart." },
            { 0x8024001E, "WU_E_SERVICE_STOP: Operation did not complete because the service or system was being shut down." },
            { 0x8024001F, "WU_E_NO_CONNECTION: Operation did not complete because the network connection was unavailable." },
            { 0x80240021, "WU_E_TIME_OUT: Operation did not complete because it timed out." },
            { 0x80240022, "WU_E_ALL_UPDATES_FAILED: Operation failed for all the updates." },
            { 0x8024402C, "WU_E_PT_WINHTTP_NAME_NOT_RESOLVED: Winhttp SendRequest/ReceiveResponse failed with 0x2ee7 error. Either the proxy server or target server name can not be resolved." },
            { 0x80244007, "WU_E_PT_SOAPCLIENT_SOAPFAULT: SOAP client failed because there was a SOAP fault." },
            { 0x8024400D, "WU_E_PT_SOAP_CLIENT: SOAP client found the message was malformed." },
            { 0x80244010, "WU_E_PT_EXCEEDED_MAX_SERVER_TRIPS: The number of round trips to the server exceeded the maximum limit." },
            { 0x8024401C, "WU_E_PT_HTTP_STATUS_REQUEST_TIMEOUT: Same as HTTP status 408 - the server timed out waiting for the request." },
            { 0x80244022, "WU_E_PT_HTTP_STATUS_SERVICE_UNAVAIL: Same as HTTP status 503 - the service is temporarily overloaded." },
            { 0x80244023, "WU_E_PT_HTTP_STATUS_GATEWAY_TIMEOUT: Same as HTTP status 504 - the request was timed out waiting for a gateway." },
            { 0x80246005, "WU_E_DM_NONETWORK: A download manager operation could not be completed because the network connection was unavailable." },
            { 0x80072EE2, "ERROR_INTERNET_TIMEOUT: The operation timed out." },
            { 0x80072EFE, "ERROR_INTERNET_CONNECTION_ABORTED: The connection with the server was terminated abnormally." },
        };

        /// <summary>Windows Installer (msiexec) exit codes.</summary>
        public static readonly Dictionary<uint, string> WindowsInstallerExitCodeMap = new Dictionary<uint, string>
        {
            { 1602, "ERROR_INSTALL_USEREXIT: The user cancels installation." },
            { 1603, "ERROR_INSTALL_FAILURE: A fatal error occurred during installation." },
            { 1618, "ERROR_INSTALL_ALREADY_RUNNING: Another installation is already in progress." },
            { 1641, "ERROR_SUCCESS_REBOOT_INITIATED: The installer has initiated a restart." },
            { 3010, "ERROR_SUCCESS_REBOOT_REQUIRED: A restart is required to complete the install." },
        };

        /// <summary>
        /// The text of a Windows result code: the two maps first, then the system's message for it
        /// (for example 0 gives "The operation completed successfully" on Windows).
        /// </summary>
        public static string GetWindowsExitCodeDescription(uint code)
        {
            if (WindowsUpdateExitCodeMap.TryGetValue(code, out var text) || WindowsInstallerExitCodeMap.TryGetValue(code, out text))
            {
                return text;
            }
            return new Win32Exception(unchecked((int)code)).Message;
        }
    }
}
