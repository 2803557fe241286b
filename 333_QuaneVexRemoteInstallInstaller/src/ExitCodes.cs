namespace QuaneVex.RemoteInstall.Installer
{
    /// <summary>
    /// Process exit codes: 0 means success, 1 to 8 each name the step that failed, and 999 means an
    /// unhandled exception.
    /// </summary>
    internal class ExitCodes
    {
        internal const int OK = 0;
        internal const int ARGUMENTS_PARSE_ERROR = 1;
        internal const int PREFLIGHT_FAILED = 2;
        internal const int UNINSTALL_FAILED = 3;
        internal const int COPY_MSI_FAILED = 4;
        internal const int INSTALL_FAILED = 5;
        internal const int CREATE_CONFIG_FAILED = 6;
        internal const int START_SERVICE_FAILED = 7;
        internal const int DELETE_TEMP_FAILED = 8;
        internal const int GENERIC_ERROR = 999;
    }
}
