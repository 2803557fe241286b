/*
 * Finds, downloads and installs pending Windows updates of one category through the Windows Update
 * Agent COM API, then shows a restart prompt and can trigger a system shutdown with a localized
 * message. performUpgrade runs initializeUpgrade on a thread-pool thread and continues to
 * ShowUpgradeRestartForm only when it reports success. ShowUpgradeRestartForm keeps at most one
 * live restart form in urf. The restart form receives this instance, and shutdown picks German or
 * English text from the current UI culture through getLanguage.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using QuaneVex.Utilities;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Notifier
{
    internal class Logic
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof (Logic));
        private readonly string company;
        private readonly string hotline;

        private readonly NotifierAppContext context;

        /// <summary>
        /// Restart form currently shown; it is recreated only when null or already disposed, so
        /// repeated calls do not stack windows.
        /// </summary>
        private UpgradeRestartForm urf;

        public Logic(string company, string hotline, NotifierAppContext notifierAppContext)
        {
            this.company = company;
            this.hotline = hotline;
            context = notifierAppContext;
        }

        /// <summary>
        /// True only when the UI culture's two-letter language is German; any other language gives
        /// false.
        /// </summary>
        public bool isGermanSystem()
        {
            return (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower() == "de");
        }

        /// <summary>
        /// Awaits the blocking update work off the calling thread. The code after the await resumes
        /// on the captured context, so when called from the UI thread the restart form is created
        /// there.
        /// </summary>
        public async Task performUpgrade( )
        {
            // Written inside the task and read only after the await has completed, so the read
            // sees the task's result.
            bool upgradeIsFineInstalled = false;
            await Task.Run(() =>
            {
                log4.Debug("Calling initialize upgrade" );
                upgradeIsFineInstalled = this.initializeUpgrade();

            });
            if (upgradeIsFineInstalled)
            {
                this.ShowUpgradeRestartForm();
            }                
        }
        public void ShowUpgradeRestartForm()
        {
            if (urf == null || urf.IsDisposed)
            {
                urf = new UpgradeRestartForm(company, hotline, this);
                urf.StartPosition = FormStartPosition.Manual;
                // Places the form in the bottom-right corner with a 20 pixel margin; e.g. a
                // 1920x1040 working area and a 400x200 form give (1500, 820).
                urf.Location = new System.Drawing.Point(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - urf.Width - 20, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - urf.Height - 20);

                NotifierAppContext.ShowInactiveTopmost(urf);

            }
        }

        /// <summary>
        /// Asks OSTools for a shutdown tagged as a planned upgrade. If that throws, the error is
        /// logged and the user is told in German or English to restart manually.
        /// </summary>
        public  void shutdown()
        {
            string lang = getLanguage();
           
            try
            {
                log4.Info("Performing standard reboot, Commit version!");

                if (lang == "de")
                {
                    OSTools.Shutdown(true, true, "Der Rechner wird heruntergefahren um Upgrades zu installieren.", ShutdownReason.M_FLAG_PLANNED | ShutdownReason.R_FLAG_UPGRADE, 60);
                }
                else
                {
                    OSTools.Shutdown(true, true, "The system will be shutdown to install upgrades.", ShutdownReason.M_FLAG_PLANNED | ShutdownReason.R_FLAG_UPGRADE, 60);
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not trigger reboot", e);

                if (lang == "de")
                {
                    MessageBox.Show("Der Neustart konnte nicht ausgelöst werden. Bitte starten Sie das System manuell neu.","Neustart abgebrochen",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
                }
                else
                {
                    MessageBox.Show("The reboot could not be triggered. Please reboot manually.","Reboot aborted",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
                }
            }
        }
        
        /// <summary>
        /// Returns "de" for a German UI culture and "en" for everything else, including when
        /// reading the culture throws.
        /// </summary>
        private static string getLanguage()
        {
            string lang = "en";
            try
            {
                if (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower() == "de")
                {
                    lang = "de";
                }
                else
                {
                    lang = "en";
                }
            }
            catch (Exception)
            {
                lang = "en";
            }
            return lang;
        }
        
        /// <summary>
        /// Runs the whole update cycle synchronously. It returns true only when installation
        /// succeeded and either no reboot is needed or the pending reboot was committed. Every
        /// exception, including those from COM calls, is logged and yields false.
        /// </summary>
        private bool initializeUpgrade()
        {
            bool success = false;
            try
            {
                WUApiLib.UpdateSession updateSession = new WUApiLib.UpdateSession(); ;
                WUApiLib.UpdateCollection updateCollectionToInstall = new WUApiLib.UpdateCollection();
                // The criteria select updates waiting to be installed, required or optional,
                // installed updates waiting for removal, and installs or removals that still need
                // a reboot.
                WUApiLib.ISearchResult updatesList = updateSession.CreateUpdateSearcher().Search("IsInstalled=0 and DeploymentAction='Installation' or IsInstalled=0 and DeploymentAction='OptionalInstallation' or IsPresent=1 and DeploymentAction='Uninstallation' or IsInstalled=1 and DeploymentAction='Installation' and RebootRequired=1 or IsInstalled=0 and DeploymentAction='Uninstallation' and RebootRequired=1");
                foreach (WUApiLib.IUpdate update in updatesList.Updates)
                {
                    bool isCategoryInUpdate = false;
                    // An update is kept when any one of its categories matches the fixed ID, so
                    // the inner loop stops at the first match.
                    foreach (WUApiLib.ICategory category in update.Categories)
                    {
                        if (category.CategoryID == "3689bdc8-b205-4af4-8d4a-a63924c5e9d5")
                        {
                            isCategoryInUpdate = true;
                            break;
                        }
                    }
                    if (isCategoryInUpdate)
                    {
                        updateCollectionToInstall.Add(update);
                    }
                }
                int upgradeCount = updateCollectionToInstall.Count;
                log4.Debug("Upgrades found: " + upgradeCount);
                // With nothing matched, the method returns false without downloading.
                if (upgradeCount > 0)
                {
                    foreach (WUApiLib.IUpdate update in updateCollectionToInstall)
                    {
                        log4.Debug("--Update found: " + update.Title);
                    }
                    log4.Debug("Starting download");
                    WUApiLib.UpdateDownloader downloader = updateSession.CreateUpdateDownloader();
                    downloader.Updates = updateCollectionToInstall;
                    {
                        WUApiLib.IDownloadResult downloadResult = downloader.Download();


                        // Full success and success with errors both count as downloaded; any other
                        // result code skips installation.
                        if (downloadResult.ResultCode != WUApiLib.OperationResultCode.orcSucceeded && downloadResult.ResultCode != WUApiLib.OperationResultCode.orcSucceededWithErrors)
                        {
                            log4.Debug("...download failed with code " + downloadResult.ResultCode.ToString() + "(" + downloadResult.HResult + ")");
                        }
                        else
                        {
                            log4.Debug("...successfully");
                            log4.Debug("Starting installation");
                            
                            // The cast uses as, so if the installer lacks this interface the next
                            // line throws and the outer catch returns false.
                            WUApiLib.IUpdateInstaller4 installer = updateSession.CreateUpdateInstaller() as WUApiLib.IUpdateInstaller4;
                            installer.Updates = updateCollectionToInstall;
                            // Disabling source prompts and forcing quiet mode keep the
                            // installation from asking the user anything.
                            installer.AllowSourcePrompts = false;
                            installer.ForceQuiet = true;
                            WUApiLib.IInstallationResult result = installer.Install();

                            log4.Debug("Installation finished with " + result.ResultCode.ToString() + "(" + result.HResult + ")");
                          
                            
                            if (result.ResultCode != WUApiLib.OperationResultCode.orcSucceeded && result.ResultCode != WUApiLib.OperationResultCode.orcSucceededWithErrors)
                            {
                                log4.Debug("...installation failed");
                            }
                            else if (result.RebootRequired)
                            {
                                log4.Debug("Reboot is required!! Initiating post update process...");
                                try
                                {
                                    // Commit is attempted only on OS versions starting with 10.0.
                                    // On any other version, or when Commit throws, success stays
                                    // false even though the updates were installed.
                                    if (OsInformation.Instance.OsVersion.StartsWith("10.0"))// W10, 2016
                                    {
                                        log4.Debug("Supported OS detected, commit!");
                                        installer.Commit(0);
                                        log4.Debug("Commit successful!");
                                        success = true;
                                    }
                                }
                                catch (Exception)
                                {
                                    log4.Debug("Commit failed!");
                                }
                            }
                            else
                            {
                                // Installed with no pending reboot, so no commit is needed and
                                // performUpgrade still shows the restart form.
                                log4.Debug("No reboot is required!!");
                                success = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Notifier, do upgrade failed",e);
            }
            return success;
        }
    }
}
