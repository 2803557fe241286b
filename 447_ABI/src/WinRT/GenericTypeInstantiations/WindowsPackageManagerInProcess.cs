/*
 * Sets up the interop glue for specific instantiations of WinRT generic collection interfaces,
 * async operations and async callback delegates over the package-deployment types. Each nested
 * static class runs its setup once, through the initializer of its Initialized property, and
 * callers force that by calling EnsureInitialized, which only reads the property. Interface
 * classes pass addresses of their static ABI functions to a generic helper through InitRcwHelper.
 * Handler classes expose Do_Abi_Invoke, which native code calls with raw pointers and which
 * forwards to a generic Abi_Invoke. Before wrapping the operation pointer, each Do_Abi_Invoke
 * first initializes the async-operation class that has the same type arguments, and it turns any
 * exception into an HRESULT return value.
 */
#pragma warning disable 0108 // new keyword hiding
#pragma warning disable 0169 // private field never used
#pragma warning disable 0649 // field never assigned
namespace WinRT.GenericTypeInstantiations
{
    using global::System;
    using global::System.Runtime.InteropServices;

    internal static partial class Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_RefreshPackageCatalogResult__Double
    {
        /// <summary>
        /// Reading Initialized forces the type initializer, and so Init, to run if it has not run
        /// yet; later calls just return the stored true. The CLR runs a type initializer once and
        /// makes concurrent first callers wait for it, so Init needs no lock of its own and is
        /// never run twice.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        /// <summary>
        /// Marked unsafe because it takes addresses of static methods with the &amp; operator. It
        /// registers the ABI accessors for
        /// IAsyncOperationWithProgress&lt;RefreshPackageCatalogResult, double&gt; with the shared
        /// generic helper.
        /// </summary>
        private unsafe static bool Init()
        {
            // The type arguments name the projected result type with IntPtr for its form across
            // the boundary, then the progress type twice, because a double crosses unchanged. The
            // five addresses must follow the parameter order of InitRcwHelper: progress handler
            // setter and getter, completed handler setter and getter, then GetResults.
            global::ABI.Windows.Foundation.IAsyncOperationWithProgressMethods<global::Microsoft.Management.Deployment.RefreshPackageCatalogResult, IntPtr, double, double>.InitRcwHelper(
                &put_Progress,
                &get_Progress,
                &put_Completed,
                &get_Completed,
                &GetResults);
            // Init reports success only by returning, so it never yields false. An exception from
            // InitRcwHelper escapes the type initializer instead.
            return true;
        }

        /// <summary>
        /// Runs Init as part of the type initializer, before the backing field is first read, which
        /// EnsureInitialized does. If Init throws, the failure is recorded, and every later access
        /// to the class throws TypeInitializationException with no retry.
        /// </summary>
        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_AddPackageCatalogResult__Double
    {
        /// <summary>
        /// This is the same one-time trigger, for
        /// IAsyncOperationWithProgress&lt;AddPackageCatalogResult, double&gt;. Both the add-catalog
        /// progress handler and the add-catalog completed handler below call it before they wrap
        /// their asyncInfo pointer.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // Registers the same five accessor addresses, in the same order, as the
            // refresh-catalog registration above. Only the result type argument differs; the
            // progress stays double in both type positions.
            global::ABI.Windows.Foundation.IAsyncOperationWithProgressMethods<global::Microsoft.Management.Deployment.AddPackageCatalogResult, IntPtr, double, double>.InitRcwHelper(
                &put_Progress,
                &get_Progress,
                &put_Completed,
                &get_Completed,
                &GetResults);
            // The constant true is stored in Initialized.
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IVector_1_Microsoft_Management_Deployment_PackageCatalogReference
    {
        /// <summary>
        /// Runs the one-time setup for IVector&lt;PackageCatalogReference&gt; when first called.
        /// Its Init is invoked by the property initializer below, like the others.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IVectorView_1_Microsoft_Management_Deployment_PackageVersionId
    {
        /// <summary>
        /// Runs the one-time setup for IVectorView&lt;PackageVersionId&gt;. The result is always
        /// the value Init returned the first time.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationProgressHandler_2_Microsoft_Management_Deployment_RefreshPackageCatalogResult__Double
    {
        /// <summary>
        /// Native entry point for an AsyncOperationProgressHandler&lt;RefreshPackageCatalogResult,
        /// double&gt;. Calling EnsureInitialized here runs this handler class's own setup.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        /// <summary>
        /// With UnmanagedCallersOnly, Do_Abi_Invoke can be called only through a native function
        /// pointer using stdcall, not from managed code, and all its parameters must be blittable.
        /// That is why the operation arrives as a raw IntPtr and the progress as a plain double. An
        /// exception escaping such a method terminates the process, hence the catch-all below.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, double progressInfo)
        {
            // Sits before the try so the refresh-catalog operation class has already registered
            // its accessor pointers (its Init above) when FromAbi wraps asyncInfo as that
            // interface.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_RefreshPackageCatalogResult__Double.EnsureInitialized();
            try
            {
                // FromAbi turns the raw asyncInfo pointer into the projected
                // IAsyncOperationWithProgress interface. Abi_Invoke then receives thisPtr, that
                // interface and progressInfo; a progress of 0.5 reaches it as 0.5, with no
                // conversion.
                global::ABI.Windows.Foundation.AsyncOperationProgressHandlerMethods<global::Microsoft.Management.Deployment.RefreshPackageCatalogResult, IntPtr, double, double>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.RefreshPackageCatalogResult, double>>.FromAbi(asyncInfo), progressInfo);
            }
            catch (Exception __exception__)
            {
                // Stores error information for the exception so the native caller can get more
                // than the bare code. This happens before the HRESULT is computed and returned.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                // Maps the exception to an HRESULT, which becomes the return value the native
                // caller checks instead of a managed exception.
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            // Zero is S_OK: the delegate ran and nothing threw.
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationProgressHandler_2_Microsoft_Management_Deployment_AddPackageCatalogResult__Double
    {
        /// <summary>
        /// Native-side progress handler for the add-catalog operation, with a double progress. This
        /// call runs the class's own one-time setup.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, double progressInfo)
        {
            // Ensures the add-catalog operation class has run InitRcwHelper before its pointer is
            // wrapped. If the completed handler below ran first, this call just returns the stored
            // true.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_AddPackageCatalogResult__Double.EnsureInitialized();
            try
            {
                // The same forwarding as the refresh-catalog progress handler, with
                // AddPackageCatalogResult as the result type.
                global::ABI.Windows.Foundation.AsyncOperationProgressHandlerMethods<global::Microsoft.Management.Deployment.AddPackageCatalogResult, IntPtr, double, double>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.AddPackageCatalogResult, double>>.FromAbi(asyncInfo), progressInfo);
            }
            catch (Exception __exception__)
            {
                // Error details are kept for the native caller before the code is returned.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            // Success is reported as zero.
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_Documentation
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;Documentation&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        /// <summary>
        /// IIterable&lt;T&gt; has a single method, First, so it is the only address registered.
        /// </summary>
        private unsafe static bool Init()
        {
            // Documentation is a runtime class, so its form across the boundary is IntPtr.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.Documentation, IntPtr>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationWithProgressCompletedHandler_2_Microsoft_Management_Deployment_RepairResult__Microsoft_Management_Deployment_RepairProgress
    {
        /// <summary>
        /// Native entry point for the completed handler of the repair operation, which reports
        /// RepairProgress.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        /// <summary>
        /// A completed handler receives the final AsyncStatus enum by value in its third parameter,
        /// where a progress handler receives a progress value.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // Initializes IAsyncOperationWithProgress<RepairResult, RepairProgress> so its
            // accessors are registered before asyncInfo is wrapped.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_RepairResult__Microsoft_Management_Deployment_RepairProgress.EnsureInitialized();
            try
            {
                // RepairProgress fills both progress type positions, so it crosses the boundary in
                // the same form used in managed code. The async status is passed to Abi_Invoke
                // unchanged.
                global::ABI.Windows.Foundation.AsyncOperationWithProgressCompletedHandlerMethods<global::Microsoft.Management.Deployment.RepairResult, IntPtr, global::Microsoft.Management.Deployment.RepairProgress, global::Microsoft.Management.Deployment.RepairProgress>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.RepairResult, global::Microsoft.Management.Deployment.RepairProgress>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                // As in the other handlers, the exception is recorded and then converted, never
                // rethrown into native code.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_Windows_System_ProcessorArchitecture
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;ProcessorArchitecture&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // Unlike the other IIterable registrations, the element's boundary form is
            // ProcessorArchitecture itself rather than IntPtr, because an enum value crosses as
            // its plain underlying value.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Windows.System.ProcessorArchitecture, global::Windows.System.ProcessorArchitecture>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationCompletedHandler_1_Microsoft_Management_Deployment_FindPackagesResult
    {
        /// <summary>
        /// Native entry point for the completed handler of an
        /// IAsyncOperation&lt;FindPackagesResult&gt;, an operation that reports no progress.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // Without progress, the operation class is the IAsyncOperation one, not
            // IAsyncOperationWithProgress, and it must be initialized before FromAbi uses it.
            Windows_Foundation_IAsyncOperation_1_Microsoft_Management_Deployment_FindPackagesResult.EnsureInitialized();
            try
            {
                // The helper takes just two type arguments here, the result and its IntPtr form,
                // because there is no progress type.
                global::ABI.Windows.Foundation.AsyncOperationCompletedHandlerMethods<global::Microsoft.Management.Deployment.FindPackagesResult, IntPtr>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperation<global::Microsoft.Management.Deployment.FindPackagesResult>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationWithProgressCompletedHandler_2_Microsoft_Management_Deployment_UninstallResult__Microsoft_Management_Deployment_UninstallProgress
    {
        /// <summary>
        /// Native entry point for the uninstall completed handler.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // Initializes the uninstall operation class with UninstallProgress as progress. The
            // uninstall progress handler below triggers the same class.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_UninstallResult__Microsoft_Management_Deployment_UninstallProgress.EnsureInitialized();
            try
            {
                // Forwards the handler pointer, the wrapped uninstall operation and the final
                // status to the generic Abi_Invoke.
                global::ABI.Windows.Foundation.AsyncOperationWithProgressCompletedHandlerMethods<global::Microsoft.Management.Deployment.UninstallResult, IntPtr, global::Microsoft.Management.Deployment.UninstallProgress, global::Microsoft.Management.Deployment.UninstallProgress>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.UninstallResult, global::Microsoft.Management.Deployment.UninstallProgress>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IVectorView_1_Windows_System_ProcessorArchitecture
    {
        /// <summary>
        /// One-time setup trigger for IVectorView&lt;ProcessorArchitecture&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationWithProgressCompletedHandler_2_Microsoft_Management_Deployment_RemovePackageCatalogResult__Double
    {
        /// <summary>
        /// Native entry point for the completed handler of the remove-catalog operation, whose
        /// progress is a double.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // The remove-catalog operation class must be ready before its pointer is wrapped. The
            // remove-catalog progress handler below depends on it too.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_RemovePackageCatalogResult__Double.EnsureInitialized();
            try
            {
                // A double in both progress positions matches the refresh-catalog and add-catalog
                // handlers.
                global::ABI.Windows.Foundation.AsyncOperationWithProgressCompletedHandlerMethods<global::Microsoft.Management.Deployment.RemovePackageCatalogResult, IntPtr, double, double>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.RemovePackageCatalogResult, double>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationWithProgressCompletedHandler_2_Microsoft_Management_Deployment_DownloadResult__Microsoft_Management_Deployment_PackageDownloadProgress
    {
        /// <summary>
        /// Native entry point for the download completed handler, whose progress type is
        /// PackageDownloadProgress.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // Initializes IAsyncOperationWithProgress<DownloadResult, PackageDownloadProgress>
            // before the operation pointer is wrapped.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_DownloadResult__Microsoft_Management_Deployment_PackageDownloadProgress.EnsureInitialized();
            try
            {
                // PackageDownloadProgress fills both progress positions; only the final
                // AsyncStatus is passed on.
                global::ABI.Windows.Foundation.AsyncOperationWithProgressCompletedHandlerMethods<global::Microsoft.Management.Deployment.DownloadResult, IntPtr, global::Microsoft.Management.Deployment.PackageDownloadProgress, global::Microsoft.Management.Deployment.PackageDownloadProgress>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.DownloadResult, global::Microsoft.Management.Deployment.PackageDownloadProgress>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                // Error information is recorded so the native caller can read it, and then the
                // HRESULT is returned.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_PackageAgreement
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;PackageAgreement&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // Registers First with PackageAgreement handled as a pointer across the boundary.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.PackageAgreement, IntPtr>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationWithProgressCompletedHandler_2_Microsoft_Management_Deployment_InstallResult__Microsoft_Management_Deployment_InstallProgress
    {
        /// <summary>
        /// Native entry point for the install completed handler.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // The install operation class is shared with the install progress handler below.
            // Whichever handler is called first runs its Init, and the other finds it already
            // done.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_InstallResult__Microsoft_Management_Deployment_InstallProgress.EnsureInitialized();
            try
            {
                // InstallProgress fills both progress positions, like the repair, uninstall and
                // download variants.
                global::ABI.Windows.Foundation.AsyncOperationWithProgressCompletedHandlerMethods<global::Microsoft.Management.Deployment.InstallResult, IntPtr, global::Microsoft.Management.Deployment.InstallProgress, global::Microsoft.Management.Deployment.InstallProgress>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.InstallResult, global::Microsoft.Management.Deployment.InstallProgress>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_String
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;string&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // Strings use IntPtr as their boundary form, because a WinRT string crosses as a
            // handle, not inline characters.
            global::ABI.System.Collections.Generic.IEnumerableMethods<string, IntPtr>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_PackageCatalogReference
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;PackageCatalogReference&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // Registers First, with catalog references as pointers across the boundary.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.PackageCatalogReference, IntPtr>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationCompletedHandler_1_Microsoft_Management_Deployment_ConnectResult
    {
        /// <summary>
        /// Native entry point for the completed handler of an IAsyncOperation&lt;ConnectResult&gt;,
        /// with no progress.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // Initializes the connect operation class before FromAbi wraps asyncInfo.
            Windows_Foundation_IAsyncOperation_1_Microsoft_Management_Deployment_ConnectResult.EnsureInitialized();
            try
            {
                // The two-argument helper matches an operation without progress, as for
                // FindPackagesResult.
                global::ABI.Windows.Foundation.AsyncOperationCompletedHandlerMethods<global::Microsoft.Management.Deployment.ConnectResult, IntPtr>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperation<global::Microsoft.Management.Deployment.ConnectResult>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationCompletedHandler_1_Microsoft_Management_Deployment_CheckInstalledStatusResult
    {
        /// <summary>
        /// Native entry point for the completed handler of an
        /// IAsyncOperation&lt;CheckInstalledStatusResult&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // Initializes the check-installed-status operation class before the pointer is
            // wrapped.
            Windows_Foundation_IAsyncOperation_1_Microsoft_Management_Deployment_CheckInstalledStatusResult.EnsureInitialized();
            try
            {
                // The final status and the wrapped operation go to Abi_Invoke together with
                // thisPtr.
                global::ABI.Windows.Foundation.AsyncOperationCompletedHandlerMethods<global::Microsoft.Management.Deployment.CheckInstalledStatusResult, IntPtr>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperation<global::Microsoft.Management.Deployment.CheckInstalledStatusResult>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_InstalledStatus
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;InstalledStatus&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // InstalledStatus elements cross as pointers, like the other runtime class elements.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.InstalledStatus, IntPtr>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_MatchResult
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;MatchResult&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // Registers First for MatchResult elements.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.MatchResult, IntPtr>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_PackageInstallerInstalledStatus
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;PackageInstallerInstalledStatus&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // Registers First, with these elements handled as pointers across the boundary.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.PackageInstallerInstalledStatus, IntPtr>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationWithProgressCompletedHandler_2_Microsoft_Management_Deployment_AddPackageCatalogResult__Double
    {
        /// <summary>
        /// Native entry point for the add-catalog completed handler.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // Shares the add-catalog operation class with the progress handler above, so repeated
            // calls here cost only one property read.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_AddPackageCatalogResult__Double.EnsureInitialized();
            try
            {
                // The AsyncStatus goes in the third argument, where the add-catalog progress
                // handler passes a double.
                global::ABI.Windows.Foundation.AsyncOperationWithProgressCompletedHandlerMethods<global::Microsoft.Management.Deployment.AddPackageCatalogResult, IntPtr, double, double>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.AddPackageCatalogResult, double>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_PackageMatchFilter
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;PackageMatchFilter&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // Registers First for PackageMatchFilter elements.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.PackageMatchFilter, IntPtr>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationWithProgressCompletedHandler_2_Microsoft_Management_Deployment_RefreshPackageCatalogResult__Double
    {
        /// <summary>
        /// Native entry point for the refresh-catalog completed handler.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // Ensures the refresh-catalog operation class, whose Init is at the top, has
            // registered its five accessors.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_RefreshPackageCatalogResult__Double.EnsureInitialized();
            try
            {
                // Forwards the final status with the wrapped refresh-catalog operation.
                global::ABI.Windows.Foundation.AsyncOperationWithProgressCompletedHandlerMethods<global::Microsoft.Management.Deployment.RefreshPackageCatalogResult, IntPtr, double, double>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.RefreshPackageCatalogResult, double>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IVectorView_1_Microsoft_Management_Deployment_PackageMatchFilter
    {
        /// <summary>
        /// One-time setup trigger for IVectorView&lt;PackageMatchFilter&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationProgressHandler_2_Microsoft_Management_Deployment_InstallResult__Microsoft_Management_Deployment_InstallProgress
    {
        /// <summary>
        /// Native entry point for the install progress handler.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        /// <summary>
        /// The progress arrives as an InstallProgress struct passed by value, which
        /// UnmanagedCallersOnly allows only for blittable types.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Microsoft.Management.Deployment.InstallProgress progressInfo)
        {
            // Initializes the same install operation class as the install completed handler.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_InstallResult__Microsoft_Management_Deployment_InstallProgress.EnsureInitialized();
            try
            {
                // The struct is passed to Abi_Invoke as received, with no conversion step.
                global::ABI.Windows.Foundation.AsyncOperationProgressHandlerMethods<global::Microsoft.Management.Deployment.InstallResult, IntPtr, global::Microsoft.Management.Deployment.InstallProgress, global::Microsoft.Management.Deployment.InstallProgress>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.InstallResult, global::Microsoft.Management.Deployment.InstallProgress>>.FromAbi(asyncInfo), progressInfo);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_SourceAgreement
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;SourceAgreement&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // Registers First for SourceAgreement elements.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.SourceAgreement, IntPtr>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationProgressHandler_2_Microsoft_Management_Deployment_UninstallResult__Microsoft_Management_Deployment_UninstallProgress
    {
        /// <summary>
        /// Native entry point for the uninstall progress handler; UninstallProgress arrives by
        /// value.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Microsoft.Management.Deployment.UninstallProgress progressInfo)
        {
            // Initializes the uninstall operation class shared with the uninstall completed
            // handler.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_UninstallResult__Microsoft_Management_Deployment_UninstallProgress.EnsureInitialized();
            try
            {
                // Passes the UninstallProgress value through unchanged.
                global::ABI.Windows.Foundation.AsyncOperationProgressHandlerMethods<global::Microsoft.Management.Deployment.UninstallResult, IntPtr, global::Microsoft.Management.Deployment.UninstallProgress, global::Microsoft.Management.Deployment.UninstallProgress>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.UninstallResult, global::Microsoft.Management.Deployment.UninstallProgress>>.FromAbi(asyncInfo), progressInfo);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_AsyncOperationProgressHandler_2_Microsoft_Management_Deployment_RemovePackageCatalogResult__Double
    {
        /// <summary>
        /// Native entry point for the remove-catalog progress handler, with a double progress.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        [UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, double progressInfo)
        {
            // Initializes the remove-catalog operation class shared with its completed handler
            // above.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_RemovePackageCatalogResult__Double.EnsureInitialized();
            try
            {
                // As with the other double-progress handlers, progressInfo reaches Abi_Invoke
                // unchanged.
                global::ABI.Windows.Foundation.AsyncOperationProgressHandlerMethods<global::Microsoft.Management.Deployment.RemovePackageCatalogResult, IntPtr, double, double>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.RemovePackageCatalogResult, double>>.FromAbi(asyncInfo), progressInfo);
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        static bool Initialized { get; } = Init();
    }
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_Icon
    {
        /// <summary>
        /// One-time setup trigger for IIterable&lt;Icon&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private unsafe static bool Init()
        {
            // Registers First, with Icon elements crossing the boundary as pointers.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.Icon, IntPtr>.InitRcwHelper(
                &First);
            return true;
        }

        static bool Initialized { get; } = Init();
    }
}
