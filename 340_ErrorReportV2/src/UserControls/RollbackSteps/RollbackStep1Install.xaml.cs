/*
 * Installs a chosen hotfix rollback and then shows the result step. startRollback reads the
 * rollback list, finds the entry whose internalId matches selectedInternalRollbackId and runs
 * InstallRollback on a worker thread; if the list is null or has no match it goes straight to the
 * error screen. InstallRollback installs, restarts services, stores the restart outcome on the
 * main window, and picks the success or error screen from the installer's returned error string.
 * Both redirect methods go through Dispatcher.Invoke because they can be reached from the worker
 * thread.
 */
using ErrorReportV2.Classes;
using ErrorReportV2.Logic; 
using Microsoft.Win32;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using log4net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls.RollbackSteps
{
    public partial class RollbackStep1Install : UserControl
    {
        /// <summary>
        /// Must be set before startRollback runs; it is matched against each entry's internalId and
        /// also passed to the installer.
        /// </summary>
        public string selectedInternalRollbackId;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public RollbackStep1Install()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Being async void, this cannot be awaited by callers, and its result shows only through
        /// the screen it redirects to.
        /// </summary>
        public async void startRollback()
        {
            //Read the Rollbackfile
            List<HotfixRollback> _rollbackFile = RollbackFunctions.ReadRollbackFile();
            //Search the selected rollback
            if (_rollbackFile != null)
            {
                // Only the first entry with a matching internalId is installed; the return after
                // it keeps RedirectError from running.
                foreach (var _selectedRollback in _rollbackFile)
                {
                    if (_selectedRollback.internalId == selectedInternalRollbackId)
                    {
                        //Install the rollback
                        await Task.Run(() =>
                        {
                            InstallRollback(_selectedRollback);
                        });
                        return;
                    }
                }
            }

            //The selected rollback does not exist in the file or the file could not be read
            RedirectError();
           
        }

       /// <summary>
       /// Runs off the UI thread, so every access to the main window here goes through
       /// Dispatcher.Invoke.
       /// </summary>
       private void InstallRollback(HotfixRollback hotfixRollback)
        {
            // A null return counts as success; any other string leads to the error screen.
            string _error = RollbackFunctions.InstallRollback(hotfixRollback, selectedInternalRollbackId);

            ServiceHelper serviceHelper = new ServiceHelper();

            // Services are restarted after both a successful and a failed install, and the outcome
            // is stored on the main window before either redirect reads it back.
            if (serviceHelper.restartServices() == false)
            {
                log.Error("Could not restart services");
                this.Dispatcher.Invoke(() =>
                {
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).restartedServicesSuccessfully = false;
                });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).restartedServicesSuccessfully = true;
                });
            }

            if (_error == null)
            {
                RedirectSuccess();
                return;
            }

            RedirectError();


        }

        /// <summary>
        /// Builds the result step in its success state on the UI thread, sets the main window's
        /// buttons and step bar to a finish layout, and puts the step into the content grid.
        /// </summary>
        private void RedirectSuccess()
        {
            this.Dispatcher.Invoke(() =>
            {
                RollbackStep2Result _step2 = new RollbackStep2Result();

                // The step's fields are set before it is added to the grid, so its Loaded handler,
                // which runs once it is in the visual tree, sees the final values.
                _step2.rollbackInstalledSuccessfully = true;

                _step2.restartedServicesSuccessfully = (Window.GetWindow(Application.Current.MainWindow) as MainWindow).restartedServicesSuccessfully;

                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).selectedCategory = "rollbackStep2";
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnBack.Visibility = Visibility.Visible;
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnCancel.Visibility = Visibility.Hidden;
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.Visibility = Visibility.Visible;
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.IsEnabled = true;
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.Content = ErrorReportV2.Properties.Resources.mainBtnFinish;

                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).loadStepBar(false, 3, 3, Visibility.Visible);
                _step2.resultScreen.Title = ErrorReportV2.Properties.Resources.rollbackStep2TitleSuccess;
                _step2.resultScreen.Description = ErrorReportV2.Properties.Resources.rollbackStep2DescriptionSuccess;
                _step2.resultScreen.State = QuaneVex.WPFStyles.ResultScreen.States.Success;

                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).GridContentPart.Children.Clear();
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).GridContentPart.Children.Add(_step2);
            });

        }

        /// <summary>
        /// Same layout as RedirectSuccess with the error texts and state; it is called from the UI
        /// thread by startRollback or from the worker thread by InstallRollback, and Invoke runs
        /// the delegate directly in the first case.
        /// </summary>
        private void RedirectError()
        {
            this.Dispatcher.Invoke(() =>
            {
                RollbackStep2Result _step2 = new RollbackStep2Result();




                // This is set to false on the error path, matching resultScreen.State and the texts.
                _step2.rollbackInstalledSuccessfully = false;

                // When reached straight from startRollback, no restart has happened, so this reads
                // whatever value the main window already held.
                _step2.restartedServicesSuccessfully = (Window.GetWindow(Application.Current.MainWindow) as MainWindow).restartedServicesSuccessfully;

                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).selectedCategory = "rollbackStep2";
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnBack.Visibility = Visibility.Visible;
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnCancel.Visibility = Visibility.Hidden;
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.Visibility = Visibility.Visible;
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.IsEnabled = true;
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.Content = ErrorReportV2.Properties.Resources.mainBtnFinish;

                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).loadStepBar(false, 3, 3, Visibility.Visible);
                _step2.resultScreen.Title = ErrorReportV2.Properties.Resources.rollbackStep2TitleError;
                _step2.resultScreen.Description = ErrorReportV2.Properties.Resources.rollbackStep2DescriptionError;
                _step2.resultScreen.State = QuaneVex.WPFStyles.ResultScreen.States.Error;

                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).GridContentPart.Children.Clear();
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).GridContentPart.Children.Add(_step2);
            });
        }
    }
}
