// The implementations of 208's wrapper interfaces (IWrapperFactory and the
// I*Wrapper types in PatchManagement/Winget/Wrappers), which WingetManager and WishlistHandler work
// through. Each wrapper only holds the winget object and passes the calls on to it.
using Microsoft.Management.Deployment;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;

public sealed class WrapperFactory : IWrapperFactory
{
    public IPackageWrapper CreatePackageWrapper(CatalogPackage catalogPackage) => new PackageWrapper(catalogPackage, this);

    public IMatchResultWrapper? CreateMatchResultWrapper(MatchResult matchResult)
        => matchResult == null ? null : new MatchResultWrapper(matchResult, this);

    public IPackageVersionInfoWrapper? CreatePackageVersionInfoWrapper(PackageVersionInfo packageVersionInfo)
        => packageVersionInfo == null ? null : new PackageVersionInfoWrapper(packageVersionInfo, this);

    public IPackageVersionIdWrapper CreatePackageVersionIdWrapper(PackageVersionId packageVersionId) => new PackageVersionIdWrapper(packageVersionId);

    public IPackageInstallerInfoWrapper? CreatePackageInstallerInfoWrapper(PackageInstallerInfo packageInstallerInfo)
        => packageInstallerInfo == null ? null : new PackageInstallerInfoWrapper(packageInstallerInfo);

    public IInstallOptionsWrapper CreateInstallOptionsWrapper(InstallOptions installOptions) => new InstallOptionsWrapper(installOptions);

    public List<IMatchResultWrapper> CreateMatchResultWrappers(IEnumerable<MatchResult> matchResults)
        => matchResults.Select(CreateMatchResultWrapper).Where(m => m != null).Select(m => m!).ToList();
}

public sealed class MatchResultWrapper : IMatchResultWrapper
{
    public MatchResultWrapper(MatchResult matchResult, IWrapperFactory factory)
    {
        UnderlyingMatchResult = matchResult;
        CatalogPackage = factory.CreatePackageWrapper(matchResult.CatalogPackage);
    }

    public IPackageWrapper CatalogPackage { get; }
    public MatchResult UnderlyingMatchResult { get; }
}

public sealed class PackageWrapper : IPackageWrapper
{
    private readonly IWrapperFactory _factory;

    public PackageWrapper(CatalogPackage catalogPackage, IWrapperFactory factory)
    {
        UnderlyingCatalogPackage = catalogPackage;
        _factory = factory;
    }

    public CatalogPackage UnderlyingCatalogPackage { get; }
    public string Id => UnderlyingCatalogPackage.Id;
    public string Name => UnderlyingCatalogPackage.Name;
    public IPackageVersionInfoWrapper InstalledVersion => _factory.CreatePackageVersionInfoWrapper(UnderlyingCatalogPackage.InstalledVersion!)!;
    public IReadOnlyList<IPackageVersionIdWrapper> AvailableVersions
        => UnderlyingCatalogPackage.AvailableVersions.Select(_factory.CreatePackageVersionIdWrapper).ToList();
    public bool IsUpdateAvailable => UnderlyingCatalogPackage.IsUpdateAvailable;
    public IPackageVersionInfoWrapper DefaultInstallVersion => _factory.CreatePackageVersionInfoWrapper(UnderlyingCatalogPackage.DefaultInstallVersion!)!;

    public IPackageVersionInfoWrapper GetPackageVersionInfo(IPackageVersionIdWrapper versionId)
        => _factory.CreatePackageVersionInfoWrapper(UnderlyingCatalogPackage.GetPackageVersionInfo(versionId.UnderlyingPackageVersionId)!)!;
}

public sealed class PackageVersionInfoWrapper : IPackageVersionInfoWrapper
{
    private readonly IWrapperFactory _factory;

    public PackageVersionInfoWrapper(PackageVersionInfo info, IWrapperFactory factory)
    {
        UnderlyingPackageVersionInfo = info;
        _factory = factory;
    }

    public PackageVersionInfo UnderlyingPackageVersionInfo { get; }
    public string Version => UnderlyingPackageVersionInfo.Version;
    public CompareResult CompareToVersion(string otherVersion) => UnderlyingPackageVersionInfo.CompareToVersion(otherVersion);
    public bool HasApplicableInstaller(IInstallOptionsWrapper options) => UnderlyingPackageVersionInfo.HasApplicableInstaller(options.UnderlyingInstallOptions);
    public IPackageInstallerInfoWrapper? GetApplicableInstaller(IInstallOptionsWrapper options)
        => _factory.CreatePackageInstallerInfoWrapper(UnderlyingPackageVersionInfo.GetApplicableInstaller(options.UnderlyingInstallOptions)!);
}

public sealed class PackageVersionIdWrapper : IPackageVersionIdWrapper
{
    public PackageVersionIdWrapper(PackageVersionId id) => UnderlyingPackageVersionId = id;

    public PackageVersionId UnderlyingPackageVersionId { get; }
    public string Version => UnderlyingPackageVersionId.Version;
    public override string ToString() => UnderlyingPackageVersionId.ToString() ?? Version;
}

public sealed class PackageInstallerInfoWrapper : IPackageInstallerInfoWrapper
{
    public PackageInstallerInfoWrapper(PackageInstallerInfo info) => UnderlyingPackageInstallerInfo = info;

    public PackageInstallerInfo UnderlyingPackageInstallerInfo { get; }
    public PackageInstallerType InstallerType => UnderlyingPackageInstallerInfo.InstallerType;
}

/// <summary>Install options whose PackageVersionId is a wrapper; everything is stored in the winget InstallOptions.</summary>
public sealed class InstallOptionsWrapper : IInstallOptionsWrapper
{
    private IPackageVersionIdWrapper? _packageVersionId;

    public InstallOptionsWrapper(InstallOptions options) => UnderlyingInstallOptions = options;

    public InstallOptions UnderlyingInstallOptions { get; }

    public bool AcceptPackageAgreements { get => UnderlyingInstallOptions.AcceptPackageAgreements; set => UnderlyingInstallOptions.AcceptPackageAgreements = value; }
    public string AdditionalInstallerArguments { get => UnderlyingInstallOptions.AdditionalInstallerArguments; set => UnderlyingInstallOptions.AdditionalInstallerArguments = value; }
    public string ReplacementInstallerArguments { get => UnderlyingInstallOptions.ReplacementInstallerArguments; set => UnderlyingInstallOptions.ReplacementInstallerArguments = value; }
    public bool Force { get => UnderlyingInstallOptions.Force; set => UnderlyingInstallOptions.Force = value; }
    public PackageInstallerType InstallerType { get => UnderlyingInstallOptions.InstallerType; set => UnderlyingInstallOptions.InstallerType = value; }
    public string LogOutputPath { get => UnderlyingInstallOptions.LogOutputPath; set => UnderlyingInstallOptions.LogOutputPath = value; }
    public PackageInstallMode PackageInstallMode { get => UnderlyingInstallOptions.PackageInstallMode; set => UnderlyingInstallOptions.PackageInstallMode = value; }
    public PackageInstallScope PackageInstallScope { get => UnderlyingInstallOptions.PackageInstallScope; set => UnderlyingInstallOptions.PackageInstallScope = value; }
    public string PreferredInstallLocation { get => UnderlyingInstallOptions.PreferredInstallLocation; set => UnderlyingInstallOptions.PreferredInstallLocation = value; }

    public IPackageVersionIdWrapper? PackageVersionId
    {
        get => _packageVersionId;
        set
        {
            _packageVersionId = value;
            UnderlyingInstallOptions.PackageVersionId = value?.UnderlyingPackageVersionId;
        }
    }
}
