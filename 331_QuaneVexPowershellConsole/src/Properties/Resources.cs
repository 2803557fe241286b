namespace QuaneVex.Powershell.Console.Properties
{
    /// <summary>
    /// The terminal texts the parsers send; {0} is filled by
    /// sendTextLine(format, args) where the caller passes a value (machine name, version).
    /// </summary>
    internal static class Resources
    {
        internal static string CONNECTED => "Connected to QuaneVex Remote PowerShell.";
        internal static string ASK_FOR_CREDENTIALS => "Please log on to {0} with a local or domain account.";
        internal static string USERNAME_PROMPT => "Username: ";
        internal static string PASSWORD_PROMPT => "Password: ";
        internal static string USERNAME_CANT_BE_EMPTY => "The username cannot be empty.";
        internal static string SYSTEM_USER => "SYSTEM";
        internal static string SYSTEM_USER_LOGIN_WARNING => "WARNING: You are logged on as the local system account. Every command runs with full rights on this machine.";
        internal static string ASK_FOR_ENTRAID_CREDENTIALS => "Please log on with an Entra ID app registration (client id, tenant id and client secret).";
        internal static string ENTRAID_CLIENT_ID_PROMPT => "Client ID: ";
        internal static string ENTRAID_TENANT_ID_PROMPT => "Tenant ID: ";
        internal static string ENTRAID_CLIENT_SECRET_PROMPT => "Client secret: ";
        internal static string ENTRAID_CLIENT_ID_CANT_BE_EMPTY => "The client ID cannot be empty.";
        internal static string ENTRAID_TENANT_ID_CANT_BE_EMPTY => "The tenant ID cannot be empty.";
        internal static string ENTRAID_NOT_JOINED => "This machine is not joined to Entra ID, so an Entra ID session cannot be opened.";
        internal static string POWERSHELL_NOT_COMPATIBLE => "The installed PowerShell (version {0}) is not supported. PowerShell 3.0 or later is required.";
        internal static string WINRM_NOT_AVAILABLE => "The WinRM service is not running. Please start it to use Remote PowerShell.";
        internal static string SHELL_VERSION => "PowerShell version: {0}";
        internal static string SHELL_OUTDATED => "This PowerShell version is outdated. Please update to Windows PowerShell 5.1.";
    }
}
