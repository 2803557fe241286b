// Stands in for the FritzTR064.Generated proxies of the Fritz!Box TR-064 services the FritzBox agent
// (122) calls: one class per service (control URL, service type), one method per action with the
// out arguments as ref parameters in the order of the service description.
using System;

namespace FritzTR064.Generated
{
    public class Deviceinfo : Tr064Service
    {
        public Deviceinfo(string url) : base(url, "/upnp/control/deviceinfo", "urn:dslforum-org:service:DeviceInfo:1") { }

        public void GetInfo(ref string NewManufacturerName, ref string NewManufacturerOUI, ref string NewModelName, ref string NewDescription,
            ref string NewProductClass, ref string NewSerialNumber, ref string NewSoftwareVersion, ref string NewHardwareVersion,
            ref string NewSpecVersion, ref string NewProvisioningCode, ref uint NewUpTime, ref string NewDeviceLog)
        {
            var o = Invoke("GetInfo");
            Set(o, "NewManufacturerName", ref NewManufacturerName);
            Set(o, "NewManufacturerOUI", ref NewManufacturerOUI);
            Set(o, "NewModelName", ref NewModelName);
            Set(o, "NewDescription", ref NewDescription);
            Set(o, "NewProductClass", ref NewProductClass);
            Set(o, "NewSerialNumber", ref NewSerialNumber);
            Set(o, "NewSoftwareVersion", ref NewSoftwareVersion);
            Set(o, "NewHardwareVersion", ref NewHardwareVersion);
            Set(o, "NewSpecVersion", ref NewSpecVersion);
            Set(o, "NewProvisioningCode", ref NewProvisioningCode);
            Set(o, "NewUpTime", ref NewUpTime);
            Set(o, "NewDeviceLog", ref NewDeviceLog);
        }

        public void GetDeviceLog(ref string NewDeviceLog)
        {
            Set(Invoke("GetDeviceLog"), "NewDeviceLog", ref NewDeviceLog);
        }
    }

    /// <summary>
    /// The WAN connection services share their actions; the two classes differ in URL and type.
    /// </summary>
    public abstract class WanConnection : Tr064Service
    {
        protected WanConnection(string url, string controlPath, string serviceType) : base(url, controlPath, serviceType) { }

        public void GetExternalIPAddress(ref string NewExternalIPAddress)
        {
            Set(Invoke("GetExternalIPAddress"), "NewExternalIPAddress", ref NewExternalIPAddress);
        }

        public void GetStatusInfo(ref string NewConnectionStatus, ref string NewLastConnectionError, ref uint NewUptime)
        {
            var o = Invoke("GetStatusInfo");
            Set(o, "NewConnectionStatus", ref NewConnectionStatus);
            Set(o, "NewLastConnectionError", ref NewLastConnectionError);
            Set(o, "NewUptime", ref NewUptime);
        }
    }

    public class Wanipconn1 : WanConnection
    {
        public Wanipconn1(string url) : base(url, "/upnp/control/wanipconnection1", "urn:dslforum-org:service:WANIPConnection:1") { }
    }

    public class Wanpppconn1 : WanConnection
    {
        public Wanpppconn1(string url) : base(url, "/upnp/control/wanpppconn1", "urn:dslforum-org:service:WANPPPConnection:1") { }
    }

    public class Wancommonifconfig1 : Tr064Service
    {
        public Wancommonifconfig1(string url) : base(url, "/upnp/control/wancommonifconfig1", "urn:dslforum-org:service:WANCommonInterfaceConfig:1") { }

        public void GetCommonLinkProperties(ref string NewWANAccessType, ref uint NewLayer1UpstreamMaxBitRate, ref uint NewLayer1DownstreamMaxBitRate, ref string NewPhysicalLinkStatus)
        {
            var o = Invoke("GetCommonLinkProperties");
            Set(o, "NewWANAccessType", ref NewWANAccessType);
            Set(o, "NewLayer1UpstreamMaxBitRate", ref NewLayer1UpstreamMaxBitRate);
            Set(o, "NewLayer1DownstreamMaxBitRate", ref NewLayer1DownstreamMaxBitRate);
            Set(o, "NewPhysicalLinkStatus", ref NewPhysicalLinkStatus);
        }

        public void GetTotalBytesSent(ref ulong NewTotalBytesSent)
        {
            Set(Invoke("GetTotalBytesSent"), "NewTotalBytesSent", ref NewTotalBytesSent);
        }

        public void GetTotalBytesReceived(ref ulong NewTotalBytesReceived)
        {
            Set(Invoke("GetTotalBytesReceived"), "NewTotalBytesReceived", ref NewTotalBytesReceived);
        }
    }

    public class Wandsllinkconfig1 : Tr064Service
    {
        public Wandsllinkconfig1(string url) : base(url, "/upnp/control/wandsllinkconfig1", "urn:dslforum-org:service:WANDSLLinkConfig:1") { }

        public void GetDSLLinkInfo(ref string NewLinkType, ref string NewLinkStatus)
        {
            var o = Invoke("GetDSLLinkInfo");
            Set(o, "NewLinkType", ref NewLinkType);
            Set(o, "NewLinkStatus", ref NewLinkStatus);
        }
    }

    public class Voip : Tr064Service
    {
        public Voip(string url) : base(url, "/upnp/control/x_voip", "urn:dslforum-org:service:X_VoIP:1") { }

        public void GetNumberOfClients(ref ushort NewNumberOfClients)
        {
            Set(Invoke("X_AVM-DE_GetNumberOfClients"), "NewX_AVM-DE_NumberOfClients", ref NewNumberOfClients);
        }

        public void GetClient(ushort NewClientIndex, ref string NewClientUsername, ref string NewClientRegistrar, ref string NewPhoneName, ref string NewOutGoingNumber)
        {
            var o = Invoke("X_AVM-DE_GetClient", "NewX_AVM-DE_ClientIndex", NewClientIndex.ToString());
            Set(o, "NewX_AVM-DE_ClientUsername", ref NewClientUsername);
            Set(o, "NewX_AVM-DE_ClientRegistrar", ref NewClientRegistrar);
            Set(o, "NewX_AVM-DE_PhoneName", ref NewPhoneName);
            Set(o, "NewX_AVM-DE_OutGoingNumber", ref NewOutGoingNumber);
        }
    }

    public class Myfritz : Tr064Service
    {
        public Myfritz(string url) : base(url, "/upnp/control/x_myfritz", "urn:dslforum-org:service:X_AVM-DE_MyFritz:1") { }

        public void GetInfo(ref bool NewEnabled, ref bool NewDeviceRegistered, ref string NewDynDNSName, ref string NewState)
        {
            var o = Invoke("GetInfo");
            Set(o, "NewEnabled", ref NewEnabled);
            Set(o, "NewDeviceRegistered", ref NewDeviceRegistered);
            Set(o, "NewDynDNSName", ref NewDynDNSName);
            Set(o, "NewState", ref NewState);
        }
    }

    public class Remote : Tr064Service
    {
        public Remote(string url) : base(url, "/upnp/control/x_remote", "urn:dslforum-org:service:X_AVM-DE_RemoteAccess:1") { }

        public void GetDDNSInfo(ref bool NewEnabled, ref string NewProviderName, ref string NewUpdateURL, ref string NewDomain, ref string NewStatusIPv4,
            ref string NewStatusIPv6, ref string NewUsername, ref string NewMode, ref string NewServerIPv4, ref string NewServerIPv6)
        {
            var o = Invoke("GetDDNSInfo");
            Set(o, "NewEnabled", ref NewEnabled);
            Set(o, "NewProviderName", ref NewProviderName);
            Set(o, "NewUpdateURL", ref NewUpdateURL);
            Set(o, "NewDomain", ref NewDomain);
            Set(o, "NewStatusIPv4", ref NewStatusIPv4);
            Set(o, "NewStatusIPv6", ref NewStatusIPv6);
            Set(o, "NewUsername", ref NewUsername);
            Set(o, "NewMode", ref NewMode);
            Set(o, "NewServerIPv4", ref NewServerIPv4);
            Set(o, "NewServerIPv6", ref NewServerIPv6);
        }
    }

    public class Userif : Tr064Service
    {
        public Userif(string url) : base(url, "/upnp/control/userif", "urn:dslforum-org:service:UserInterface:1") { }

        public void GetInfo(ref bool NewUpgradeAvailable, ref bool NewPasswordRequired, ref bool NewPasswordUserSelectable, ref DateTime NewWarrantyDate,
            ref string NewVersion, ref string NewDownloadURL, ref string NewInfoURL, ref string NewUpdateState, ref string NewLaborVersion)
        {
            var o = Invoke("GetInfo");
            Set(o, "NewUpgradeAvailable", ref NewUpgradeAvailable);
            Set(o, "NewPasswordRequired", ref NewPasswordRequired);
            Set(o, "NewPasswordUserSelectable", ref NewPasswordUserSelectable);
            Set(o, "NewWarrantyDate", ref NewWarrantyDate);
            Set(o, "NewX_AVM-DE_Version", ref NewVersion);
            Set(o, "NewX_AVM-DE_DownloadURL", ref NewDownloadURL);
            Set(o, "NewX_AVM-DE_InfoURL", ref NewInfoURL);
            Set(o, "NewX_AVM-DE_UpdateState", ref NewUpdateState);
            Set(o, "NewX_AVM-DE_LaborVersion", ref NewLaborVersion);
        }
    }

    /// <summary>
    /// The WLAN configuration services (one per radio) share GetInfo.
    /// </summary>
    public abstract class WlanConfiguration : Tr064Service
    {
        protected WlanConfiguration(string url, int radio) : base(url, "/upnp/control/wlanconfig" + radio, "urn:dslforum-org:service:WLANConfiguration:" + radio) { }

        public void GetInfo(ref bool NewEnable, ref string NewStatus, ref string NewMaxBitRate, ref byte NewChannel, ref string NewSSID,
            ref string NewBeaconType, ref bool NewMACAddressControlEnabled, ref string NewStandard, ref string NewBSSID,
            ref string NewBasicEncryptionModes, ref string NewBasicAuthenticationMode, ref byte NewMaxCharsSSID, ref byte NewMinCharsSSID,
            ref string NewAllowedCharsSSID, ref byte NewMinCharsPSK, ref byte NewMaxCharsPSK, ref string NewAllowedCharsPSK)
        {
            var o = Invoke("GetInfo");
            Set(o, "NewEnable", ref NewEnable);
            Set(o, "NewStatus", ref NewStatus);
            Set(o, "NewMaxBitRate", ref NewMaxBitRate);
            Set(o, "NewChannel", ref NewChannel);
            Set(o, "NewSSID", ref NewSSID);
            Set(o, "NewBeaconType", ref NewBeaconType);
            Set(o, "NewMACAddressControlEnabled", ref NewMACAddressControlEnabled);
            Set(o, "NewStandard", ref NewStandard);
            Set(o, "NewBSSID", ref NewBSSID);
            Set(o, "NewBasicEncryptionModes", ref NewBasicEncryptionModes);
            Set(o, "NewBasicAuthenticationMode", ref NewBasicAuthenticationMode);
            Set(o, "NewMaxCharsSSID", ref NewMaxCharsSSID);
            Set(o, "NewMinCharsSSID", ref NewMinCharsSSID);
            Set(o, "NewAllowedCharsSSID", ref NewAllowedCharsSSID);
            Set(o, "NewMinCharsPSK", ref NewMinCharsPSK);
            Set(o, "NewMaxCharsPSK", ref NewMaxCharsPSK);
            Set(o, "NewAllowedCharsPSK", ref NewAllowedCharsPSK);
        }
    }

    public class Wlanconfig1 : WlanConfiguration
    {
        public Wlanconfig1(string url) : base(url, 1) { }
    }

    public class Wlanconfig2 : WlanConfiguration
    {
        public Wlanconfig2(string url) : base(url, 2) { }
    }
}
