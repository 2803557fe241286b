/*
 * Reads monitoring data from a firewall over SNMP and turns the raw replies into plain data
 * classes. It goes through the SNMP wrapper and the address and community in SNMPSettings. Single
 * values such as system and HA figures each take one getSNMPValue call. The interface and IPSec
 * tables come back from getSnmpTableViaWalk as a two-dimensional Variable array, indexed by row
 * and column offset. Access point data is bulk-walked directly, grouped by row index, and then
 * parsed one access point at a time. The service and licence lists are fixed catalogues of OIDs
 * built without any network traffic, for callers to query. The only shared state is the static
 * logger, so the public methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System.Net;

namespace QuaneVex.Agents.SophosXGSNMPAgent
{
    /// <summary>
    /// This class is the wrapper to call all SNMP data of the Sophos XG firewall
    /// </summary>
    public class SophosHelper
    {
        #region Constants definitions
        /// <summary>
        /// Memory and disk OIDs are scalar instances, hence the trailing .0. getSystemInformation
        /// reads the usage values as percentages and derives the in-use amounts from them.
        /// </summary>
        const string SXG_RAM_TOTAL = ".1.3.6.1.4.1.2604.5.1.2.5.1.0";
        const string SXG_RAM_USAGE = ".1.3.6.1.4.1.2604.5.1.2.5.2.0";
        const string SXG_DISK_TOTAL = ".1.3.6.1.4.1.2604.5.1.2.4.1.0";
        const string SXG_DISK_USAGE = ".1.3.6.1.4.1.2604.5.1.2.4.2.0";

        /// <summary>
        /// Device identity values are read as plain strings, with no parsing.
        /// </summary>
        const string SXG_DEV_NAME = ".1.3.6.1.4.1.2604.5.1.1.1.0";
        const string SXG_DEV_TYPE = ".1.3.6.1.4.1.2604.5.1.1.2.0";
        const string SXG_DEV_FWVERSION = ".1.3.6.1.4.1.2604.5.1.1.3.0";

        /// <summary>
        /// Exposed only through the sxgDevCurrentDate property and not read anywhere in this class.
        /// </summary>
        const string SXG_DEV_CURRENTDATE = ".1.3.6.1.4.1.2604.5.1.2.1.0";

        /// <summary>
        /// Each service status OID is handed out through getServiceOIDs. The caller performs the
        /// actual get.
        /// </summary>
        const string SXG_SVC_POP3SERVICE = ".1.3.6.1.4.1.2604.5.1.3.1.0";
        const string SXG_SVC_IMAP4SERVICE = ".1.3.6.1.4.1.2604.5.1.3.2.0";
        const string SXG_SVC_SMTPSERVICE = ".1.3.6.1.4.1.2604.5.1.3.3.0";
        const string SXG_SVC_FTPSERVICE = ".1.3.6.1.4.1.2604.5.1.3.4.0";
        const string SXG_SVC_HTTPSERVICE = ".1.3.6.1.4.1.2604.5.1.3.5.0";
        const string SXG_SVC_AVSERVICE = ".1.3.6.1.4.1.2604.5.1.3.6.0";
        const string SXG_SVC_ASSERVICE = ".1.3.6.1.4.1.2604.5.1.3.7.0";
        const string SXG_SVC_DNSSERVICE = ".1.3.6.1.4.1.2604.5.1.3.8.0";
        const string SXG_SVC_HASERVICE = ".1.3.6.1.4.1.2604.5.1.3.9.0";
        const string SXG_SVC_IPSSERVICE = ".1.3.6.1.4.1.2604.5.1.3.10.0";
        const string SXG_SVC_APACHESERVICE = ".1.3.6.1.4.1.2604.5.1.3.11.0";
        const string SXG_SVC_NTPSERVICE = ".1.3.6.1.4.1.2604.5.1.3.12.0";
        const string SXG_SVC_TOMCATSERVICE = ".1.3.6.1.4.1.2604.5.1.3.13.0";
        const string SXG_SVC_SSLVPNSERVICE = ".1.3.6.1.4.1.2604.5.1.3.14.0";
        const string SXG_SVC_IPSECVPNSERVICE = ".1.3.6.1.4.1.2604.5.1.3.15.0";
        const string SXG_SVC_DATABASESERVICE = ".1.3.6.1.4.1.2604.5.1.3.16.0";
        const string SXG_SVC_NETWORKSERVICE = ".1.3.6.1.4.1.2604.5.1.3.17.0";
        const string SXG_SVC_GARNERSERVICE = ".1.3.6.1.4.1.2604.5.1.3.18.0";
        const string SXG_SVC_DROUTINGSERVICE = ".1.3.6.1.4.1.2604.5.1.3.19.0";
        const string SXG_SVC_SSHDSERVICE = ".1.3.6.1.4.1.2604.5.1.3.20.0";
        const string SXG_SVC_DGDSERVICE = ".1.3.6.1.4.1.2604.5.1.3.21.0";


        /// <summary>
        /// IF_TABLE is the standard MIB-II interface table. getInterfacesItems walks it starting at
        /// IF_INDEX and reads cells by zero-based offset. If offset 0 holds the first requested
        /// column, offsets 1, 2, 5 and 7 line up with IF_DESC, IF_TYPE, IF_MACADRESS and
        /// IF_OPSTATUS.
        /// </summary>
        const string IF_TABLE = ".1.3.6.1.2.1.2.2";
        const int IF_INDEX = 1;
        const int IF_DESC = 2;
        const int IF_TYPE = 3;
        const int IF_MACADRESS = 6;
        const int IF_OPSTATUS = 8;

        //IPSec VPN-Table
        const string SXG_VPN_TABLE = ".1.3.6.1.4.1.2604.5.1.6.1.1.1";
        /// <summary>
        /// Column numbers in the IPSec table. The walk starts at column 1, so getIPSecVPNTunnel
        /// reads each column at its number minus one. For example, SXG_VPN_NAME 2 is read at offset
        /// 1, and SXG_VPN_ACTIVATED 10 at offset 9.
        /// </summary>
        const int SXG_VPN_NAME = 2;
        const int SXG_VPN_DESC = 3;
        const int SXG_VPN_CONNTYPE = 6;
        const int SXG_VPN_CONN_STATUS = 9;
        const int SXG_VPN_ACTIVATED = 10;

        //Ap Status
        const string SXG_AP_TABLE = ".1.3.6.1.4.1.2604.5.1.7.1";
        /// <summary>
        /// Column numbers in the access point table entry. Parsing matches on the _FULL prefixes
        /// below rather than on these numbers.
        /// </summary>
        const int SXG_AP_NAME = 1;
        const int SXG_AP_IPADDRESS = 3;
        const int SXG_AP_MAC = 4;
        const int SXG_AP_STATUS = 5;
        /// <summary>
        /// The _FULL forms have no leading dot. parseAPSnmpData compares them as text prefixes of
        /// each variable's Id string, which carries the row index after one more dot.
        /// </summary>
        const string SXG_AP_NAME_FULL = "1.3.6.1.4.1.2604.5.1.7.1.1.1";//+"."+APID
        const string SXG_AP_IPADDRESS_FULL = "1.3.6.1.4.1.2604.5.1.7.1.1.3";//+"."+APID
        const string SXG_AP_MAC_FULL = "1.3.6.1.4.1.2604.5.1.7.1.1.4";//+"."+APID
        const string SXG_AP_STATUS_FULL = "1.3.6.1.4.1.2604.5.1.7.1.1.5";//+"."+APID

        //HA Status

        const string SXG_HA_STATUS = ".1.3.6.1.4.1.2604.5.1.4.1.0";
        /// <summary>
        /// HA values. The status and both HA states are parsed as integers and cast to enums, while
        /// the two app keys stay strings.
        /// </summary>
        const string SXG_HA_DEVICECURRENTAPPKEY = ".1.3.6.1.4.1.2604.5.1.4.2.0";
        const string SXG_HA_DEVICEPEERAPPKEY = ".1.3.6.1.4.1.2604.5.1.4.3.0";
        const string SXG_HA_DEVICECURRENTHASTATE = ".1.3.6.1.4.1.2604.5.1.4.4.0";
        const string SXG_HA_DEVICEPEERHASTATE = ".1.3.6.1.4.1.2604.5.1.4.5.0";

        //Licenses

        const string SXG_LICENSE_BASEFIREWALL = ".1.3.6.1.4.1.2604.5.1.5.1.1.0";
        /// <summary>
        /// Licence status OIDs. Each one shares its licence number with the matching expiry-date
        /// OID below, differing only in the last column (1 for status, 2 for expiry).
        /// </summary>
        const string SXG_LICENSE_NETWORKPROTECTION = ".1.3.6.1.4.1.2604.5.1.5.2.1.0";
        const string SXG_LICENSE_WEBPROTECTION = ".1.3.6.1.4.1.2604.5.1.5.3.1.0";
        const string SXG_LICENSE_EMAILPROTECTION = ".1.3.6.1.4.1.2604.5.1.5.4.1.0";
        const string SXG_LICENSE_WEBSERVERPROTECTION = ".1.3.6.1.4.1.2604.5.1.5.5.1.0";
        const string SXG_LICENSE_ZERODAYPROTECTION = ".1.3.6.1.4.1.2604.5.1.5.6.1.0";
        const string SXG_LICENSE_ENHANCEDSUPPORT = ".1.3.6.1.4.1.2604.5.1.5.7.1.0";
        const string SXG_LICENSE_ENHANCEDPLUSSUPPORT = ".1.3.6.1.4.1.2604.5.1.5.8.1.0";
        const string SXG_LICENSE_CENTRALORCHESTRATION = ".1.3.6.1.4.1.2604.5.1.5.9.1.0";

        /// <summary>
        /// Expiry-date OIDs. getLicenceOIDs pairs each of them with the status OID of the same
        /// licence.
        /// </summary>
        const string SXG_LICEXPDATE_BASEFIREWALL = ".1.3.6.1.4.1.2604.5.1.5.1.2.0";
        const string SXG_LICEXPDATE_NETWORKPROTECTION = ".1.3.6.1.4.1.2604.5.1.5.2.2.0";
        const string SXG_LICEXPDATE_WEBPROTECTION = ".1.3.6.1.4.1.2604.5.1.5.3.2.0";
        const string SXG_LICEXPDATE_EMAILPROTEcTION = ".1.3.6.1.4.1.2604.5.1.5.4.2.0";
        const string SXG_LICEXPDATE_WEBSERVERPROTECTION = ".1.3.6.1.4.1.2604.5.1.5.5.2.0";
        const string SXG_LICEXPDATE_ZERODAYPROTECTION = ".1.3.6.1.4.1.2604.5.1.5.6.2.0";
        const string SXG_LICEXPDATE_ENHANCEDSUPPORT = ".1.3.6.1.4.1.2604.5.1.5.7.2.0";
        const string SXG_LICEXPDATE_ENHANCEDPLUSSUPPORT = ".1.3.6.1.4.1.2604.5.1.5.8.2.0";
        const string SXG_LICEXPDATE_CENTRALORCHESTRATION = ".1.3.6.1.4.1.2604.5.1.5.9.2.0";

        #endregion

        /// <summary>
        /// Keyed to the agent type rather than to this class, so these messages show up under the
        /// agent's logger name. Everything logged here is at Debug level.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SophosXGSNMPAgent));

        #region Properties


        /// <summary>
        /// Returns the OID text itself, not a date. A caller that wants the device date has to
        /// perform the get with it.
        /// </summary>
        public string sxgDevCurrentDate
        {
            get { return SXG_DEV_CURRENTDATE; }
        }
        #endregion
        

        #region Methods
        /// <summary>
        /// Gets the SystemInformation
        /// </summary>
        /// <param name="snmp"></param>
        /// <param name="sett"></param>
        /// <returns></returns>
        public SysInfo getSystemInformation(SNMP snmp, SNMPSettings sett)
        {
            // Every field costs one SNMP get, so the method makes seven round trips in all.
            // Nothing here catches errors, so a failed get or a non-numeric reply passed to
            // int.Parse throws out to the caller and no partial SysInfo is returned.
            SysInfo si = new SysInfo();

            si.DeviceName = snmp.getSNMPValue(sett.Address, SXG_DEV_NAME, sett.Community);
            si.DeviceType = snmp.getSNMPValue(sett.Address, SXG_DEV_TYPE, sett.Community);
            si.FwVersion = snmp.getSNMPValue(sett.Address, SXG_DEV_FWVERSION, sett.Community);
            
            string value = snmp.getSNMPValue(sett.Address, SXG_RAM_USAGE, sett.Community);
            si.RamInUsePercent = int.Parse(value);

            value = snmp.getSNMPValue(sett.Address, SXG_RAM_TOTAL, sett.Community);
            si.RamTotalMB = int.Parse(value);
            // Dividing by 100.0 forces floating-point arithmetic. For example, a total of 4096
            // with 37 percent in use gives 4096 / 100.0 * 37 = 1515.52, which rounds to 1516.
            si.RamInUseMB = Math.Round((si.RamTotalMB / 100.0 * si.RamInUsePercent), 0);

            value = snmp.getSNMPValue(sett.Address, SXG_DISK_USAGE, sett.Community);
            si.DiskInUsePercent= int.Parse(value);

            value = snmp.getSNMPValue(sett.Address, SXG_DISK_TOTAL, sett.Community);
            // The division by 1024 is integer division and happens before the cast to double. A
            // raw value of 61440 gives 60, and 61000 also gives 59 before Math.Round sees it.
            si.DiskTotalGB = Math.Round((double)(int.Parse(value) / 1024),0);
            // Same percentage step as for RAM. For example, 60 at 45 percent gives 60 / 100.0 * 45
            // = 27.
            si.DiskInUseGB = Math.Round((si.DiskTotalGB / 100.0 * si.DiskInUsePercent),0);

            return si;
        }

        /// <summary>
        /// Gain all oids services
        /// </summary>
        /// <returns></returns>
        public List<ServiceOID> getServiceOIDs()
        {
            // Builds a fixed catalogue of 21 services in a set order, without contacting the
            // device. If anything inside the try throws, the entries added so far are returned and
            // the exception is only logged.
            List<ServiceOID> list = new List<ServiceOID>();

            try
            {
                // A fresh instance is created before each entry is filled. Reusing one object
                // would leave every list slot pointing at the last service's values.
                ServiceOID so = new ServiceOID();
                so.Name = "sfosPoP3Service";
                so.DisplayName = "Pop3 Service";
                so.StatusOID = SXG_SVC_POP3SERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosImap4Service";
                so.DisplayName = "Imap4 Service";
                so.StatusOID = SXG_SVC_IMAP4SERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosSmtpService";
                so.DisplayName = "Smtp Service";
                so.StatusOID = SXG_SVC_SMTPSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosFtpService";
                so.DisplayName = "Ftp Service";
                so.StatusOID = SXG_SVC_FTPSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosHttpService";
                so.DisplayName = "Http Service";
                so.StatusOID = SXG_SVC_HTTPSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosAVService";
                so.DisplayName = "AV Service";
                so.StatusOID = SXG_SVC_AVSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosASService";
                so.DisplayName = "AS Service";
                so.StatusOID = SXG_SVC_ASSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosDNSService";
                so.DisplayName = "DNS Service";
                so.StatusOID = SXG_SVC_DNSSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosHAService";
                so.DisplayName = "HA Service";
                so.StatusOID = SXG_SVC_HASERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosIPSService";
                so.DisplayName = "IPS Service";
                so.StatusOID = SXG_SVC_IPSSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosApacheService";
                so.DisplayName = "Apache Service";
                so.StatusOID = SXG_SVC_APACHESERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosNtpService";
                so.DisplayName = "NTP Service";
                so.StatusOID = SXG_SVC_NTPSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosTomcatService";
                so.DisplayName = "Tomcat Service";
                so.StatusOID = SXG_SVC_TOMCATSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosSSLVpnService";
                so.DisplayName = "VPN Service";
                so.StatusOID = SXG_SVC_SSLVPNSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosIPSecVpnService";
                so.DisplayName = "IPSec VPN Service";
                so.StatusOID = SXG_SVC_IPSECVPNSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosDatabaseservice";
                so.DisplayName = "Database Service";
                so.StatusOID = SXG_SVC_DATABASESERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosNetworkService";
                so.DisplayName = "Network Service";
                so.StatusOID = SXG_SVC_NETWORKSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosGarnerService";
                so.DisplayName = "Garner Service";
                so.StatusOID = SXG_SVC_GARNERSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosDroutingService";
                so.DisplayName = "Drouting Service";
                so.StatusOID = SXG_SVC_DROUTINGSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosSSHdService";
                so.DisplayName = "SSHd Service";
                so.StatusOID = SXG_SVC_SSHDSERVICE;
                list.Add(so);

                so = new ServiceOID();
                so.Name = "sfosDgdService";
                so.DisplayName = "DGD Service";
                so.StatusOID = SXG_SVC_DGDSERVICE;
                list.Add(so);
            }
            catch (Exception exp)
            {
                log4.Debug("Service OID parsing", exp);
            }
            return list;
        }

        /// <summary>
        /// Gets the interface items of the sophos firewall
        /// </summary>
        /// <param name="snmp"></param>
        /// <param name="sett"></param>
        /// <returns></returns>
        public List<InterfaceItem> getInterfacesItems(SNMP snmp, SNMPSettings sett)
        {
            // One InterfaceItem is produced per table row that has a value in its first cell.
            List<InterfaceItem> list = new List<InterfaceItem>();

            Variable[,] ifDict = null;
            // Walks columns 1 through 22 of the interface table. Each row of the returned array is
            // one interface, and each column offset is one table column.
            ifDict = snmp.getSnmpTableViaWalk(sett.Address, IF_TABLE, sett.Community, IF_INDEX, 22);

            // The first dimension is the row count, so an empty table produces an empty list.
            int cnt = ifDict.GetLength(0);

            for (int vals = 0; vals < cnt; vals++)
            {
                InterfaceItem ii = new InterfaceItem();
                // Rows without a value in the first cell are skipped. The other cells of a kept
                // row are used without null checks.
                if (ifDict[vals, 0] != null)
                {
                    // Name holds the interface index value and DisplayName holds the description
                    // column.
                    ii.Name = ifDict[vals, 0].Data.ToString();
                    ii.DisplayName = ifDict[vals, 1].Data.ToString();
                    // Casting an int to an enum in C# accepts values the enum does not define, so
                    // an unknown type number passes through unchanged.
                    ii.Type = (IfType)(int.Parse(ifDict[vals, 2].Data.ToString()));

                    // The text form is kept as a fallback in case the raw byte conversion below
                    // fails.
                    string mac = ifDict[vals, 5].Data.ToString();
                    try
                    {
                        // The cast throws if the cell is not an OctetString. The catch then keeps
                        // the ToString text and logs it. For example, the bytes 00 1A 2B 3C 4D 5E
                        // become "00:1A:2B:3C:4D:5E", and an empty octet string gives an empty
                        // string.
                        byte[] oct = ((OctetString)ifDict[vals, 5].Data).GetRaw();

                        StringBuilder b = new StringBuilder();
                        for (int i = 0; i < oct.Length; i++)
                        {
                            b.Append(oct[i].ToString("X2"));
                            // Append colons except for the end 
                            if (i < oct.Length - 1)
                            {
                                b.Append(":");
                            }
                        }
                        mac = b.ToString();
                    }
                    catch (Exception exp)
                    {
                        log4.Debug("mac as string for: " + exp.Message);
                        log4.Debug("mac as string for: " + mac + "|" + ii.Name + "|" + ii.DisplayName);
                    }
                    ii.MacAdress = mac;
                    

                    // The operational status is cast the same way as the type, and undefined
                    // numbers are kept as they are.
                    ii.Status = (IfOpStatus)(int.Parse(ifDict[vals, 7].Data.ToString()));
                   
                    // A parse failure in any kept row throws out of the method, so one bad row
                    // loses the whole list.
                    list.Add(ii);
                }
            }
            return list;
        }

        /// <summary>
        /// Gets all IPSecVPNTunnels
        /// </summary>
        /// <param name="snmp"></param>
        /// <param name="sett"></param>
        /// <returns></returns>
        public List<IPSecVPNTunnel> getIPSecVPNTunnel(SNMP snmp, SNMPSettings sett)
        {
            // One tunnel is produced per row of the IPSec table.
            List<IPSecVPNTunnel> vpnTunnelList = new List<IPSecVPNTunnel>();

            Variable[,] vpnDict = null;
            // Walks columns 1 through SXG_VPN_ACTIVATED, so column n sits at offset n - 1.
            vpnDict = snmp.getSnmpTableViaWalk(sett.Address, SXG_VPN_TABLE, sett.Community, 1, SXG_VPN_ACTIVATED);

            int cnt = vpnDict.GetLength(0);

            // Unlike the interface loop, rows are not null-checked here, so a missing cell throws
            // and aborts the method.
            for (int vals = 0; vals < cnt; vals++)
            {
                IPSecVPNTunnel ipSecTunnel = new IPSecVPNTunnel();
                // Offsets 1, 8, 9 and 5 correspond to SXG_VPN_NAME, SXG_VPN_CONN_STATUS,
                // SXG_VPN_ACTIVATED and SXG_VPN_CONNTYPE.
                ipSecTunnel.Name = vpnDict[vals, 1].Data.ToString();
                ipSecTunnel.StatusConnect = (IPSecVPNConnStatus)(int.Parse(vpnDict[vals, 8].Data.ToString()));
                ipSecTunnel.StatusActivated = (IPSecVPNActivatedStatus)(int.Parse(vpnDict[vals, 9].Data.ToString()));
                ipSecTunnel.ConnectionType = (IPSecVPNConnType)(int.Parse(vpnDict[vals, 5].Data.ToString()));
                vpnTunnelList.Add(ipSecTunnel);
            }
            return vpnTunnelList;
        }

        /// <summary>
        /// returns the HA Status class
        /// </summary>
        /// <param name="snmp"></param>
        /// <param name="sett"></param>
        /// <returns></returns>
        public HAMode getHAStatus(SNMP snmp, SNMPSettings sett)
        {
            // Five separate gets, each overwriting the HAMode defaults. A failed get or a
            // non-numeric state throws out of the method.
            HAMode ham = new HAMode();
            // The numeric HA status is cast straight to HAStatus, with no range check.
            ham.IsHAEnabled  = (HAStatus)(int.Parse(snmp.getSNMPValue(sett.Address, SXG_HA_STATUS, sett.Community)));
            ham.PrimaryAppKey = snmp.getSNMPValue(sett.Address, SXG_HA_DEVICECURRENTAPPKEY, sett.Community);
            ham.CurrentMode = (HAPeerStatus)(int.Parse(snmp.getSNMPValue(sett.Address, SXG_HA_DEVICECURRENTHASTATE, sett.Community)));
            ham.AuxiliaryAppKey = snmp.getSNMPValue(sett.Address, SXG_HA_DEVICEPEERAPPKEY, sett.Community);
            ham.PeerMode = (HAPeerStatus)(int.Parse(snmp.getSNMPValue(sett.Address, SXG_HA_DEVICEPEERHASTATE, sett.Community)));

            return ham;
        }

        /// <summary>
        /// Groups the raw walk into one variable list per access point, then parses each list into
        /// a WLanAP. An empty or failed walk yields an empty list.
        /// </summary>
        public List<WLanAP> getWlanAPState(SNMP snmp, SNMPSettings sett)
        {
            List<WLanAP> wLanList = new List<WLanAP>();
            Dictionary<string, List<Variable>> dictApValues = getWlanAPRAWData(snmp, sett);

            if (dictApValues.Count > 0)
            {
                foreach (KeyValuePair<string, List<Variable>> kvp in dictApValues)
                {
                    WLanAP apItem = null;
                    try
                    {
                        // An access point whose parsing throws is dropped, and the remaining ones
                        // are still returned.
                        apItem = parseAPSnmpData(kvp.Value);
                    }
                    catch (Exception) 
                    {
                        continue;
                    }
                    // The name stays empty when the group held no name variable or the name was
                    // blank. It is then shown as "N/A", so every returned item has a visible name.
                    if (apItem.Name == string.Empty)
                    {
                        apItem.Name = "N/A";
                    }
                    wLanList.Add(apItem);
                }            
            }
            return wLanList;
        }

        public Dictionary<string, List<Variable>> getWlanAPRAWData(SNMP snmp, SNMPSettings sett)
        {
            // Maps each row index string, such as "5.", to all the walked variables belonging to
            // that access point.
            Dictionary<string, List<Variable>> dict = new Dictionary<string, List<Variable>>();
            try
            {
                // BulkWalk fills this list in walk order, which for a table means column by column
                // across all rows.
                List<Variable> result = new List<Variable>();    //holds the whole tree of variables

                /* walk the tree */
                int apDict = Messenger.BulkWalk(VersionCode.V2,                     //version v2
                                                new IPEndPoint(sett.Address, 161), //from port 161 
                                                new OctetString(sett.Community),    //community
                                                new OctetString("quanevex"),      //for the agent
                                                new ObjectIdentifier(SXG_AP_TABLE),    //the tree we need
                                                result,        //the list variable is filled with recieved variables and their values
                                                50000,          //timeout
                                                50,             //max repetitions
                                                WalkMode.WithinSubtree,
                                                null,           //null = no privacy (encryption)
                                                null);          //no lastdatagram 

                // apDict holds the count BulkWalk returns. The call uses SNMP v2c on UDP port 161,
                // a 50000 ms timeout, up to 50 repetitions per request, and it stops at the end of
                // the table subtree.
                log4.Debug("Walk Count: " + apDict.ToString());

                // Null entries are skipped.
                foreach (Variable obj in result)
                {
                    if (obj != null)
                    {
                        // Example: Id "1.3.6.1.4.1.2604.5.1.7.1.1.3.5" becomes "1.3.5" after the
                        // replace. That splits into tmp = ["1", "3", "5"]. tmp[0] and tmp[1] are
                        // the entry and column parts, and index is built from the remaining parts
                        // as "5.". An Id with fewer than two remaining parts throws inside the
                        // try.
                        string[] tmp = obj.Id.ToString().Replace("1.3.6.1.4.1.2604.5.1.7.1.", "").Split('.');
                        string lookupId = tmp[0] + "." + tmp[1];
                        string index = string.Empty;
                        // Joins every part after the column, each followed by a dot, so a two-part
                        // index "7.2" becomes the key "7.2.".
                        for (int i = 2; i < tmp.Length; i++)
                        {
                            index = index + tmp[i] + ".";
                        }
                        // All columns of the same row share an index, so each access point ends up
                        // with one list holding its name, address, MAC and status variables.
                        if (dict.ContainsKey(index))
                        {
                            dict[index].Add(obj);
                           
                        }
                        else
                        {
                            dict.Add(index, new List<Variable>() { obj });
                        }
                        
                    }
                }

            }
            catch (Exception exp)
            {
                // Any failure, including a timeout in the walk or a malformed Id, stops
                // processing. The entries grouped so far are returned, so callers see fewer access
                // points instead of an error.
                log4.Debug("AP parsing", exp);
            }
            log4.Debug("Variables count: " + dict.Count);
            return dict;
        }

        /// <summary>
        /// Assigns each variable to a field by matching its Id against the column prefixes. Fields
        /// with no matching variable keep their defaults: empty strings and the zero value of
        /// APStatus.
        /// </summary>
        private WLanAP parseAPSnmpData(List<Variable> apData)
        {
            WLanAP wlan = new WLanAP();
            foreach (Variable v in apData)
            {
                // The per-variable try means one unparsable value, such as a non-numeric status,
                // is ignored and the other fields are still filled.
                try
                {
                    // The continue after each match ensures a variable sets at most one field.
                    if (v.Id.ToString().StartsWith(SXG_AP_NAME_FULL))
                    {
                        wlan.Name = v.Data.ToString();
                        log4.Debug("AP-Name: " + wlan.Name);
                        continue;
                    }
                    if (v.Id.ToString().StartsWith(SXG_AP_IPADDRESS_FULL))
                    {
                        wlan.IpAddress = v.Data.ToString();
                        log4.Debug("IpAdress: " + wlan.IpAddress);
                        continue;
                    }
                    if (v.Id.ToString().StartsWith(SXG_AP_MAC_FULL))
                    {
                        wlan.MacAdress = v.Data.ToString();
                        log4.Debug("MacAdress: " + wlan.MacAdress);
                        continue;
                    }
                    if (v.Id.ToString().StartsWith(SXG_AP_STATUS_FULL))
                    {
                        // The status integer is cast to APStatus without any range check.
                        wlan.Status = (APStatus)(int.Parse(v.Data.ToString()));
                        log4.Debug("State: " + wlan.Status.ToString());
                    }
                }
                catch (Exception) { }
            }
            log4.Debug("Found ap: " + wlan.Name + " state: " + wlan.Status.ToString());
            return wlan;
        }

        /// <summary>
        /// Gain all licence oids
        /// </summary>
        /// <returns></returns>
        public List<LicenceOID> getLicenceOIDs()
        {
            // Builds a fixed catalogue of nine licences without contacting the device. The
            // numbered comments give the list order, which differs from the order of the
            // constants. Entries added before any exception are kept.
            List<LicenceOID> list = new List<LicenceOID>();

            try {
                //1 - sfosDeviceBaseFWLic
                LicenceOID so = new LicenceOID();
                so.Name = "sfosDeviceBaseFWLic";
                so.DisplayName = "Base Firewall";
                so.StatusOID = SXG_LICENSE_BASEFIREWALL;
                so.ExpdateOID = SXG_LICEXPDATE_BASEFIREWALL;
                list.Add(so);

                //2 - sfosDeviceNetProtecLic
                so = new LicenceOID();
                so.Name = "sfosDeviceNetProtecLic";
                so.DisplayName = "Network Protection";
                so.StatusOID = SXG_LICENSE_NETWORKPROTECTION;
                so.ExpdateOID = SXG_LICEXPDATE_NETWORKPROTECTION;
                list.Add(so);

                //3 - sfosDeviceWebProtecLic
                so = new LicenceOID();
                so.Name = "sfosDeviceWebProtecLic";
                so.DisplayName = "Web Protection";
                so.StatusOID = SXG_LICENSE_WEBPROTECTION;
                so.ExpdateOID = SXG_LICEXPDATE_WEBPROTECTION;
                list.Add(so);

                //4 - sfosDeviceSandstormLic
                so = new LicenceOID();
                so.Name = "sfosDeviceSandstormLic";
                so.DisplayName = "Zero-Day Protection";
                so.StatusOID = SXG_LICENSE_ZERODAYPROTECTION;
                so.ExpdateOID = SXG_LICEXPDATE_ZERODAYPROTECTION;
                list.Add(so);

                //5 - sfosDeviceCentralOrchestrationLic
                so = new LicenceOID();
                so.Name = "sfosDeviceCentralOrchestrationLic";
                so.DisplayName = "Central Orchestration";
                so.StatusOID = SXG_LICENSE_CENTRALORCHESTRATION;
                so.ExpdateOID = SXG_LICEXPDATE_CENTRALORCHESTRATION;
                list.Add(so);

                //6 - sfosDeviceEnhancedSupportLic
                so = new LicenceOID();
                so.Name = "sfosDeviceEnhancedSupportLic";
                so.DisplayName = "Enhanced Support";
                so.StatusOID = SXG_LICENSE_ENHANCEDSUPPORT;
                so.ExpdateOID = SXG_LICEXPDATE_ENHANCEDSUPPORT;
                list.Add(so);

                //7 - sfosDeviceMailProtecLic
                so = new LicenceOID();
                so.Name = "sfosDeviceMailProtecLic";
                so.DisplayName = "Email Protection";
                so.StatusOID = SXG_LICENSE_EMAILPROTECTION;
                so.ExpdateOID = SXG_LICEXPDATE_EMAILPROTEcTION;
                list.Add(so);

                //8 - sfosDeviceWebServerLic
                so = new LicenceOID();
                so.Name = "sfosDeviceWebServerLic";
                so.DisplayName = "Web Server Protection";
                so.StatusOID = SXG_LICENSE_WEBSERVERPROTECTION;
                so.ExpdateOID = SXG_LICEXPDATE_WEBSERVERPROTECTION;
                list.Add(so);

                //9 - sfosDeviceEnhancedPlusSupportLic
                so = new LicenceOID();
                so.Name = "sfosDeviceEnhancedPlusSupportLic";
                so.DisplayName = "Enhanced Plus Support";
                so.StatusOID = SXG_LICENSE_ENHANCEDPLUSSUPPORT;
                so.ExpdateOID = SXG_LICEXPDATE_ENHANCEDPLUSSUPPORT;
                list.Add(so);

            }
            catch (Exception exp)
            {
                log4.Debug("Licence OID parsing", exp);
            }
             
            return list;
        }
        #endregion
    }

    /// <summary>
    /// Holds all basic system informationen
    /// </summary>
    public class SysInfo
    {
        /// <summary>
        /// Holds the values getSystemInformation fills in. Strings default to empty and numbers to
        /// zero until set.
        /// </summary>
        private string deviceName = string.Empty;
        private string deviceType = string.Empty;
        private string fwVersion = string.Empty;
        private int ramInUsePercent;
        private int ramTotalMB;
        /// <summary>
        /// Stored as double because it comes from Math.Round over a floating-point product.
        /// </summary>
        private double ramInUseMB;
        private int diskInUsePercent;
        /// <summary>
        /// Stored as double, although getSystemInformation only ever stores whole numbers here,
        /// since it rounds after an integer division.
        /// </summary>
        private double diskTotalGB;
        private double diskInUseGB;

        public string DeviceName
        {
            get { return deviceName; }
            set { deviceName = value; }
        }
        public string DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }
        public string FwVersion
        {
            get { return fwVersion;}
            set { fwVersion = value; }
        }

        public int RamInUsePercent
        {
            get { return ramInUsePercent; }
            set { ramInUsePercent = value; }
        }

        public int RamTotalMB
        {
            get { return ramTotalMB; }
            set { ramTotalMB = value; }
        }

        public double RamInUseMB
        {
            get { return ramInUseMB; }
            set { ramInUseMB = value; }
        }


        public int DiskInUsePercent
        {
            get { return diskInUsePercent; }
            set { diskInUsePercent = value; }
        }

        public double DiskTotalGB
        {
            get { return diskTotalGB; }
            set { diskTotalGB = value; }
        }

        public double DiskInUseGB
        {
            get { return diskInUseGB; }
            set { diskInUseGB = value; }
        }

    }

    /// <summary>
    /// Service OID Class
    /// </summary>
    public class ServiceOID
    {
        /// <summary>
        /// One entry of the service catalogue. StatusOID keeps the leading-dot form used by the
        /// constants.
        /// </summary>
        private string name = string.Empty;
        private string displayName = string.Empty;
        private string statusOID = string.Empty;
        public string Name 
        { 
            get { return name; } 
            set { name = value; } 
        }
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }
        public string StatusOID
        {
            get { return statusOID; }
            set { statusOID = value; }
        }
    }

    /// <summary>
    /// Holds the InterfaceItem of one interface
    /// </summary>
    public class InterfaceItem
    {
        /// <summary>
        /// One row of the interface table. The defaults of other and up apply only to an instance
        /// that is never filled, because getInterfacesItems sets all five properties for every row
        /// it keeps.
        /// </summary>
        private string name = string.Empty;
        private string displayName = string.Empty;
        private IfType type = IfType.other;
        /// <summary>
        /// Receives either colon-separated hex bytes or, if that conversion fails, the raw text of
        /// the cell.
        /// </summary>
        private string macAdress = string.Empty;
        private IfOpStatus status = IfOpStatus.up;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }
        public IfType Type
        {
            get { return type; }
            set { type = value; }
        }
        public string MacAdress
        {
            get { return macAdress; }
            set { macAdress = value; }
        }
        public IfOpStatus Status
        {
            get { return status; }
            set { status = value; }
        }

    }

    /// <summary>
    /// One IPSec tunnel row. The two status fields start at their enum's zero value, and
    /// getIPSecVPNTunnel sets all four properties.
    /// </summary>
    public class IPSecVPNTunnel
    {
        private string name = string.Empty;
        private IPSecVPNConnStatus statusConnect;
        private IPSecVPNActivatedStatus statusActivated;
        private IPSecVPNConnType connectionType = IPSecVPNConnType.host_to_host;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public IPSecVPNConnStatus StatusConnect
        {
            get { return statusConnect; }
            set { statusConnect = value; }
        }
        public IPSecVPNActivatedStatus StatusActivated
        {
            get { return statusActivated; }
            set { statusActivated = value; }
        }
        public IPSecVPNConnType ConnectionType
        {
            get { return connectionType; }
            set { connectionType = value; }
        }

    }

    /// <summary>
    /// HA state of the device and its peer. The defaults of enabled and primary are replaced,
    /// because getHAStatus assigns all five properties.
    /// </summary>
    public class HAMode
    {
        private HAStatus isHAEnabled = HAStatus.enabled;
        /// <summary>
        /// Filled from the current device's app key OID, while AuxiliaryAppKey comes from the
        /// peer's.
        /// </summary>
        private string primaryAppKey = string.Empty;
        private HAPeerStatus currentMode = HAPeerStatus.primary;
        private HAPeerStatus peerMode = HAPeerStatus.primary;
        private string auxiliaryAppKey = string.Empty;

        public HAStatus IsHAEnabled
        {
            get { return isHAEnabled;  }
            set { isHAEnabled = value;  }
        }

        public string PrimaryAppKey
        {
            get { return primaryAppKey; }
            set { primaryAppKey = value; }
        }

        /// <summary>
        /// Indicates whether the device is currently in HA Mode
        /// primary, auxiliary or faulty
        /// </summary>
        public HAPeerStatus CurrentMode
        {
            get { return currentMode; }
            set { currentMode = value; }
        }

        /// <summary>
        /// Indicates whether the device geta a peer in HA Mode
        /// primary or auxiliary or faulty
        /// </summary>
        public HAPeerStatus PeerMode
        {
            get { return peerMode; }
            set { peerMode = value; }
        }

        public string AuxiliaryAppKey
        {
            get { return auxiliaryAppKey; }
            set { auxiliaryAppKey = value; }
        }
    }

    /// <summary>
    /// WLan access point
    /// </summary>
    public class WLanAP
    {
        /// <summary>
        /// One access point. Only the fields whose variables appear in the walked row are assigned,
        /// and Status otherwise stays at the zero value of APStatus.
        /// </summary>
        private string name = string.Empty;
        private string ipAddress = string.Empty;
        private string macAdress = string.Empty;
        private APStatus status;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string IpAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        public string MacAdress
        {
            get { return macAdress; }
            set { macAdress = value; }
        }

        public APStatus Status
        {
            get { return status; }
            set { status = value; }
        }
    }

    /// <summary>
    /// Licence OID Class
    /// </summary>
    public class LicenceOID
    {
        /// <summary>
        /// Pairs a licence's status OID with its expiry-date OID. No values are fetched here, since
        /// the caller runs the gets with both OIDs.
        /// </summary>
        private string name = string.Empty;
        private string displayName = string.Empty;
        private string statusOID = string.Empty;
        private string expdateOID = string.Empty;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }
        public string StatusOID
        {
            get { return statusOID; }
            set { statusOID = value; }
        }
        public string ExpdateOID
        {
            get { return expdateOID; }
            set { expdateOID = value; }
        }
    }
}
