// stubs/WinGet: stands in for the winget WinRT API classes (Microsoft.Management.Deployment:
// PackageManager, catalogs, CatalogPackage, version and installer info, install/uninstall options
// and results), with the members ManagedDeploy (208/327) calls. Not winget: nothing is downloaded
// or run. Catalogs and installed packages come from WinGetStandInState; installing a version puts
// it in the installed list, uninstalling removes it, and the result status is the one the state
// gives for that version (Ok by default).
using Windows.Foundation;
using WindowsPackageManager.Interop;

namespace Microsoft.Management.Deployment;

public sealed class WinGetConfigurationException : Exception
{
    public WinGetConfigurationException(string message) : base(message) { }
}

public sealed class PackageVersionId
{
    internal PackageVersionId(string catalogId, string packageId, string version)
    {
        PackageCatalogId = catalogId;
        PackageId = packageId;
        Version = version;
    }

    public string PackageCatalogId { get; }
    public string PackageId { get; }
    public string Version { get; }
    public string Channel => "";

    public override string ToString() => PackageId + " " + Version;
}

public sealed class PackageInstallerInfo
{
    internal PackageInstallerInfo(PackageInstallerType type, PackageInstallerScope scope)
    {
        InstallerType = type;
        Scope = scope;
    }

    public PackageInstallerType InstallerType { get; }
    public PackageInstallerScope Scope { get; }
}

public sealed class PackageVersionInfo
{
    internal PackageVersionInfo(string packageId, string displayName, StandInVersion version)
    {
        Id = packageId;
        DisplayName = displayName;
        Definition = version;
    }

    internal StandInVersion Definition { get; }

    public string Id { get; }
    public string DisplayName { get; }
    public string Version => Definition.Version;
    public string Channel => "";

    /// <summary>winget's order: dot-separated parts, numeric where both are numbers, missing parts count as 0.</summary>
    public CompareResult CompareToVersion(string versionString) => VersionOrder.Compare(Version, versionString);

    public bool HasApplicableInstaller(InstallOptions options) => GetApplicableInstaller(options) != null;

    /// <summary>The first installer of this version that fits the options' installer type and scope, or null.</summary>
    public PackageInstallerInfo? GetApplicableInstaller(InstallOptions options)
    {
        foreach (var installer in Definition.Installers)
        {
            bool typeFits = options.InstallerType == PackageInstallerType.Unknown || options.InstallerType == installer.Type;
            bool scopeFits = options.PackageInstallScope switch
            {
                PackageInstallScope.User => installer.Scope == PackageInstallerScope.User,
                PackageInstallScope.System => installer.Scope == PackageInstallerScope.System,
                PackageInstallScope.UserOrUnknown => installer.Scope != PackageInstallerScope.System,
                PackageInstallScope.SystemOrUnknown => installer.Scope != PackageInstallerScope.User,
                _ => true
            };
            if (typeFits && scopeFits)
            {
                return new PackageInstallerInfo(installer.Type, installer.Scope);
            }
        }
        return null;
    }
}

public sealed class CatalogPackage
{
    private readonly string _catalogName;
    private readonly List<StandInVersion> _available;

    internal CatalogPackage(string catalogName, string id, string name, List<StandInVersion> available, StandInInstalled? installed)
    {
        _catalogName = catalogName;
        Id = id;
        Name = name;
        // Newest first, as winget lists AvailableVersions.
        _available = available.OrderByDescending(v => v.Version, VersionOrder.Comparer).ToList();
        if (installed != null)
        {
            var definition = _available.FirstOrDefault(v => VersionOrder.Compare(v.Version, installed.Version) == CompareResult.Equal)
                             ?? new StandInVersion { Version = installed.Version };
            InstalledVersion = new PackageVersionInfo(id, name, definition);
        }
    }

    public string Id { get; }
    public string Name { get; }
    public PackageVersionInfo? InstalledVersion { get; }

    public IReadOnlyList<PackageVersionId> AvailableVersions
        => _available.Select(v => new PackageVersionId(_catalogName, Id, v.Version)).ToList();

    public PackageVersionInfo? DefaultInstallVersion
        => _available.Count == 0 ? null : new PackageVersionInfo(Id, Name, _available[0]);

    public bool IsUpdateAvailable
        => InstalledVersion != null && _available.Count > 0
           && VersionOrder.Compare(_available[0].Version, InstalledVersion.Version) == CompareResult.Greater;

    public PackageVersionInfo? GetPackageVersionInfo(PackageVersionId versionKey)
    {
        var definition = _available.FirstOrDefault(v => v.Version == versionKey.Version);
        return definition == null ? null : new PackageVersionInfo(Id, Name, definition);
    }

    public override string ToString() => Id;
}

public sealed class MatchResult
{
    internal MatchResult(CatalogPackage package) => CatalogPackage = package;

    public CatalogPackage CatalogPackage { get; }
}

public sealed class PackageMatchFilter
{
    public PackageMatchField Field { get; set; }
    public PackageFieldMatchOption Option { get; set; }
    public string Value { get; set; } = "";

    internal bool Matches(CatalogPackage package)
    {
        string candidate = Field == PackageMatchField.Name ? package.Name : package.Id;
        return Option switch
        {
            PackageFieldMatchOption.Equals => candidate == Value,
            PackageFieldMatchOption.EqualsCaseInsensitive => string.Equals(candidate, Value, StringComparison.OrdinalIgnoreCase),
            PackageFieldMatchOption.StartsWithCaseInsensitive => candidate.StartsWith(Value, StringComparison.OrdinalIgnoreCase),
            _ => candidate.Contains(Value, StringComparison.OrdinalIgnoreCase)
        };
    }
}

public sealed class FindPackagesOptions
{
    public IList<PackageMatchFilter> Filters { get; } = new List<PackageMatchFilter>();
    public IList<PackageMatchFilter> Selectors { get; } = new List<PackageMatchFilter>();
    public uint ResultLimit { get; set; }
}

public sealed class FindPackagesResult
{
    internal FindPackagesResult(IReadOnlyList<MatchResult> matches) => Matches = matches;

    public FindPackagesResultStatus Status => FindPackagesResultStatus.Ok;
    public IReadOnlyList<MatchResult> Matches { get; }
    public bool WasLimitExceeded => false;
}

public sealed class PackageCatalog
{
    private readonly Func<IEnumerable<CatalogPackage>> _packages;

    internal PackageCatalog(Func<IEnumerable<CatalogPackage>> packages) => _packages = packages;

    public FindPackagesResult FindPackages(FindPackagesOptions options)
    {
        var found = _packages()
            .Where(p => options.Filters.All(f => f.Matches(p)) && options.Selectors.All(f => f.Matches(p)))
            .Select(p => new MatchResult(p));
        if (options.ResultLimit > 0)
        {
            found = found.Take((int)options.ResultLimit);
        }
        return new FindPackagesResult(found.ToList());
    }

    public IAsyncOperation<FindPackagesResult> FindPackagesAsync(FindPackagesOptions options)
        => new StandInOperation<FindPackagesResult, object>((_, _) => FindPackages(options));
}

public sealed class ConnectResult
{
    internal ConnectResult(ConnectResultStatus status, PackageCatalog? catalog)
    {
        Status = status;
        PackageCatalog = catalog!;
    }

    public ConnectResultStatus Status { get; }
    public PackageCatalog PackageCatalog { get; }
}

public sealed class PackageCatalogReference
{
    private readonly Func<ConnectResult> _connect;

    internal PackageCatalogReference(string name, Func<ConnectResult> connect)
    {
        Name = name;
        _connect = connect;
    }

    internal string Name { get; }

    public ConnectResult Connect() => _connect();
}

public sealed class CreateCompositePackageCatalogOptions
{
    public IList<PackageCatalogReference> Catalogs { get; } = new List<PackageCatalogReference>();
    public CompositeSearchBehavior CompositeSearchBehavior { get; set; }
}

public sealed class AddPackageCatalogOptions
{
    public string Name { get; set; } = "";
    public string SourceUri { get; set; } = "";
    public string Type { get; set; } = "";
    public PackageCatalogTrustLevel TrustLevel { get; set; }
}

public sealed class AddPackageCatalogResult
{
    internal AddPackageCatalogResult(AddPackageCatalogStatus status) => Status = status;

    public AddPackageCatalogStatus Status { get; }
}

public sealed class InstallOptions
{
    public PackageVersionId? PackageVersionId { get; set; }
    public PackageInstallScope PackageInstallScope { get; set; }
    public PackageInstallMode PackageInstallMode { get; set; }
    public PackageInstallerType InstallerType { get; set; }
    public string LogOutputPath { get; set; } = "";
    public bool AcceptPackageAgreements { get; set; }
    public bool Force { get; set; }
    public string AdditionalInstallerArguments { get; set; } = "";
    public string ReplacementInstallerArguments { get; set; } = "";
    public string PreferredInstallLocation { get; set; } = "";
}

public sealed class UninstallOptions
{
    public PackageVersionId? PackageVersionId { get; set; }
    public PackageUninstallMode PackageUninstallMode { get; set; }
    public string LogOutputPath { get; set; } = "";
    public bool Force { get; set; }
}

public sealed class InstallResult
{
    internal InstallResult(InstallResultStatus status, uint installerErrorCode, bool rebootRequired, int hresult)
    {
        Status = status;
        InstallerErrorCode = installerErrorCode;
        RebootRequired = rebootRequired;
        ExtendedErrorCode = new Exception(status.ToString()) { HResult = hresult };
    }

    public InstallResultStatus Status { get; }
    public uint InstallerErrorCode { get; }
    public bool RebootRequired { get; }
    public Exception ExtendedErrorCode { get; }
    public string CorrelationData => "";
}

public sealed class UninstallResult
{
    internal UninstallResult(UninstallResultStatus status) => Status = status;

    public UninstallResultStatus Status { get; }
    public bool RebootRequired => false;
    public uint UninstallerErrorCode => 0;
    public Exception ExtendedErrorCode => new Exception(Status.ToString());
}

public struct InstallProgress
{
    public PackageInstallProgressState State;
    public ulong BytesDownloaded;
    public ulong BytesRequired;
    public double DownloadProgress;
    public double InstallationProgress;
}

public struct UninstallProgress
{
    public PackageUninstallProgressState State;
    public double UninstallationProgress;
}

public sealed class PackageManager
{
    private readonly WinGetStandInState _state;

    internal PackageManager(WinGetStandInState state) => _state = state;

    public PackageCatalogReference GetPackageCatalogByName(string catalogName)
        => new(catalogName, () =>
        {
            lock (_state.SyncRoot)
            {
                return _state.Catalogs.ContainsKey(catalogName)
                    ? new ConnectResult(ConnectResultStatus.Ok, new PackageCatalog(() => RemotePackages(catalogName)))
                    : new ConnectResult(ConnectResultStatus.CatalogError, null);
            }
        });

    /// <summary>
    /// LocalCatalogs: the installed packages, each joined with its entry in the named catalogs where
    /// it has one (which gives AvailableVersions and IsUpdateAvailable). Other behaviours: the
    /// catalogs' packages, joined with what is installed.
    /// </summary>
    public PackageCatalogReference CreateCompositePackageCatalog(CreateCompositePackageCatalogOptions options)
        => new("composite", () =>
        {
            var names = options.Catalogs.Select(c => c.Name).ToList();
            lock (_state.SyncRoot)
            {
                if (names.Any(n => !_state.Catalogs.ContainsKey(n)))
                {
                    return new ConnectResult(ConnectResultStatus.CatalogError, null);
                }
            }
            return new ConnectResult(ConnectResultStatus.Ok, new PackageCatalog(() =>
                options.CompositeSearchBehavior == CompositeSearchBehavior.LocalCatalogs
                    ? InstalledPackages(names)
                    : names.SelectMany(RemotePackages)));
        });

    public IAsyncOperationWithProgress<AddPackageCatalogResult, double> AddPackageCatalogAsync(AddPackageCatalogOptions options)
        => new StandInOperation<AddPackageCatalogResult, double>((_, _) =>
        {
            lock (_state.SyncRoot)
            {
                if (!_state.Catalogs.ContainsKey(options.Name))
                {
                    _state.Catalogs[options.Name] = new List<StandInPackage>();
                }
            }
            return new AddPackageCatalogResult(AddPackageCatalogStatus.Ok);
        });

    public IAsyncOperationWithProgress<InstallResult, InstallProgress> InstallPackageAsync(CatalogPackage package, InstallOptions options)
        => new StandInOperation<InstallResult, InstallProgress>((token, progress) => Install(package, options, false, token, progress));

    public IAsyncOperationWithProgress<InstallResult, InstallProgress> UpgradePackageAsync(CatalogPackage package, InstallOptions options)
        => new StandInOperation<InstallResult, InstallProgress>((token, progress) => Install(package, options, true, token, progress));

    public IAsyncOperationWithProgress<UninstallResult, UninstallProgress> UninstallPackageAsync(CatalogPackage package, UninstallOptions options)
        => new StandInOperation<UninstallResult, UninstallProgress>((token, progress) =>
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(new UninstallProgress { State = PackageUninstallProgressState.Uninstalling, UninstallationProgress = 0.5 });
            lock (_state.SyncRoot)
            {
                int removed = _state.Installed.RemoveAll(i => string.Equals(i.Id, package.Id, StringComparison.OrdinalIgnoreCase));
                _state.Save();
                progress?.Report(new UninstallProgress { State = PackageUninstallProgressState.Finished, UninstallationProgress = 1.0 });
                return new UninstallResult(removed > 0 ? UninstallResultStatus.Ok : UninstallResultStatus.UninstallError);
            }
        });

    private InstallResult Install(CatalogPackage package, InstallOptions options, bool upgrade, CancellationToken token, IProgress<InstallProgress>? progress)
    {
        token.ThrowIfCancellationRequested();
        var target = options.PackageVersionId != null ? package.GetPackageVersionInfo(options.PackageVersionId) : package.DefaultInstallVersion;
        if (target == null)
        {
            return new InstallResult(InstallResultStatus.NoApplicableInstallers, 0, false, unchecked((int)0x8A150010));
        }
        if (upgrade && package.InstalledVersion != null && target.CompareToVersion(package.InstalledVersion.Version) != CompareResult.Greater)
        {
            return new InstallResult(InstallResultStatus.NoApplicableUpgrade, 0, false, unchecked((int)0x8A15002B));
        }
        if (!target.HasApplicableInstaller(options))
        {
            return new InstallResult(InstallResultStatus.NoApplicableInstallers, 0, false, unchecked((int)0x8A150010));
        }

        progress?.Report(new InstallProgress { State = PackageInstallProgressState.Downloading, DownloadProgress = 1.0 });
        progress?.Report(new InstallProgress { State = PackageInstallProgressState.Installing, InstallationProgress = 0.5 });

        var definition = target.Definition;
        if (definition.InstallDurationMs > 0)
        {
            Task.Delay(definition.InstallDurationMs, token).GetAwaiter().GetResult();
        }
        if (definition.InstallStatus != InstallResultStatus.Ok)
        {
            return new InstallResult(definition.InstallStatus, definition.InstallerErrorCode, false, unchecked((int)0x8A150011));
        }

        lock (_state.SyncRoot)
        {
            _state.Installed.RemoveAll(i => string.Equals(i.Id, package.Id, StringComparison.OrdinalIgnoreCase));
            _state.Installed.Add(new StandInInstalled { Id = package.Id, Name = package.Name, Version = target.Version, Catalog = target.Id == package.Id ? CatalogOf(package.Id) : null });
            _state.Save();
        }
        progress?.Report(new InstallProgress { State = PackageInstallProgressState.Finished, InstallationProgress = 1.0 });
        return new InstallResult(InstallResultStatus.Ok, 0, definition.RebootRequired, 0);
    }

    private string? CatalogOf(string packageId)
        => _state.Catalogs.FirstOrDefault(c => c.Value.Any(p => string.Equals(p.Id, packageId, StringComparison.OrdinalIgnoreCase))).Key;

    private IEnumerable<CatalogPackage> RemotePackages(string catalogName)
    {
        lock (_state.SyncRoot)
        {
            return _state.Catalogs[catalogName]
                .Select(p => new CatalogPackage(catalogName, p.Id, p.Name, p.Versions,
                    _state.Installed.FirstOrDefault(i => string.Equals(i.Id, p.Id, StringComparison.OrdinalIgnoreCase))))
                .ToList();
        }
    }

    private IEnumerable<CatalogPackage> InstalledPackages(List<string> catalogNames)
    {
        lock (_state.SyncRoot)
        {
            var result = new List<CatalogPackage>();
            foreach (var installed in _state.Installed)
            {
                StandInPackage? remote = null;
                string catalog = "local";
                foreach (var name in catalogNames)
                {
                    remote = _state.Catalogs[name].FirstOrDefault(p => string.Equals(p.Id, installed.Id, StringComparison.OrdinalIgnoreCase));
                    if (remote != null) { catalog = name; break; }
                }
                result.Add(new CatalogPackage(catalog, remote?.Id ?? installed.Id, remote?.Name ?? installed.Name,
                    remote?.Versions ?? new List<StandInVersion>(), installed));
            }
            return result;
        }
    }
}

/// <summary>Version order as winget compares versions: by dot-separated parts, numerically where both parts are numbers.</summary>
public static class VersionOrder
{
    public static readonly IComparer<string> Comparer = Comparer<string>.Create((a, b) => (int)Compare(a, b) - (int)CompareResult.Equal);

    public static CompareResult Compare(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return CompareResult.Unknown;
        }
        var a = left.Trim().Split('.');
        var b = right.Trim().Split('.');
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            string x = i < a.Length ? a[i] : "0";
            string y = i < b.Length ? b[i] : "0";
            int c = ulong.TryParse(x, out var nx) && ulong.TryParse(y, out var ny)
                ? nx.CompareTo(ny)
                : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            if (c != 0)
            {
                return c < 0 ? CompareResult.Lesser : CompareResult.Greater;
            }
        }
        return CompareResult.Equal;
    }
}
