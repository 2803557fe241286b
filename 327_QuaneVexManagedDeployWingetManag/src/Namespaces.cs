// Namespaces that files import without using a type of them (Models in IWishlistHandler.cs,
// PatchManagement.Rest and .DataManagement in IOSUpdateHandler.cs/IWishlistWorkerManager.cs/
// WishlistWorkerManager.cs, PatchManagement.Interfaces in WishlistWorkerManager.cs, QuaneVex.Helpers
// in WishlistHandler.cs); declaring them here lets those usings resolve. WPMLib (OSUpdateHandler.cs)
// is declared in stubs/WinGet/WPMLib.cs.
namespace QuaneVex.ManagedDeploy.WingetManagementService.Models { }
namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Rest { }
namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.DataManagement { }
namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Interfaces { }
namespace QuaneVex.Helpers { }
