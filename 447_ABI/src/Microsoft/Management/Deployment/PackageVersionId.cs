/*
 * Wraps a native Windows Runtime object that exposes a package's catalog id, version and channel,
 * so managed callers can read those values as plain strings. A wrapper is built either from a raw
 * pointer through FromAbi or from an object reference through the internal constructor. Both paths
 * end with the wrapper holding a reference to the native IPackageVersionId interface in _inner.
 * The three properties and identity equality all read through that one reference. The two lazily
 * created dictionaries are the per-object state that the WinRT runtime needs. Custom
 * QueryInterface requests are forwarded to the same native object.
 */
using Upstream = global::Microsoft.Management.Deployment;
namespace Microsoft.Management.Deployment
{
    [global::WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.PackageVersionId))]
    [global::ABI.Microsoft.Management.Deployment.PackageVersionIdRcwFactory]
    [global::WinRT.ProjectedRuntimeClass(typeof(IPackageVersionId))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 65536u)]
    public sealed partial class PackageVersionId : global::System.Runtime.InteropServices.ICustomQueryInterface, global::WinRT.IWinRTObject,
        global::System.Runtime.InteropServices.IDynamicInterfaceCastable,
        global::System.Runtime.InteropServices.Marshalling.IUnmanagedVirtualMethodTableProvider
    {
        /// <summary>
        /// The raw interface pointer behind this wrapper, used for identity comparison and hashing
        /// rather than for calls.
        /// </summary>
        private nint ThisPtr => _inner is null ? ((global::WinRT.IWinRTObject)this).NativeObject.ThisPtr : _inner.ThisPtr;
        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IPackageVersionId => _inner;

        /// <summary>
        /// A zero pointer maps to null. Any other pointer goes to MarshalInspectable, which
        /// produces the managed wrapper for that native object.
        /// </summary>
        public static global::Microsoft.Management.Deployment.PackageVersionId FromAbi(nint thisPtr)
        {
            if (thisPtr == default)
            {
                return default;
            }

            return global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.PackageVersionId>.FromAbi(thisPtr);
        }

        /// <summary>
        /// Queries the incoming reference for the IPackageVersionId interface and keeps the result,
        /// so every property call goes through that interface.
        /// </summary>
        internal PackageVersionId(global::WinRT.IObjectReference objRef)
        {
            _inner = objRef.As(global::ABI.Microsoft.Management.Deployment.IPackageVersionIdMethods.IID);
        }

        /// <summary>
        /// Equality is by native pointer, not by managed instance. Two distinct wrappers over the
        /// same interface pointer compare equal. Null counts as pointer zero, so two nulls are
        /// equal and null never equals a live wrapper.
        /// </summary>
        public static bool operator ==(PackageVersionId x, PackageVersionId y) => (x is null ? default : x.ThisPtr) == (y is null ? default : y.ThisPtr);
        public static bool operator !=(PackageVersionId x, PackageVersionId y) => !(x == y);
        public bool Equals(PackageVersionId other) => this == other;
        public override bool Equals(object obj) => obj is PackageVersionId o && this == o;
        /// <summary>
        /// Hashes the same pointer that == compares, so equal wrappers always produce equal hash
        /// codes.
        /// </summary>
        public override int GetHashCode() => ThisPtr.GetHashCode();

        bool global::WinRT.IWinRTObject.HasUnwrappableNativeObject => true;
        global::WinRT.IObjectReference global::WinRT.IWinRTObject.NativeObject => _inner;

        /// <summary>
        /// CompareExchange installs the new dictionary only while the field is still null. If two
        /// threads race, both return the single instance that won and the other dictionary is
        /// discarded.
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
        /// Each read calls across to the native object; no value is cached on the managed side.
        /// </summary>
        public string Channel
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionIdMethods.get_Channel(_objRef_global__Microsoft_Management_Deployment_IPackageVersionId);
            }
        }
        public string PackageCatalogId
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionIdMethods.get_PackageCatalogId(_objRef_global__Microsoft_Management_Deployment_IPackageVersionId);
            }
        }
        public string Version
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionIdMethods.get_Version(_objRef_global__Microsoft_Management_Deployment_IPackageVersionId);
            }
        }

        private bool IsOverridableInterface(global::System.Guid iid)
        {
            return false;
        }

        /// <summary>
        /// IInspectable is left unhandled so the runtime's default handling answers it;
        /// IsOverridableInterface never claims an IID here. Every other IID is queried on the
        /// native object. A success HRESULT (&gt;= 0) returns Handled with ppv set, and a failure
        /// returns NotHandled.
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
