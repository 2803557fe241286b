/*
 * Declares the managed side of Windows Package Manager Runtime types: int-backed enums for
 * operation statuses, authentication choices, version comparison and search scope, plus internal
 * interfaces whose properties mirror native objects. The attributes tie each type to its Windows
 * Runtime namespace and to a contract version. Each interface also gets an interface id and an ABI
 * helper type that does its marshaling. Every enum named with a Status suffix gives 0 to Ok, so a
 * zero value coming across the boundary means success.
 */
using Microsoft.Management.Deployment;
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Management.Deployment
{
    [global::WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.EnumTypeDetails<AddPackageCatalogStatus>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 786432u)]
    public enum AddPackageCatalogStatus : int
    {
        Ok = 0,
        GroupPolicyError = 1,
        CatalogError = 2,
        InternalError = 3,
        InvalidOptions = 4,
        AccessDenied = 5,
        /// <summary>
        /// The same name can carry different numbers in different enums: AuthenticationError is 6
        /// here but 5 in FindPackagesResultStatus, and AccessDenied is 5 here but 6 there, so a
        /// value can't simply be cast from one status enum to another.
        /// </summary>
        AuthenticationError = 6,
    }
    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.EnumTypeDetails<AuthenticationMode>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 655360u)]
    public enum AuthenticationMode : int
    {
        /// <summary>
        /// Interactive holds 0, so a default-initialized AuthenticationMode is Interactive rather
        /// than one of the silent modes.
        /// </summary>
        Interactive = 0,
        SilentPreferred = 1,
        Silent = 2,
    }
    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.EnumTypeDetails<AuthenticationType>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 655360u)]
    public enum AuthenticationType : int
    {
        /// <summary>
        /// Unknown takes 0, so an unset AuthenticationType reads as Unknown, not as None.
        /// </summary>
        Unknown = 0,
        None = 1,
        MicrosoftEntraId = 2,
        MicrosoftEntraIdForAzureBlobStorage = 3,
    }
    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.EnumTypeDetails<CheckInstalledStatusResultStatus>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 327680u)]
    public enum CheckInstalledStatusResultStatus : int
    {
        Ok = 0,
        InternalError = 1,
    }
    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.EnumTypeDetails<CompareResult>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 131072u)]
    public enum CompareResult : int
    {
        /// <summary>
        /// Unknown is 0, so a default CompareResult says nothing about ordering; the real outcomes
        /// start at 1.
        /// </summary>
        Unknown = 0,
        Lesser = 1,
        Equal = 2,
        Greater = 3,
    }
    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.EnumTypeDetails<CompositeSearchBehavior>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 65536u)]
    public enum CompositeSearchBehavior : int
    {
        /// <summary>
        /// LocalCatalogs is the zero member and so the value of an unset CompositeSearchBehavior.
        /// </summary>
        LocalCatalogs = 0,
        RemotePackagesFromRemoteCatalogs = 1,
        RemotePackagesFromAllCatalogs = 2,
        AllCatalogs = 3,
    }
    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.EnumTypeDetails<ConnectResultStatus>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 65536u)]
    public enum ConnectResultStatus : int
    {
        Ok = 0,
        CatalogError = 1,
        SourceAgreementsNotAccepted = 2,
    }
    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.EnumTypeDetails<DownloadResultStatus>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 458752u)]
    public enum DownloadResultStatus : int
    {
        Ok = 0,
        BlockedByPolicy = 1,
        CatalogError = 2,
        InternalError = 3,
        InvalidOptions = 4,
        DownloadError = 5,
        ManifestError = 6,
        NoApplicableInstallers = 7,
        PackageAgreementsNotAccepted = 8,
    }
    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.EnumTypeDetails<ElevationRequirement>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 393216u)]
    public enum ElevationRequirement : int
    {
        /// <summary>
        /// As with CompareResult, the zero value is Unknown, so only values 1 to 3 state a real
        /// requirement.
        /// </summary>
        Unknown = 0,
        ElevationRequired = 1,
        ElevationProhibited = 2,
        ElevatesSelf = 3,
    }
    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.EnumTypeDetails<FindPackagesResultStatus>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 65536u)]
    public enum FindPackagesResultStatus : int
    {
        Ok = 0,
        BlockedByPolicy = 1,
        CatalogError = 2,
        InternalError = 3,
        InvalidOptions = 4,
        AuthenticationError = 5,
        AccessDenied = 6,
    }
}

namespace Microsoft.Management.Deployment
{
    /// <summary>
    /// The Guid is the interface id used to ask a native object for this interface, and
    /// WindowsRuntimeHelperType names the ABI type that carries the marshaling for calls made
    /// through it.
    /// </summary>
    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::System.Runtime.InteropServices.Guid("C842F9DA-E721-5CDC-938D-4EE84B1EAF68")]
    [WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.IAddPackageCatalogOptions))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 786432u)]
    internal interface IAddPackageCatalogOptions
    {
        /// <summary>
        /// Every property here has both a getter and a setter, so a caller fills the options one
        /// property at a time.
        /// </summary>
        string CustomHeader { get; set; }
        bool Explicit { get; set; }
        string Name { get; set; }
        string SourceUri { get; set; }
        PackageCatalogTrustLevel TrustLevel { get; set; }
        string Type { get; set; }
    }

    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::System.Runtime.InteropServices.Guid("0119C87A-CF30-5208-A204-2C5339D3063F")]
    [WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.IAddPackageCatalogResult))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 786432u)]
    internal interface IAddPackageCatalogResult
    {
        /// <summary>
        /// The extended error comes back as an Exception object rather than a numeric code, while
        /// Status gives the broad category of the outcome.
        /// </summary>
        Exception ExtendedErrorCode { get; }
        AddPackageCatalogStatus Status { get; }
    }

    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::System.Runtime.InteropServices.Guid("E30AB203-7DF5-5B44-9218-2EE866F241A0")]
    [WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.IAuthenticationArguments))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 655360u)]
    internal interface IAuthenticationArguments
    {
        /// <summary>
        /// Both members are settable, unlike the read-only IAuthenticationInfo below.
        /// </summary>
        string AuthenticationAccount { get; set; }
        AuthenticationMode AuthenticationMode { get; set; }
    }

    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::System.Runtime.InteropServices.Guid("986A1A9D-84E6-56DC-B195-3B640DD4470A")]
    [WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.IAuthenticationInfo))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 655360u)]
    internal interface IAuthenticationInfo
    {
        /// <summary>
        /// Only a getter is declared, so this interface reports the authentication type and offers
        /// no way to change it.
        /// </summary>
        AuthenticationType AuthenticationType { get; }
    }

    [WinRT.WindowsRuntimeType("Microsoft.Management.Deployment")]
    [global::System.Runtime.InteropServices.Guid("7ACEAB52-4735-53D5-8FD1-8CF7F64838DC")]
    [WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Microsoft.Management.Deployment.ICatalogPackage))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(WindowsPackageManagerContract), 65536u)]
    internal interface ICatalogPackage
    {
        /// <summary>
        /// All three members are read-only; nothing in this interface changes a package.
        /// </summary>
        string Id { get; }
        bool IsUpdateAvailable { get; }
        string Name { get; }
    }
}
