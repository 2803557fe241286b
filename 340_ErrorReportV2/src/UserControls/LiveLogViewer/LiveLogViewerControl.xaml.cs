/*
 * Lets the user open log files in tabs, each showing a LiveLogDisplay bound to its own
 * LiveLogViewModel for that path. Opening a file that is already shown focuses its existing tab
 * instead of adding a duplicate, matched by the full path stored in the tab's Tag. A tab closes
 * either through its context menu or through a close button whose Tag holds the tab; both paths
 * dispose the view model before removing the tab.
 */
using ErrorReportV2.UserControls.LiveLogViewer;
using ErrorReportV2.ViewModels.LiveLogViewer;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace ErrorReportV2.UserControls.LiveLogViewer
{
    /// <summary>
    /// Interation logic for LiveLogViewerControl.xaml
    /// </summary>
    public partial class LiveLogViewerControl : UserControl
    {
        public LiveLogViewerControl()
        {
            InitializeComponent();
        }

        private void NewTabButton_Click(object sender, RoutedEventArgs e)
        {
            // The filter also matches rotated files such as app.log.1 through *.log.*, and
            // CheckFileExists rejects names that do not exist.
            OpenFileDialog ofd = new OpenFileDialog
            {
                Title = Properties.Resources.liveLogViewerOpenFileDialogTitle,
                Filter = "Log files (*.log;*.log.*)|*.log;*.log.*|All files (*.*)|*.*",
                CheckFileExists = true,
                InitialDirectory = @"C:\ProgramData\QuaneVex3\logs"
            };

            if (ofd.ShowDialog() == true)
            {
                foreach (TabItem item in tabControl.Items)
                {
                    // The match is an exact, case-sensitive string comparison of the full path.
                    if (item.Tag is string tagValue && tagValue == ofd.FileName)
                    {
                        item.Focus();
                        return;
                    }
                }

                var vm = new LiveLogViewModel(ofd.FileName);
                var liveLogDisplay = new LiveLogDisplay
                {
                    DataContext = vm
                };

                var tabItem = new TabItem
                {
                    Header = System.IO.Path.GetFileName(ofd.FileName),
                    Content = liveLogDisplay,
                    Tag = ofd.FileName
                };

                var closeMenuItem = new MenuItem
                {
                    Header = Properties.Resources.liveLogViewerMenuItemClose
                };
                // The lambda captures this tab's vm and tabItem, so each menu item disposes and
                // removes only its own tab.
                closeMenuItem.Click += (s, args) =>
                {
                    vm.Dispose();
                    tabControl.Items.Remove(tabItem);
                };
                tabItem.ContextMenu = new ContextMenu();
                tabItem.ContextMenu.Items.Add(closeMenuItem);

                tabControl.Items.Add(tabItem);
                tabControl.SelectedItem = tabItem;
            }
        }

        private void CloseTabButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button carrying its TabItem in Tag is handled; any other sender is ignored
            // and the event keeps routing.
            if (sender is Button btn && btn.Tag is TabItem tabItem)
            {
                if (tabItem.Content is LiveLogDisplay liveLogDisplay && liveLogDisplay.DataContext is LiveLogViewModel vm) vm.Dispose();

                // The Contains check makes a repeated close of an already removed tab do nothing.
                if (tabControl.Items.Contains(tabItem)) tabControl.Items.Remove(tabItem);

                e.Handled = true;
            }
        }
    }
}
