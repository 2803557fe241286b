/*
 * Holds the display name, install location and version text of one installed product. Each value
 * is a string whose backing field starts empty, so readers get an empty string rather than null
 * until a setter runs. The setters store whatever they are given, including null, without any
 * checks.
 */
using System.Management;
using System.ServiceProcess;
using log4net;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;

namespace ErrorReportV2.Logic
{
    class ProductInfo
    {
        private string displayName = string.Empty;

        public string DisplayName
        {
            get
            {
                return displayName;
            }

            set
            {
                displayName = value;
            }
        }

        private string installLocation = string.Empty;

        public string InstallLocation
        {
            get
            {
                return installLocation;
            }

            set
            {
                installLocation = value;
            }
        }

        private string versionInfo = string.Empty;

        public string VersionInfo
        {
            get
            {
                return versionInfo;
            }

            set
            {
                versionInfo = value;
            }
        }

        public ProductInfo()
        {

        }
    }
}
