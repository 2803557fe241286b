/*
 * Holds update information for the appliance: an int update status, the installed sys and gpv
 * versions as strings, and counts of packages waiting for installation and for download.
 */
namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    public class AstaroUpdate
    {
        /// <summary>
        /// The status is a bare int. No mapping of its values to meanings exists in this class.
        /// </summary>
        int updateStatus;
        /// <summary>
        /// Version strings have no initializer and stay null until set. They are not parsed, so
        /// comparing versions is up to the caller.
        /// </summary>
        string installedSysVersion;
        string installedGpvVersion;
        /// <summary>
        /// Both package counts default to 0, the same as a real count of zero. Negatives are not
        /// rejected.
        /// </summary>
        int packagesWaitingForInstallation;
        int packagesWaitingForDownload;

        public int UpdateStatus
        {
            get
            {
                return updateStatus;
            }

            set
            {
                updateStatus = value;
            }
        }

        public string InstalledSysVersion
        {
            get
            {
                return installedSysVersion;
            }

            set
            {
                installedSysVersion = value;
            }
        }

        public string InstalledGpvVersion
        {
            get
            {
                return installedGpvVersion;
            }

            set
            {
                installedGpvVersion = value;
            }
        }

        public int PackagesWaitingForInstallation
        {
            get
            {
                return packagesWaitingForInstallation;
            }

            set
            {
                packagesWaitingForInstallation = value;
            }
        }

        public int PackagesWaitingForDownload
        {
            get
            {
                return packagesWaitingForDownload;
            }

            set
            {
                packagesWaitingForDownload = value;
            }
        }
    }
}
