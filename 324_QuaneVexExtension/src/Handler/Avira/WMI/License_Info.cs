/*
 * Reads the License_Info WMI instance whose Identifier is 0 and copies five of its string
 * properties into a License_Info object. Only GetLicenseInfo can create one, because the
 * constructor is private. The extension methods below let callers read a WMI property or indexer
 * value and get null instead of an exception or a missing value.
 */
using QuaneVex.Extension.Intern.Avira;
using log4net;
using System;
using System.Management;
using System.Reflection;

namespace QuaneVex.Extension.Handler.Avira.WMI
{
    internal class License_Info
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private License_Info()
        {
        }

        public static License_Info GetLicenseInfo()
        {
            // Any failure returns null instead of a partly filled object. This covers a null
            // object from WmiHelper, a failing Get, and a property that GetPropertyValue cannot
            // read.
            try
            {
                var item = WmiHelper.GetObject(AviraWMIClass.License_Info, "Identifier", "0");
                item.Get();
                // Each value is cast with as, so a property whose value is not a string becomes
                // null.
                return new License_Info
                {
                    Identifier = item.TryGetPropertyValue("Identifier") as string,
                    License_Owner = item.GetPropertyValue("License_Owner") as string,
                    License_Expiration = item.GetPropertyValue("License_Expiration") as string,
                    License_Type = item.GetPropertyValue("License_Type") as string,
                    User_Count = item.GetPropertyValue("User_Count") as string
                };
            }
            // something happened, maybe the connection was closed, connected to the wrong user space (for example loggin on via RDP and using the extension)
            catch (Exception)
            {
                return null;
            }
        }

        public string Identifier
        {
            get; set;
        }

        public string License_Owner
        {
            get; set;
        }

        public string License_Expiration
        {
            get; set;
        }

        public string License_Type
        {
            get; set;
        }

        public string User_Count
        {
            get; set;
        }
    }

    internal static class ManagementObjectExtension
    {
        /// <summary>
        /// Swallows every exception from GetPropertyValue and returns null, so one unreadable
        /// property does not stop the caller.
        /// </summary>
        public static Object TryGetPropertyValue(this System.Management.ManagementObject o, string propertyName)
        {
            try
            {
                return o.GetPropertyValue(propertyName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the indexer value as text, or null when that value is null.
        /// </summary>
        public static string TryGet(this System.Management.ManagementBaseObject obj, string element)
        {
            if (obj[element] != null)
            {
                return obj[element].ToString();
            }
            return null;
        }
    }
}
