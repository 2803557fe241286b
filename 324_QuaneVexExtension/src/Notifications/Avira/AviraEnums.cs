namespace QuaneVex.Extension.Notifications.Avira
{
    /// <summary>
    /// Enum containing values for Avira Events types.
    /// </summary>
    public enum EventType : uint
    {
        /// <summary>
        /// Event type Information.
        /// </summary>
        Information = 1,
        /// <summary>
        /// Event type Warning.
        /// </summary>
        Warning = 2,
        /// <summary>
        /// Event type Error.
        /// </summary>
        Error = 3,
        ERROR = Error,
        /// <summary>
        /// Event type Detection.
        /// </summary>
        Detection = 4,
        /// <summary>
        /// Detection as the guards, the scanner and the network security report it.
        /// </summary>
        FIREWALL = Detection,
        /// <summary>
        /// Event type automatic start of the scanner.
        /// </summary>
        SCANNER_AUTOMATIC_START = 5
    }

    /// <summary>
    /// Enum containing value for Avira modules.
    /// </summary>
    public enum Module : uint
    {
        /// <summary>
        /// Module Guard.
        /// </summary>
        Guard = 1,
        /// <summary>
        /// Module MailGuard.
        /// </summary>
        MailGuard = 2,
        /// <summary>
        /// Module Updater.
        /// </summary>
        Updater = 3,
        /// <summary>
        /// Module Scanner.
        /// </summary>
        Scanner = 4,
        /// <summary>
        /// Module Scheduler.
        /// </summary>
        Scheduler = 5,
        /// <summary>
        /// Module Firewall.
        /// </summary>
        Firewall = 6,
        NetSecurity = Firewall,
        /// <summary>
        /// Module WebGuard.
        /// </summary>
        WebGuard = 7,
        /// <summary>
        /// Module Backup.
        /// </summary>
        Backup = 8
    }
}
