using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Logging;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;
using System.Runtime.InteropServices;
using System.Text.Json;
using WindowsPackageManager.Interop;

namespace ManagedDeploy.Tests;

public class WishlistTests
{
    public WishlistTests() => Support.EnsureLogger();

    private static (WingetManager winget, WishlistHandler handler, WishlistStatusDBContext store) Build(int maxAttempts = 3)
    {
        var options = Support.Options(maxAttempts);
        var winget = new WingetManager(options, new WrapperFactory());
        var store = new WishlistStatusDBContext(options);
        // No Windows user sessions here: the worker manager finds none and the handler goes on system-only.
        var workers = new WishlistWorkerManager(null!);
        var handler = new WishlistHandler(options, new FreeDisk(), winget, new WishlistStatusTracker(store, options),
            new InstallerLogHandler(options), store, workers);
        return (winget, handler, store);
    }

    private static PackageWishlistPackageDTO Wish(string id, PackageAction state, string? version)
        => new() { PackageId = id, DesiredState = state, DesiredVersion = version };

    [Fact]
    public async Task ResolveVersions_latest_becomes_the_default_install_version_and_unknown_packages_stay_unresolved()
    {
        WinGetStandInState.Current = Support.State([Support.Package("Vendor.Editor", "1.9.0", "1.10.2", "1.2.0")]);
        var (winget, _, _) = Build();

        var workload = await winget.ResolveVersions(new PackageWishlistDTO
        {
            Packages = [Wish("Vendor.Editor", PackageAction.installed, "latest"), Wish("Vendor.Editor", PackageAction.installed, "1.9.0"), Wish("Nobody.Has", PackageAction.installed, null)]
        });

        Assert.Equal(3, workload.Count);
        Assert.Equal("1.10.2", workload[0].Version);          // 1.10.2 > 1.9.0 > 1.2.0 by parts, not as text
        Assert.True(workload[0].IsLatestVersion);
        Assert.Equal("latest", workload[0].DesiredVersion);
        Assert.Equal("1.9.0", workload[1].Version);
        Assert.False(workload[1].IsLatestVersion);
        Assert.Null(workload[2].Version);                       // not in the catalog: kept, with no version
        Assert.False(workload[2].IsLatestVersion);
    }

    [Fact]
    public async Task ResolveVersions_latest_takes_the_package_with_that_id_not_one_whose_id_contains_it()
    {
        WinGetStandInState.Current = Support.State([Support.Package("Vendor.EditorPro", "9.0"), Support.Package("Vendor.Editor", "1.4")]);
        var (winget, _, _) = Build();

        var workload = await winget.ResolveVersions(new PackageWishlistDTO { Packages = [Wish("vendor.editor", PackageAction.installed, "latest")] });

        Assert.Equal("1.4", Assert.Single(workload).Version);
    }

    [Fact]
    public async Task HandleWishlist_updates_installs_removes_and_skips_patches_of_missing_packages()
    {
        var state = Support.State(
            [Support.Package("Vendor.Browser", "1.0", "2.0"), Support.Package("Vendor.Zip", "3.0"), Support.Package("Vendor.Old", "1.0"), Support.Package("Vendor.Absent", "5.0")],
            ("Vendor.Browser", "1.0"), ("Vendor.Old", "1.0"));
        WinGetStandInState.Current = state;
        var (_, handler, store) = Build();

        // As the service does: the combined scan first, then the wishlist.
        var scan = await handler.CreateCombinedScanAsync();
        Assert.Equal(["Vendor.Browser", "Vendor.Old"], scan.Packages.Select(p => p.PackageIdentifier).Order().ToArray());
        Assert.Equal("2.0", scan.Packages.Single(p => p.PackageIdentifier == "Vendor.Browser").AvailableVersion);

        var response = await handler.HandleWishlist(new PackageWishlistDTO
        {
            Packages =
            [
                Wish("Vendor.Browser", PackageAction.Patch, "latest"),
                Wish("Vendor.Zip", PackageAction.Install, "3.0"),
                Wish("Vendor.Old", PackageAction.Uninstall, null),
                Wish("Vendor.Absent", PackageAction.Patch, "latest")
            ]
        });

        var byId = response.Reports.ToDictionary(r => r.PackageId);
        Assert.Equal(4, byId.Count);
        Assert.Equal((StatusCode.Success, LocalAction.update, "2.0", "2.0"), (byId["Vendor.Browser"].Status, byId["Vendor.Browser"].Action, byId["Vendor.Browser"].ProcessedVersion, byId["Vendor.Browser"].InstalledVersion));
        Assert.Equal((StatusCode.Success, LocalAction.install, "3.0", "3.0"), (byId["Vendor.Zip"].Status, byId["Vendor.Zip"].Action, byId["Vendor.Zip"].ProcessedVersion, byId["Vendor.Zip"].InstalledVersion));
        Assert.Equal((StatusCode.Success, LocalAction.remove), (byId["Vendor.Old"].Status, byId["Vendor.Old"].Action));
        Assert.Equal(StatusCode.ChangeNotNeeded, byId["Vendor.Absent"].Status);   // "status code 10": patch of a package that is not installed
        Assert.Equal(1, byId["Vendor.Zip"].Attempts);

        Assert.Equal(["Vendor.Browser 2.0", "Vendor.Zip 3.0"], state.Installed.Select(i => i.Id + " " + i.Version).Order().ToArray());
        Assert.Equal(4, store.GetWishlistResults().Count);   // kept until the backend has them
    }

    [Fact]
    public async Task A_failing_install_is_counted_and_stopped_after_MaxAttempts()
    {
        var broken = Support.Package("Vendor.Broken", "1.0");
        broken.Versions[0].InstallStatus = Microsoft.Management.Deployment.InstallResultStatus.InstallError;
        broken.Versions[0].InstallerErrorCode = 1603;
        WinGetStandInState.Current = Support.State([broken]);
        var (_, handler, _) = Build(maxAttempts: 2);

        var statuses = new List<(StatusCode, int)>();
        for (int run = 0; run < 3; run++)
        {
            await handler.CreateCombinedScanAsync();
            var response = await handler.HandleWishlist(new PackageWishlistDTO { Packages = [Wish("Vendor.Broken", PackageAction.Install, "1.0")] });
            var report = Assert.Single(response.Reports);
            statuses.Add((report.Status, report.Attempts));
        }

        Assert.Equal([(StatusCode.WingetError, 1), (StatusCode.WingetError, 2), (StatusCode.MaxAttemptsExceeded, 2)], statuses);
    }

    [Fact]
    public async Task A_wishlist_handled_before_any_scan_still_sees_the_installed_packages()
    {
        // As after a start whose initial scan failed: the first wishlist comes before any scan.
        var state = Support.State([Support.Package("Vendor.Browser", "1.0", "2.0")], ("Vendor.Browser", "1.0"));
        WinGetStandInState.Current = state;
        var (_, handler, _) = Build();

        var response = await handler.HandleWishlist(new PackageWishlistDTO { Packages = [Wish("Vendor.Browser", PackageAction.Patch, "latest")] });

        var report = Assert.Single(response.Reports);
        Assert.Equal((StatusCode.Success, LocalAction.update, "2.0"), (report.Status, report.Action, report.InstalledVersion));
        Assert.Equal(["Vendor.Browser 2.0"], state.Installed.Select(i => i.Id + " " + i.Version).ToArray());
    }

    [Fact]
    public void A_stored_report_reads_back_as_the_service_resends_it_after_a_restart()
    {
        var report = new PackageWishlistResponseReportDTO("Vendor.App", PackageAction.Patch, "latest", LocalAction.NoAction, "2.0", null,
            StatusCode.NoRetry, DateTime.Now, DateTime.Now, [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", "m", MessageSeverity.Information)], 5)
        { Attempts = 2 };
        var json = new WishlistResult(report.ToString()).ResultJson;

        // The wire names are 208's: the 327 aliases do not change them.
        Assert.Contains("\"desiredState\": \"patched\"", json);
        Assert.Contains("\"action\": \"none\"", json);
        Assert.Contains("\"status\": \"ChangeNotNeeded\"", json);

        var back = JsonSerializer.Deserialize<PackageWishlistResponseReportDTO>(json)!;
        Assert.Equal((PackageAction.patched, LocalAction.none, StatusCode.ChangeNotNeeded, 2, 5), (back.DesiredState, back.Action, back.Status, back.Attempts, back.HResult));
    }

    [Fact]
    public void Without_winget_the_factory_throws_class_not_registered()
    {
        WinGetStandInState.Current = null;
        Environment.SetEnvironmentVariable(WinGetStandInState.EnvironmentVariable, null);
        var (winget, _, _) = Build();

        var ex = Assert.Throws<COMException>(() => winget.ScanInstalledPackages(true));
        Assert.Equal(WindowsPackageManagerFactory.ClassNotRegistered, ex.ErrorCode);
    }
}
