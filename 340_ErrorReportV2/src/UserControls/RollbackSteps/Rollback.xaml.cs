/*
 * Lists recorded hotfix rollbacks and lets the user pick one to roll back. On load it hides the
 * main window's step bar and shows its loading animation. It then pauses and, on background tasks,
 * runs these steps in order: read the local rollback entries, remove old ones, and download hotfix
 * info. Each entry takes its name and description from the downloaded list before it is added to
 * the list view; otherwise one of two message blocks is shown. Clicking an item marks it, enables
 * the continue button and passes its internal id to the main window.
 */
using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using ErrorReportV2.Properties;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ErrorReportV2.UserControls.RollbackSteps
{
    /// <summary>
    /// Interaktionslogik für Rollback.xaml
    /// </summary>
    public partial class Rollback : UserControl
    {
        /// <summary>
        /// Hosting main window; both event handlers dereference it, so it must be assigned before
        /// the control loads.
        /// </summary>
        public MainWindow sentMain;

        public Rollback()
        {
            InitializeComponent();

            // All three text blocks start hidden: FillListview reveals at most one message, and
            // the load handler reveals the title once loading ends.
            txtblockNotHotfixes.Visibility = Visibility.Hidden;
            txtblockLoadError.Visibility = Visibility.Hidden;
            txtboxTitleDescription.Visibility = Visibility.Hidden;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            sentMain.loadStepBar(false, 1, 1, Visibility.Hidden);
            sentMain.loadingLineDots.Visibility = Visibility.Visible;
            sentMain.loadingLineDots.Stopped = false;

            // Fixed 3300 ms pause before any data is read, during which the loading animation
            // keeps running.
            await Task.Run(() => {
                System.Threading.Thread.Sleep(3300);
            });

            List<HotfixRollback> hotfixRollbacks = null;
            await Task.Run(() => {
                hotfixRollbacks = RollbackFunctions.ReadRollbackFile();
            });

            // Must run after the read has finished, because it works on that result.
            await Task.Run(() => {
                hotfixRollbacks = RollbackFunctions.RemoveOldEntries(hotfixRollbacks);
            });

            List<HotfixRollback> hotfixes = null;
            await Task.Run(() => {
                hotfixes = HotfixRollbackFunctions.downloadHotfixInfoFile();
            });

            // FillListview wraps its work in Dispatcher.Invoke, so it can touch controls even
            // though it is started from a background task.
            await Task.Run(() => {
                FillListview(hotfixRollbacks, hotfixes);
            });

            sentMain.loadingLineDots.Visibility = Visibility.Hidden;
            sentMain.loadingLineDots.Stopped = true;
            txtboxTitleDescription.Visibility = Visibility.Visible;
            sentMain.loadStepBar(false, 3, 1, Visibility.Visible);
        }

        private void FillListview(List<HotfixRollback> hotfixRollbacks, List<HotfixRollback> hotfixes)
        {
            this.Dispatcher.Invoke(() => {
                // A null download counts as a load error; a null or empty rollback list instead
                // shows the no-hotfixes message.
                if(hotfixes != null)
                {
                    if(hotfixRollbacks != null && hotfixRollbacks.Count > 0)
                    {
                        foreach(HotfixRollback hotfixRollback in hotfixRollbacks)
                        {
                            bool found = false;
                            // Linear match by id: a rollback with id 5 takes the name and
                            // description of the first downloaded hotfix with id 5; without a
                            // match it gets the generic unknown texts.
                            foreach(HotfixRollback hotfix in hotfixes)
                            {
                                if(hotfixRollback.id == hotfix.id)
                                {
                                    hotfixRollback.name = hotfix.name;
                                    hotfixRollback.desc = hotfix.desc;
                                    found = true;
                                    break;
                                }
                            }

                            if(!found)
                            {
                                hotfixRollback.name = Properties.Resources.rollbackUnknown;
                                hotfixRollback.desc = Properties.Resources.rollbackNoFurtherInformation;
                            }

                            listViewHotfixRollback.Items.Add(hotfixRollback);
                        }

                        listViewHotfixRollback.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        txtblockNotHotfixes.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    txtblockLoadError.Visibility = Visibility.Visible;
                }
            });
        }

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = sender as ListViewItem;
            if (item != null)
            {
                // Clears the marker on every entry so that only the clicked one carries it
                // afterwards.
                foreach(HotfixRollback hotfixRollback in listViewHotfixRollback.Items)
                {
                    hotfixRollback.testRectangle = "";
                }
                item.IsSelected = true;
                sentMain.btnContinue.IsEnabled = true;
                ((HotfixRollback)item.Content).testRectangle = "\uF2FB";
                sentMain.selectedInternalRollbackId = ((HotfixRollback)item.Content).internalId;
                // Redraws the items so the marker changes made directly on the bound objects
                // appear.
                listViewHotfixRollback.Items.Refresh();
            }
        }
    }
}
