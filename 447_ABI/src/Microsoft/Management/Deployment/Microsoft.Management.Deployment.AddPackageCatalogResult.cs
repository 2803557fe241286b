/*
 * Wraps a native result object that reports the outcome of adding a package catalog as a status
 * and an extended error, both read-only. With no public constructor, instances come only from
 * FromAbi or the internal constructor over an existing reference. Identity, hashing and interface
 * queries use the native pointer, and the interop caches are created lazily on first use.
 */
using ABI.Microsoft.Management.Deployment;
using System;
using System.Runtime.InteropServices;
using WinRT;
using WF = global::Windows.Foundation;
namespace Microsoft.Management.Deployment
{
    [global::WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.AddPackageCatalogResult))]
    [AddPackageCatalogResultRcwFactory]
    [global::WinRT.ProjectedRuntimeClass(typeof(IAddPackageCatalogResult))]
    [WF.Metadata.ContractVersion(typeof(global::Microsoft.Management.Deployment.WindowsPackageManagerContract), 786432u)]
    public sealed partial class AddPackageCatalogResult : global::System.Runtime.InteropServices.ICustomQueryInterface, global::WinRT.IWinRTObject, IDynamicInterfaceCastable, global::System.Runtime.InteropServices.Marshalling.IUnmanagedVirtualMethodTableProvider
    {
        private global::System.IntPtr ThisPtr => ((_inner is not null) ? _inner.ThisPtr : ((IWinRTObject)(object)this).NativeObject.ThisPtr);

        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogResult => _inner;

        /// <summary>
        /// A zero pointer gives null, so a missing native result surfaces as a null wrapper rather
        /// than an error.
        /// </summary>
        public static AddPackageCatalogResult FromAbi(global::System.IntPtr thisPtr)
        {
            return (thisPtr == default) ? default : global::WinRT.MarshalInspectable<AddPackageCatalogResult>.FromAbi(thisPtr);
        }

        /// <summary>
        /// Queries the given reference for the result interface and keeps only that narrowed
        /// reference.
        /// </summary>
        internal AddPackageCatalogResult(global::WinRT.IObjectReference objRef)
        {
            _inner = objRef.As(IAddPackageCatalogResultMethods.IID);
        }

        /// <summary>
        /// Compares native pointers, counting null as zero, so separate wrappers over one native
        /// result are equal.
        /// </summary>
        public static bool operator ==(AddPackageCatalogResult x, AddPackageCatalogResult y) => (((x is not null) ? x.ThisPtr : (nint)0) == ((y is not null) ? y.ThisPtr : (nint)0));

        public static bool operator !=(AddPackageCatalogResult x, AddPackageCatalogResult y) => !(x == y);

        public bool Equals(AddPackageCatalogResult other) => (this == other);

        public override bool Equals(object obj) => ((obj is AddPackageCatalogResult __obj) && this == __obj);

        public override int GetHashCode() => ThisPtr.GetHashCode();

        bool IWinRTObject.HasUnwrappableNativeObject => true;

        WinRT.IObjectReference IWinRTObject.NativeObject => _inner;

        /// <summary>
        /// Only the first dictionary offered is stored; every caller then returns whatever the
        /// field holds.
        /// </summary>
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> MakeQueryInterfaceCache()
        {
            global::System.Threading.Interlocked.CompareExchange(ref _queryInterfaceCache, new(), null);
            return _queryInterfaceCache;
        }

        global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> IWinRTObject.QueryInterfaceCache => _queryInterfaceCache ?? MakeQueryInterfaceCache();

        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> MakeAdditionalTypeData()
        {
            global::System.Threading.Interlocked.CompareExchange(ref _additionalTypeData, new(), null);
            return _additionalTypeData;
        }

        global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> IWinRTObject.AdditionalTypeData => _additionalTypeData ?? MakeAdditionalTypeData();

        private bool IsOverridableInterface(Guid iid)
        {
            return false;
        }

        /// <summary>
        /// IInspectable is never claimed here; other IIDs go to the native object, and only a
        /// non-negative HRESULT reports Handled.
        /// </summary>
        global::System.Runtime.InteropServices.CustomQueryInterfaceResult global::System.Runtime.InteropServices.ICustomQueryInterface.GetInterface(ref Guid iid, out nint ppv)
        {
            ppv = default;

            if (IsOverridableInterface(iid) || global::WinRT.Interop.IID.IID_IInspectable == iid)
            {
                return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.NotHandled;
            }

            if (((IWinRTObject)this).NativeObject.TryAs(iid, out ppv) >= 0)
            {
                return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.Handled;
            }

            return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.NotHandled;
        }

        /// <summary>
        /// Read from the native object on every access and never cached; the native error code is
        /// projected as an Exception.
        /// </summary>
        public global::System.Exception ExtendedErrorCode => IAddPackageCatalogResultMethods.get_ExtendedErrorCode(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogResult);

        /// <summary>
        /// Also read fresh from the native object on each access.
        /// </summary>
        public global::Microsoft.Management.Deployment.AddPackageCatalogStatus Status => IAddPackageCatalogResultMethods.get_Status(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogResult);
    }
}
