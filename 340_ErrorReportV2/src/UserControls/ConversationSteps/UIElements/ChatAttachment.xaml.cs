/*
 * A WPF user control that shows one chat attachment as a card with its name, size, type label and
 * icon, and on hover offers a download button that saves the file to a path the user picks. Name
 * and size come either from dependency properties, whose change callbacks refresh the labels and
 * icon, or from FilePath, which reads them from a local file. Clicking the button starts an async
 * routine that shows a spinner, asks for a save path, then tries sources in turn: a matching .png
 * in TempTicketPath, the Url, URLs from refreshed conversations and start attachments, or, when
 * Url is null, the byte array held in Tag. The isDownloading and tempSpinner fields are shared
 * with the mouse enter and leave handlers, so the hover layout holds while a download runs.
 */
using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using ErrorReportV2.Properties;
using log4net;
using Microsoft.Win32;
using QuaneVex.WPFStyles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ErrorReportV2.UserControls.ConversationSteps.UIElements
{
    /// <summary>
    /// Interaction logic for ChatAttachment.xaml
    /// </summary>
    public partial class ChatAttachment : UserControl
    {
        /// <summary>
        /// Non-null only while downloadAttachment runs; MouseEnter checks it to show the spinner
        /// instead of the download button.
        /// </summary>
        private LoadingSpinner tempSpinner;
        /// <summary>
        /// Stays true for the whole download; MouseLeave returns early while it is set, so the
        /// layout under the spinner is not reset.
        /// </summary>
        private bool isDownloading;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string filePath = string.Empty;

        private SolidColorBrush backgroundColor = Brushes.White;
        private SolidColorBrush hoverBackgroundColor = Brushes.WhiteSmoke;

        private string downloadIcon = "\uF019";

        /// <summary>
        /// Set by setIcon and read later by downloadAttachment for the .png check and
        /// duplicate-name numbering, so it reflects the most recent setIcon call.
        /// </summary>
        private string fileExtension = string.Empty;

        /// <summary>
        /// Maps the kind chosen in setIcon to the text put in btn_icon; "default" is the fallback
        /// when a kind key is missing.
        /// </summary>
        private Dictionary<string, string> kindOfIcon = new Dictionary<string, string>
        {
            { "code", "\uF1C9" },
            { "image", "\uF1C5" },
            { "pdf", "\uF1C1" },
            { "text", "\uF1C2" },
            { "video", "\uF1C8" },
            { "audio", "\uF1C7" },
            { "zip", "\uF1C6" },
            { "other", "\uF1C3" },
            { "default", "\uF15B" }
        };

        /// <summary>
        /// Changing it refreshes the name label and icon through OnFileNameChanged;
        /// downloadAttachment also reads it for the dialog and for matching attachments by name.
        /// </summary>
        public static readonly DependencyProperty FileNameProperty =
            DependencyProperty.Register("FileName", typeof(string), typeof(ChatAttachment),
                new PropertyMetadata(null, OnFileNameChanged));

        /// <summary>
        /// A byte count, shown through formatSize and compared with file lengths during the local
        /// .png lookup.
        /// </summary>
        public static readonly DependencyProperty FileSizeProperty =
            DependencyProperty.Register("FileSize", typeof(double), typeof(ChatAttachment),
                new PropertyMetadata(0.0, OnFileSizeChanged));

        /// <summary>
        /// Passed as a string to the API calls that refresh conversations and start attachments.
        /// </summary>
        public static readonly DependencyProperty TicketIdProperty =
            DependencyProperty.Register("TicketId", typeof(long), typeof(ChatAttachment),
                new PropertyMetadata(0L));

        /// <summary>
        /// When not null, downloads go through the URL sources; when null, the byte array in Tag is
        /// used instead.
        /// </summary>
        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.Register("Url", typeof(string), typeof(ChatAttachment),
                new PropertyMetadata(null));

        /// <summary>
        /// Folder scanned for a local copy when the attachment's extension is png.
        /// </summary>
        public static readonly DependencyProperty TempTicketPathProperty=
            DependencyProperty.Register("TempTicketPath", typeof(string), typeof(ChatAttachment),
                new PropertyMetadata(null));

        /// <summary>
        /// Only a change to true is handled: the download button is hidden and the control
        /// disabled, and both hover handlers ignore it.
        /// </summary>
        public static readonly DependencyProperty IsShadowAttachmentProperty =
            DependencyProperty.Register("IsShadowAttachment", typeof(bool), typeof(ChatAttachment),
                new PropertyMetadata(false, OnIsShadowAttachmentChanged));

        public ChatAttachment()
        {
            InitializeComponent();

            // The download button starts inactive and hidden; only MouseEnter reveals it.
            this.btn_download.IsActive = false;
            this.btn_download.Visibility = Visibility.Hidden;

            this.border.Background = backgroundColor;
        }

        public string Url
        {
            get { return (string)GetValue(UrlProperty); }
            set { SetValue(UrlProperty, value); }
        }
        
        public string TempTicketPath
        {
            get { return (string)GetValue(TempTicketPathProperty); }
            set { SetValue(TempTicketPathProperty, value); }
        }

        public long TicketId
        {
            get { return (long)GetValue(TicketIdProperty); }
            set { SetValue(TicketIdProperty, value); }
        }

        /// <summary>
        /// Null or empty values are ignored and leave the previous path. Labels are written
        /// directly, so FileName and FileSize keep their old values, and downloadAttachment reads
        /// those properties, not this one.
        /// </summary>
        public string FilePath
        {
            get { return filePath; }
            set
            {
                if (value != null && value != string.Empty)
                {
                    filePath = value;
                    FileInfo fi = new FileInfo(filePath);

                    setIcon(fi.Name);

                    // Reading the length through FileInfo requires the file to exist on disk.
                    setFileStats(fi.FullName);
                }
            }
        }

        public string FileName
        {
            get { return (string)GetValue(FileNameProperty); }
            set { SetValue(FileNameProperty, value); }
        }


        public bool IsShadowAttachment
        {
            get { return (bool)GetValue(IsShadowAttachmentProperty); }
            set { SetValue(IsShadowAttachmentProperty, value); }
        }

        public double FileSize
        {
            get { return (double)GetValue(FileSizeProperty); }
            set { SetValue(FileSizeProperty, value); }
        }

        private void setIcon(string fileName) 
        {
            try 
            {
                // Takes the text after the last dot: "report.final.pdf" gives "pdf", and a name
                // with no dot gives the whole name. A null name throws here, the catch swallows
                // it, and the icon, label and fileExtension keep their old values.
                fileExtension = fileName.Split('.').Last();

                string kind = "default";

                // Matching is case-sensitive, so "PNG" falls through to "other"; the "default"
                // kind is kept only if no case assigns a kind.
                switch (fileExtension)
                {
                    case "png":
                    case "bmp":
                    case "jpg":
                    case "gif":
                    case "ico":
                    case "jpeg":
                        kind="image";
                        break;

                    case "pdf":
                        kind="pdf";
                        break;

                    case "txt":
                    case "log":
                    case "doc":
                        kind="text";
                        break;

                    case "cs":
                    case "js":
                    case "py":
                    case "rb":
                    case "sh":
                    case "cpp":
                    case "css":
                    case "cmd":
                    case "php":
                    case "ps1":
                    case "bat":
                    case "c":
                    case "java":
                    case "html":
                        kind="code";
                        break;

                    case "mp4":
                    case "avi":
                        kind="video";
                        break;

                    case "mp3":
                    case "wav":
                        kind="audio";
                        break;

                    case "7z":
                    case "gz":
                    case "tar":
                    case "zip":
                    case "rar":
                        kind="zip";
                        break;

                    default:
                        kind="other";
                        break;
                }

                // Every kind assigned above is a key of kindOfIcon, so the lookup succeeds; the
                // fallback only guards against a missing key.
                btn_icon.Text = kindOfIcon.ContainsKey(kind) ? kindOfIcon[kind] : kindOfIcon["default"];
                // The type label shows the raw extension, not the kind.
                lbl_type.Content = fileExtension;
            }
            catch
            {
            }
        }

        private void setFileStats(string path)
        {
            FileInfo f = new FileInfo(path);

            lbl_fileName.Content = f.Name;
            lbl_fileSize.Content = formatSize(f.Length);
        }

        /// <summary>
        /// Uses decimal units of 1000 and rounds to two places: 2048 gives "2.05 KB", and 1,536,000
        /// gives 1536 KB, which is at least 1000, so 1.536 MB, shown as "1.54 MB". ToString follows
        /// the current culture's decimal separator.
        /// </summary>
        private string formatSize(double size)
        {
            double sizeKB = size / 1000;
            if (sizeKB >= 1000)
            {
                double sizeMB = sizeKB / 1000;
                sizeMB = Math.Round(sizeMB, 2);
                return sizeMB.ToString() + " MB";
            }

            sizeKB = Math.Round(sizeKB, 2);
            return sizeKB.ToString() + " KB";
        }

        /// <summary>
        /// Updates only the name label and icon; the size label is driven separately by FileSize.
        /// </summary>
        private static void OnFileNameChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ChatAttachment curControl = (ChatAttachment)obj;
            string fileName = (string)e.NewValue;

            curControl.lbl_fileName.Content = fileName;

            curControl.setIcon(fileName);
        }
        private static void OnIsShadowAttachmentChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ChatAttachment curControl = (ChatAttachment)obj;

            // Setting the property back to false leaves the control disabled and the button
            // hidden.
            if((bool)e.NewValue == true)
            {
                curControl.btn_download.Visibility = Visibility.Hidden;
                curControl.IsEnabled = false;
            }

        }

        private static void OnFileSizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ChatAttachment curControl = (ChatAttachment)obj;
            Double size = (Double)e.NewValue;

            curControl.lbl_fileSize.Content = curControl.formatSize(size);
        }

        /// <summary>
        /// Swaps the type label and icon for the download button, or for the spinner while a
        /// download is in progress.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            if(IsShadowAttachment) { return; }

            this.border.Background = hoverBackgroundColor;
            this.lbl_type.Visibility = Visibility.Hidden;
            this.lbl_typeBackground.Visibility = Visibility.Hidden;
            this.btn_icon.Visibility = Visibility.Hidden;

            if (tempSpinner != null) 
            {
              tempSpinner.Visibility = Visibility.Visible;
              return;
            }

            this.btn_download.IsActive = true;
            this.btn_download.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Restores the normal card layout unless a download is running, in which case the cleanup
        /// at the end of downloadAttachment does it.
        /// </summary>
        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            if (IsShadowAttachment) { return; }

            if (isDownloading) { return; }

            this.border.Background = backgroundColor;
            this.btn_download.Visibility = Visibility.Hidden;
            this.lbl_type.Visibility = Visibility.Visible;
            this.lbl_typeBackground.Visibility = Visibility.Visible;
            this.btn_icon.Visibility = Visibility.Visible;
            this.btn_download.IsActive = false;
        }

        /// <summary>
        /// downloadAttachment is async void, so this handler returns as soon as the method first
        /// awaits.
        /// </summary>
        private void btn_download_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
             downloadAttachment();
        }

        /// <summary>
        /// Property values and Tag are captured up front; Tag must hold a byte array or null for
        /// the cast to succeed.
        /// </summary>
        private async void downloadAttachment() 
        {
            isDownloading = true;

            string attURL = Url;
            string savePath;
            long ticketId = TicketId;
            string tempTicketPath = TempTicketPath;
            byte[] fileData = (byte[])Tag;

            // The spinner goes into the download button's cell with z-index 10 and a row span of
            // 10 so it covers that area.
            tempSpinner = new LoadingSpinner();
            Panel.SetZIndex(tempSpinner, 10);
            Grid.SetColumn(tempSpinner, Grid.GetColumn(btn_download));
            Grid.SetRow(tempSpinner, Grid.GetRow(btn_download));
            Grid.SetRowSpan(tempSpinner, 10);
            mainGrid.Children.Add(tempSpinner);

            btn_download.IsActive = false;
            btn_download.Visibility = Visibility.Hidden;
            btn_icon.Visibility = Visibility.Hidden;
            tempSpinner.Visibility = Visibility.Visible;

            lbl_type.Visibility = Visibility.Hidden;
            lbl_typeBackground.Visibility = Visibility.Hidden;
            tempSpinner.Start();

            // Extension includes the dot, for example ".png", and is used to build the dialog
            // filter.
            FileInfo fileInfo = new FileInfo(FileName);
            savePath = openNewFileDialog(FileName, fileInfo.Extension);

            // An empty path means the dialog was cancelled or failed; the UI is restored and
            // isDownloading cleared, and the next MouseEnter shows the download button again.
            if (savePath == string.Empty)
            {
                tempSpinner.Visibility = Visibility.Collapsed;
                tempSpinner.Stop();         
                mainGrid.Children.Remove(tempSpinner);
                tempSpinner = null;

                this.border.Background = backgroundColor;
                this.lbl_type.Visibility = Visibility.Visible;
                this.lbl_typeBackground.Visibility = Visibility.Visible;
                this.btn_icon.Visibility = Visibility.Visible;
                
                isDownloading = false;

                log.Debug("No path selected download is aborted");
                return;
            }

            bool success = false;
            try
            {
                // If the chosen path exists, a counter is inserted before the extension: "a.png"
                // becomes "a(1).png", then "a(2).png", and so on up to "(99)".
                int n = 1;
                if (File.Exists(savePath))
                {
                    savePath = savePath.Replace("." + fileExtension, "");
                    savePath += string.Format("({0}).{1}", n, fileExtension);

                    while (n < 99)
                    {
                        if (!File.Exists(savePath))
                        {
                            break;
                        }

                        savePath = savePath.Replace(string.Format("({0}).{1}", n, fileExtension), "");

                        n++;
                        savePath += string.Format("({0}).{1}", n, fileExtension);
                    }
                }

                // Only png attachments are looked up locally, matched by exact name and by byte
                // length equal to FileSize.
                if (fileExtension == "png")
                {
                    DirectoryInfo di = new DirectoryInfo(tempTicketPath);
                    foreach (FileInfo file in di.GetFiles().ToList())
                    {
                        if (file.Extension == ".png" && file.Name == FileName && file.Length == FileSize)
                        {
                            // Copies the local file's bytes to the chosen path; the loop still
                            // goes on over the remaining files.
                            File.WriteAllBytes(savePath, File.ReadAllBytes(file.FullName));
                            success = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error, such as a null or missing TempTicketPath folder, is logged and leads
                // to the network or byte-array sources.
                log.Error(ex);
                success = false;
            }

            //Attachment was not found in the local ticket folder
            if (!success)
            {
                //Fallback download through URL 
                if (attURL != null)
                {
                    // The download runs on a pool thread via Task.Run, and blocking on .Result
                    // there keeps the UI thread free.
                    await Task.Run(() => success = downloadAttachmentByURL(attURL, savePath ?? "").Result);

                    //File could not be downloaded by uploaded URL
                    if (!success)
                    {
                        //Search in specific conversation for attacht URL
                        List<Conversation> conversations = ErtAPIActions.getRefreshedConversations(ticketId.ToString());
                        // break leaves only the inner loop, so each conversation holding an
                        // attachment with this name triggers its own download to the same path,
                        // and success reflects the last attempt.
                        foreach (Conversation c in conversations)
                        {
                            foreach (Attachment att in c.attachments)
                            {
                                if (att.name == FileName)
                                {
                                    await Task.Run(() => success = downloadAttachmentByURL(att.attachment_url, savePath ?? "").Result);
                                    break;
                                }
                            }
                        }

                        //File still not found. Try the ticket's start attachments
                        if (!success)
                        {
                            // Start attachments may come back null, which is checked; only the
                            // first name match is downloaded.
                            List<Attachment> attachments = ErtAPIActions.getRefreshedStartAttachment(ticketId.ToString());
                            if (attachments != null)
                            {
                                foreach (Attachment firstAttachment in attachments)
                                {
                                    if (firstAttachment.name == FileName)
                                    {
                                        await Task.Run(() => success = downloadAttachmentByURL(firstAttachment.attachment_url, savePath ?? "").Result);
                                        break;
                                    }
                                }
                            }

                            if (!success)
                            {
                                // Shown only after the Url, conversation and start attachment
                                // sources have all failed.
                                log.Error("Cant Download Data via URL!");
                                MessageBox.Show(ErrorReportV2.Properties.Resources.error_download, ErrorReportV2.Properties.Resources.Error, 
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
                else if (fileData != null)
                {
                    // Reached only when Url is null; the byte array is written straight to the
                    // chosen path.
                    success = saveAttachment(fileData, savePath ?? "");

                    if (!success)
                    {
                        log.Error("Cant save Data via Byte Array!");
                        MessageBox.Show(ErrorReportV2.Properties.Resources.error_download, ErrorReportV2.Properties.Resources.Error, 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    log.Error("File neither available as byte array nor as download link (Corrupted file)!");
                    MessageBox.Show(ErrorReportV2.Properties.Resources.error_download, ErrorReportV2.Properties.Resources.Error, 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Same cleanup as the cancel path, run after success or failure alike.
            tempSpinner.Visibility = Visibility.Collapsed;
            tempSpinner.Stop();
            mainGrid.Children.Remove(tempSpinner);
            tempSpinner = null;

            this.border.Background = backgroundColor;
            this.lbl_type.Visibility = Visibility.Visible;
            this.lbl_typeBackground.Visibility = Visibility.Visible;
            this.btn_icon.Visibility = Visibility.Visible;
            
            isDownloading = false;
        }

        /// <summary>
        /// Folder picker rooted at the Desktop; returns an empty string if the user does not
        /// confirm.
        /// </summary>
        private string getSavePathForDownload()
        {
            //Open Windows-Explorer to choose a location for saving the file
            System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowser.RootFolder = Environment.SpecialFolder.Desktop;

            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return folderBrowser.SelectedPath;
            }
            return string.Empty;
        }
        /// <summary>
        /// With extension ".png" the filter becomes ".png | *.png". Returns an empty string on
        /// cancel or on any exception, which downloadAttachment treats as an abort.
        /// </summary>
        private string openNewFileDialog(string fileName, string extension)
        {

            try
            {
                SaveFileDialog sfd = new SaveFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    FileName = fileName,
                    Filter = extension + " | *" + extension,
                    DefaultExt = extension,
                    FilterIndex = 1,
                    Title = "Download " + fileName
                };


                if ((bool)sfd.ShowDialog())
                {
                    return sfd.FileName;
                }

            }
            catch (Exception e)
            {
                log.Error("Could not open file dialog", e);
            }

            return "";           
        }

        /// <summary>
        /// Overwrites any existing file; exceptions are logged and reported as false.
        /// </summary>
        private bool saveAttachment(byte[] fileBytes, string savePath)
        {
            try
            {
                File.WriteAllBytes(savePath, fileBytes);
                return true;
            }
            catch (Exception e)
            {
                log.Error("Could not save file", e);
                return false;
            }
        }

        /// <summary>
        /// Streams the response body into the file, replacing any existing one; any network or file
        /// error is logged and returns false, which moves the caller on to the next source.
        /// </summary>
        private async Task<bool> downloadAttachmentByURL(string downloadURL, string savePath)
        {
            try
            {
                HttpClient client = new HttpClient();
                using (var stream = await client.GetStreamAsync(downloadURL))
                {
                    using (var fileStream = new FileStream(savePath, FileMode.Create))
                    {
                        await stream.CopyToAsync(fileStream);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error("Could not download file", e);
                return false;
            }
        }
    }
}
