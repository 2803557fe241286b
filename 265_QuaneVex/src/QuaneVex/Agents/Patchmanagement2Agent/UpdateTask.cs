/*
 * Searches Windows Update through the WUA COM API for pending updates and drops any in the
 * upgrade, driver or optional-update categories. It then downloads and silently installs the rest
 * in one batch. Results, including whether a reboot is needed, are only logged; no restart is
 * started here and every exception ends in the log. PatchManagement2Agent.execute calls it at most
 * every 12 hours when updates are enabled.
 */
namespace QuaneVex.Agents.Patchmanagement2Agent
{
    using log4net;

    using System;

    using WUApiLib;
    using System.Security.Cryptography;
    using System.Management;
    using log4net.Repository.Hierarchy;
    using System.Diagnostics;

    public class UpdateTask
    {
        /// <summary>
        /// Logs under the PatchManagement2Agent logger, so entries appear alongside the agent's
        /// own.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PatchManagement2Agent));
   
        public static void installAllUpdates()
        {
            try
            {
                var updateSession = new UpdateSession();
                var updateSearcher = updateSession.CreateUpdateSearcher();
                // The criteria OR together several sets: not-installed updates meant for
                // installation or optional installation, present ones meant for uninstallation,
                // and installed or uninstall-pending ones that still need a reboot.
                var searchResult = updateSearcher.Search("IsInstalled=0 and DeploymentAction='Installation' or IsInstalled=0 and DeploymentAction='OptionalInstallation' or IsPresent=1 and DeploymentAction='Uninstallation' or IsInstalled=1 and DeploymentAction='Installation' and RebootRequired=1 or IsInstalled=0 and DeploymentAction='Uninstallation' and RebootRequired=1");

                var updateList = new UpdateCollection();
                foreach (IUpdate update in searchResult.Updates)
                {
                    //Exclude upgrade
                    var addUpdate = true;
                    // One excluded category is enough to skip an update, whatever its other
                    // categories are.
                    foreach (ICategory category in update.Categories)
                    {

                        //category===> 3689bdc8-b205-4af4-8d4a-a63924c5e9d5  for upgrades (do not install updates here)
                        //             ebfc1fc5-71a4-4f7b-9aca-3b9a503104a0    Drivers
                        //             77835c8d-62a7-41f5-82ad-f28d1af1e3b1 = Optional updates
                        if (  category.CategoryID == "3689bdc8-b205-4af4-8d4a-a63924c5e9d5"   //upgrades
                            || category.CategoryID == "ebfc1fc5-71a4-4f7b-9aca-3b9a503104a0" //Drivers
                            || category.CategoryID == "77835c8d-62a7-41f5-82ad-f28d1af1e3b1" //Optional updates
                            )
                        {
                            log4.Debug("Skipped update " + update.Title + " due to catID: " + category.CategoryID);
                            addUpdate = false;
                            break;
                        }
                    }

                    if (addUpdate)
                    {
                        updateList.Add(update);
                    }
                }

                // With nothing left after filtering, no download or install is attempted.
                if (updateList.Count > 0)
                {
                    log4.Debug("Found " + updateList.Count + " updates, now start download");
                    foreach (IUpdate update in updateList)
                    {
                        log4.Debug("--Update found: " + update.Title);
                    }

                    log4.Debug("Starting download");

                    var downloader = updateSession.CreateUpdateDownloader();
                    downloader.Updates = updateList;
                    var downloadRes = downloader.Download();

                    // Installation goes ahead only after a download result of succeeded or
                    // succeeded with errors; any other code is logged and the method ends.
                    if (downloadRes.ResultCode != OperationResultCode.orcSucceeded &&
                        downloadRes.ResultCode != OperationResultCode.orcSucceededWithErrors)
                    {
                        log4.Debug("...download failed with code " + downloadRes.ResultCode + "(" + downloadRes.HResult + ")");
                    }
                    else
                    {
                        log4.Debug("...successfully");
                        log4.Debug("Starting installation");

                        // If the installer object doesn't implement IUpdateInstaller4, the as-cast
                        // yields null and the next line throws into the outer catch. ForceQuiet,
                        // with AllowSourcePrompts false, keeps the install from prompting.
                        var installer = updateSession.CreateUpdateInstaller() as IUpdateInstaller4;
                        installer.Updates = updateList;
                        installer.AllowSourcePrompts = false;
                        installer.ForceQuiet = true;


                        var installres = installer.Install();
                        
                        log4.Debug("Installation finished with " + installres.ResultCode + "(" + installres.HResult + ")");

                        if (installres.ResultCode == OperationResultCode.orcSucceeded ||
                            installres.ResultCode == OperationResultCode.orcSucceededWithErrors)
                        {
                            if (installres.RebootRequired == true)
                            {
                                log4.Debug("Reboot is required for finalizing updates!");
                            }
                            else
                            {
                                log4.Debug("No reboot is required!!");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Workaround--> Install updates has failed ", ex);
            }
        }
    }
}
