/*
 * Wraps a native Windows Runtime options object whose name and preserve-data flag a managed caller
 * sets before asking for a catalog to be removed. Unlike a wrapper that only receives native
 * objects, this one can also be created from managed code. The public constructor activates a new
 * native instance through a cached activation factory and registers this wrapper for its pointer.
 * Wrappers for existing native objects come from FromAbi or the internal constructor. In either
 * case both properties read and write the native object through _inner, and the wrapper holds no
 * copy of the values.
 */
using Upstream = global::Microsoft.Management.Deployment;
namespace Microsoft.Management.Deployment
{
    [global::WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.RemovePackageCatalogOptions))]
    [global::ABI.Microsoft.Management.Deployment.RemovePackageCatalogOptionsRcwFactory]
    [global::WinRT.ProjectedRuntimeClass(typeof(IRemovePackageCatalogOptions))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 786432u)]
    public sealed partial class RemovePackageCatalogOptions : global::System.Runtime.InteropServices.ICustomQueryInterface, global::WinRT.IWinRTObject,
        global::System.Runtime.InteropServices.IDynamicInterfaceCastable,
        global::System.Runtime.InteropServices.Marshalling.IUnmanagedVirtualMethodTableProvider
    {
        private nint ThisPtr => _inner is null ? ((global::WinRT.IWinRTObject)this).NativeObject.ThisPtr : _inner.ThisPtr;

        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IRemovePackageCatalogOptions => _inner;

        /// <summary>
        /// The factory reference is static and shared by all instances. A cached factory is reused
        /// only while it belongs to the current COM context. Otherwise the factory is fetched again
        /// by runtime class name and replaces the cached one, so a thread in another context never
        /// uses a reference tied to a different one.
        /// </summary>
        private static global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_RemovePackageCatalogOptions
        {
            get
            {
                var val = ___objRef_global__Microsoft_Management_Deployment_RemovePackageCatalogOptions;
                if (val is not null && val.IsInCurrentContext)
                {
                    return val;
                }
                return ___objRef_global__Microsoft_Management_Deployment_RemovePackageCatalogOptions = global::WinRT.ActivationFactory.Get("Microsoft.Management.Deployment.RemovePackageCatalogOptions");
            }
        }

        /// <summary>
        /// Creates the native instance and queries IRemovePackageCatalogOptions in one step. _inner
        /// must be assigned first because ThisPtr reads from it. Registering this wrapper against
        /// the pointer lets the runtime map that native object back to this managed instance. Init
        /// then finishes setting up the wrapper for _inner.
        /// </summary>
        public RemovePackageCatalogOptions()
        {
            _inner = global::ABI.WinRT.Interop.IActivationFactoryMethods.ActivateInstanceUnsafe(_objRef_global__Microsoft_Management_Deployment_RemovePackageCatalogOptions, global::ABI.Microsoft.Management.Deployment.IRemovePackageCatalogOptionsMethods.IID);
            global::WinRT.ComWrappersSupport.RegisterObjectForInterface(this, ThisPtr);
            global::WinRT.ComWrappersHelper.Init(_inner, false);
        }

        /// <summary>
        /// A zero pointer yields null; otherwise MarshalInspectable resolves the wrapper.
        /// </summary>
        public static global::Microsoft.Management.Deployment.RemovePackageCatalogOptions FromAbi(nint thisPtr)
        {
            if (thisPtr == default)
            {
                return default;
            }

            return global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.RemovePackageCatalogOptions>.FromAbi(thisPtr);
        }

        /// <summary>
        /// Used for native objects obtained elsewhere; it only narrows the reference and skips
        /// activation and registration.
        /// </summary>
        internal RemovePackageCatalogOptions(global::WinRT.IObjectReference objRef)
        {
            _inner = objRef.As(global::ABI.Microsoft.Management.Deployment.IRemovePackageCatalogOptionsMethods.IID);
        }

        /// <summary>
        /// Compares native pointers, so two wrappers of one options object are equal; null is
        /// treated as pointer zero.
        /// </summary>
        public static bool operator ==(RemovePackageCatalogOptions x, RemovePackageCatalogOptions y) => (x is null ? default : x.ThisPtr) == (y is null ? default : y.ThisPtr);
        public static bool operator !=(RemovePackageCatalogOptions x, RemovePackageCatalogOptions y) => !(x == y);
        public bool Equals(RemovePackageCatalogOptions other) => this == other;
        public override bool Equals(object obj) => obj is RemovePackageCatalogOptions o && this == o;
        public override int GetHashCode() => ThisPtr.GetHashCode();

        bool global::WinRT.IWinRTObject.HasUnwrappableNativeObject => true;
        global::WinRT.IObjectReference global::WinRT.IWinRTObject.NativeObject => _inner;

        /// <summary>
        /// CompareExchange publishes a single dictionary even when first access happens on several
        /// threads at once.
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
        /// The getter and setter call the native object directly, so a value set here is
        /// immediately visible through any other wrapper of the same object.
        /// </summary>
        public string Name
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IRemovePackageCatalogOptionsMethods.get_Name(_objRef_global__Microsoft_Management_Deployment_IRemovePackageCatalogOptions);
            }
            set
            {
                global::ABI.Microsoft.Management.Deployment.IRemovePackageCatalogOptionsMethods.set_Name(_objRef_global__Microsoft_Management_Deployment_IRemovePackageCatalogOptions, value);
            }
        }
        public bool PreserveData
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IRemovePackageCatalogOptionsMethods.get_PreserveData(_objRef_global__Microsoft_Management_Deployment_IRemovePackageCatalogOptions);
            }
            set
            {
                global::ABI.Microsoft.Management.Deployment.IRemovePackageCatalogOptionsMethods.set_PreserveData(_objRef_global__Microsoft_Management_Deployment_IRemovePackageCatalogOptions, value);
            }
        }

        private bool IsOverridableInterface(global::System.Guid iid)
        {
            return false;
        }

        /// <summary>
        /// IInspectable requests fall back to default handling. Other IIDs are answered by the
        /// native object's TryAs, and a non-negative HRESULT means Handled with ppv set.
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
