/*
 * Code-behind for the first ticket step, where the user enters a title, an e-mail address and a
 * description and adds files and screenshots. Each edit writes into the Ticket object shared with
 * the main window (sentMain) and reruns the input check that enables that window's Continue
 * button. Attachments and screenshots live in two observable lists whose changes rebuild
 * CombinedList, the single source of the attachment ListView. The main window's attachmentFiles
 * and bitmaps lists are kept in step on each add and remove. sentMain must be assigned before the
 * control loads or receives input.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QuaneVex.WPFStyles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ErrorReportV2.Logic;
using System.Drawing.Imaging;
using log4net;
using Bitmap = System.Drawing.Bitmap;
using System.ComponentModel;
using System.CodeDom;
using ErrorReportV2.Classes;
using ErrorReportV2.Windows;

namespace ErrorReportV2.UserControls.TicketSteps
{
    /// <summary>
    /// Interaction logic for TicketStep1CreateTicket.xaml
    /// </summary>
    public partial class TicketStep1CreateTicket : UserControl, INotifyPropertyChanged
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Owning window: it holds the shared ticket, the Continue button, and the file and bitmap
        /// lists that are read on load. Nearly every handler dereferences it.
        /// </summary>
        public MainWindow sentMain;
        /// <summary>
        /// Replaced by sentMain.ticket for a repeated ticket and by a fresh instance on New Ticket;
        /// the handlers also assign sentMain.ticket, so both point to the same object.
        /// </summary>
        public Ticket ticket = new Ticket();

        private ObservableCollection<ITicketItem> _combinedList = new ObservableCollection<ITicketItem>();
        /// <summary>
        /// The ListView receives this instance directly in the constructor, not through a binding,
        /// so assigning a new collection here would not reach lv_attachments; UpdateCombinedList
        /// refills the same instance instead.
        /// </summary>
        public ObservableCollection<ITicketItem> CombinedList
        {
            get { return _combinedList; }
            set
            {
                _combinedList = value;
                OnPropertyChanged("CombinedList");
            }
        }

        private ObservableCollection<FilesForTicket> _attachmentList;
        public ObservableCollection<FilesForTicket> AttachmentList
        {
            get { return _attachmentList; }
            set
            {
                _attachmentList = value;
                OnPropertyChanged("AttachmentList");
            }
        }

        private ObservableCollection<ScreenshotForTicket> _screenshotList;
        public ObservableCollection<ScreenshotForTicket> ScreenshotList
        {
            get { return _screenshotList; }
            set
            {
                _screenshotList = value;
                OnPropertyChanged("ScreenshotList");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public TicketStep1CreateTicket()
        {
            this.InitializeComponent();
            this.DataContext = this;
            lv_attachments.ItemsSource = CombinedList;
            AttachmentList = new ObservableCollection<FilesForTicket>();
            ScreenshotList = new ObservableCollection<ScreenshotForTicket>();
            // Every Add, Remove or Clear on either list rebuilds CombinedList, so adding three
            // files rebuilds it three times.
            AttachmentList.CollectionChanged += (s, e) => UpdateCombinedList();
            ScreenshotList.CollectionChanged += (s, e) => UpdateCombinedList();

        }
        private void UpdateCombinedList()
        {
            // Pins the description row to its current pixel height, so filling, showing or hiding
            // the attachment list does not change that row's size.
            richtxtboxRow.Height = new GridLength(richtxtboxRow.ActualHeight, GridUnitType.Pixel);
            // Files come first, then screenshots, each in its list's order.
            CombinedList.Clear();
            foreach (var attachment in AttachmentList)
            {
                CombinedList.Add(attachment);
            }
            foreach (var screenshot in ScreenshotList)
            {
                CombinedList.Add(screenshot);
            }
            // Hidden rather than Collapsed keeps the layout space of the headline and the list
            // when there are no items.
            if(CombinedList.Count == 0)
            {
                lbl_attachmentHeadline.Visibility = Visibility.Hidden;
                lv_attachments.Visibility = Visibility.Hidden;
            }
            else
            {
                lbl_attachmentHeadline.Visibility = Visibility.Visible;
                lv_attachments.Visibility = Visibility.Visible;
            }
        }

        private void txtBoxTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any exception, for example while sentMain is still null, is swallowed, and the
            // ticket is then not updated.
            try
            {
                ticket.title = txtBoxTitle.Text;
                sentMain.ticket = ticket;
                CheckAllInputs();
            }
            catch
            {

            }
        }

        private void txtBoxEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // An invalid address is stored in the ticket as typed, so Continue stays disabled
                // when the title or description changes.
                if (IsValidEmail(txtBoxEmail.Text))
                {
                    ticket.email = txtBoxEmail.Text;
                    sentMain.ticket = ticket;
                    CheckAllInputs();
                }
                else
                {//If Input is not an email, disable the continue button
                    ticket.email = txtBoxEmail.Text;
                    sentMain.ticket = ticket;
                    sentMain.btnContinue.IsEnabled = false;
                }
            }
            catch
            {

            }
        }

        private void richTxtBoxDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // A RichTextBox document ends with a paragraph break, so the text of the full
                // range carries a trailing line break. Trimming makes "Crash" typed alone store
                // "Crash" rather than "Crash\r\n"; line breaks inside the text are kept.
                TextRange textRange = new TextRange(richTxtBoxDescription.Document.ContentStart, richTxtBoxDescription.Document.ContentEnd);
                ticket.description = textRange.Text.TrimEnd('\r', '\n');
                sentMain.ticket = ticket;
                CheckAllInputs();
            }
            catch
            {

            }
        }

        private void CheckAllInputs()
        {
            // A field that is null, empty or a single space disables Continue and stops the check;
            // other whitespace, such as two spaces, passes these tests.
            if (ticket.title == string.Empty || ticket.title == null || ticket.title == " ")
            {
                sentMain.btnContinue.IsEnabled = false;
                return;
            }
            if (ticket.description == string.Empty || ticket.description == null || ticket.description == " ")
            {
                sentMain.btnContinue.IsEnabled = false;
                return;
            }
            if (ticket.email == string.Empty || ticket.email == null || ticket.email == " ")
            {
                sentMain.btnContinue.IsEnabled = false;
                return;
            }
            // With all three fields filled, Continue is enabled only for a valid address; an
            // invalid one leaves the button in its current state.
            if (IsValidEmail(ticket.email))
            {
                sentMain.btnContinue.IsEnabled = true;
            }

        }

        private bool IsValidEmail(string input)
        {
            try
            {
                // MailAddress throws on malformed input, and the catch below turns that into
                // false.
                MailAddress mailAddress = new MailAddress(input);

                // Rejects input that parses but is not the bare address, such as a display name
                // followed by an address in angle brackets, whose Address holds only the bracketed
                // part.
                if(mailAddress.Address != input)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void formItemAddFiles_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The dialog allows several files and opens on the desktop; a cancelled dialog adds
            // nothing.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            openFileDialog.Multiselect = true;
            if (openFileDialog.ShowDialog() == true)
            {
                this.addAttachmentToList(openFileDialog.FileNames.ToList());
            }
        }

        private void formItemTakeScreenshot_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The screenshot window gets references to both this control and the main window, and
            // the main window is hidden before it is shown.
            ScreenshotWindow screenshotWindow = new ScreenshotWindow();
            screenshotWindow.sentMain = sentMain;
            screenshotWindow.ticketStep1 = this;
            sentMain.Hide();

            screenshotWindow.Show();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(sentMain.UserEmail))
            {
                // Setting Text raises txtBoxEmail_TextChanged, which stores the address in ticket.
                // The assignment from ticket.email below then writes that value back into the box.
                txtBoxEmail.Text = sentMain.UserEmail;
            }



            // For a repeated ticket the control adopts the main window's ticket and reloads its
            // files from tempPath before the fields below are filled, so the boxes and lists show
            // the earlier data.
            if (sentMain.ticket != null && sentMain.ticket.repeatedTicket)
            {
                //Main Window already contains some information of a repeated ticket
                //no clearing of inputs with the formItemNewTicket

                //Set ticket object with main windows to also have the data stored here
                this.ticket = sentMain.ticket;
                if (!string.IsNullOrEmpty(ticket.description))
                {
                    this.ticket.description = this.ticket.description.Replace(@"/r/n", "");
                }

                if (!string.IsNullOrEmpty(sentMain.tempPath))
                {
                    // Fills sentMain.attachmentFiles and sentMain.bitmaps from disk, and the
                    // blocks below then display them.
                    CheckForAttachmentsInFolder(sentMain.tempPath);
                }
            }

            txtBoxEmail.Text = ticket.email;
            txtBoxTitle.Text = ticket.title;
            // AppendText adds to whatever the document already holds; it does not replace it.
            richTxtBoxDescription.AppendText(ticket.description);

            if (sentMain.attachmentFiles != null && sentMain.attachmentFiles.Count > 0)
            {
                this.formItemAddFiles.lbl_icon.Content = "\uf058";
                this.formItemAddFiles.lbl_icon.Foreground = Brushes.Green;
                // With loadedEvent true the files already come from sentMain.attachmentFiles, so
                // they are shown but not appended to that same list again, which would double it.
                addAttachmentToList(sentMain.attachmentFiles, true);
            }

            if (sentMain.bitmaps != null && sentMain.bitmaps.Count > 0)
            {
                this.formItemTakeScreenshot.lbl_icon.Content = "\uf058";
                this.formItemTakeScreenshot.lbl_icon.Foreground = Brushes.Green;
                addScreenshotToList(sentMain.bitmaps, true);
            }
            // Rebuilds once more so the visibility of the headline and the list is set even when
            // both lists stayed empty and no CollectionChanged fired.
            UpdateCombinedList();
            
        }

        private string getUserName()
        {
            return Environment.UserName;
        }

        public void addAttachmentToList(List<string> files, bool loadedEvent = false)
        {
            foreach (string file in files)
            {
                // Path goes through its setter, so a missing file yields an item with an empty
                // Path and FileName, and that item is still added to AttachmentList.
                FilesForTicket tempFile = new FilesForTicket { Path = file };
                AttachmentList.Add(tempFile);
            }

            // Files added by the user also go into the main window's list, which is created on
            // first use, and the form item's icon switches to the green glyph.
            if (!loadedEvent)
            {
                if (sentMain.attachmentFiles == null)
                {
                    sentMain.attachmentFiles = new List<string>();
                }
                sentMain.attachmentFiles.AddRange(files);

                this.formItemAddFiles.lbl_icon.Content = "\uf058";
                this.formItemAddFiles.lbl_icon.Foreground = Brushes.Green;
            }
        }

        public void addScreenshotToList(List<Bitmap> bitmaps, bool loadedEvent = false)
        {
            foreach (Bitmap bitmap in bitmaps)
            {
                ScreenshotForTicket tempScreenshot = new ScreenshotForTicket { Image = HelperClass.ConvertBitmapToImageSource(bitmap), Bitmap = bitmap};
                ScreenshotList.Add(tempScreenshot);
            }

            if (!loadedEvent)
            {
                if (sentMain.bitmaps == null)
                {
                    sentMain.bitmaps = new List<Bitmap>();
                }
                sentMain.bitmaps.AddRange(bitmaps);

                this.formItemTakeScreenshot.lbl_icon.Content = "\uf058";
                this.formItemTakeScreenshot.lbl_icon.Foreground = Brushes.Green;
            }
        }

        public void removeFileFromList(string file)
        {
            // Matches by exact string and removes every duplicate; sentMain.attachmentFiles must
            // already exist. Once the list is empty, the icon reverts to its default glyph in
            // black.
            sentMain.attachmentFiles.RemoveAll(delegate (String attachment) { return attachment == file; });

            if(sentMain.attachmentFiles.Count == 0)
            {
                this.formItemAddFiles.lbl_icon.Content = "\uf0c6";
                this.formItemAddFiles.lbl_icon.Foreground = Brushes.Black;
            }
        }

        public void removeBitmapFromList(Bitmap bitmap)
        {
            // Bitmap has no == overload, so this compares references: only entries that are the
            // same object are removed, which is why ScreenshotForTicket keeps the original Bitmap.
            sentMain.bitmaps.RemoveAll(delegate (Bitmap screenshot) { return screenshot == bitmap; });

            if (sentMain.bitmaps.Count == 0)
            {
                this.formItemTakeScreenshot.lbl_icon.Content = "\uf03e";
                this.formItemTakeScreenshot.lbl_icon.Foreground = Brushes.Black;
            }
        }

        private void btn_deleteScreenshot_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The delete button sits in a list row whose DataContext is that row's item. Removing
            // the item from ScreenshotList rebuilds CombinedList before the main window's list is
            // updated.
            ScreenshotForTicket selectedScreenshot = ((sender as ButtonOnlyFAIcon).DataContext) as ScreenshotForTicket;
            ScreenshotList.Remove(selectedScreenshot);
            removeBitmapFromList(selectedScreenshot.Bitmap);
        }

        private void btn_deleteAttachment_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same pattern for files: the stored Path, which is the full path, is the string that
            // removeFileFromList matches against.
            FilesForTicket selectedFile = ((sender as ButtonOnlyFAIcon).DataContext) as FilesForTicket;
            AttachmentList.Remove(selectedFile);
            removeFileFromList(selectedFile.Path);
        }

        private void formItemNewTicket_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ClearCurrentTicket();
        }

        private void ClearCurrentTicket()
        {
            // The fresh ticket is shared with the main window before the boxes are cleared, so the
            // TextChanged handlers raised by the clearing write empty values into it, and the
            // empty e-mail disables Continue.
            ticket = new Ticket();
            sentMain.ticket = ticket;
            sentMain.ticket.repeatedTicket = false;
            txtBoxTitle.Text = string.Empty;
            txtBoxEmail.Text = string.Empty;
            richTxtBoxDescription.Document.Blocks.Clear();

            // Clearing AttachmentList and ScreenshotList also clears CombinedList through the
            // CollectionChanged handlers. The main window's lists are cleared separately, and only
            // when they are not null.
            AttachmentList.Clear();            
            if (sentMain.attachmentFiles != null)
            {
                sentMain.attachmentFiles.Clear();
            }
            ScreenshotList.Clear();
            if (sentMain.bitmaps != null)
            {
                sentMain.bitmaps.Clear();
            }

            this.formItemAddFiles.lbl_icon.Content = "\uf0c6";
            this.formItemAddFiles.lbl_icon.Foreground = Brushes.Black;
            this.formItemTakeScreenshot.lbl_icon.Content = "\uf03e";
            this.formItemTakeScreenshot.lbl_icon.Foreground = Brushes.Black;

            UpdateCombinedList();
            // The title is empty at this point, so this disables Continue.
            CheckAllInputs();
        }

        private void CheckForAttachmentsInFolder(string tempPath)
        {
            try
            {
                // Looks for "attachments" and "screenshots" subfolders of tempPath; each block has
                // its own try, so a failure in one still lets the other load.
                string pathAttachment = System.IO.Path.Combine(tempPath, "attachments");
                if (Directory.Exists(pathAttachment))
                {
                    var attachments = Directory.GetFiles(pathAttachment);
                    if (attachments.Length != 0)
                    {
                        // Replaces the main window's list only when files were found; an empty or
                        // missing folder leaves the list as it was.
                        sentMain.attachmentFiles = attachments.ToList();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error while checking for attachments in folder", e);
            }
            try
            {
                string pathScreenshots = System.IO.Path.Combine(tempPath, "screenshots");
                if (Directory.Exists(pathScreenshots))
                {
                    // Every file in the folder is opened as an image; one that cannot be loaded
                    // throws, and then no screenshots from the folder are used.
                    var screenshots = Directory.GetFiles(pathScreenshots).Select(file => new System.Drawing.Bitmap(file)).ToList();
                    if (screenshots.Count > 0)
                    {
                        sentMain.bitmaps = screenshots;
                    }
                }
            }
            catch(Exception e)
            {
                log.Error("Error while checking for screenshots in folder", e);
            }
        }

    }
}
