using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.Collections.Concurrent;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Runtime.InteropServices.Marshalling;
using global::WinRT;
using global::Windows.Foundation.Metadata;
using global::System.Threading;

namespace Microsoft.Management.Deployment
{
    [global::WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.RemovePackageCatalogResult))]
    [global::ABI.Microsoft.Management.Deployment.RemovePackageCatalogResultRcwFactory]
    [global::WinRT.ProjectedRuntimeClass(typeof(global::Microsoft.Management.Deployment.IRemovePackageCatalogResult))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(global::Microsoft.Management.Deployment.WindowsPackageManagerContract), 786432u)]
#if EMBED
    internal
#else
    public
#endif
    sealed class RemovePackageCatalogResult :
        global::System.Runtime.InteropServices.ICustomQueryInterface,
        global::WinRT.IWinRTObject,
        IDynamicInterfaceCastable,
        IUnmanagedVirtualMethodTableProvider
    {
        private nint ThisPtr => _inner is not null ? _inner.ThisPtr : ((IWinRTObject)this).NativeObject.ThisPtr;
        private global::WinRT.IObjectReference _inner = null;
        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IRemovePackageCatalogResult => _inner;
        public static global::Microsoft.Management.Deployment.RemovePackageCatalogResult FromAbi(nint thisPtr) => thisPtr == IntPtr.Zero ? default : global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.RemovePackageCatalogResult>.FromAbi(thisPtr);
        internal RemovePackageCatalogResult(global::WinRT.IObjectReference objRef)
        {
            _inner = objRef.As(global::ABI.Microsoft.Management.Deployment.IRemovePackageCatalogResultMethods.IID) ;
        }
        public static bool operator ==(RemovePackageCatalogResult x, RemovePackageCatalogResult y) => (x?.ThisPtr ?? global::System.IntPtr.Zero) == (y?.ThisPtr ?? global::System.IntPtr.Zero);
        public static bool operator !=(RemovePackageCatalogResult x, RemovePackageCatalogResult y) => !(x == y);
        public bool Equals(RemovePackageCatalogResult other) => this == other;
        public override bool Equals(object obj) => obj is RemovePackageCatalogResult o && this == o;
        public override int GetHashCode() => ThisPtr.GetHashCode();
        bool global::WinRT.IWinRTObject.HasUnwrappableNativeObject => true;
        global::WinRT.IObjectReference global::WinRT.IWinRTObject.NativeObject => _inner;
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> _queryInterfaceCache;
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> MakeQueryInterfaceCache() => Interlocked.CompareExchange(ref _queryInterfaceCache, new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference>(), null) ?? _queryInterfaceCache;
        global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> global::WinRT.IWinRTObject.QueryInterfaceCache => _queryInterfaceCache ?? MakeQueryInterfaceCache();
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> _additionalTypeData;
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> MakeAdditionalTypeData() => Interlocked.CompareExchange(ref _additionalTypeData, new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object>(), null) ?? _additionalTypeData;
        global::System.Collections.Concurrent.ConcurrentDictionary<RuntimeTypeHandle, object> global::WinRT.IWinRTObject.AdditionalTypeData => _additionalTypeData ?? MakeAdditionalTypeData();
        public global::System.Exception ExtendedErrorCode
        {
            get => global::ABI.Microsoft.Management.Deployment.IRemovePackageCatalogResultMethods.get_ExtendedErrorCode(_objRef_global__Microsoft_Management_Deployment_IRemovePackageCatalogResult);
        }
        public global::Microsoft.Management.Deployment.RemovePackageCatalogStatus Status
        {
            get => global::ABI.Microsoft.Management.Deployment.IRemovePackageCatalogResultMethods.get_Status(_objRef_global__Microsoft_Management_Deployment_IRemovePackageCatalogResult);
        }
        bool IsOverridableInterface(Guid iid)
        {
            return false;
        }

        CustomQueryInterfaceResult global::System.Runtime.InteropServices.ICustomQueryInterface.GetInterface(ref Guid iid, out IntPtr ppv)
        {
            ppv = default;
            if (IsOverridableInterface(iid) || global::WinRT.Interop.IID.IID_IInspectable == iid)
            {
                return CustomQueryInterfaceResult.NotHandled;
            }

            if (((IWinRTObject)this).NativeObject.TryAs(iid, out ppv) >= 0)
            {
                return CustomQueryInterfaceResult.Handled;
            }

            return CustomQueryInterfaceResult.NotHandled;
        }
    }
}
