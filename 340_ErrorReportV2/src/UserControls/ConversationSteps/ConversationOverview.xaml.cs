/*
 * Shows one support ticket's conversation and a rich-text reply editor with attachments. The
 * constructor builds the table and color flyouts and, for a real ticket id, opens a per-ticket
 * temp folder and loads cached images from it into the shared GlobalDictionaryClass.gravatarDic.
 * loadConversationUiElements then builds a History element from the messages and writes that
 * dictionary back to the folder. Sending turns the editor's document into RTF and then HTML, loads
 * attachments on a worker thread and posts the reply through ErtAPIActions; only on success is the
 * editor cleared and the message appended to the history. The formatting flags and the isUpdating
 * guard are shared by the toolbar handlers, the TextChanged handler and updateFormattingButtons,
 * so these never re-enter one another.
 */
using QuaneVex.WPFStyles;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using ErrorReportV2.Logic;
using ErrorReportV2.UserControls.ReportSteps;
using ErrorReportV2.Classes;
using ErrorReportV2.UserControls.ConversationSteps.UIElements;
using System.Linq;
using MarkupConverter;
using System.Windows.Media.Imaging;
using System.Net.NetworkInformation;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using ErrorReportV2.Logic.FileUpload;
using System.Windows.Input;
using System.Windows.Interop;

namespace ErrorReportV2.UserControls.ConversationSteps
{
    public partial class ConversationOverview : UserControl
    {
        //Ticket we clicked on
        public FreshDeskTicket selectedTicketEntry = new FreshDeskTicket();

        Conversation initialMessage;
        /// <summary>
        /// Set to true near the end of the constructor; until then
        /// richTxtBoxDescription_TextChanged does nothing, so setup work in the editor neither
        /// toggles the send button nor applies formatting.
        /// </summary>
        bool finishedLoading = false;
        /// <summary>
        /// Created by loadConversationUiElements and null before it runs, so updateCurrentTicket
        /// only logs until the first load; the send handler also appends the sent message here.
        /// </summary>
        UIElements.History history;
        /// <summary>
        /// Attachment paths gathered from pasted images, the file dialog and generated error
        /// reports. Duplicates are kept, and the list is read by loadFiles on a worker thread. It
        /// is cleared only after a successful send or by the delete button.
        /// </summary>
        List<string> selectedAttachmentFiles = new List<string>();
        /// <summary>
        /// Per-ticket folder from getTicketTempPath. It stays empty for ticket id -1 until a pasted
        /// image forces saveInteropBitmapAsPng to compute it.
        /// </summary>
        string tempTicketFilePath = string.Empty;
        /// <summary>
        /// Drag state for the splitter region: set on mouse down, read on every mouse move, and
        /// cleared on mouse up.
        /// </summary>
        private bool isDragging = false;
        private double initialMouseY;
        private double initialInputHeight;
        private double initialChatHeight;
        private double chatMinHeight;
        private double inputMinHeight;
        /// <summary>
        /// Star sizes for the min/max button: 2* against 1* gives the chat two thirds of the
        /// height, and 1* against 1* splits it evenly.
        /// </summary>
        private GridLength chatUpSize = new GridLength(2, GridUnitType.Star);
        private GridLength chatDownSize = new GridLength(1, GridUnitType.Star);
        /// <summary>
        /// Tracks which of the two star layouts is active and which of the two glyphs below the
        /// expand button shows.
        /// </summary>
        bool isExpanded = false;
        /// <summary>
        /// Icon glyph strings used as the expand button's content in its two states.
        /// </summary>
        private string chatResizeUp = "\uF424";
        private string chatResizeDown = "\uF422";
        /// <summary>
        /// Mirror the toolbar buttons. The button handlers flip them, updateFormattingButtons
        /// derives them from the selection, and the TextChanged handler applies them to the
        /// selection.
        /// </summary>
        private bool isBold;
        private bool isItalic;
        private bool isUnderlined;
        private bool isStrikeThrough;
        private bool isCode;
        /// <summary>
        /// Re-entrancy guard shared by every formatting method. While one runs, the others return
        /// at once, so applying a property cannot trigger a second round of formatting from a
        /// change or selection event.
        /// </summary>
        private bool isUpdating = false;
        /// <summary>
        /// Gates updateFormattingButtons in the SelectionChanged handler. A mouse press sets it to
        /// true, while a key press or a colour pick sets it to false.
        /// </summary>
        private bool isUserChangingSelection = true;

        /// <summary>
        /// Flyouts built in code by addTabelFlyout and addColorFlyout rather than declared in XAML.
        /// </summary>
        private SEFlyout flyout_table;
        private SEFlyout flyout_color;
        /// <summary>
        /// Set by loadFiles when at least one file went out as an uploaded URL. After a successful
        /// send it makes the local history copy drop all attachment content, and it is then reset
        /// to false.
        /// </summary>
        private bool filesTooLarge = false;

        /// <summary>
        /// Keys are the Tag and tooltip of the colour flyout buttons, and
        /// FlyoutColorSupportButton_Click looks them up here. The twelve entries exactly fill the 3
        /// by 4 button grid in addColorFlyout.
        /// </summary>
        Dictionary<string, SolidColorBrush> colorDic = new Dictionary<string, SolidColorBrush>
        {
            { "Red", Brushes.Red },
            { "Green", Brushes.Green },
            { "Blue", Brushes.Blue },
            { "Orange", Brushes.Orange },
            { "Violet", Brushes.Violet },
            { "Lime", Brushes.Lime },
            { "Aqua", Brushes.Aqua },
            { "Yellow", Brushes.Yellow },
            { "Maroon", Brushes.Maroon },
            { "Gray", Brushes.Gray },
            { "Black", Brushes.Black },
            { "White", Brushes.White }

        };
        /// <summary>
        /// Colour that the TextChanged handler applies to the selection. It starts black, is set by
        /// toggleColor, and is updated from the selection by updateFormattingButtons.
        /// </summary>
        SolidColorBrush currentColor = Brushes.Black;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The order matters: InitializeComponent must run first because the flyouts are added to
        /// grid_flyout and the labels are written immediately. A ticket id of -1 skips the temp
        /// folder, the image cache and the ticket link icon.
        /// </summary>
        public ConversationOverview(FreshDeskTicket selectedTicketEntry)
        {
            InitializeComponent();
            lbl_status.Content = $"Status: {selectedTicketEntry.statusString}";
            // Routes every paste into the editor through OnPaste, which can take over bitmap data.
            DataObject.AddPastingHandler(richTxtBoxDescription, this.OnPaste);
            // Each new control starts with an empty shared image dictionary, so the cache holds
            // only what this ticket's folder and its later load supply.
            GlobalDictionaryClass.gravatarDic = new Dictionary<string, BitmapImage>();
            this.selectedTicketEntry = selectedTicketEntry;
            loadingSpinner.Visibility = Visibility.Hidden;
            txb_info.Text = "";
            lblAttachmentsAmount.Content = "";
            // Hides the attachment flyout without animation so it does not flash when the control
            // first appears.
            flyout.hideInstanly();
            // Status 5 shows the closed-ticket warning in a 24 px row; any other status collapses
            // that row to 0 px.
            if (selectedTicketEntry.status == 5)
            {
                txb_info.Text = Properties.Resources.txtBlockConversationClodedTicketWarning;
                rowClosedTicket.Height = new GridLength(24, GridUnitType.Pixel);
            }
            else
            {
                rowClosedTicket.Height = new GridLength(0, GridUnitType.Pixel);
            }
            finishedLoading = true;
            icon_ticketUrl.Visibility = Visibility.Hidden;
            // Both flyouts are created once here and reused; their buttons are wired to the
            // handlers further down.
            flyout_table = addTabelFlyout();
            flyout_color = addColorFlyout();
            if (selectedTicketEntry.id != -1)
            {
                // Creates the folder if needed, before getDicFromPictures enumerates it;
                // enumerating a missing folder would throw.
                tempTicketFilePath = getTicketTempPath(selectedTicketEntry.id.ToString());
                if (GlobalDictionaryClass.gravatarDic == null)
                {
                    GlobalDictionaryClass.gravatarDic = new Dictionary<string, BitmapImage>();
                }
                // Fills the shared dictionary from the cached image files of earlier sessions for
                // this ticket, so they are available before the history is built.
                getDicFromPictures();
                icon_ticketUrl.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Updates the label and the ticket object only. The closed-ticket warning row set in the
        /// constructor is not recalculated.
        /// </summary>
        public void setStatus(string status, int state)
        {
            lbl_status.Content = $"Status: {status}";
            selectedTicketEntry.status = state;
            selectedTicketEntry.statusString = status;
        }

        // Load Conversation UI elements.
        public async Task loadConversationUiElements(List<Conversation> messages)
        {
            // Any earlier history element is removed, so a second call rebuilds the whole view
            // from the given list. On an exception the error is only logged, and the loading dots
            // stay visible because the step that hides them is skipped.
            try
            {
                loadingDots.Visibility = Visibility.Visible;
                log.Info("Loading conversation messages");
                // Title format "[id] title", for example "[1234] Printer offline".
                lbl_ticketTitle.Content = string.Format("[{0}] {1}", this.selectedTicketEntry.id, this.selectedTicketEntry.title);
                historyGrid.Children.Clear();
                history = new UIElements.History()
                {
                    Margin = new Thickness(8, 0, 0, 0),
                    Name = "history"
                };
                historyGrid.Children.Add(history);
                // History receives this control and the temp folder path; the image save below
                // waits until this fill has finished.
                await history.initialFill(this, tempTicketFilePath, messages);
                loadingDots.Visibility = Visibility.Hidden;
                log.Info("Finished loading conversation ui elements");
                // Writes whatever the shared dictionary holds at this point into the ticket
                // folder; files that already exist are skipped by saveImage.
                savePicturesFromDic();
            }
            catch (Exception ex)
            {
                log.Error("Error loading conversation messages: ", ex);
            }
        }

        /// <summary>
        /// Appends each conversation in list order to the existing history. A null list or any
        /// exception from addMessage is caught by the bare catch and only logged.
        /// </summary>
        public void updateCurrentTicket(List<Conversation> conversations)
        {
            try
            {
                if(history!=null)
                {
                    log.Debug($"Update current Ticket and add {conversations.Count()} Conversations");
                    foreach (var element in conversations)
                    {
                        history.addMessage(element);
                    }
                }
                else
                {
                    log.Error("History is null");
                }
            }catch
            {
                log.Error("Cant update current Ticket");
            }
        }

        /// <summary>
        /// Only bitmap clipboard data is intercepted; text and other formats paste normally. The
        /// image is written as a PNG attachment instead of being inserted into the document, and a
        /// notice appears for two seconds.
        /// </summary>
        private async void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                if (e.DataObject.GetDataPresent(DataFormats.Bitmap))
                {
                    // Get the bitmap from the clipboard
                    InteropBitmap clipboardBitmap = (InteropBitmap)e.DataObject.GetData(DataFormats.Bitmap);

                    // Convert the InteropBitmap to a PNG file and save it
                    string filePath = saveInteropBitmapAsPng(clipboardBitmap);
                    // The count label shows the total number of queued attachments, including
                    // files added by other means.
                    selectedAttachmentFiles.Add(filePath);
                    if (selectedAttachmentFiles.Count > 0)
                    {
                        lblAttachmentsAmount.Content = selectedAttachmentFiles.Count;
                    }

                    // Cancel the normal paste behavior
                    e.CancelCommand();
                    // The previous info text is restored after 2000 ms, but its colour is always
                    // set to red afterwards, whatever it was before.
                    string bufferText = txb_info.Text;
                    txb_info.Text = Properties.Resources.msg_pictureAdded;
                    txb_info.Foreground = Brushes.Black;
                    await Task.Delay(2000);
                    txb_info.Text = bufferText;
                    txb_info.Foreground = Brushes.Red;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error on paste: ", ex);
            }
        }

        /// <summary>
        /// Writes the bitmap as a PNG with a GUID name into the ticket's temp folder and returns
        /// the full path. The folder is computed lazily when the field is still empty, for example
        /// when the control was created with ticket id -1.
        /// </summary>
        public string saveInteropBitmapAsPng(InteropBitmap interopBitmap)
        {
            if(string.IsNullOrEmpty(tempTicketFilePath))
            {
                tempTicketFilePath = getTicketTempPath(selectedTicketEntry.id.ToString());
            }
            if (!Directory.Exists(tempTicketFilePath))
            {
                Directory.CreateDirectory(tempTicketFilePath);
            }
            // A new GUID per paste keeps several pasted images from overwriting each other.
            string filePath = Path.Combine(tempTicketFilePath, $"{Guid.NewGuid()}.png");

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(interopBitmap)); // Cast InteropBitmap to BitmapSource

            // FileMode.Create would overwrite an existing file of the same name.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(fileStream);
            }
            return filePath;
        }

        /// <summary>
        /// The send pipeline: the e-mail is read from the main window, the document becomes RTF and
        /// then HTML, attachments are loaded and the reply is posted, all with the send button
        /// hidden. The button and spinner are restored at the end on both the success and the
        /// failure path.
        /// </summary>
        private async void btnSend_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string email = string.Empty;
            // The main window's UserEmail is read on the dispatcher thread and becomes the
            // support_email of the outgoing message.
            this.Dispatcher.Invoke(() => {
                email = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).UserEmail;
            });
            //Create Conversation with Text and attachments
            btnSend.Visibility = Visibility.Hidden;
            loadingSpinner.Visibility = Visibility.Visible;
            txb_info.Text = "";
            string rtfText = "";
            // The full document range is saved as RTF into memory, rewound to position 0 so the
            // reader starts at the beginning, and read back as a string for RtfToHtmlConverter.
            TextRange textRange = new TextRange(richTxtBoxDescription.Document.ContentStart, richTxtBoxDescription.Document.ContentEnd);
            using (MemoryStream stream = new MemoryStream())
            {
                textRange.Save(stream, DataFormats.Rtf);
                stream.Seek(0, SeekOrigin.Begin);
                using (StreamReader reader = new StreamReader(stream))
                {
                    rtfText = reader.ReadToEnd();
                }
            }
            var htmlContent = RtfToHtmlConverter.ConvertRtfToHtml(rtfText);
            // loadFiles runs through Task.Run so file reads and uploads of large attachments do
            // not block the UI. It returns null on any failure, which the check below treats as a
            // failed send.
            Conversation msg = new Conversation()
            {
                support_email = email,
                created_at = DateTime.Now,
                content = htmlContent,
                isCustomerMessage=true,
                attachments = await Task.Run(() => { return loadFiles(); })
            };
            // The ticket id is set after the initializer; sendConversationReply also receives it
            // separately.
            msg.ticket_id = selectedTicketEntry.id;
            // For tickets flagged isForeign the reply is marked as not coming from the customer.
            if(selectedTicketEntry.isForeign)
            {
                msg.isCustomerMessage = false;
            }
            // Attachments that could not be loaded or uploaded (null) send nothing, and the reply
            // with its attachments stays for another try.
            if (msg.attachments != null && await Task.Run(() => {return ErtAPIActions.sendConversationReply(email, selectedTicketEntry.id, msg);}))
            {
                //Copy Atachments to temporary ticketFolder
                foreach (var element in msg.attachments ?? new Attachment[0])
                {
                    // Only attachments whose extension is exactly ".jpg" or ".png" are copied into
                    // the ticket folder under their own name. The comparison is case-sensitive, so
                    // "photo.PNG" or "log.zip" is skipped. Each failure is logged and the loop
                    // goes on.
                    try
                    {
                        FileInfo file = new FileInfo(element.name);
                        if(file.Extension == ".jpg" || file.Extension==".png")
                        {
                            File.WriteAllBytes(tempTicketFilePath + "/"+element.name, element.attachment_file);
                        }
                    }
                    catch (Exception exc)
                    {
                        log.Error(exc);
                    }
                }

                // Replying to a ticket in status 5 moves it to status 2, both on this control's
                // ticket object and in the main window's list via setStatusOfTicket.
                if (selectedTicketEntry.status == 5)
                {
                    selectedTicketEntry.status = 2;
                    ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).setStatusOfTicket(selectedTicketEntry.id, 2);
                }
                // The editor, the attachment list and the counter are reset only on this success
                // path.
                richTxtBoxDescription.Document.Blocks.Clear();
                selectedAttachmentFiles.Clear();
                lblAttachmentsAmount.Content = "";
                // The local copy for the history gets the user e-mail and a UTC timestamp, while
                // the copy sent to the API carried local time.
                msg.user_email = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).UserEmail;
                msg.created_at = DateTime.UtcNow;
                // If any file went out as an uploaded URL, the bytes and URLs of every attachment
                // in the local copy are cleared, so the history entry carries names and sizes but
                // no content.
                if (filesTooLarge && msg.attachments != null)
                {
                    foreach(Attachment attachment in msg.attachments)
                    {
                        attachment.attachment_file = null;
                        attachment.attachment_url = null;
                    }
                }
                filesTooLarge = false;
                history.addMessage(msg);
            }
            else
            {
                // Also shown when loadFiles returned null, since the API call is then skipped.
                MessageBox.Show(Properties.Resources.error_sendResponse, Properties.Resources.error_unknown, MessageBoxButton.OK, MessageBoxImage.Error);

            }
            loadingSpinner.Visibility = Visibility.Hidden;
            btnSend.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds one Attachment per queued path. restSize is a running total, so once it passes
        /// 20,000,000 bytes that file and every later file are uploaded and sent as URLs. For files
        /// of 15 MB, 8 MB and 1 MB, the first is embedded (15,000,000) and the second and third are
        /// uploaded (23,000,000 and 24,000,000). An empty list gives an empty array, not null.
        /// </summary>
        private Attachment[] loadFiles()
        {
            try
            {
                long restSize = 0;
                List<Attachment> attachments = new List<Attachment>();
                foreach (string file in selectedAttachmentFiles)
                {
                    FileInfo fi = new FileInfo(file);
                    restSize += fi.Length;
                    Attachment attch;
                    // The threshold is applied to the cumulative size, not to each file on its
                    // own.
                    if (restSize > 20000000)
                    {
                        // Uploader.upload returns the URL stored in attachment_url; no bytes are
                        // attached for this file.
                        string url = Uploader.upload(file);
                        attch = new Attachment()
                        {
                            attachment_url = url,
                            name = fi.Name,
                            size = fi.Length,
                            created_at = fi.CreationTime,
                            updated_at = fi.LastWriteTime
                        };
                        // Written on the worker thread and read back on the UI thread once the
                        // awaited Task.Run has finished.
                        filesTooLarge = true;
                    }
                    else
                    {
                        // Files under the running limit are read fully into memory and embedded as
                        // bytes.
                        byte[] bytes = File.ReadAllBytes(file);
                        attch = new Attachment()
                        {
                            attachment_file = bytes,
                            name = fi.Name,
                            size = fi.Length,
                            created_at = fi.CreationTime,
                            updated_at = fi.LastWriteTime
                        };
                    }
                    attachments.Add(attch);
                }
                return attachments.ToArray();
            }
            catch (Exception exc)
            {
                // A missing file, a read error or an upload failure discards the whole set,
                // because null is returned instead of a partial array.
                log.Error("Uploading attachment files failed: ", exc);
                return null;
            }
        }

        /// <summary>
        /// Enables the send button unless the plain text is exactly empty or a single space. On
        /// each change it then pushes the toolbar flags and currentColor onto the current
        /// selection, so text typed after toggling a button takes that formatting.
        /// </summary>
        private void richTxtBoxDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (finishedLoading)
            {
                TextRange tr = new TextRange(richTxtBoxDescription.Document.ContentStart, richTxtBoxDescription.Document.ContentEnd);
                if (tr.Text == String.Empty || tr.Text == null || tr.Text == " ")
                {
                    btnSend.IsActive = false;
                }
                else
                {
                    btnSend.IsActive = true;
                    // Skips while a toggle method or another pass of this handler is applying
                    // properties, so they do not overwrite each other's results.
                    if (isUpdating)
                        return;

                    isUpdating = true;

                    // Apply bold formatting
                    if (isBold)
                    {
                        richTxtBoxDescription.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
                    }
                    else
                    {
                        richTxtBoxDescription.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                    }

                    // Apply italic formatting
                    if (isItalic)
                    {
                        richTxtBoxDescription.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
                    }
                    else
                    {
                        richTxtBoxDescription.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                    }

                    // Apply underline and strikethrough
                    TextDecorationCollection decorations = new TextDecorationCollection();

                    if (isUnderlined)
                    {
                        decorations.Add(TextDecorations.Underline[0]);
                    }

                    if (isStrikeThrough)
                    {
                        decorations.Add(TextDecorations.Strikethrough[0]);
                    }

                    richTxtBoxDescription.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, decorations);
                    // The foreground is always applied, so the selection takes currentColor even
                    // when no colour was ever picked (black by default).
                    richTxtBoxDescription.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, currentColor);

                    if (isCode)
                    {
                        // LightGray is the marker that toggleCode and updateFormattingButtons
                        // compare against to detect code formatting.
                        richTxtBoxDescription.Selection.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.LightGray); // Set code background to light gray
                    }
                    else
                    {
                        richTxtBoxDescription.Selection.ApplyPropertyValue(TextElement.BackgroundProperty, null); // Remove code background
                    }

                    isUpdating = false;
                }
            }
        }
        /// <summary>
        /// The delete-attachments column is collapsed to 0 px when nothing is queued and sized to
        /// its content otherwise, before the flyout opens.
        /// </summary>
        private void btnAttachments_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (selectedAttachmentFiles.Count < 1)
            {
                columnDeleteAttachments.Width = new GridLength(0, GridUnitType.Pixel);
            }
            else
            {
                columnDeleteAttachments.Width = new GridLength(1, GridUnitType.Auto);
            }
            flyout.show();

        }

        /// <summary>
        /// Shows a ReportStep2Create in the main window overlay and waits for it to produce a
        /// report file in a new temp directory with upload disabled. The returned path is queued as
        /// an attachment. The overlay is cleared and hidden whether or not creation succeeded.
        /// </summary>
        private async void btnCreateErrorReport_Click(object sender, RoutedEventArgs e)
        {
            flyout.hide();
            // All four diagnostic switches are on. GetTemporaryDirectory returns null on failure,
            // and that null is passed on as savePath unchanged.
            ReportStep2Create report = new ReportStep2Create() { gatherTrayIconLogs = true, makeDnsConnectionTest = true, makeCloudConnectionTest = true, makeFdConnectionTest = true, savePath = GetTemporaryDirectory(), uploadFile = false, creatingConversationAttachment = true };
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPartOverlay.Visibility = Visibility.Visible;
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPartOverlay.Children.Clear();
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPartOverlay.Children.Add(report);
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnBack.Visibility = Visibility.Hidden;
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnCancel.Visibility = Visibility.Hidden;
            try
            {
                // Only a successfully returned path is added; an exception leaves the attachment
                // list unchanged and only its message is logged.
                string filePath = await report.startFileCreation(false);
                selectedAttachmentFiles.Add(filePath);
            }
            catch (Exception exc)
            {
                log.Error("Error during error report creation: " + exc.Message);
            }
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnBack.Visibility = Visibility.Hidden;
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.Visibility = Visibility.Hidden;
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPartOverlay.Children.Clear();
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPartOverlay.Visibility = Visibility.Hidden;
            // The label is refreshed only when at least one file is queued; otherwise its previous
            // content stays.
            if (selectedAttachmentFiles.Count > 0)
            {
                lblAttachmentsAmount.Content = selectedAttachmentFiles.Count;
            }
            flyout.hide();
        }

        /// <summary>
        /// A multi-select dialog starting on the desktop. Selected paths are appended, so picking a
        /// file again queues it twice, and cancelling adds nothing.
        /// </summary>
        private void btnSelectFiles_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            dialog.Multiselect = true;
            if (dialog.ShowDialog() == true)
            {
                selectedAttachmentFiles.AddRange(dialog.FileNames);
            }
            if (selectedAttachmentFiles.Count > 0)
            {
                lblAttachmentsAmount.Content = selectedAttachmentFiles.Count;
            }
            flyout.hide();
        }
        /// <summary>
        /// Drops every queued path at once. The files themselves, including pasted PNGs in the temp
        /// folder, stay on disk.
        /// </summary>
        private void btnDeleteAttachments_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            selectedAttachmentFiles.Clear();
            lblAttachmentsAmount.Content = "";
            flyout.hide();
        }

        /// <summary>
        /// Creates a uniquely named folder under the user's temp path, falling back to the Windows
        /// temp folder when that path is empty. It returns the path with a trailing backslash, for
        /// example "&lt;temp&gt;\k3v2q1xz.abc\", or null when any step throws.
        /// </summary>
        public static string GetTemporaryDirectory()
        {
            try
            {
                string tempFolder = Path.GetTempPath();
                if (string.IsNullOrEmpty(tempFolder))
                {
                    tempFolder = @"C:\Windows\Temp";
                }
                string filename = Path.GetRandomFileName();
                string fullPath = Path.Combine(tempFolder, filename) + @"\";
                if (!Directory.Exists(fullPath))
                {
                    Directory.CreateDirectory(fullPath);
                }
                return fullPath;
            }
            catch
            { }
            return null;
        }

        /// <summary>
        /// Writes each dictionary entry to the ticket folder as "&lt;key with dots turned into
        /// underscores&gt;.bmp", so key "x.y" becomes "x_y.bmp". getDicFromPictures reverses the
        /// mapping on the next construction.
        /// </summary>
        public void savePicturesFromDic()
        {
            foreach (KeyValuePair<string, BitmapImage> entry in GlobalDictionaryClass.gravatarDic)
            {
                string name = entry.Key.Replace(".", "_");
                // The files carry a .bmp name, but saveImage encodes them as PNG; ToBitmapImage
                // decodes them by content rather than by extension.
                this.saveImage(entry.Value, tempTicketFilePath + "\\" + name + ".bmp");
            }
        }

        /// <summary>
        /// Existing files are never overwritten, so an image is written only the first time its key
        /// is saved. Encoding or file errors are logged, not thrown.
        /// </summary>
        private void saveImage(BitmapImage image, string filePath)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists)
                {
                    BitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image));

                    using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
                    {
                        encoder.Save(fileStream);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Cant save Gravatar Image", ex);
            }
        }

        /// <summary>
        /// Loads every ".bmp" file in the ticket folder into the shared dictionary, using the file
        /// name without its extension and with underscores turned back into dots as the key. Keys
        /// already present keep their image, and files that cannot be decoded are logged and
        /// skipped.
        /// </summary>
        private void getDicFromPictures()
        {
            DirectoryInfo d = new DirectoryInfo(tempTicketFilePath);

            FileInfo[] Files = d.GetFiles().ToList().ToArray();
            foreach (FileInfo file in Files)
            {
                if (file.Extension == ".bmp")
                {
                    BitmapImage image = ToBitmapImage(file);
                    if (image != null)
                    {
                        // "x_y.bmp" gives key "x.y", the reverse of the mapping in
                        // savePicturesFromDic.
                        string key = file.Name.Replace(file.Extension, "");
                        key = key.Replace("_", ".");
                        if (!GlobalDictionaryClass.gravatarDic.ContainsKey(key))
                        {
                            GlobalDictionaryClass.gravatarDic.Add(key, image);
                        }
                    }
                    else
                    {
                        log.Error("Cant load file:" + file.Name + " from Path: " + file.FullName);
                    }
                }

            }
        }

        /// <summary>
        /// Decodes the file with System.Drawing, re-encodes it as PNG in memory and loads that into
        /// a WPF BitmapImage. It returns null on any failure.
        /// </summary>
        public static BitmapImage ToBitmapImage(FileInfo fileInfo)
        {
            try
            {
                var bitmap = (System.Drawing.Bitmap)System.Drawing.Image.FromFile(fileInfo.FullName);
                using (var memory = new MemoryStream())
                {
                    bitmap.Save(memory, ImageFormat.Png);
                    memory.Position = 0;
                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = memory;
                    // OnLoad reads all pixel data during EndInit, so the image stays valid after
                    // the memory stream is disposed at the end of the using block.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    // A frozen image can be shared across threads and cannot be changed
                    // afterwards.
                    bitmapImage.Freeze();
                    return bitmapImage;
                }
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns, and creates if missing, a folder under the user's temp path whose name combines
        /// the Windows user name and the ticket id. The same user and ticket always map to the same
        /// folder, which is what lets the image cache and attachment copies persist between
        /// sessions.
        /// </summary>
        public static string getTicketTempPath(string ticketId)
        {
            if (!Directory.Exists(Path.Combine(Path.GetTempPath(), $"quanevex_toolkit_{Environment.UserName}_{ticketId}")))
            {
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"quanevex_toolkit_{Environment.UserName}_{ticketId}"));
            }

            return Path.Combine(Path.GetTempPath(), $"quanevex_toolkit_{Environment.UserName}_{ticketId}");
        }

        /// <summary>
        /// Builds the ticket's web address from its id and hands it to the shell, which opens it
        /// with the default browser; UseShellExecute is what allows a URL to be started this way.
        /// </summary>
        private void icon_ticketUrl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            long ticketId = this.selectedTicketEntry.id;
            string ticketUrl = $"https://helpdesk.example/a/tickets/{ticketId}";

            // Open the default browser with the ticket URL.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = ticketUrl,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Asks the main window to switch back to the ticket overview; this control keeps no state
        /// of its own for that.
        /// </summary>
        private void icon_return_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).navigateToConversationTicketOverview();
        }

        /// <summary>
        /// Read-only access to the same object that the public field exposes.
        /// </summary>
        public FreshDeskTicket SelectedTicketEntry
        {
            get { return this.selectedTicketEntry; }
        }

        /// <summary>
        /// True paints the button white and false paints it light gray. The toggle handlers pass
        /// the flag before flipping it, and updateFormattingButtons passes the negated flag, so
        /// gray always marks an active format. For example, with bold off a click passes false, the
        /// button turns gray, and isBold becomes true.
        /// </summary>
        private void changeButtonBackground(ButtonOnlyFAIcon button, bool state)
        {
            if (state)
            {
                button.Background = new SolidColorBrush(Colors.White);
            }
            else
            {
                button.Background = (SolidColorBrush)(new BrushConverter().ConvertFrom("#ffd4d4d4"));
            }
        }

        /// <summary>
        /// Paints the button from the old state, flips the flag, then toggles the selection. With
        /// an empty selection toggleBold does nothing, and the new flag takes effect through the
        /// TextChanged handler as text is typed.
        /// </summary>
        private void btn_bold_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                changeButtonBackground((ButtonOnlyFAIcon)sender, isBold);
                this.isBold = !isBold;
                // toggleBold reads the selection's current weight instead of the flag, so on a
                // mixed or partly bold selection the result can differ from the button state.
                toggleBold();
            }
            catch (Exception exc)
            {
                log.Error("Error toggling bold: ", exc);
                MessageBox.Show(Properties.Resources.error_unknown, Properties.Resources.errorCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btn_italic_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                changeButtonBackground((ButtonOnlyFAIcon)sender, isItalic);

                this.isItalic = !isItalic;
                toggleItalic();
            }
            catch (Exception exc)
            {
                log.Error("Error toggling italic: ", exc);
                MessageBox.Show(Properties.Resources.error_unknown, Properties.Resources.errorCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btn_underlined_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                changeButtonBackground((ButtonOnlyFAIcon)sender, isUnderlined);

                this.isUnderlined = !isUnderlined;
                toggleUnderline();
            }
            catch (Exception exc)
            {
                log.Error("Error toggling underline: ", exc);
                MessageBox.Show(Properties.Resources.error_unknown, Properties.Resources.errorCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btn_StrikeThrough_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                changeButtonBackground((ButtonOnlyFAIcon)sender, isStrikeThrough);

                this.isStrikeThrough = !isStrikeThrough;
                toggleStrikeThrough();
            }
            catch (Exception exc)
            {
                log.Error("Error toggling strike through: ", exc);
                MessageBox.Show(Properties.Resources.error_unknown, Properties.Resources.errorCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lists have no flag or button highlight; each click wraps the selected paragraphs into a
        /// new bulleted list.
        /// </summary>
        private void btn_uList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                toggleBullets();
            }
            catch (Exception exc)
            {
                log.Error("Error toggling bullets: ", exc);
                MessageBox.Show(Properties.Resources.error_unknown, Properties.Resources.errorCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same as the bullet button but with decimal numbering.
        /// </summary>
        private void btn_oList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                toggleNumbering();
            }
            catch (Exception exc)
            {
                log.Error("Error toggling numbering: ", exc);
                MessageBox.Show(Properties.Resources.error_unknown, Properties.Resources.errorCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Visibility is set to Visible before show because the flyout was created with Visibility
        /// Hidden.
        /// </summary>
        private void btn_fontColor_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            flyout_color.Visibility = Visibility.Visible;
            flyout_color.show();
        }

        private void btn_table_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            flyout_table.Visibility = Visibility.Visible;
            flyout_table.show();
        }

        /// <summary>
        /// Code formatting is represented by a LightGray background, toggled like the other style
        /// flags.
        /// </summary>
        private void btn_Code_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                changeButtonBackground((ButtonOnlyFAIcon)sender, isCode);
                this.isCode = !isCode;
                toggleCode();
            }
            catch (Exception exc)
            {
                log.Error("Error toggling code: ", exc);
                MessageBox.Show(Properties.Resources.error_unknown, Properties.Resources.errorCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The button's Tag holds a colour name from colorDic. An unknown tag throws
        /// KeyNotFoundException, which ends in the error message box.
        /// </summary>
        private void FlyoutColorSupportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = (Button)sender;

                // Access the custom data directly
                string tagValue = (string)btn.Tag;

                toggleColor(colorDic[tagValue]);
            }
            catch (Exception exc)
            {
                log.Error("Error toggling color: ", exc);
                MessageBox.Show(Properties.Resources.error_unknown, Properties.Resources.errorCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The Tag is "row x column" from the flyout grid, but the second number is passed as rows.
        /// The button tagged "2x4" therefore inserts a table of 4 rows and 2 columns. A tag without
        /// an 'x' throws and shows the error message box.
        /// </summary>
        private void flyoutTableButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = (Button)sender;

                // Access the custom data directly
                string tagValue = (string)btn.Tag;

                string[] tableElements = tagValue.Split('x');
                insertTable(int.Parse(tableElements[1]), int.Parse(tableElements[0]));
                flyout_table.hide();
                flyout_table.Visibility = System.Windows.Visibility.Hidden;
            }
            catch (Exception exc)
            {
                log.Error("Error toggling table: ", exc);
                MessageBox.Show(Properties.Resources.error_unknown, Properties.Resources.errorCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a 6 by 6 grid of 20 px buttons tagged "1x1" to "6x6", places the flyout over the
        /// first three rows of grid_flyout and hides it immediately. Each button inserts a table
        /// through flyoutTableButton_Click.
        /// </summary>
        private SEFlyout addTabelFlyout()
        {
            SEFlyout Flyout = new SEFlyout()
            {
                Name = "flyout_table",
                Width = 175,
                Height = 225,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Title = "",
                Visibility = Visibility.Hidden
            };
            // Create a Grid inside the Flyout
            Grid flyoutGrid = new Grid();

            // Add column definitions to the Grid
            flyoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            flyoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            flyoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            flyoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            flyoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            flyoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });

            // Add row definitions to the Grid
            flyoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            flyoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            flyoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            flyoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            flyoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            flyoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });


            // i is the grid row and j the grid column, and the tag stores them 1-based as
            // "i+1xj+1".
            for (int i = 0; i < 6; i++) // Number of rows in the Grid
            {
                for (int j = 0; j < 6; j++) // Number of columns in the Grid
                {
                    Button btn = new Button
                    {
                        Background = new SolidColorBrush(Colors.White),
                        Tag = $"{i + 1}x{j + 1}"
                    };
                    btn.Click += flyoutTableButton_Click;

                    // Set the tooltip to the table size
                    btn.ToolTip = $"{i + 1}x{j + 1}";

                    // Set the row and column indices of the button
                    Grid.SetRow(btn, i);
                    Grid.SetColumn(btn, j);

                    // Add the button to the Grid
                    flyoutGrid.Children.Add(btn);
                }
            }
            Flyout.Content = flyoutGrid;
            // Set the Grid.RowSpan and Grid.Row attached properties
            Grid.SetRowSpan(Flyout, 3);
            Grid.SetRow(Flyout, 0);
            // The flyout must be in the visual tree before hideInstanly and hideQuaneVexIcon are
            // called on it.
            grid_flyout.Children.Add(Flyout);
            Flyout.hideInstanly();
            Flyout.hideQuaneVexIcon();
            return Flyout;
        }

        /// <summary>
        /// Builds a 3 by 4 grid of colour swatches. Each swatch takes its background and Tag from
        /// the next colorDic entry, in the dictionary's enumeration order. If anything throws, the
        /// error is logged and null is returned instead of a flyout.
        /// </summary>
        private SEFlyout addColorFlyout()
        {
            try
            {
                SEFlyout Flyout = new SEFlyout()
                {
                    Name = "flyout_color",
                    Width = 175,
                    Height = 225,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Title = "",
                    Visibility = Visibility.Hidden
                };

                // Create a Grid inside the Flyout
                Grid flyoutGrid = new Grid();

                // Add column definitions to the Grid
                flyoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                flyoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                flyoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                flyoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });

                // Add row definitions to the Grid
                flyoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
                flyoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
                flyoutGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
                // counter runs from 0 to 11 across the twelve cells; more cells than dictionary
                // entries would throw an index error here.
                int counter = 0;
                var lstDictionary = colorDic.ToList();
                // Populate the Grid with buttons
                for (int i = 0; i < 3; i++) // Number of rows in the Grid
                {
                    for (int j = 0; j < 4; j++) // Number of columns in the Grid
                    {
                        Button btn = new Button
                        {
                            Background = lstDictionary[counter].Value,
                            Tag = lstDictionary[counter].Key
                        };
                        btn.Click += FlyoutColorSupportButton_Click;
                        // Set the tooltip to the color name
                        btn.ToolTip = lstDictionary[counter].Key;
                        counter++;

                        // Set the row and column indices of the button
                        Grid.SetRow(btn, i);
                        Grid.SetColumn(btn, j);

                        // Add the button to the Grid
                        flyoutGrid.Children.Add(btn);
                    }
                }

                Flyout.Content = flyoutGrid;

                // Set the Grid.RowSpan and Grid.Row attached properties
                Grid.SetRowSpan(Flyout, 3);
                Grid.SetRow(Flyout, 0);
                grid_flyout.Children.Add(Flyout);
                Flyout.hideInstanly();
                Flyout.hideQuaneVexIcon();
                return Flyout;
            }
            catch (Exception exc)
            {
                log.Error("Error adding color flyout: ", exc);
            }
            return null;

        }

        #region Toggle Functions
        /// <summary>
        /// Works on a non-empty selection only. A uniformly bold selection becomes normal, while a
        /// normal or mixed selection (which reports UnsetValue) becomes bold.
        /// </summary>
        private void toggleBold()
        {
            if (isUpdating) return;
            isUpdating = true;

            // Toggle bold formatting
            TextSelection selection = richTxtBoxDescription.Selection;

            if (!selection.IsEmpty)
            {
                object fontWeight = selection.GetPropertyValue(TextElement.FontWeightProperty);

                if (fontWeight != DependencyProperty.UnsetValue && fontWeight is FontWeight)
                {
                    FontWeight currentWeight = (FontWeight)fontWeight;

                    if (currentWeight == FontWeights.Bold)
                    {
                        // Make the text not Bold if it's already Bold
                        selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                        isUpdating = false;
                        return;
                    }
                }

                // Make the text Bold if it's not already Bold
                selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
            }

            isUpdating = false;
        }

        /// <summary>
        /// Same pattern as toggleBold for italic: a uniformly italic selection becomes normal,
        /// anything else becomes italic.
        /// </summary>
        private void toggleItalic()
        {
            if (isUpdating) return;
            isUpdating = true;

            // Toggle italic formatting
            TextSelection selection = richTxtBoxDescription.Selection;

            if (!selection.IsEmpty)
            {
                object fontStyle = selection.GetPropertyValue(TextElement.FontStyleProperty);

                if (fontStyle != DependencyProperty.UnsetValue && fontStyle is FontStyle)
                {
                    FontStyle currentStyle = (FontStyle)fontStyle;

                    if (currentStyle == FontStyles.Italic)
                    {
                        // Make the text not Italic if it's Italic
                        selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                        isUpdating = false;
                        return;
                    }
                }

                // Make the text Italic if it's not Italic
                selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
            }

            isUpdating = false;
        }

        /// <summary>
        /// Unlike bold and italic, this follows the isUnderlined flag rather than the selection's
        /// current state. Other decorations are kept: a selection with underline and strikethrough
        /// and the flag false ends up with strikethrough only.
        /// </summary>
        private void toggleUnderline()
        {
            if (isUpdating) return;
            isUpdating = true;

            TextSelection selection = richTxtBoxDescription.Selection;
            if (!selection.IsEmpty)
            {
                // Retrieve the existing decorations; a mixed selection gives no collection
                var existingDecorations = selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;

                // Copy the existing decorations except underline and add the Underline decoration if set
                TextDecorationCollection updatedDecorations = new TextDecorationCollection();
                // Any underline already present is dropped first, so adding it again cannot stack
                // two underlines.
                if (existingDecorations != null)
                    foreach (TextDecoration decoration in existingDecorations)
                        if (decoration.Location != TextDecorationLocation.Underline)
                            updatedDecorations.Add(decoration);
                if (isUnderlined)
                    updatedDecorations.Add(TextDecorations.Underline[0]);

                // Apply the updated decorations back to the selection
                selection.ApplyPropertyValue(Inline.TextDecorationsProperty, updatedDecorations);
            }
            isUpdating = false;
        }

        /// <summary>
        /// Mirrors toggleUnderline for strikethrough, driven by the isStrikeThrough flag and
        /// keeping any underline.
        /// </summary>
        private void toggleStrikeThrough()
        {
            if (isUpdating) return;
            isUpdating = true;

            TextSelection selection = richTxtBoxDescription.Selection;
            if (!selection.IsEmpty)
            {
                // Retrieve the existing decorations; a mixed selection gives no collection
                var existingDecorations = selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;

                // Copy the existing decorations except strikethrough and add the Strikethrough decoration if set
                TextDecorationCollection updatedDecorations = new TextDecorationCollection();
                if (existingDecorations != null)
                    foreach (TextDecoration decoration in existingDecorations)
                        if (decoration.Location != TextDecorationLocation.Strikethrough)
                            updatedDecorations.Add(decoration);
                if (isStrikeThrough)
                    updatedDecorations.Add(TextDecorations.Strikethrough[0]);

                // Apply the updated decorations back to the selection
                selection.ApplyPropertyValue(Inline.TextDecorationsProperty, updatedDecorations);
            }
            isUpdating = false;
        }

        /// <summary>
        /// A selection whose background is the Brushes.LightGray brush loses its background; any
        /// other or mixed background becomes LightGray.
        /// </summary>
        private void toggleCode()
        {

            if (isUpdating)
                return;

            isUpdating = true;

            // Toggle Code formatting (using a background color to represent code formatting)
            TextSelection selection = richTxtBoxDescription.Selection;

            if (!selection.IsEmpty)
            {
                object background = selection.GetPropertyValue(TextElement.BackgroundProperty);

                // The comparison is by reference against Brushes.LightGray, the same brush the
                // TextChanged handler applies for code.
                Brush newBackground = (background is Brush && (Brush)background == Brushes.LightGray) ? null : Brushes.LightGray;

                selection.ApplyPropertyValue(TextElement.BackgroundProperty, newBackground);
            }

            isUpdating = false;

        }

        /// <summary>
        /// Bullets are applied only to a non-empty selection; a bare caret leaves the document
        /// unchanged.
        /// </summary>
        private void toggleBullets()
        {
            if (isUpdating)
                return;

            isUpdating = true;

            // Toggle bullets formatting
            TextSelection selection = richTxtBoxDescription.Selection;

            if (!selection.IsEmpty)
            {
                applyListMarker(selection, TextMarkerStyle.Disc);
            }

            isUpdating = false;
        }

        /// <summary>
        /// Same as toggleBullets, with decimal markers.
        /// </summary>
        private void toggleNumbering()
        {
            if (isUpdating)
                return;

            isUpdating = true;

            // Toggle numbering formatting
            TextSelection selection = richTxtBoxDescription.Selection;

            if (!selection.IsEmpty)
            {
                applyListMarker(selection, TextMarkerStyle.Decimal);
            }

            isUpdating = false;
        }

        /// <summary>
        /// Walks from the selection start to its end, moving each paragraph it meets out of its
        /// parent collection into a ListItem of one new List. The list is then inserted before the
        /// paragraph at the selection start, or appended to the document when there is none.
        /// </summary>
        private void applyListMarker(TextSelection selection, TextMarkerStyle markerStyle)
        {
            TextPointer start = selection.Start;
            TextPointer end = selection.End;

            FlowDocument document = richTxtBoxDescription.Document;
            List list = new List
            {
                MarkerStyle = markerStyle
            };

            while (start != null && start.CompareTo(end) < 0)
            {
                Paragraph paragraph = start.Paragraph;

                if (paragraph != null)
                {
                    // The position after the paragraph is taken before the paragraph is removed,
                    // because the walk must continue from a pointer that still belongs to the
                    // document.
                    TextPointer nextStart = paragraph.ElementEnd.GetNextContextPosition(LogicalDirection.Forward);
                    paragraph.SiblingBlocks.Remove(paragraph);
                    list.ListItems.Add(new ListItem(paragraph));
                    start = nextStart;
                }
                else
                {
                    // Positions outside a paragraph are skipped one context position at a time
                    // until the selection end is reached.
                    TextPointer nextStart = start.GetNextContextPosition(LogicalDirection.Forward);

                    if (nextStart == null || nextStart.CompareTo(end) >= 0)
                    {
                        break;
                    }

                    start = nextStart;
                }
            }

            // When no paragraph was collected, the empty list is not inserted.
            if (list.ListItems.Count > 0)
            {
                Block currentParagraph = selection.Start.Paragraph;
                if (currentParagraph != null)
                {
                    document.Blocks.InsertBefore(currentParagraph, list);
                }
                else
                {
                    document.Blocks.Add(list);
                }
            }
        }


        /// <summary>
        /// Picking the colour that the selection already has uniformly resets it to black;
        /// otherwise the selection takes the picked colour. Red applied to red text gives black,
        /// and red on mixed text gives red. currentColor becomes the picked colour either way, so
        /// typed text follows it.
        /// </summary>
        private void toggleColor(SolidColorBrush color)
        {
            if (isUpdating)
                return;

            isUpdating = true;

            // Set flag to indicate manual color change
            isUserChangingSelection = false;

            TextSelection selection = richTxtBoxDescription.Selection;

            if (!selection.IsEmpty)
            {
                // A mixed-colour selection returns UnsetValue, which gives null here.
                SolidColorBrush currentColorSelection = selection.GetPropertyValue(TextElement.ForegroundProperty) as SolidColorBrush;

                Brush newColor = (currentColorSelection != null && currentColorSelection.Color == color.Color) ? Brushes.Black : color;

                selection.ApplyPropertyValue(TextElement.ForegroundProperty, newColor);
            }
            currentColor = color;
            flyout_color.hide();
            // Focus returns to the editor so typing can continue right after the flyout closes.
            richTxtBoxDescription.Focus();
            isUpdating = false;
        }

        /// <summary>
        /// Builds a rows by columns table of empty cells with 1 px black borders and inserts it
        /// after the paragraph holding the caret, or at the document end when there is none. Sizes
        /// from the flyout range from 1 to 6 in each dimension.
        /// </summary>
        private void insertTable(int rows, int columns)
        {
            Table table = new Table();

            // Add the columns
            for (int col = 0; col < columns; col++)
            {
                table.Columns.Add(new TableColumn());
            }

            TableRowGroup rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);

            // Add the rows with empty bordered cells
            for (int row = 0; row < rows; row++)
            {
                TableRow tableRow = new TableRow();
                rowGroup.Rows.Add(tableRow);
                for (int col = 0; col < columns; col++)
                {
                    // Each cell gets a paragraph with an empty run so it has a place for the caret
                    // from the start.
                    TableCell cell = new TableCell(new Paragraph(new Run("")));
                    cell.BorderBrush = new SolidColorBrush(Colors.Black);
                    cell.BorderThickness = new Thickness(1);
                    tableRow.Cells.Add(cell);
                }
            }

            table.BorderBrush = new SolidColorBrush(Colors.Black);
            table.BorderThickness = new Thickness(1);

            // Insert the table after the paragraph at the caret
            Block caretParagraph = richTxtBoxDescription.CaretPosition.Paragraph;
            if (caretParagraph != null)
            {
                richTxtBoxDescription.Document.Blocks.InsertAfter(caretParagraph, table);
            }
            else
            {
                richTxtBoxDescription.Document.Blocks.Add(table);
            }
            // Closes the flyout here as well as in flyoutTableButton_Click.
            flyout_table.hide();
        }

        /// <summary>
        /// The toolbar is refreshed only while isUserChangingSelection is true, which is after a
        /// mouse press and not after a key press or a colour pick.
        /// </summary>
        private void RichTxtBoxDescription_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (isUserChangingSelection)
            {
                updateFormattingButtons();
            }
        }

        /// <summary>
        /// Selections moved with the keyboard leave the toolbar flags unchanged until the next
        /// mouse press.
        /// </summary>
        private void RichTxtBoxDescription_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Reset the flag during keyboard navigation
            isUserChangingSelection = false;
        }

        private void RichTxtBoxDescription_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Reset the flag during mouse clicks for selection
            isUserChangingSelection = true;
        }

        /// <summary>
        /// Derives every toolbar flag and currentColor from the current selection, then repaints
        /// the buttons. A mixed selection reports UnsetValue, which counts as off, so selecting
        /// half-bold text shows bold as inactive.
        /// </summary>
        private void updateFormattingButtons()
        {
            if (isUpdating)
                return;

            isUpdating = true;

            TextSelection selection = richTxtBoxDescription.Selection;

            TextPointer pointerToCheck = selection.Start;

            // Check if the selection is empty and the cursor is between words
            if (selection.IsEmpty && pointerToCheck != null)
            {
                // Move the pointer one index backward
                if (pointerToCheck.CompareTo(pointerToCheck.DocumentStart) != 0)
                {
                    pointerToCheck = pointerToCheck.GetPositionAtOffset(-1, LogicalDirection.Backward);
                }
            }

            if (pointerToCheck == null)
            {
                // Set flag to false when function exits
                isUpdating = false;

                return;
            }

            // Update Bold button
            object fontWeight = selection.GetPropertyValue(TextElement.FontWeightProperty);
            this.isBold = (fontWeight != DependencyProperty.UnsetValue && fontWeight is FontWeight) && (FontWeight)fontWeight == FontWeights.Bold;
            changeButtonBackground(btn_bold, !isBold);

            // Update Italic button
            object fontStyle = selection.GetPropertyValue(TextElement.FontStyleProperty);
            this.isItalic = (fontStyle != DependencyProperty.UnsetValue && fontStyle is FontStyle) && (FontStyle)fontStyle == FontStyles.Italic;
            changeButtonBackground(btn_italic, !isItalic);

            // Update Underline and Strikethrough button
            object textDecorations = selection.GetPropertyValue(Inline.TextDecorationsProperty);
            // Underline and strikethrough are read from one decoration collection; UnsetValue from
            // a mixed selection or a missing collection clears both flags.
            if (textDecorations != DependencyProperty.UnsetValue)
            {
                var decorations = textDecorations as TextDecorationCollection;
                if (decorations != null)
                {
                    this.isUnderlined = decorations.Contains(TextDecorations.Underline[0]);
                    this.isStrikeThrough = decorations.Contains(TextDecorations.Strikethrough[0]);
                }
                else
                {
                    this.isUnderlined = false;
                    this.isStrikeThrough = false;
                }
            }
            else
            {
                this.isUnderlined = false;
                this.isStrikeThrough = false;
            }

            changeButtonBackground(btn_underlined, !isUnderlined);
            changeButtonBackground(btn_StrikeThrough, !isStrikeThrough);

            // Update Color button
            object color = selection.GetPropertyValue(TextElement.ForegroundProperty);
            // currentColor is replaced only when the selection has one solid colour; a mixed
            // selection keeps the previous colour.
            if (color != DependencyProperty.UnsetValue)
            {
                var colorBrush = color as SolidColorBrush;

                if (colorBrush != null)
                {
                    currentColor = colorBrush;
                }
            }
            // Update Code button
            object background = selection.GetPropertyValue(TextElement.BackgroundProperty);
            Brush isCodeBrush = (background is Brush) ? (Brush)background : null;
            // Code counts as active only when the background is the Brushes.LightGray brush
            // itself; any other or missing background counts as off.
            this.isCode = (Brush)isCodeBrush == Brushes.LightGray;
            changeButtonBackground(btn_Code, !isCode);

            // Set flag to false when function exits
            isUpdating = false;
        }
        #endregion

        #region Grid Spitter
        /// <summary>
        /// Starts a drag. The minimums are half and a third of the outer row, so with a 600 px row
        /// the chat must stay above 300 px and the input above 200 px. Mouse capture on
        /// lbl_mouseSizeCapture keeps move events coming when the pointer leaves the handle.
        /// </summary>
        private void btn_expandInput_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isDragging = true;
            chatMinHeight = row_mainChat.ActualHeight / 2;
            inputMinHeight = row_mainChat.ActualHeight / 3;
            initialMouseY = e.GetPosition(this).Y;
            initialInputHeight = row_input.ActualHeight;
            initialChatHeight = row_chat.ActualHeight;
            lbl_mouseSizeCapture.CaptureMouse();
        }

        /// <summary>
        /// Releases the capture only if a drag actually started, so stray button-up events are
        /// ignored.
        /// </summary>
        private void btn_expandInput_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                isDragging = false;
                lbl_mouseSizeCapture.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Moves the boundary by the vertical mouse offset and rejects any move that would take
        /// either row to or below its minimum. The pixel sizes are turned into star weights that
        /// are assigned crosswise, so each row's share is its own pixel size over the total.
        /// </summary>
        private void btn_expandInput_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                double deltaY = e.GetPosition(this).Y - initialMouseY;
                if (deltaY != 0)
                {
                    double newChatHeight = initialChatHeight + deltaY;
                    double newInputHeight = initialInputHeight - deltaY;

                    if (newChatHeight > chatMinHeight && newInputHeight > inputMinHeight)
                    {
                        // Example with a 600 px outer row, chat 370 px and input 230 px: the
                        // weights are 600/370 ≈ 1.62 for row_input and 600/230 ≈ 2.61 for
                        // row_chat, which gives the chat 2.61/4.23 ≈ 61.7 % of the height, about
                        // 370 px.
                        newChatHeight = row_mainChat.ActualHeight / newChatHeight;
                        newInputHeight = row_mainChat.ActualHeight / newInputHeight;

                        row_chat.Height = new GridLength(newInputHeight, GridUnitType.Star);
                        row_input.Height = new GridLength(newChatHeight, GridUnitType.Star);
                    }
                }
            }
        }
        #endregion

        #region MinMax
        /// <summary>
        /// Toggles between a 2:1 chat-to-input split and an even 1:1 split and swaps the button
        /// glyph. Any size set by dragging is replaced.
        /// </summary>
        private void btn_expandInput_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (isExpanded == true)
            {
                isExpanded = false;
                btn_expandInput.Content = chatResizeUp;
                row_chat.Height = chatUpSize;
                row_input.Height = chatDownSize;
            }
            else
            {
                isExpanded = true;
                btn_expandInput.Content = chatResizeDown;
                row_chat.Height = chatDownSize;
                row_input.Height = chatDownSize;
            }
        }

        /// <summary>
        /// The cursor is set on the main window, so it changes for the whole window while the
        /// pointer is over the splitter row.
        /// </summary>
        private void RowDefinition_MouseLeave(object sender, MouseEventArgs e)
        {
            Application.Current.MainWindow.Cursor = Cursors.Arrow;
        }

        private void RowDefinition_MouseEnter(object sender, MouseEventArgs e)
        {
            Application.Current.MainWindow.Cursor = Cursors.SizeNS;
        }
        #endregion


        /// <summary>
        /// A blue border (RGB 51, 122, 183) marks keyboard focus. The hover handlers below leave it
        /// alone while the editor is focused.
        /// </summary>
        private void richTxtBoxDescription_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.border_attachments.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 122, 183));
        }

        /// <summary>
        /// Hovering an unfocused editor darkens the border to black.
        /// </summary>
        private void richTxtBoxDescription_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!this.richTxtBoxDescription.IsKeyboardFocused)
            {
                this.border_attachments.BorderBrush = new SolidColorBrush(Colors.Black);
            }
        }

        /// <summary>
        /// Losing focus always returns the border to gray, even while the pointer is still over the
        /// editor.
        /// </summary>
        private void richTxtBoxDescription_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.border_attachments.BorderBrush = new SolidColorBrush(Colors.Gray);
        }

        /// <summary>
        /// Leaving an unfocused editor restores the gray resting border.
        /// </summary>
        private void richTxtBoxDescription_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!this.richTxtBoxDescription.IsKeyboardFocused)
            {
                this.border_attachments.BorderBrush = new SolidColorBrush(Colors.Gray);
            }
        }
    }
}
