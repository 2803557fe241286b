using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using QuaneVex.WPFStyles;
using System.Net.Mail;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows;
using log4net;

namespace ErrorReportV2.UserControls.ReportSteps
{
    public partial class ReportStep4CreateTicket : UserControl
    {
        /// <summary>
        /// Must be assigned before any text is typed; otherwise every handler throws and the
        /// exception is swallowed by its empty catch.
        /// </summary>
        public MainWindow sentMain;
        public Ticket ticket = new Ticket();

        public ReportStep4CreateTicket()
        {
            InitializeComponent();
        }

        //Keeps track of the title input fields
        private void txtBoxTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                this.ticket.title = this.txtBoxTitle.Text;
                this.sentMain.ticket = ticket;
                CheckAllInputs();
            }
            catch
            {
            }
        }

        //Keeps track of the email input fields
        private void txtBoxEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // An invalid address is stored in the ticket as typed and disables Continue.
                // A later edit to the title or description keeps it disabled, because
                // CheckAllInputs then tests the stored address.
                if (IsValidEmail(this.txtBoxEmail.Text))
                {
                    this.ticket.email = this.txtBoxEmail.Text;
                    this.sentMain.ticket = ticket;
                    CheckAllInputs();
                }
                else
                {
                    this.ticket.email = this.txtBoxEmail.Text;
                    this.sentMain.ticket = ticket;
                    this.sentMain.btnContinue.IsEnabled = false;
                }
            }
            catch
            {
            }
        }

        //Keeps track of the description input fields
        private void richTxtBoxDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // The text of a FlowDocument ends with a paragraph break, so trailing line breaks
                // are trimmed off to let an empty box give an empty string.
                TextRange textRange = new TextRange(this.richTxtBoxDescription.Document.ContentStart, this.richTxtBoxDescription.Document.ContentEnd);
                this.ticket.description = textRange.Text.TrimEnd('\r', '\n');
                this.sentMain.ticket = ticket;
                CheckAllInputs();
            }
            catch
            {
            }
        }

        //In general, the continue button should be disabled as long as there is empty or invalid input
        private void CheckAllInputs()
        {
            // Only an exact single space counts as blank; two spaces or a tab pass this check.
            if (this.ticket.title == string.Empty || this.ticket.title == null || this.ticket.title == " ")
            {
                this.sentMain.btnContinue.IsEnabled = false;
                return;
            }

            if (this.ticket.description == string.Empty || this.ticket.description == null || this.ticket.description == " ")
            {
                this.sentMain.btnContinue.IsEnabled = false;
                return;
            }

            if (this.ticket.email == string.Empty || this.ticket.email == null || this.ticket.email == " ")
            {
                this.sentMain.btnContinue.IsEnabled = false;
                return;
            }

            // When the email check fails, the button is left as it was rather than disabled.
            if (IsValidEmail(this.ticket.email))
            {
                this.sentMain.btnContinue.IsEnabled = true;
            }
        }

        //Check if the string which means the email contains valid email pattern 
        private bool IsValidEmail(string input)
        {
            try
            {
                MailAddress addr = new MailAddress(input);
                if (addr.Address == input)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Fixed sizes in a normal window; when maximized, the box fills the row and both
            // columns, less 8 pixels. For example, column widths of 120 and 600 give a width of
            // 712.
            if (this.sentMain.WindowState == WindowState.Normal)
            {
                this.richTxtBoxDescription.MaxHeight = 170;
                this.richTxtBoxDescription.MaxWidth = 511;
                this.richTxtBoxDescription.Width = 511;
                this.richTxtBoxDescription.Margin = new Thickness(-47, 0, 0, 0);
            }
            else if (this.sentMain.WindowState == WindowState.Maximized)
            {
                this.richTxtBoxDescription.MaxHeight = this.richtxtboxRow.ActualHeight;
                this.richTxtBoxDescription.MaxWidth = (column1.ActualWidth + column2.ActualWidth) - 8;
                this.richTxtBoxDescription.Width = (column1.ActualWidth + column2.ActualWidth) - 8;
                this.richTxtBoxDescription.Margin = new Thickness(-10, 0, 0, 0);
            }
        }
    }
}
