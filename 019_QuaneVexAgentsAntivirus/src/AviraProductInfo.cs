/*
 * Reads Avira product and update details from WMI once, in the constructor. It calls three static
 * methods on the Updater class and reads four properties of the Product_Info instance whose
 * Identifier is "0", keeping the results in read-only properties. Missing values lean toward
 * needing an update: a null Boolean result reads as true and a null update state reads as 1.
 */
using log4net;
using System;
using System.Management;

namespace QuaneVex.Agents.Antivirus
{
    public class AviraProductInfo
    {
        /// <summary>
        /// Holds the Updater's IsUpdateRequired result, while _UpdateRequired holds the
        /// Update_Required_State property; both feed IsUpdateRequired.
        /// </summary>
        private bool _IsUpdateRequired = false;
        private bool _UpdateRequired = false;

        public DateTime LastUpdatePerformed
        {
            get;
            private set;
        }

        public bool IsProductUpdateAvailable
        {
            get;
            private set;
        }

        public bool IsUpdateRequired
        {
            // True when any of the three sources says so; for example, state 0 with both methods
            // returning False gives false.
            get => _IsUpdateRequired || _UpdateRequired || IsProductUpdateAvailable;
        }

        public string ProductVersion
        {
            get;
            private set;
        }

        public DateTime ProductDate
        {
            get;
            private set;
        }

        public string ProductName
        {
            get;
            private set;
        }

        public AviraProductInfo(ManagementScope oMs)
        {
            ManagementPath oMp = new ManagementPath("Product_Info.Identifier=\"0\"");
            ManagementObject oMo = new ManagementObject(oMs, oMp, new ObjectGetOptions());

            ManagementPath oUp = new ManagementPath("Updater");
            ManagementClass oMc = new ManagementClass(oMs, oUp, new ObjectGetOptions());

            ManagementBaseObject oReturn = oMc.InvokeMethod("GetLastUpdatePerformed", null, null);
            LastUpdatePerformed = AviraHelper.getAviraWMIDate(oReturn["returnValue"] == null ? "" : oReturn["returnValue"].ToString());

            oReturn = oMc.InvokeMethod("IsProductUpdateAvailable", null, null);
            // Null counts as true; text other than True or False makes Boolean.Parse throw out of
            // the constructor.
            IsProductUpdateAvailable = oReturn["returnValue"] == null || Boolean.Parse(oReturn["returnValue"].ToString());

            oReturn = oMc.InvokeMethod("IsUpdateRequired", null, null);
            _IsUpdateRequired = oReturn["returnValue"] == null || Boolean.Parse(oReturn["returnValue"].ToString());

            PropertyData oProperty = oMo.Properties["Product_Name"];
            ProductName = oProperty.Value == null ? "" : oProperty.Value.ToString();

            oProperty = oMo.Properties["Product_Date"];
            ProductDate = AviraHelper.getAviraWMIDate(oProperty.Value == null ? "" : oProperty.Value.ToString());

            oProperty = oMo.Properties["Product_Version"];
            ProductVersion = oProperty.Value == null ? "" : oProperty.Value.ToString();

            oProperty = oMo.Properties["Update_Required_State"];
            // Only exactly 0 gives false, so 2 gives true; a null defaults to 1 and counts as
            // required, and non-numeric text makes Int32.Parse throw.
            _UpdateRequired = Int32.Parse(oProperty.Value == null ? "1" : oProperty.Value.ToString()) == 0 ? false : true;
        }
    }
}
