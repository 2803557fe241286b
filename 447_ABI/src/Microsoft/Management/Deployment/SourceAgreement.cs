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
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.SourceAgreement))]
    [global::ABI.Microsoft.Management.Deployment.SourceAgreementRcwFactory]
    [global::WinRT.ProjectedRuntimeClass(typeof(global::Microsoft.Management.Deployment.ISourceAgreement))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(global::Microsoft.Management.Deployment.WindowsPackageManagerContract), 393216u)]
#if EMBED
    internal
#else
    public
#endif
    sealed class SourceAgreement :
        global::System.Runtime.InteropServices.ICustomQueryInterface,
        global::WinRT.IWinRTObject,
        IDynamicInterfaceCastable,
        IUnmanagedVirtualMethodTableProvider
    {
        private nint ThisPtr => _inner is not null ? _inner.ThisPtr : ((IWinRTObject)this).NativeObject.ThisPtr;
        private global::WinRT.IObjectReference _inner = null;
        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_ISourceAgreement => _inner;
        public static global::Microsoft.Management.Deployment.SourceAgreement FromAbi(nint thisPtr) => thisPtr == IntPtr.Zero ? default : global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.SourceAgreement>.FromAbi(thisPtr);
        internal SourceAgreement(global::WinRT.IObjectReference objRef)
        {
            _inner = objRef.As(global::ABI.Microsoft.Management.Deployment.ISourceAgreementMethods.IID) ;
        }
        public static bool operator ==(SourceAgreement x, SourceAgreement y) => (x?.ThisPtr ?? global::System.IntPtr.Zero) == (y?.ThisPtr ?? global::System.IntPtr.Zero);
        public static bool operator !=(SourceAgreement x, SourceAgreement y) => !(x == y);
        public bool Equals(SourceAgreement other) => this == other;
        public override bool Equals(object obj) => obj is SourceAgreement o && this == o;
        public override int GetHashCode() => ThisPtr.GetHashCode();
        bool global::WinRT.IWinRTObject.HasUnwrappableNativeObject => true;
        global::WinRT.IObjectReference global::WinRT.IWinRTObject.NativeObject => _inner;
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> _queryInterfaceCache;
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> MakeQueryInterfaceCache() => Interlocked.CompareExchange(ref _queryInterfaceCache, new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference>(), null) ?? _queryInterfaceCache;
        global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> global::WinRT.IWinRTObject.QueryInterfaceCache => _queryInterfaceCache ?? MakeQueryInterfaceCache();
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> _additionalTypeData;
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> MakeAdditionalTypeData() => Interlocked.CompareExchange(ref _additionalTypeData, new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object>(), null) ?? _additionalTypeData;
        global::System.Collections.Concurrent.ConcurrentDictionary<RuntimeTypeHandle, object> global::WinRT.IWinRTObject.AdditionalTypeData => _additionalTypeData ?? MakeAdditionalTypeData();

        public string Label
        {
            get => global::ABI.Microsoft.Management.Deployment.ISourceAgreementMethods.get_Label(_objRef_global__Microsoft_Management_Deployment_ISourceAgreement);
        }
        public string Text
        {
            get => global::ABI.Microsoft.Management.Deployment.ISourceAgreementMethods.get_Text(_objRef_global__Microsoft_Management_Deployment_ISourceAgreement);
        }
        public string Url
        {
            get => global::ABI.Microsoft.Management.Deployment.ISourceAgreementMethods.get_Url(_objRef_global__Microsoft_Management_Deployment_ISourceAgreement);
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
