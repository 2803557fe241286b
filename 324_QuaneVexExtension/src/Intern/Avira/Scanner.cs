/*
 * Thin static wrappers over WmiHelper for the scanner WMI class: one invokes its StartScan method
 * with a profile, the other lists its instances.
 */
using log4net;
using System.Management;

namespace QuaneVex.Extension.Intern.Avira
{
    static class Scanner
    {
        
        internal static string StartScan(string strProfile)
        {
            return WmiHelper.Invoke(AviraWMIClass.Scanner, "StartScan", new object[] { strProfile }).ToString();
        }

        internal static ManagementObjectCollection GetScanners()
        {
            return WmiHelper.GetObjects(AviraWMIClass.Scanner);
        }

    }
}
