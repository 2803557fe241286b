using System.Collections;
using System.Runtime.InteropServices;

// Declarations of the Windows firewall COM API (hnetcfg.dll, type library NetFwTypeLib) for the
// members Basic and Advanced use; bound late through IDispatch by name.
namespace NetFwTypeLib
{
    [ComImport, Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    [ComImport, Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    [ComImport, Guid("174A0DDA-E9F9-449D-993B-21AB667CA456"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwProfile
    {
        bool FirewallEnabled { get; set; }
        INetFwOpenPorts GloballyOpenPorts { get; }
    }

    [ComImport, Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwOpenPorts : IEnumerable
    {
        void Add(INetFwOpenPort port);
    }

    [ComImport, Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwOpenPort
    {
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        NET_FW_IP_VERSION_ IpVersion { get; set; }
    }

    [ComImport, Guid("98325047-C671-4174-8D81-DEFCD3F03186"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwPolicy2
    {
        int CurrentProfileTypes { get; }

        [System.Runtime.CompilerServices.IndexerName("FirewallEnabled")]
        bool this[NET_FW_PROFILE_TYPE2_ profileType] { [DispId(2)] get; [DispId(2)] set; }

        INetFwRules Rules { get; }
    }

    [ComImport, Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
    }

    [ComImport, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwRule
    {
        string Name { get; set; }
        string Description { get; set; }
        int Protocol { get; set; }
        string LocalPorts { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        string InterfaceTypes { get; set; }
        bool Enabled { get; set; }
        int Profiles { get; set; }
        NET_FW_ACTION_ Action { get; set; }
    }

    public enum NET_FW_IP_PROTOCOL_ { NET_FW_IP_PROTOCOL_TCP = 6, NET_FW_IP_PROTOCOL_UDP = 17, NET_FW_IP_PROTOCOL_ANY = 256 }

    public enum NET_FW_SCOPE_ { NET_FW_SCOPE_ALL, NET_FW_SCOPE_LOCAL_SUBNET, NET_FW_SCOPE_CUSTOM }

    public enum NET_FW_IP_VERSION_ { NET_FW_IP_VERSION_V4, NET_FW_IP_VERSION_V6, NET_FW_IP_VERSION_ANY }

    public enum NET_FW_RULE_DIRECTION_ { NET_FW_RULE_DIR_IN = 1, NET_FW_RULE_DIR_OUT }

    public enum NET_FW_ACTION_ { NET_FW_ACTION_BLOCK, NET_FW_ACTION_ALLOW }

    public enum NET_FW_PROFILE_TYPE2_ { NET_FW_PROFILE2_DOMAIN = 1, NET_FW_PROFILE2_PRIVATE = 2, NET_FW_PROFILE2_PUBLIC = 4 }
}
