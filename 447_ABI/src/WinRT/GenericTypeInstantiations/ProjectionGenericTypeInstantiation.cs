/*
 * Each static class here prepares one generic Windows Runtime instantiation over Windows Package
 * Manager types for marshaling. The Initialized property gets its value from Init the first time
 * the class is touched, and EnsureInitialized only reads it, so callers use EnsureInitialized to
 * force that one-time setup before the instantiation is used. The iterator and iterable classes
 * hand function pointers to their get_Current and GetMany or First methods to a shared
 * InitRcwHelper. The progress-handler classes expose an unmanaged entry point that native code
 * calls with progress; it wraps the async operation and forwards to generic handler logic.
 */
namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_AsyncOperationProgressHandler_2_Microsoft_Management_Deployment_RepairResult__Microsoft_Management_Deployment_RepairProgress
    {
        /// <summary>
        /// A static auto-property initializer runs during type initialization, which the runtime
        /// performs once and serializes across threads, so Init runs at most once per class; if
        /// Init throws, later accesses rethrow the type-initialization failure rather than
        /// retrying.
        /// </summary>
        private static bool Initialized { get; } = Init();
        
        /// <summary>
        /// Calling this matters only for its side effect: reading Initialized triggers the one-time
        /// Init.
        /// </summary>
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        /// <summary>
        /// UnmanagedCallersOnly with the stdcall convention lets native code call this method
        /// through a function pointer, and such a method must not let exceptions escape, which is
        /// why the body catches everything and returns an HRESULT.
        /// </summary>
        [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        static unsafe int Do_Abi_Invoke(nint thisPtr, nint asyncInfo, global::Microsoft.Management.Deployment.RepairProgress progressInfo)
        {
            // The matching IAsyncOperationWithProgress instantiation is set up before asyncInfo is
            // wrapped as that interface below.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_RepairResult__Microsoft_Management_Deployment_RepairProgress.EnsureInitialized();
            try
            {
                // RepairResult is the result type with nint as its ABI form, and RepairProgress
                // appears twice because the progress value arrives by value and serves as both its
                // managed and ABI form; asyncInfo arrives as a raw pointer and
                // MarshalInterface.FromAbi wraps it before the handler behind thisPtr is invoked.
                global::ABI.Windows.Foundation.AsyncOperationProgressHandlerMethods<
                    global::Microsoft.Management.Deployment.RepairResult,
                    nint,
                    global::Microsoft.Management.Deployment.RepairProgress,
                    global::Microsoft.Management.Deployment.RepairProgress>.Abi_Invoke(thisPtr, global::WinRT.MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.RepairResult, global::Microsoft.Management.Deployment.RepairProgress>>.FromAbi(asyncInfo), progressInfo);
            }
            catch (global::System.Exception __exception__)
            {
                // The exception is recorded as error info for the native caller, then its HRESULT
                // is returned instead of letting it unwind into native code.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            // 0 is S_OK, returned only when the handler ran without throwing.
            return 0;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_PackageVersionId
    {
        private static bool Initialized { get; } = Init();
        
        /// <summary>
        /// Init in this class always returns true, so the value read here carries no information;
        /// the point is that Init has run.
        /// </summary>
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            // InitRcwHelper gets a pointer to this class's First method for iterables of
            // PackageVersionId, whose ABI form is nint.
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.PackageVersionId, nint>.InitRcwHelper(&First);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_AsyncOperationProgressHandler_2_Microsoft_Management_Deployment_DownloadResult__Microsoft_Management_Deployment_PackageDownloadProgress
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        /// <summary>
        /// Same entry-point pattern as the repair handler above, here for download progress: wrap
        /// asyncInfo, invoke, turn any failure into an HRESULT.
        /// </summary>
        [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        static unsafe int Do_Abi_Invoke(nint thisPtr, nint asyncInfo, global::Microsoft.Management.Deployment.PackageDownloadProgress progressInfo)
        {
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_DownloadResult__Microsoft_Management_Deployment_PackageDownloadProgress.EnsureInitialized();
            try
            {
                // PackageDownloadProgress is likewise passed through as both managed and ABI
                // progress type, while DownloadResult crosses as nint.
                global::ABI.Windows.Foundation.AsyncOperationProgressHandlerMethods<
                    global::Microsoft.Management.Deployment.DownloadResult,
                    nint,
                    global::Microsoft.Management.Deployment.PackageDownloadProgress,
                    global::Microsoft.Management.Deployment.PackageDownloadProgress>.Abi_Invoke(thisPtr, global::WinRT.MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.DownloadResult, global::Microsoft.Management.Deployment.PackageDownloadProgress>>.FromAbi(asyncInfo), progressInfo);
            }
            catch (global::System.Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_Documentation
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            // Iterators register two pointers, get_Current and GetMany, where the iterable class
            // registers only First; Documentation items cross the ABI as nint.
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.Documentation, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Windows_System_ProcessorArchitecture
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            // ProcessorArchitecture is an enum, so its ABI form is the same type instead of nint,
            // and values need no object wrapping.
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Windows.System.ProcessorArchitecture, global::Windows.System.ProcessorArchitecture>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_PackageCatalogReference
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.PackageCatalogReference, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_String
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            // Strings use nint as their ABI form, the handle of a Windows Runtime string.
            global::ABI.System.Collections.Generic.IEnumeratorMethods<string, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_PackageAgreement
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.PackageAgreement, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_PackageInstallerInstalledStatus
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            // As with the other object element types, PackageInstallerInstalledStatus items cross
            // as nint, so get_Current and GetMany hand back pointers that must be turned into
            // managed objects.
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.PackageInstallerInstalledStatus, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_MatchResult
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.MatchResult, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_InstalledStatus
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.InstalledStatus, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_PackageMatchFilter
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.PackageMatchFilter, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_SourceAgreement
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.SourceAgreement, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_Icon
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.Icon, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}

namespace WinRT.GenericTypeInstantiations
{
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_PackageVersionId
    {
        private static bool Initialized { get; } = Init();
        
        public static bool EnsureInitialized()
        {
            return Initialized;
        }

        private static unsafe bool Init()
        {
            // Pairs with the PackageVersionId iterable class above: that class registers First,
            // this one the iterator's get_Current and GetMany.
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.PackageVersionId, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }
    }
}
