/*
 * Declares COM interop types for listing network connections: a flags enum choosing which networks
 * to list, an interface that reads a network's name and category, and the category values.
 */
using System;
using System.Runtime.InteropServices;

namespace NETWORKLIST
{

    public enum NLM_ENUM_NETWORK
    {
        NLM_ENUM_NETWORK_CONNECTED = 0x01,
        NLM_ENUM_NETWORK_DISCONNECTED = 0x02,
        /// <summary>
        /// ALL is the bitwise OR of the connected and disconnected flags.
        /// </summary>
        NLM_ENUM_NETWORK_ALL = 0x03,
    }
    [ComImport]
    [Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    public interface INetwork
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetName();
        void _VtblGap1_10();
        [DispId(12)]
        NLM_NETWORK_CATEGORY GetCategory();
    }

    
    public enum NLM_NETWORK_CATEGORY
    {
        NLM_NETWORK_CATEGORY_PUBLIC = 0x00,
        NLM_NETWORK_CATEGORY_PRIVATE = 0x01,
        NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED = 0x02,
    }
}
