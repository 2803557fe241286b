/*
 * Acts as the final screen of the report flow: on load it makes the main window's icon blink, sets
 * selectedCategory, clears the stored bitmaps and attachments and runs the main window's final
 * action, while its link opens the ticket address in the system's default handler.
 */
using System.Windows.Controls;
using System.Windows;
using System.ServiceProcess;
using System.Diagnostics;
using ErrorReportV2.Logic;
using log4net;
using System;

namespace ErrorReportV2.UserControls.ReportSteps
{
    public partial class ResultStep6TicketResult : UserControl
    {
        public MainWindow sentMain;
        public ResultStep6TicketResult()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).IconBlink();
            this.sentMain.selectedCategory = "ticketStep4";
            this.sentMain.bitmaps = null;
            this.sentMain.attachmentFiles = null;

            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).runFinalAction();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the system open the URL with its registered handler; any
                // failure is swallowed and the event stays unhandled.
                Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
                e.Handled = true;
            }
            catch
            {
            }
        }
    }
}
