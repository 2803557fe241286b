/*
 * Reads Avira status and product data from the Avira_AntiVir WMI namespace of the local machine
 * when constructed, and checks a reboot marker file each time RebootPending is read. The
 * constructor calls udpateData, which connects and builds StatusInfo and then ProductInfo; any
 * failure is logged and leaves the properties not yet built as null, so callers reading
 * ProductInfo must expect null.
 */
using System;
using System.Management;
using System.IO;
using log4net;

namespace QuaneVex.Agents.Antivirus
{
    public class AviraInfo
    {
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(AviraInfo));

        public AviraStatusInfo StatusInfo { get; private set; }
        public AviraProductInfo ProductInfo { get; private set; }

        private bool rebootMessageDelayed;

        public AviraInfo()
        {
            udpateData();
        }

        /// <summary>
        /// True only when the marker file exists and was last written more than 24 hours ago; a
        /// newer file, a missing file or an error while checking all give false.
        /// </summary>
        public bool RebootPending
        {
            get
            {
                string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Avira\Antivirus\CONFIG\rebootpending.txt");
                try
                {
                    if (File.Exists(fileName))
                    {
                        FileInfo info = new FileInfo(fileName);
                        if ((DateTime.Now - info.LastWriteTime).TotalHours > 24)
                        {
                            return true;
                        }
                        return false;
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Could not determin if Avira reboot file exists.", e);
                    // simply ignore, since it may happen that we do not know much at this point... (file not found or insufficient rights)
                }
                return false;
            }
        }

        public bool RebootMessageDelayed
        {
            get
            {
                return rebootMessageDelayed;
            }

            set
            {
                rebootMessageDelayed = value;
            }
        }

        public void udpateData()
        {
            // All errors are logged and swallowed here, so construction does not fail on WMI
            // problems.
            try
            {
                ManagementScope ms = connectToWMI(null, null);
                performScan(ms);
            }
            catch (Exception e)
            {
                log4.Error("Could not get product data", e);
            }
        }

        /// <summary>
        /// Connects only if not yet connected; StatusInfo is built first, so if it throws,
        /// ProductInfo is never set.
        /// </summary>
        private void performScan(ManagementScope WMIConnection)
        {
            if (!WMIConnection.IsConnected)
                WMIConnection.Connect();

            StatusInfo = new AviraStatusInfo(WMIConnection);
            ProductInfo = new AviraProductInfo(WMIConnection);
        }


        /// <summary>
        /// A null or empty host means the local machine "."; without credentials the scope is built
        /// with no explicit connection options.
        /// </summary>
        private ManagementScope connectToWMI(string host, ConnectionOptions credentials)
        {
            if (string.IsNullOrEmpty(host))
                host = ".";

            if (credentials == null)
                return new ManagementScope(@"\\" + host + @"\root\CIMV2\Applications\Avira_AntiVir");
            else
                return new ManagementScope(@"\\" + host + @"\root\CIMV2\Applications\Avira_AntiVir", credentials);
        }

    }
}
