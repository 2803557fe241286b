/*
 * Builds the log file path for a workload package and extracts error information as strings from a
 * log, limited to an install's start and end time.
 */
using Microsoft.Management.Deployment;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Logging;

public interface IInstallerLogHandler
{
    List<string> ExtractErrorInformationsFromLog(DateTime startInst, DateTime endInstall, string logFilePath, PackageInstallerType logType, string packageId);
    string CreateLogFilePath(WishlistWorkloadPackage target);
}
