using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    /// IID: {98325047-C671-4174-8D81-DEFCD3F03186}
    [ComImport]
    [System.Runtime.InteropServices.Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    [TypeIdentifier]
    public interface INetFwPolicy2
    {
        // Skips the CurrentProfileTypes getter, the first slot after IDispatch.
        void _VtblGap1_1();

        /// <summary>
        /// Indexed property keyed by firewall profile; reading or writing it sends DispId 2 through
        /// the COM interface rather than calling managed code.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("FirewallEnabled")]
        [DispId(2)]
        bool this[[In] NET_FW_PROFILE_TYPE2_ profileType]
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2)]
            [param: In]
            set;
        }
    }

    /// <summary>
    /// Profile types to specify the firewall state (on or off) that will be used when the firewall settings are retrieved.
    /// </summary>
    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_PROFILE_TYPE2_")]
    public enum NET_FW_PROFILE_TYPE2_
    {
        /// <summary>
        /// Values are bit flags, so profiles can be combined; ALL sets every bit of a positive int.
        /// </summary>
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4,
        NET_FW_PROFILE2_ALL = 2147483647
    }
}
