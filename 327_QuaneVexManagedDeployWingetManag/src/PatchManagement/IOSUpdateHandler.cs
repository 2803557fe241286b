/*
 * Declares a single asynchronous entry point for processing the OS update wishlist, taking no
 * arguments and reporting nothing beyond task completion.
 */
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Enums;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.DataManagement;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Rest;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement;

public interface IOSUpdateHandler
{
    public Task HandleOSUpdateWishlistAsync();
}
