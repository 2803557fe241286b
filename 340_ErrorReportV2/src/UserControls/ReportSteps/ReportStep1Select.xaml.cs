/*
 * Shows the first report step, where two check boxes decide whether Avira logs and tray icon logs
 * are gathered. Each handler writes its flag directly onto the MainWindow reached through
 * Application.Current.MainWindow.
 */
using System.Windows;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls.ReportSteps
{
    /// <summary>
    /// Interaktionslogik für ReportStep1Select.xaml
    /// </summary>
    public partial class ReportStep1Select : UserControl
    {
        public ReportStep1Select()
        {
            // The flags are reset after InitializeComponent, so the reset overrides any Checked
            // event raised while the XAML loads, and every new instance starts with both flags
            // false.
            InitializeComponent();
            // init MainWindow attributes
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).gatherAviraLogs = false;
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).gatherTrayIconLogs = false;
        }

        /// <summary>
        /// Checked and Unchecked handlers come in pairs, so each flag follows its box's state.
        /// </summary>
        private void CheckBoxAviraLogs_Unchecked(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).gatherAviraLogs = false;
        }

        private void CheckBoxAviraLogs_Checked(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).gatherAviraLogs = true;
        }

        private void CheckBoxTrayIconLogs_Unchecked(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).gatherTrayIconLogs = false;
        }

        private void CheckBoxTrayIconLogs_Checked(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).gatherTrayIconLogs = true;
        }
    }
}
