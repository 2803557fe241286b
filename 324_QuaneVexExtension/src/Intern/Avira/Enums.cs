namespace QuaneVex.Extension.Intern.Avira
{
    /// <summary>
    /// Enum which represents the different WMI classes from the Avira SDK.
    /// The member names are transmitted to WMI exactly like this. Do not change! 
    /// </summary>
    public enum AviraWMIClass
        {
            /// <summary>
            /// Enum which represents the Avira Scanner WMI class.
            /// </summary>
            Scanner,
            /// <summary>
            /// Enum which represents the Avira MailGuard WMI class.
            /// </summary>
            MailGuard,
            /// <summary>
            /// Enum which represents the Avira WebGuard WMI class.
            /// </summary>
            WebGuard,
            /// <summary>
            /// Enum which represents the Avira Scheduler WMI class.
            /// </summary>
            Scheduler,
            /// <summary>
            /// Enum which represents the Avira Configuration WMI class.
            /// </summary>
            Configuration,
            /// <summary>
            /// Enum which represents the Avira Guard WMI class.
            /// </summary>
            Guard,
            /// <summary>
            /// Enum which represents the Avira Licence WMI class.
            /// </summary>
            License_Info,
            /// <summary>
            /// Enum which represents the Avira Event Notification WMI class.
            /// </summary>
            Event_Notification,
            /// <summary>
            /// Enum which represents the Avira Product Info WMI class.
            /// </summary>
            Product_Info,
            /// <summary>
            /// Enum which represents the Avira Status WMI class.
            /// </summary>
            Status_Info,
            /// <summary>
            /// Enum which represents the Avira Updater WMI class.
            /// </summary>
            Updater
        }
}

namespace QuaneVex.Extension.Handler.Avira.WMI
{
    /// <summary>
    /// Unknown is last, so default(AntiVirusInstallationState) is ValidAviraInstallation, not
    /// Unknown; an unset field reads as a valid installation.
    /// </summary>
    internal enum AntiVirusInstallationState
    {
        /// <summary>
        /// Values run 0 to 4 in declaration order; new states belong at the end so stored or
        /// compared values keep their meaning.
        /// </summary>
        ValidAviraInstallation,
        InvalidAviraInstallation,
        NoAntiVirusInstalled,
        OtherAntiVirusInstalled,
        Unknown
    }
}
