/*
 * Carries one wishlist package as plain data: its id, a desired version, a version, a
 * latest-version flag, wishlist parameters and an action, all filled by the constructor and still
 * writable afterwards.
 */
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist
{
	public class WishlistWorkloadPackage
	{
		public string PackageId { get; set; }
		public string DesiredVersion { get; set; }

		public string Version { get; set; }
		public bool IsLatestVersion { get; set; }

		public PackageWishlistParametersDTO Parameters { get; set; }
		public PackageAction Action { get; set; }

		/// <summary>
		/// Copies each argument into its property without checks, so null strings or a null
		/// parameters object are stored as given.
		/// </summary>
		public WishlistWorkloadPackage(string packageId, string desiredVersion, string version, bool isLatestVersion, PackageWishlistParametersDTO parameters, PackageAction action)
		{
			PackageId = packageId;
			DesiredVersion = desiredVersion;
			Version = version;
			IsLatestVersion = isLatestVersion;
			Parameters = parameters;
			Action = action;
		}
	}
}
