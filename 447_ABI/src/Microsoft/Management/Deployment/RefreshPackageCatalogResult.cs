/*
 * Wraps a native Windows Runtime object that reports the outcome of a package catalog refresh, a
 * status plus an extended error, for managed callers. The object is obtained from native code
 * through FromAbi or the internal constructor, and it offers only getters. Both getters, identity
 * equality and QueryInterface forwarding all go through the single IRefreshPackageCatalogResult
 * reference held in _inner.
 */
using Upstream = global::Microsoft.Management.Deployment;
namespace Microsoft.Management.Deployment
{
    [global::WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.RefreshPackageCatalogResult))]
    [global::ABI.Microsoft.Management.Deployment.RefreshPackageCatalogResultRcwFactory]
    [global::WinRT.ProjectedRuntimeClass(typeof(IRefreshPackageCatalogResult))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 786432u)]
    public sealed partial class RefreshPackageCatalogResult : global::System.Runtime.InteropServices.ICustomQueryInterface, global::WinRT.IWinRTObject,
        global::System.Runtime.InteropServices.IDynamicInterfaceCastable,
        global::System.Runtime.InteropServices.Marshalling.IUnmanagedVirtualMethodTableProvider
    {
        /// <summary>
        /// Raw pointer behind the wrapper, used only for equality and hashing.
        /// </summary>
        private nint ThisPtr => _inner is null ? ((global::WinRT.IWinRTObject)this).NativeObject.ThisPtr : _inner.ThisPtr;
        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IRefreshPackageCatalogResult => _inner;

        /// <summary>
        /// Maps a zero pointer to null; any other pointer is resolved to its managed wrapper by
        /// MarshalInspectable.
        /// </summary>
        public static global::Microsoft.Management.Deployment.RefreshPackageCatalogResult FromAbi(nint thisPtr)
        {
            if (thisPtr == default)
            {
                return default;
            }

            return global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.RefreshPackageCatalogResult>.FromAbi(thisPtr);
        }

        /// <summary>
        /// Narrows the given reference to IRefreshPackageCatalogResult, so the getters can call
        /// that interface directly.
        /// </summary>
        internal RefreshPackageCatalogResult(global::WinRT.IObjectReference objRef)
        {
            _inner = objRef.As(global::ABI.Microsoft.Management.Deployment.IRefreshPackageCatalogResultMethods.IID);
        }

        /// <summary>
        /// Identity is the native pointer. Two wrappers around one native result are equal, and
        /// null is treated as pointer zero, so only null equals null.
        /// </summary>
        public static bool operator ==(RefreshPackageCatalogResult x, RefreshPackageCatalogResult y) => (x is null ? default : x.ThisPtr) == (y is null ? default : y.ThisPtr);
        public static bool operator !=(RefreshPackageCatalogResult x, RefreshPackageCatalogResult y) => !(x == y);
        public bool Equals(RefreshPackageCatalogResult other) => this == other;
        public override bool Equals(object obj) => obj is RefreshPackageCatalogResult o && this == o;
        /// <summary>
        /// Uses the same pointer as == so hash codes agree with equality.
        /// </summary>
        public override int GetHashCode() => ThisPtr.GetHashCode();

        bool global::WinRT.IWinRTObject.HasUnwrappableNativeObject => true;
        global::WinRT.IObjectReference global::WinRT.IWinRTObject.NativeObject => _inner;

        /// <summary>
        /// Lazily created; CompareExchange ensures every thread ends up with the same dictionary
        /// even if several try to create it at once.
        /// </summary>
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> MakeQueryInterfaceCache()
        {
            global::System.Threading.Interlocked.CompareExchange(ref _queryInterfaceCache, new(), null);
            return _queryInterfaceCache;
        }

        global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> global::WinRT.IWinRTObject.QueryInterfaceCache => _queryInterfaceCache ?? MakeQueryInterfaceCache();

        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> MakeAdditionalTypeData()
        {
            global::System.Threading.Interlocked.CompareExchange(ref _additionalTypeData, new(), null);
            return _additionalTypeData;
        }

        global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> global::WinRT.IWinRTObject.AdditionalTypeData => _additionalTypeData ?? MakeAdditionalTypeData();
        /// <summary>
        /// Read from the native result on every access; the ABI helper returns it as a
        /// System.Exception.
        /// </summary>
        public global::System.Exception ExtendedErrorCode
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IRefreshPackageCatalogResultMethods.get_ExtendedErrorCode(_objRef_global__Microsoft_Management_Deployment_IRefreshPackageCatalogResult);
            }
        }
        /// <summary>
        /// Also fetched fresh from native code on each read, with no managed-side caching.
        /// </summary>
        public Upstream.RefreshPackageCatalogStatus Status
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IRefreshPackageCatalogResultMethods.get_Status(_objRef_global__Microsoft_Management_Deployment_IRefreshPackageCatalogResult);
            }
        }

        private bool IsOverridableInterface(global::System.Guid iid)
        {
            return false;
        }

        /// <summary>
        /// IInspectable stays with default handling. Other IIDs succeed only when the native
        /// object's TryAs returns a non-negative HRESULT, in which case ppv holds the interface.
        /// </summary>
        global::System.Runtime.InteropServices.CustomQueryInterfaceResult global::System.Runtime.InteropServices.ICustomQueryInterface.GetInterface(ref global::System.Guid iid, out nint ppv)
        {
            ppv = default;
            if (IsOverridableInterface(iid) || global::WinRT.Interop.IID.IID_IInspectable == iid)
            {
                return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.NotHandled;
            }

            if (((global::WinRT.IWinRTObject)this).NativeObject.TryAs(iid, out ppv) >= 0)
            {
                return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.Handled;
            }

            return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.NotHandled;
        }
    }
}
