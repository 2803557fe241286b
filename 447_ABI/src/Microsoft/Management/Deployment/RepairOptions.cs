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
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.RepairOptions))]
    [global::ABI.Microsoft.Management.Deployment.RepairOptionsRcwFactory]
    [global::WinRT.ProjectedRuntimeClass(typeof(global::Microsoft.Management.Deployment.IRepairOptions))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(global::Microsoft.Management.Deployment.WindowsPackageManagerContract), 720896u)]
#if EMBED
    internal
#else
    public
#endif
    sealed class RepairOptions :
        global::System.Runtime.InteropServices.ICustomQueryInterface,
        global::WinRT.IWinRTObject,
        IDynamicInterfaceCastable,
        IUnmanagedVirtualMethodTableProvider
    {
        private nint ThisPtr => _inner is not null ? _inner.ThisPtr : ((IWinRTObject)this).NativeObject.ThisPtr;
        private global::WinRT.IObjectReference _inner = null;
        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IRepairOptions => _inner;
        private global::WinRT.IObjectReference ___objRef_global__Microsoft_Management_Deployment_IRepairOptions2;
        private global::WinRT.IObjectReference Make___objRef_global__Microsoft_Management_Deployment_IRepairOptions2() => Interlocked.CompareExchange(ref ___objRef_global__Microsoft_Management_Deployment_IRepairOptions2, ((IWinRTObject)this).NativeObject.As<global::WinRT.Interop.IUnknownVftbl>(global::ABI.Microsoft.Management.Deployment.IRepairOptions2Methods.IID), null) ?? ___objRef_global__Microsoft_Management_Deployment_IRepairOptions2;
        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IRepairOptions2 => ___objRef_global__Microsoft_Management_Deployment_IRepairOptions2 ?? Make___objRef_global__Microsoft_Management_Deployment_IRepairOptions2();
        private static global::WinRT.IObjectReference ___objRef_global__Microsoft_Management_Deployment_RepairOptions;
        private static global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_RepairOptions => (___objRef_global__Microsoft_Management_Deployment_RepairOptions?.IsInCurrentContext == true ? ___objRef_global__Microsoft_Management_Deployment_RepairOptions : (___objRef_global__Microsoft_Management_Deployment_RepairOptions = global::WinRT.ActivationFactory.Get("Microsoft.Management.Deployment.RepairOptions")));
        public RepairOptions()
        {
            _inner = global::ABI.WinRT.Interop.IActivationFactoryMethods.ActivateInstanceUnsafe(_objRef_global__Microsoft_Management_Deployment_RepairOptions, global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.IID);
            global::WinRT.ComWrappersSupport.RegisterObjectForInterface((object)this, ThisPtr);
            global::WinRT.ComWrappersHelper.Init(_inner, false);
        }
        public static global::Microsoft.Management.Deployment.RepairOptions FromAbi(nint thisPtr) => thisPtr == IntPtr.Zero ? default : global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.RepairOptions>.FromAbi(thisPtr);
        internal RepairOptions(global::WinRT.IObjectReference objRef)
        {
            _inner = objRef.As(global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.IID) ;
        }
        public static bool operator ==(RepairOptions x, RepairOptions y) => (x?.ThisPtr ?? global::System.IntPtr.Zero) == (y?.ThisPtr ?? global::System.IntPtr.Zero);
        public static bool operator !=(RepairOptions x, RepairOptions y) => !(x == y);
        public bool Equals(RepairOptions other) => this == other;
        public override bool Equals(object obj) => obj is RepairOptions o && this == o;
        public override int GetHashCode() => ThisPtr.GetHashCode();
        bool global::WinRT.IWinRTObject.HasUnwrappableNativeObject => true;
        global::WinRT.IObjectReference global::WinRT.IWinRTObject.NativeObject => _inner;
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> _queryInterfaceCache;
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> MakeQueryInterfaceCache() => Interlocked.CompareExchange(ref _queryInterfaceCache, new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference>(), null) ?? _queryInterfaceCache;
        global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> global::WinRT.IWinRTObject.QueryInterfaceCache => _queryInterfaceCache ?? MakeQueryInterfaceCache();
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> _additionalTypeData;
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> MakeAdditionalTypeData() => Interlocked.CompareExchange(ref _additionalTypeData, new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object>(), null) ?? _additionalTypeData;
        global::System.Collections.Concurrent.ConcurrentDictionary<RuntimeTypeHandle, object> global::WinRT.IWinRTObject.AdditionalTypeData => _additionalTypeData ?? MakeAdditionalTypeData();
        public bool AcceptPackageAgreements
        {
            get => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.get_AcceptPackageAgreements(_objRef_global__Microsoft_Management_Deployment_IRepairOptions);
            set => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.set_AcceptPackageAgreements(_objRef_global__Microsoft_Management_Deployment_IRepairOptions, value);
        }
        public bool AllowHashMismatch
        {
            get => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.get_AllowHashMismatch(_objRef_global__Microsoft_Management_Deployment_IRepairOptions);
            set => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.set_AllowHashMismatch(_objRef_global__Microsoft_Management_Deployment_IRepairOptions, value);
        }

        public global::Microsoft.Management.Deployment.AuthenticationArguments AuthenticationArguments
        {
            get => global::ABI.Microsoft.Management.Deployment.IRepairOptions2Methods.get_AuthenticationArguments(_objRef_global__Microsoft_Management_Deployment_IRepairOptions2);
            set => global::ABI.Microsoft.Management.Deployment.IRepairOptions2Methods.set_AuthenticationArguments(_objRef_global__Microsoft_Management_Deployment_IRepairOptions2, value);
        }
        public bool BypassIsStoreClientBlockedPolicyCheck
        {
            get => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.get_BypassIsStoreClientBlockedPolicyCheck(_objRef_global__Microsoft_Management_Deployment_IRepairOptions);
            set => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.set_BypassIsStoreClientBlockedPolicyCheck(_objRef_global__Microsoft_Management_Deployment_IRepairOptions, value);
        }
        public string CorrelationData
        {
            get => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.get_CorrelationData(_objRef_global__Microsoft_Management_Deployment_IRepairOptions);
            set => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.set_CorrelationData(_objRef_global__Microsoft_Management_Deployment_IRepairOptions, value);
        }
        public bool Force
        {
            get => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.get_Force(_objRef_global__Microsoft_Management_Deployment_IRepairOptions);
            set => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.set_Force(_objRef_global__Microsoft_Management_Deployment_IRepairOptions, value);
        }
        public string LogOutputPath
        {
            get => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.get_LogOutputPath(_objRef_global__Microsoft_Management_Deployment_IRepairOptions);
            set => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.set_LogOutputPath(_objRef_global__Microsoft_Management_Deployment_IRepairOptions, value);
        }
        public global::Microsoft.Management.Deployment.PackageRepairMode PackageRepairMode
        {
            get => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.get_PackageRepairMode(_objRef_global__Microsoft_Management_Deployment_IRepairOptions);
            set => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.set_PackageRepairMode(_objRef_global__Microsoft_Management_Deployment_IRepairOptions, value);
        }
        public global::Microsoft.Management.Deployment.PackageRepairScope PackageRepairScope
        {
            get => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.get_PackageRepairScope(_objRef_global__Microsoft_Management_Deployment_IRepairOptions);
            set => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.set_PackageRepairScope(_objRef_global__Microsoft_Management_Deployment_IRepairOptions, value);
        }
        public global::Microsoft.Management.Deployment.PackageVersionId PackageVersionId
        {
            get => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.get_PackageVersionId(_objRef_global__Microsoft_Management_Deployment_IRepairOptions);
            set => global::ABI.Microsoft.Management.Deployment.IRepairOptionsMethods.set_PackageVersionId(_objRef_global__Microsoft_Management_Deployment_IRepairOptions, value);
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
