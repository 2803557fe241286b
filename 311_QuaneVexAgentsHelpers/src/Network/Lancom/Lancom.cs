/*
 * Works out a device-specific OID fragment over SNMP. It reads the value at _SYS_OBJECT_ID with
 * the given community, strips OID_LANCOM_BASE and appends a dot, then probes TEST_OID with that
 * fragment inserted. When the probe answers empty or throws, a fixed fragment replaces it, so the
 * caller gets a fragment either way unless the first read itself fails.
 */
using QuaneVex.Agents.Helpers.SNMPWrapper;
using System;
using System.Net;

namespace QuaneVex.Agents.Helpers.Network.Lancom
{
    /// <summary>
    /// Helper to determine the OID of the lancom device. -> https://group.lancom.de/en/services-support/license-codes-kits/available-models.html
    /// </summary>
    public class Lancom
    {
         private const string _SYS_OBJECT_ID = ".1.3.6.1.2.1.1.2.0";
        private const string OID_LANCOM_BASE = ".1.3.6.1.4.1.2356.";
        private const string TEST_OID = ".1.3.6.1.4.1.2356.{0}1.47.15.0";

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(Lancom));

        public static string initDeviceOID(IPAddress address, string community){
           
            SNMPWrapper.SNMP snmp = new SNMPWrapper.SNMP();
            string sysOBjID = snmp.getSNMPValue(address, _SYS_OBJECT_ID, community);
            log4.Debug("Detected snmp sysObj for Lancom: " + sysOBjID);
            // Example: a reply of the base followed by "5.2" becomes "5.2.", which TEST_OID then
            // places right after its own base.
            sysOBjID = sysOBjID.Replace(OID_LANCOM_BASE, "") + ".";

            try {
                // The probe is sent with the same community string as the sysObjectID read
                // above.
                if (string.IsNullOrEmpty(snmp.getSNMPValue(address, string.Format(TEST_OID, sysOBjID), community))) {
                    throw new Exception();
                }
            } catch (Exception) {
                log4.Debug("exception old method, try new");
                sysOBjID = ".1.3.6.1.4.1.2356.11".Replace(OID_LANCOM_BASE, "") + ".";
            }
            

            log4.Error("Device oid before return: " + sysOBjID);
            return sysOBjID;
        }
    }
}
