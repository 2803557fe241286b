/*
 * Wraps a native authentication-arguments object that carries an account string and an
 * authentication mode. A new instance is activated through a factory cached per COM context, and
 * existing ones are wrapped through FromAbi or the internal constructor. Both properties read and
 * write the native object directly. Equality, hashing and interface queries all go through the
 * native pointer.
 */
using ABI.Microsoft.Management.Deployment;
using System;
using System.Runtime.InteropServices;
using WinRT;
using WF = global::Windows.Foundation;
namespace Microsoft.Management.Deployment
{
    [global::WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.AuthenticationArguments))]
    [AuthenticationArgumentsRcwFactory]
    [global::WinRT.ProjectedRuntimeClass(typeof(IAuthenticationArguments))]
    [WF.Metadata.ContractVersion(typeof(global::Microsoft.Management.Deployment.WindowsPackageManagerContract), 655360u)]
    public sealed partial class AuthenticationArguments : global::System.Runtime.InteropServices.ICustomQueryInterface, global::WinRT.IWinRTObject, IDynamicInterfaceCastable, global::System.Runtime.InteropServices.Marshalling.IUnmanagedVirtualMethodTableProvider
    {
        private global::System.IntPtr ThisPtr => ((_inner is not null) ? _inner.ThisPtr : ((IWinRTObject)(object)this).NativeObject.ThisPtr);

        private global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_IAuthenticationArguments => _inner;

        /// <summary>
        /// Re-fetched whenever the cached factory is missing or belongs to another context; the new
        /// factory replaces the cached one, so later calls in that context reuse it.
        /// </summary>
        private static global::WinRT.IObjectReference _objRef_global__Microsoft_Management_Deployment_AuthenticationArguments
        {
            get
            {
                if (___objRef_global__Microsoft_Management_Deployment_AuthenticationArguments?.IsInCurrentContext ?? false)
                {
                    return ___objRef_global__Microsoft_Management_Deployment_AuthenticationArguments;
                }
                else
                {
                    return ___objRef_global__Microsoft_Management_Deployment_AuthenticationArguments = global::WinRT.ActivationFactory.Get("Microsoft.Management.Deployment.AuthenticationArguments");
                }
            }
        }

        /// <summary>
        /// Activation has to come before registration, since ThisPtr is read from _inner; after
        /// these steps the wrapper and the native instance are linked for later marshaling.
        /// </summary>
        public AuthenticationArguments()
        {
            _inner = global::ABI.WinRT.Interop.IActivationFactoryMethods.ActivateInstanceUnsafe(_objRef_global__Microsoft_Management_Deployment_AuthenticationArguments, IAuthenticationArgumentsMethods.IID);
            global::WinRT.ComWrappersSupport.RegisterObjectForInterface(this, ThisPtr);
            global::WinRT.ComWrappersHelper.Init(_inner, false);
        }

        /// <summary>
        /// A null pointer maps to null; otherwise the inspectable marshaler supplies the wrapper.
        /// </summary>
        public static AuthenticationArguments FromAbi(global::System.IntPtr thisPtr)
        {
            return (thisPtr == default) ? default : global::WinRT.MarshalInspectable<AuthenticationArguments>.FromAbi(thisPtr);
        }

        /// <summary>
        /// No activation and no registration here: the given reference is only narrowed to the
        /// arguments interface.
        /// </summary>
        internal AuthenticationArguments(global::WinRT.IObjectReference objRef)
        {
            _inner = objRef.As(IAuthenticationArgumentsMethods.IID);
        }

        /// <summary>
        /// Example: wrappers a and b over one native pointer give a == b true although they are
        /// distinct managed objects; a == null is false for any live wrapper.
        /// </summary>
        public static bool operator ==(AuthenticationArguments x, AuthenticationArguments y) => (((x is not null) ? x.ThisPtr : (nint)0) == ((y is not null) ? y.ThisPtr : (nint)0));

        public static bool operator !=(AuthenticationArguments x, AuthenticationArguments y) => !(x == y);

        public bool Equals(AuthenticationArguments other) => (this == other);

        public override bool Equals(object obj) => ((obj is AuthenticationArguments __obj) && this == __obj);

        /// <summary>
        /// Uses the pointer, matching ==, so wrappers that are equal by pointer land in the same
        /// hash bucket.
        /// </summary>
        public override int GetHashCode() => ThisPtr.GetHashCode();

        bool IWinRTObject.HasUnwrappableNativeObject => true;

        WinRT.IObjectReference IWinRTObject.NativeObject => _inner;

        /// <summary>
        /// Lazy and thread-tolerant: the first successful CompareExchange wins, and later ones
        /// leave the field untouched.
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
        /// Default handling is kept for IInspectable. Every other IID becomes a query on the native
        /// object, which returns Handled only for a non-negative HRESULT and NotHandled otherwise.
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
        /// Each get and set is a call into the native object; the account string is not kept on the
        /// managed side.
        /// </summary>
        public string AuthenticationAccount
        {
            get => IAuthenticationArgumentsMethods.get_AuthenticationAccount(_objRef_global__Microsoft_Management_Deployment_IAuthenticationArguments);
            set => IAuthenticationArgumentsMethods.set_AuthenticationAccount(_objRef_global__Microsoft_Management_Deployment_IAuthenticationArguments, value);
        }

        /// <summary>
        /// The mode likewise lives only in the native object and is read and written through the
        /// interface reference on every access.
        /// </summary>
        public global::Microsoft.Management.Deployment.AuthenticationMode AuthenticationMode
        {
            get => IAuthenticationArgumentsMethods.get_AuthenticationMode(_objRef_global__Microsoft_Management_Deployment_IAuthenticationArguments);
            set => IAuthenticationArgumentsMethods.set_AuthenticationMode(_objRef_global__Microsoft_Management_Deployment_IAuthenticationArguments, value);
        }
    }
}
