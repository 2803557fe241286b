// Interop declarations of Windows' own Network List Manager API (netprofm, netlistmgr.h) for what
// its one user calls
// (NetworkInterfaceProfileAgent: NetworkListManager.GetNetworks(...) enumerated as INetwork).
// Same style as INetwork: dual interfaces whose members stand in vtable order after IDispatch;
// only the first slots are used, so no gaps are needed. IIDs and the CLSID as in netlistmgr.h.
// No behaviour: COM serves them on Windows; elsewhere creating the object fails.
using System.Collections;
using System.Runtime.InteropServices;

namespace NETWORKLIST
{
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    public interface INetworkListManager
    {
        /// <summary>First method after IDispatch: GetNetworks(Flags, [out, retval] IEnumNetworks**).</summary>
        [DispId(1)]
        IEnumNetworks GetNetworks(NLM_ENUM_NETWORK Flags);
    }

    /// <summary>Coclass interface of CLSID_NetworkListManager.</summary>
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [CoClass(typeof(NetworkListManagerClass))]
    public interface NetworkListManager : INetworkListManager
    {
    }

    [ComImport]
    [Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    [ClassInterface(ClassInterfaceType.None)]
    public class NetworkListManagerClass
    {
    }

    /// <summary>Enumerates INetwork objects; get__NewEnum is its first method after IDispatch.</summary>
    [ComImport]
    [Guid("DCB00003-570F-4A9B-8D69-199FDBA5723B")]
    public interface IEnumNetworks : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }
}
