/*
 * Wraps a native Windows Runtime object describing one version of a package, exposing its
 * metadata, identifiers, catalog and installer queries to managed code. The base
 * IPackageVersionInfo reference is held in _inner from construction. Members added by the second,
 * third and fourth interface revisions instead go through separate references, each queried lazily
 * the first time one of its members is used. Identity equality, the runtime caches and
 * QueryInterface forwarding all work on the same native object. Every property and method forwards
 * straight to a static ABI helper, passing it whichever interface reference owns that member.
 */
using System.Collections.Generic;
using Upstream = global::Microsoft.Management.Deployment;
namespace Microsoft.Management.Deployment
{
    [global::WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.PackageVersionInfo))]
    [global::ABI.Microsoft.Management.Deployment.PackageVersionInfoRcwFactory]
    [global::WinRT.ProjectedRuntimeClass(typeof(IPackageVersionInfo))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 65536u)]
    public sealed partial class PackageVersionInfo : global::System.Runtime.InteropServices.ICustomQueryInterface, global::WinRT.IWinRTObject,
        global::System.Runtime.InteropServices.IDynamicInterfaceCastable,
        global::System.Runtime.InteropServices.Marshalling.IUnmanagedVirtualMethodTableProvider
    {
        /// <summary>
        /// Native pointer of the base interface; this is what identity comparison and hashing use.
        /// </summary>
        private nint ThisPtr => _inner is null ? ((global::WinRT.IWinRTObject)this).NativeObject.ThisPtr : _inner.ThisPtr;
        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo => _inner;

        /// <summary>
        /// Queries the native object for IPackageVersionInfo2 and tries to publish the result.
        /// CompareExchange returns the previous field value: null means this thread won, and ??
        /// then reads back its own reference. A non-null value means another thread already stored
        /// one, and that one is returned so all callers share it.
        /// </summary>
        private global::WinRT.IObjectReference Make___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo2()
            => global::System.Threading.Interlocked.CompareExchange(ref ___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo2, ((global::WinRT.IWinRTObject)this).NativeObject.As<global::WinRT.Interop.IUnknownVftbl>(global::ABI.Microsoft.Management.Deployment.IPackageVersionInfo2Methods.IID), null) ?? ___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo2;

        /// <summary>
        /// Returns the stored IPackageVersionInfo2 reference, querying the native object only on
        /// first access.
        /// </summary>
        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo2 => ___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo2 ?? Make___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo2();

        /// <summary>
        /// Same publish-once pattern as the IPackageVersionInfo2 maker, for the third interface
        /// revision.
        /// </summary>
        private global::WinRT.IObjectReference Make___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo3()
            => global::System.Threading.Interlocked.CompareExchange(ref ___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo3, ((global::WinRT.IWinRTObject)this).NativeObject.As<global::WinRT.Interop.IUnknownVftbl>(global::ABI.Microsoft.Management.Deployment.IPackageVersionInfo3Methods.IID), null) ?? ___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo3;

        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo3 => ___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo3 ?? Make___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo3();

        /// <summary>
        /// Same publish-once pattern for the fourth revision, which backs the catalog-metadata and
        /// applicable-installer methods.
        /// </summary>
        private global::WinRT.IObjectReference Make___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo4()
            => global::System.Threading.Interlocked.CompareExchange(ref ___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo4, ((global::WinRT.IWinRTObject)this).NativeObject.As<global::WinRT.Interop.IUnknownVftbl>(global::ABI.Microsoft.Management.Deployment.IPackageVersionInfo4Methods.IID), null) ?? ___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo4;

        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo4 => ___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo4 ?? Make___objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo4();

        /// <summary>
        /// Returns null for a zero pointer; otherwise MarshalInspectable supplies the managed
        /// wrapper.
        /// </summary>
        public static global::Microsoft.Management.Deployment.PackageVersionInfo FromAbi(nint thisPtr)
        {
            if (thisPtr == default)
            {
                return default;
            }

            return global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.PackageVersionInfo>.FromAbi(thisPtr);
        }

        /// <summary>
        /// Only the base interface is queried at construction; the newer revisions wait until their
        /// members are first used.
        /// </summary>
        internal PackageVersionInfo(global::WinRT.IObjectReference objRef)
        {
            _inner = objRef.As(global::ABI.Microsoft.Management.Deployment.IPackageVersionInfoMethods.IID);
        }

        /// <summary>
        /// Wrappers are equal when they share a native pointer. A null side is treated as pointer
        /// zero, so null equals only null.
        /// </summary>
        public static bool operator ==(PackageVersionInfo x, PackageVersionInfo y) => (x is null ? default : x.ThisPtr) == (y is null ? default : y.ThisPtr);
        public static bool operator !=(PackageVersionInfo x, PackageVersionInfo y) => !(x == y);
        public bool Equals(PackageVersionInfo other) => this == other;
        public override bool Equals(object obj) => obj is PackageVersionInfo o && this == o;
        /// <summary>
        /// Consistent with ==, since both use the same pointer.
        /// </summary>
        public override int GetHashCode() => ThisPtr.GetHashCode();

        bool global::WinRT.IWinRTObject.HasUnwrappableNativeObject => true;
        global::WinRT.IObjectReference global::WinRT.IWinRTObject.NativeObject => _inner;

        /// <summary>
        /// Created on first use. The CompareExchange lets racing threads converge on one dictionary
        /// rather than each keeping its own.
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
        /// The requested field is passed as an enum value to the native object, which returns that
        /// field's metadata as a string.
        /// </summary>
        public string GetMetadata(global::Microsoft.Management.Deployment.PackageVersionMetadataField metadataField)
        {
            return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfoMethods.GetMetadata(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo, metadataField);
        }
        /// <summary>
        /// Served by the second interface revision, so the first call here triggers the query for
        /// IPackageVersionInfo2.
        /// </summary>
        public global::Microsoft.Management.Deployment.CompareResult CompareToVersion(string versionString)
        {
            return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfo2Methods.CompareToVersion(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo2, versionString);
        }
        /// <summary>
        /// Goes through the third interface revision, which is also the source of Publisher.
        /// </summary>
        public bool HasApplicableInstaller(global::Microsoft.Management.Deployment.InstallOptions options)
        {
            return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfo3Methods.HasApplicableInstaller(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo3, options);
        }
        /// <summary>
        /// Both overloads and GetApplicableInstaller use the fourth interface revision; this
        /// overload passes no locale.
        /// </summary>
        public Upstream.CatalogPackageMetadata GetCatalogPackageMetadata()
        {
            return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfo4Methods.GetCatalogPackageMetadata(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo4);
        }
        public Upstream.CatalogPackageMetadata GetCatalogPackageMetadata(string preferredLocale)
        {
            return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfo4Methods.GetCatalogPackageMetadata(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo4, preferredLocale);
        }
        public Upstream.PackageInstallerInfo GetApplicableInstaller(Upstream.InstallOptions options)
        {
            return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfo4Methods.GetApplicableInstaller(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo4, options);
        }
        /// <summary>
        /// Channel, DisplayName, Id, PackageCatalog and Version come from the base interface held
        /// in _inner, so reading them never queries a newer revision.
        /// </summary>
        public string Channel
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfoMethods.get_Channel(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo);
            }
        }
        public string DisplayName
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfoMethods.get_DisplayName(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo);
            }
        }
        public string Id
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfoMethods.get_Id(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo);
            }
        }
        public Upstream.PackageCatalog PackageCatalog
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfoMethods.get_PackageCatalog(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo);
            }
        }
        /// <summary>
        /// The list comes from the ABI helper on each read; the wrapper keeps no copy.
        /// </summary>
        public global::System.Collections.Generic.IReadOnlyList<string> PackageFamilyNames
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfoMethods.get_PackageFamilyNames(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo);
            }
        }
        public global::System.Collections.Generic.IReadOnlyList<string> ProductCodes
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfoMethods.get_ProductCodes(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo);
            }
        }
        /// <summary>
        /// Unlike the other strings, Publisher is read through the third interface revision.
        /// </summary>
        public string Publisher
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfo3Methods.get_Publisher(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo3);
            }
        }
        public string Version
        {
            get
            {
                return global::ABI.Microsoft.Management.Deployment.IPackageVersionInfoMethods.get_Version(_objRef_global__Microsoft_Management_Deployment_IPackageVersionInfo);
            }
        }

        private bool IsOverridableInterface(global::System.Guid iid)
        {
            return false;
        }

        /// <summary>
        /// IInspectable requests are declined so default handling applies. Any other IID is passed
        /// to the native object's TryAs. A non-negative HRESULT means the interface was found and
        /// ppv carries it; anything else returns NotHandled.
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
