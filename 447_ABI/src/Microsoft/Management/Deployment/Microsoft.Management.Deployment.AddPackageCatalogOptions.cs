/*
 * Wraps a native Windows Runtime options object so callers can set the name, source address, type,
 * trust level, custom header and explicit flag of a package catalog to add. The public constructor
 * activates a new native instance through an activation factory cached per COM context. FromAbi
 * and the internal constructor wrap an instance that already exists. Every property reads or
 * writes straight through the held interface reference, so the native object holds all the values,
 * while identity, hashing and interface queries all rest on the native pointer.
 */
using ABI.Microsoft.Management.Deployment;
using System;
using System.Runtime.InteropServices;
using WinRT;
using WF = global::Windows.Foundation;
namespace Microsoft.Management.Deployment
{
    [global::WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.AddPackageCatalogOptions))]
    [AddPackageCatalogOptionsRcwFactory]
    [global::WinRT.ProjectedRuntimeClass(typeof(IAddPackageCatalogOptions))]
    [WF.Metadata.ContractVersion(typeof(global::Microsoft.Management.Deployment.WindowsPackageManagerContract), 786432u)]
    public sealed partial class AddPackageCatalogOptions : global::System.Runtime.InteropServices.ICustomQueryInterface, global::WinRT.IWinRTObject, IDynamicInterfaceCastable, global::System.Runtime.InteropServices.Marshalling.IUnmanagedVirtualMethodTableProvider
    {
        /// <summary>
        /// Raw native pointer used for identity; it is taken from _inner once a constructor has set
        /// it, otherwise from the reference exposed as NativeObject.
        /// </summary>
        private global::System.IntPtr ThisPtr => ((_inner is not null) ? _inner.ThisPtr : ((IWinRTObject)(object)this).NativeObject.ThisPtr);

        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions => _inner;

        /// <summary>
        /// Factory shared by all instances. The cached one is reused only while it belongs to the
        /// caller's current context; on first use or from another context a fresh factory is
        /// fetched and overwrites the cache.
        /// </summary>
        private static global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_AddPackageCatalogOptions
        {
            get
            {
                if (___objRef_global__Microsoft_Management_Deployment_AddPackageCatalogOptions?.IsInCurrentContext ?? false)
                {
                    return ___objRef_global__Microsoft_Management_Deployment_AddPackageCatalogOptions;
                }
                else
                {
                    return ___objRef_global__Microsoft_Management_Deployment_AddPackageCatalogOptions = global::WinRT.ActivationFactory.Get("Microsoft.Management.Deployment.AddPackageCatalogOptions");
                }
            }
        }

        /// <summary>
        /// Activation must come first, because registering reads ThisPtr from _inner; registration
        /// associates this wrapper with the native pointer in the ComWrappers tables.
        /// </summary>
        public AddPackageCatalogOptions()
        {
            _inner = global::ABI.WinRT.Interop.IActivationFactoryMethods.ActivateInstanceUnsafe(_objRef_global__Microsoft_Management_Deployment_AddPackageCatalogOptions, IAddPackageCatalogOptionsMethods.IID);
            global::WinRT.ComWrappersSupport.RegisterObjectForInterface(this, ThisPtr);
            global::WinRT.ComWrappersHelper.Init(_inner, false);
        }

        /// <summary>
        /// A zero pointer gives null; anything else is resolved by the inspectable marshaler, which
        /// may hand back an already registered wrapper.
        /// </summary>
        public static AddPackageCatalogOptions FromAbi(global::System.IntPtr thisPtr)
        {
            return (thisPtr == default) ? default : global::WinRT.MarshalInspectable<AddPackageCatalogOptions>.FromAbi(thisPtr);
        }

        /// <summary>
        /// Wraps an existing reference by querying it for the options interface; nothing is
        /// activated or registered.
        /// </summary>
        internal AddPackageCatalogOptions(global::WinRT.IObjectReference objRef)
        {
            _inner = objRef.As(IAddPackageCatalogOptionsMethods.IID);
        }

        /// <summary>
        /// Equality is native identity, with null counted as pointer zero: two wrappers over
        /// pointer 0x1234 are equal, two nulls are equal (0 == 0), and null against a live wrapper
        /// is not.
        /// </summary>
        public static bool operator ==(AddPackageCatalogOptions x, AddPackageCatalogOptions y) => (((x is not null) ? x.ThisPtr : (nint)0) == ((y is not null) ? y.ThisPtr : (nint)0));

        public static bool operator !=(AddPackageCatalogOptions x, AddPackageCatalogOptions y) => !(x == y);

        public bool Equals(AddPackageCatalogOptions other) => (this == other);

        public override bool Equals(object obj) => ((obj is AddPackageCatalogOptions __obj) && this == __obj);

        /// <summary>
        /// Hashes the same pointer that == compares, so equal wrappers hash alike.
        /// </summary>
        public override int GetHashCode() => ThisPtr.GetHashCode();

        bool IWinRTObject.HasUnwrappableNativeObject => true;

        WinRT.IObjectReference IWinRTObject.NativeObject => _inner;

        /// <summary>
        /// CompareExchange stores the new dictionary only while the field is still null, so racing
        /// first callers all return the one that won and the other copies are dropped.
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
        /// IInspectable, and any IID IsOverridableInterface accepts (none, since it returns false),
        /// is left to default handling; any other IID is asked of the native object, and a
        /// non-negative HRESULT returns Handled with ppv set.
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
        /// These six properties keep nothing on the managed side; each get and set is a call into
        /// the native object.
        /// </summary>
        public string CustomHeader
        {
            get => IAddPackageCatalogOptionsMethods.get_CustomHeader(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions);
            set => IAddPackageCatalogOptionsMethods.set_CustomHeader(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions, value);
        }

        public bool Explicit
        {
            get => IAddPackageCatalogOptionsMethods.get_Explicit(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions);
            set => IAddPackageCatalogOptionsMethods.set_Explicit(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions, value);
        }

        public string Name
        {
            get => IAddPackageCatalogOptionsMethods.get_Name(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions);
            set => IAddPackageCatalogOptionsMethods.set_Name(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions, value);
        }

        public string SourceUri
        {
            get => IAddPackageCatalogOptionsMethods.get_SourceUri(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions);
            set => IAddPackageCatalogOptionsMethods.set_SourceUri(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions, value);
        }

        public global::Microsoft.Management.Deployment.PackageCatalogTrustLevel TrustLevel
        {
            get => IAddPackageCatalogOptionsMethods.get_TrustLevel(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions);
            set => IAddPackageCatalogOptionsMethods.set_TrustLevel(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions, value);
        }

        public string Type
        {
            get => IAddPackageCatalogOptionsMethods.get_Type(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions);
            set => IAddPackageCatalogOptionsMethods.set_Type(_objRef_global__Microsoft_Management_Deployment_IAddPackageCatalogOptions, value);
        }
    }
}
