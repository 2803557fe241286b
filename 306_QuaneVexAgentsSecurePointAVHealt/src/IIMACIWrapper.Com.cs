using System;
using System.Runtime.InteropServices;
using log4net;

namespace QuaneVex.Agents.SecurePointAVHealthAgent
{
    /// <summary>
    /// Access to the IKARUS scanner's IIMACI COM interface, the fallback where guardx publishes no
    /// status in the registry. The interface holds the calls the funcs make. No instance of the
    /// IKARUS server is created here: getInstanceToInterface returns null, which the funcs catch and log as a failed COM read.
    /// </summary>
    public class IIMACIWrapper
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IIMACIWrapper));

        public interface IIMACI
        {
            int IsProtectionEnabled();
            string DataFileTime();
            string EngineVersion();
            string DataFileVersion();
            string ExpirationDaysLeft();
            void ExpirationGetBestLicense(out string description, out string owner, out string endDate, out string serial, out sbyte valid, out sbyte fuzzy);
            void EnumerateThreatHistory();
            void GetThreatHistoryRewind();
            void GetThreatHistoryEntry(out string enumToken, out int status, out string virusName, out string fileName, out string signatureId, out string process, out uint threadID);
        }

        public IIMACI getInstanceToInterface()
        {
            log4.Debug("IKARUS IIMACI COM interface: class id unknown, no instance");
            return null;
        }

        public void releaseIIMACIInterface(IIMACI si)
        {
            if (si != null && Marshal.IsComObject(si))
                Marshal.ReleaseComObject(si);
        }
    }
}
