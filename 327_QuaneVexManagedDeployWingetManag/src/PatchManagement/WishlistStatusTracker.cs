using Microsoft.Extensions.Options;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Options;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement;

/// <summary>
/// Counts the attempts per package and desired version, as WishlistHandler calls it: StartTracking
/// before the install/uninstall work (a package whose last attempts at the same desired version all
/// failed, ManagedDeployOptions.MaxAttempts times, is taken out of the workload and reported as
/// MaxAttemptsExceeded), TrackStatus after each winget operation (one more attempt; returns the
/// count for the report), GetAttempts to read it, FinaliseTracking at the end (forgets packages that
/// are no longer on the wishlist). A new desired version starts again at 0.
/// </summary>
public class WishlistStatusTracker
{
    private readonly WishlistStatusDBContext _store;
    private readonly ManagedDeployOptions _options;
    private readonly HashSet<string> _tracked = new(StringComparer.OrdinalIgnoreCase);

    public WishlistStatusTracker(WishlistStatusDBContext store, IOptions<ManagedDeployOptions> options)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Starts a tracking round. Packages that have used up their attempts are removed from the
    /// workload; one report is returned for each of them.
    /// </summary>
    public List<PackageWishlistResponseReportDTO> StartTracking(List<WishlistWorkloadPackage> workload)
    {
        _tracked.Clear();
        var reports = new List<PackageWishlistResponseReportDTO>();
        foreach (var package in workload.ToList())
        {
            _tracked.Add(package.PackageId);
            var record = _store.GetPackageAttempt(package.PackageId);
            if (record == null || record.DesiredVersion != package.DesiredVersion)
            {
                _store.SetPackageAttempt(new PackageAttemptRecord { PackageId = package.PackageId, DesiredVersion = package.DesiredVersion });
                continue;
            }

            if (record.LastStatus is int last && IsFailure(last) && record.Attempts >= _options.MaxAttempts)
            {
                workload.Remove(package);
                var report = new PackageWishlistResponseReportDTO(package.PackageId, package.Action, package.DesiredVersion, LocalAction.none,
                    null, null, StatusCode.MaxAttemptsExceeded, DateTime.Now, DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", $"Maximum of {_options.MaxAttempts} attempts reached for {package.PackageId} {package.DesiredVersion}", MessageSeverity.Warning)],
                    PackageWishlistResponseReportDTO.ResolveInstallationUser(package.Parameters?.InstallScope))
                {
                    Attempts = record.Attempts
                };
                reports.Add(report);
            }
        }
        return reports;
    }

    /// <summary>Records one more attempt with its status and returns the attempt count.</summary>
    public int TrackStatus(string packageId, int status, LocalAction action)
    {
        var record = _store.GetPackageAttempt(packageId) ?? new PackageAttemptRecord { PackageId = packageId };
        record.Attempts++;
        record.LastStatus = status;
        _store.SetPackageAttempt(record);
        return record.Attempts;
    }

    public int GetAttempts(string packageId) => _store.GetPackageAttempt(packageId)?.Attempts ?? 0;

    /// <summary>Ends the round: packages not tracked in it are forgotten.</summary>
    public void FinaliseTracking()
    {
        _store.KeepPackageAttempts(_tracked);
    }

    private static bool IsFailure(int status) => status >= (int)StatusCode.OperationFailed;
}
