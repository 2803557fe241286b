using log4net;
using System;
using System.Management;

namespace QuaneVex.RemoteInstall.Installer
{
    /// <summary>
    /// Installs and removes the MSI packages through WMI Win32_Product on the target, reading the
    /// packages from its C$ share.
    /// </summary>
    class WmiInstallerStrategy : InstallerStrategy
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(WmiInstallerStrategy));

        public WmiInstallerStrategy(Installer context) : base(context) { }

        public override Result installFramework()
        {
            return Result.False;
        }

        public override Result installCore()
        {
            string returnVal = string.Empty;
            returnVal = doInstall(installer.jobId + "_QuaneVex.msi");

            return proccessInstallerResult(returnVal);
        }

        public override Result installVendor()
        {
            string returnVal = string.Empty;
            returnVal = doInstall(installer.jobId + "_Vendor.msi");

            return proccessInstallerResult(returnVal);
        }

        /// <summary>
        /// Maps an msiexec return code to a ResultState. The Message always holds the numeric code,
        /// with -1 meaning the code could not be parsed.
        /// </summary>
        private Result proccessInstallerResult(string msiExitCode)
        {
            var result = new Result();
            int code;
            if(!int.TryParse(msiExitCode, out code))
            {
                code = -1;
            }

            // An unreadable code, 1641 and 3010 become warnings. These do not set INSTALL_FAILED
            // in Program.
            switch (code)
            {
                //0 - success
                case 0:
                    result.State = ResultState.OK;
                    break;

                //-1 - the return value could not be read
                case -1:

                //1641 - The requested operation completed successfully. The system will be restarted so the changes can take effect.
                case 1641:

                //3010 - ERROR_SUCCESS_REBOOT_REQUIRED - Request was executed successfully, but have to reboot
                case 3010:
                    result.State = ResultState.WARNING;
                    break;

                default:
                    result.State = ResultState.ERROR;
                    break;
            }

            result.Message = code.ToString();
            return result;
        }   

        public override Result uninstall()
        {
            string returnVal = string.Empty;

            string vendorVal = doUninstall("Vendor.QuaneVex");
            Console.WriteLine(vendorVal);
            returnVal = doUninstall("QuaneVex");
            Console.WriteLine(returnVal);

            if (proccessInstallerResult(vendorVal).State == ResultState.ERROR || proccessInstallerResult(returnVal).State == ResultState.ERROR)
            {
                return Result.False;
            }
            return Result.True;
        }

        public override Result enableService(string serviceName)
        {
            doEnableSensorhubService(serviceName);
            return Result.True;
        }

        public override Result startService(string serviceName)
        {
            doStartService(serviceName);
            return Result.True;
        }

        /// <summary>
        /// WMI counts as available only if a remote connection works and at least one
        /// Win32_OperatingSystem property can be read. Any exception means it is not available.
        /// </summary>
        public bool isWmiAvailable()
        {

            try
            {
                ManagementScope ms = new ManagementScope("\\\\" + installer.host + "\\root\\CIMV2");
                ms.Connect();


                ManagementPath mp = new ManagementPath("Win32_OperatingSystem");
                ManagementClass mc = new ManagementClass(ms, mp, null);

                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    foreach (PropertyData pd in mo.Properties)
                    {
                        return true;
                    }
                }

            }
            catch (Exception e)
            {
                log.Info("WMI installer strategy is not available.", e);
            }

            return false;
        }

        /// <summary>
        /// Returns the ReturnValue of Win32_Product.Install as a string for
        /// proccessInstallerResult.
        /// </summary>
        private string doInstall(string msiFile)
        {
            ManagementScope ms = new ManagementScope("\\\\" + installer.host + "\\root\\CIMV2");
            ms.Connect();

            ManagementPath mp = new ManagementPath("Win32_Product");
            ManagementClass mc = new ManagementClass(ms, mp, null);

            ManagementBaseObject inParams = mc.GetMethodParameters("Install");
            inParams["AllUsers"] = true;
            inParams["Options"] = string.Empty;
            // The package path is a UNC path on the target itself, for example
            // \\pc1\C$\42_QuaneVex.msi.
            inParams["PackageLocation"] = "\\\\" + installer.host + "\\C$\\" + msiFile;

            return mc.InvokeMethod("Install", inParams, null)["ReturnValue"].ToString();
        }

        /// <summary>
        /// Escapes backslashes and single quotes so a name cannot end the quoted WQL literal. A
        /// null value passes through as null.
        /// </summary>
        private static string escapeWql(string value)
        {
            return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Uninstalls every product whose name matches exactly. The return values are concatenated,
        /// and the result is empty when nothing matched.
        /// </summary>
        private string doUninstall(string appName)
        {
            string returnVal = "";

            ManagementScope ms = new ManagementScope("\\\\" + installer.host + "\\root\\CIMV2");
            ms.Connect();

            SelectQuery q = new SelectQuery("Win32_Product", "Name='" + escapeWql(appName) + "'");
            EnumerationOptions o = new EnumerationOptions();
            o.ReturnImmediately = true;
            o.Rewindable = false;

            ManagementObjectSearcher moS = new ManagementObjectSearcher(ms, q, o);
            foreach (ManagementObject Product in moS.Get())
            {
                ManagementBaseObject outParams = Product.InvokeMethod("Uninstall", null, null);
                returnVal += outParams["ReturnValue"].ToString();
                Console.WriteLine("The Uninstall method result: {0}", outParams["ReturnValue"]);
            }

            return returnVal;
        }

        /// <summary>
        /// Sets StartMode to Automatic on each service whose name matches exactly.
        /// </summary>
        private string doEnableSensorhubService(string name)
        {
            string returnVal = "";

            ManagementScope ms = new ManagementScope("\\\\" + installer.host + "\\root\\CIMV2");
            ms.Connect();

            SelectQuery q = new SelectQuery("Win32_Service", "Name='" + escapeWql(name) + "'");
            EnumerationOptions o = new EnumerationOptions();
            o.ReturnImmediately = true;
            o.Rewindable = false;

            ManagementPath mp = new ManagementPath("Win32_Service");
            ManagementClass mc = new ManagementClass(ms, mp, null);

            // The parameter object is built once and reused for every matching service.
            ManagementBaseObject inParams = mc.GetMethodParameters("ChangeStartMode");
            inParams["StartMode"] = "Automatic";

            ManagementObjectSearcher moS = new ManagementObjectSearcher(ms, q, o);
            foreach (ManagementObject Product in moS.Get())
            {
                ManagementBaseObject outParams = Product.InvokeMethod("ChangeStartMode", inParams, null);
                returnVal += outParams["ReturnValue"].ToString();
                Console.WriteLine("The ChangeStartMode method result: {0}", outParams["ReturnValue"]);
            }

            return returnVal;
        }

        private string doStartService(string name)
        {
            string returnVal = "";

            ManagementScope ms = new ManagementScope("\\\\" + installer.host + "\\root\\CIMV2");
            ms.Connect();

            SelectQuery q = new SelectQuery("Win32_Service", "Name='" + escapeWql(name) + "'");
            EnumerationOptions o = new EnumerationOptions();
            o.ReturnImmediately = true;
            o.Rewindable = false;

            ManagementObjectSearcher moS = new ManagementObjectSearcher(ms, q, o);
            foreach (ManagementObject Product in moS.Get())
            {
                ManagementBaseObject outParams = Product.InvokeMethod("StartService", null, null);
                returnVal += outParams["ReturnValue"].ToString();
                Console.WriteLine("The StartService method result: {0}", outParams["ReturnValue"]);
            }

            return returnVal;
        }

        public override Result cleanUp()
        {
            return Result.True;
        }
    }
}
