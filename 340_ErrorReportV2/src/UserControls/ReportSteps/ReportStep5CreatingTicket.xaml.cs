/*
 * Sends the ticket built in the earlier steps once the control loads, then swaps in the result
 * screen. A ResultStep6TicketResult is prepared in its error state first and switched to success
 * only when posting the ticket returns an ID. There are two routes. When the main window's
 * uploadFile flag is set and ticketStep is false, the zip is uploaded separately before the post.
 * Otherwise the zip's bytes travel inside the ticket itself. Either way it then resets the main
 * window's buttons, step bar, saved path and URL, and either starts a fresh ticket or marks the
 * current one as repeated.
 */
using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using log4net;
using QuaneVex.WPFStyles;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using System.Text;
using System.Threading;
using System.ServiceProcess;

namespace ErrorReportV2.UserControls.ReportSteps
{
    public partial class ReportStep5CreatingTicket : UserControl
    {
        public MainWindow sentMain;
        public Ticket ticket;
        /// <summary>
        /// Path of the zip to attach; when it is null or empty at load, the main window's savedPath
        /// is used instead.
        /// </summary>
        public string path;
        public string url;
        /// <summary>
        /// When true, the embedded-file route is taken whatever the upload setting, and loadStepBar
        /// gets 5 and 6 instead of 7 and 8.
        /// </summary>
        public bool ticketStep = false;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ReportStep5CreatingTicket()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The screen starts with the error state, error texts and a hidden link, so every
            // outcome that yields no ticket ID shows the error screen without further code.
            ResultStep6TicketResult step6 = new ResultStep6TicketResult();
            string ticketID = string.Empty;
            step6.resultScreen.State = QuaneVex.WPFStyles.ResultScreen.States.Error;
            step6.resultScreen.Title = ErrorReportV2.Properties.Resources.reportStep6TitleError;
            step6.resultScreen.Description = ErrorReportV2.Properties.Resources.reportStep6DescriptionError;
            step6.txt_ticketUrl.Visibility = Visibility.Hidden;
            step6.sentMain = this.sentMain;

           
            //If the path to the .zip file not sent, take from mainwindow
            if(this.path == null || this.path == string.Empty || this.path == "")
            {
                this.path = this.sentMain.savedPath;
            }
            // FileInfo throws for an empty path, so savedPath must hold a path whenever path was
            // not set; only the file name is copied into the ticket here.
            FileInfo fii = new FileInfo(this.path);
            ticket.fileName = fii.Name;

            //If the automatic upload was allowed
            if ((Window.GetWindow(Application.Current.MainWindow) as MainWindow).uploadFile == true && ticketStep == false)
            {

                //Upload the .zip file
                await Task.Run(() =>
                {
                    return ErtAPIActions.UploadFile(this.path) != null;
                });

                // The post goes ahead unless fileUrl is exactly the empty string; a null fileUrl
                // also passes this test.
                if (ticket.fileUrl != string.Empty)
                {
                    // The post runs on a worker thread so the UI stays responsive, and only a
                    // non-null ID switches the screen to success.
                    ticketID = await Task.Run(() =>
                    {
                        return ErtAPIActions.PostTicketInfos(ticket);
                    });
                    if (ticketID != null)
                    {

                        step6.resultScreen.State = QuaneVex.WPFStyles.ResultScreen.States.Success;
                        step6.resultScreen.Title = ErrorReportV2.Properties.Resources.reportStep6TitleSuccess;
                        step6.resultScreen.Description = ErrorReportV2.Properties.Resources.reportStep6DescriptionSuccess;
                        // The ticket ID is appended to a fixed base address to form both the link
                        // target and its visible text.
                        step6.hyperLink_ticketUrl.NavigateUri = new Uri("https://helpdesk.example/a/tickets/" + ticketID);
                        step6.txt_hyperLinktext.Text = "https://helpdesk.example/a/tickets/" + ticketID;
                        step6.txt_ticketUrl.Visibility = Visibility.Visible;

                    }
                }

            }
            else
            {
                // On this route nothing is uploaded, so fileUrl is cleared and the file's content
                // is carried inside the ticket.
                ticket.fileUrl = "";
                ticket.filePath = this.path;

                byte[] buffer = File.ReadAllBytes(this.path);

                // Json.NET writes a byte array as a quoted Base64 string, and that JSON text is
                // stored as UTF-8; for example, the bytes 1, 2, 3 become "AQID" with its quotes,
                // six bytes in ticket.file.
                var serializedParent = JsonConvert.SerializeObject(buffer);
                var bytes = Encoding.UTF8.GetBytes(serializedParent);
                ticket.file = bytes;

                ticketID = await Task.Run(() =>
                {
                    return ErtAPIActions.PostTicketInfos(ticket);
                });

                if (ticketID != null)
                {

                    step6.resultScreen.State = QuaneVex.WPFStyles.ResultScreen.States.Success;
                    step6.resultScreen.Title = ErrorReportV2.Properties.Resources.reportStep6TitleSuccess;
                    step6.resultScreen.Description = ErrorReportV2.Properties.Resources.reportStep6DescriptionSuccess;
                    step6.hyperLink_ticketUrl.NavigateUri = new Uri("https://helpdesk.example/a/tickets/" + ticketID);
                    step6.txt_hyperLinktext.Text = "https://helpdesk.example/a/tickets/" + ticketID;
                    step6.txt_ticketUrl.Visibility = Visibility.Visible;

                }

                // A 1.5 second pause on a worker thread keeps this screen up a little longer
                // before the result appears, on this route only.
                await Task.Run(() =>
                {
                    Thread.Sleep(1500);
                });
            }

            // Whatever the outcome, Continue becomes the finish button, Back is re-enabled and
            // Cancel is hidden.
            this.sentMain.btnContinue.Visibility = Visibility.Visible;
            this.sentMain.btnContinue.IsEnabled = true;
            this.sentMain.btnContinue.Content = ErrorReportV2.Properties.Resources.mainBtnFinish;
            this.sentMain.btnBack.Visibility = Visibility.Visible;
            this.sentMain.btnBack.IsEnabled = true;
            this.sentMain.btnCancel.Visibility = Visibility.Hidden;
            this.sentMain.selectedCategory = "reportStep6";

            this.sentMain.GridContentPart.Children.Clear();
            this.sentMain.GridContentPart.Children.Add(step6);
            if (this.ticketStep == true)
            {
                sentMain.loadStepBar(false, 5, 6, Visibility.Visible);
            }
            else
            {
                sentMain.loadStepBar(false, 7, 8, Visibility.Visible);
            }

            // Saved path and URL are cleared on both outcomes, but the ticket is replaced only
            // after success; a failed ticket is kept and flagged with repeatedTicket.
            this.sentMain.savedPath = "";
            this.sentMain.savedUrl = "";
            if(ticketID != null)
            {
                this.sentMain.ticket = new Ticket();
            }
            else
            {
                this.sentMain.ticket.repeatedTicket = true;
            }


        }
    }
}
