// stubs/WinGet: stands in for the enums of the winget WinRT API (Microsoft.Management.Deployment,
// projected from winget's Microsoft.Management.Deployment.winmd). Member names and order as in the
// winmd, for the members ManagedDeploy (208/327) uses.
namespace Microsoft.Management.Deployment;

public enum CompareResult { Unknown, Lesser, Equal, Greater }

public enum PackageInstallerType { Unknown, Inno, Wix, Msi, Nullsoft, Zip, Msix, Exe, Burn, MSStore, Portable }

public enum PackageInstallerScope { Unknown, User, System }

public enum PackageInstallMode { Default, Silent, Interactive }

public enum PackageInstallScope { Any, User, System, UserOrUnknown, SystemOrUnknown }

public enum PackageUninstallMode { Default, Silent, Interactive }

public enum CompositeSearchBehavior { LocalCatalogs, RemotePackagesFromRemoteCatalogs, RemotePackagesFromAllCatalogs, AllCatalogs }

public enum ConnectResultStatus { Ok, CatalogError, SourceAgreementsNotAccepted }

public enum FindPackagesResultStatus { Ok, BlockedByPolicy, CatalogError, InternalError, InvalidOptions }

public enum PackageMatchField { CatalogDefault, Id, Name, Moniker, Command, Tag, PackageFamilyName, ProductCode }

public enum PackageFieldMatchOption { Equals, EqualsCaseInsensitive, StartsWithCaseInsensitive, ContainsCaseInsensitive }

public enum InstallResultStatus
{
    Ok, BlockedByPolicy, CatalogError, InternalError, InvalidOptions, DownloadError, InstallError,
    ManifestError, NoApplicableInstallers, NoApplicableUpgrade, PackageAgreementsNotAccepted
}

public enum UninstallResultStatus
{
    Ok, BlockedByPolicy, CatalogError, InternalError, InvalidOptions, UninstallError, ManifestError
}

public enum PackageInstallProgressState { Queued, Downloading, Installing, PostInstall, Finished }

public enum PackageUninstallProgressState { Queued, Uninstalling, PostUninstall, Finished }

public enum AddPackageCatalogStatus { Ok, GroupPolicyError, CatalogError, InternalError, InvalidOptions, AccessDenied, AuthenticationError }

public enum PackageCatalogTrustLevel { None, Trusted }
