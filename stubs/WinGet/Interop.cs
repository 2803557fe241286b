// stubs/WinGet: stands in for WindowsPackageManager.Interop (winget's COM activation helpers:
// WindowsPackageManagerFactory with an instance initializer, which create the out-of-process
// winget objects). Here the factory creates the stand-in's in-memory objects over
// WinGetStandInState.Current. With no state given, every Create* throws the COMException that a
// host without winget gives (class not registered), which is the case off Windows.
using System.Runtime.InteropServices;
using Microsoft.Management.Deployment;

namespace WindowsPackageManager.Interop;

/// <summary>Chooses how the factory activates winget's classes (here: nothing to activate).</summary>
public interface IInstanceInitializer
{
}

public sealed class ActivationFactoryInstanceInitializer : IInstanceInitializer
{
}

public class WindowsPackageManagerFactory
{
    /// <summary>REGDB_E_CLASSNOTREG: what activating winget's COM classes gives where winget is not installed.</summary>
    public const int ClassNotRegistered = unchecked((int)0x80040154);

    private readonly IInstanceInitializer _initializer;

    public WindowsPackageManagerFactory(IInstanceInitializer initializer)
    {
        _initializer = initializer ?? throw new ArgumentNullException(nameof(initializer));
    }

    public PackageManager CreatePackageManager() => new PackageManager(State());

    public FindPackagesOptions CreateFindPackagesOptions() { State(); return new FindPackagesOptions(); }

    public InstallOptions CreateInstallOptions() { State(); return new InstallOptions(); }

    public UninstallOptions CreateUninstallOptions() { State(); return new UninstallOptions(); }

    public PackageMatchFilter CreatePackageMatchFilter() { State(); return new PackageMatchFilter(); }

    public CreateCompositePackageCatalogOptions CreateCreateCompositePackageCatalogOptions() { State(); return new CreateCompositePackageCatalogOptions(); }

    private static WinGetStandInState State()
    {
        return WinGetStandInState.Current ?? throw new COMException(
            OperatingSystem.IsWindows()
                ? "Windows Package Manager stand-in: no winget state given (set " + WinGetStandInState.EnvironmentVariable + " to a state file)."
                : "Windows Package Manager (winget) is not available on this operating system.",
            ClassNotRegistered);
    }
}
