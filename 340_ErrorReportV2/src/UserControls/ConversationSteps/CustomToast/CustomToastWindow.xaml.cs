/*
 * Shows a topmost notification window for updated tickets in the bottom-right corner of the work
 * area. It closes itself after ten seconds, on either button, or when the parent window closes.
 * showMessage receives the updater, an avatar cache and the updated entries. For one entry it
 * shows the last conversation's sender avatar, title and body, and for any other count a summary.
 * The avatar comes from the cache, then from Gravatar, then falls back to initials. The body is
 * converted from HTML into a FlowDocument with inline attachment images.
 */
using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using ErrorReportV2.UserControls.ConversationSteps.UIElements;
using GravatarSharp.Core;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Timers;
using log4net;
using Brushes = System.Windows.Media.Brushes;

namespace ErrorReportV2.UserControls.ConversationSteps.CustomToast
{
    /// <summary>
    /// Interaction logic for CustomToastWindow.xaml
    /// </summary>
    public partial class CustomToastWindow : Window
    {
        /// <summary>
        /// One-shot timer created in window_Loaded; its Elapsed handler runs off the UI thread, so
        /// closing goes through the Dispatcher.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Stored by showMessage and used when the user clicks to see the tickets.
        /// </summary>
        private ConversationUpdater viewer;
        /// <summary>
        /// Last conversation of the single updated entry; set only in the single-ticket case.
        /// </summary>
        private Conversation message;
        private int ticketCount;
        /// <summary>
        /// Handed back unchanged to viewer.showNotifedTicket when the show button is pressed.
        /// </summary>
        private List<UpdateEntry> updatedEntries;

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public CustomToastWindow(MainWindow parentWindow)
        {
            InitializeComponent();

            // Ties the toast's lifetime to the main window so it is closed together with it.
            parentWindow.Closed += (object s, EventArgs e) => { Close(); };

            try
            {
                Topmost = true;
                ShowInTaskbar = false;
                // Positioning waits for Loaded because ActualWidth and ActualHeight are known only
                // after layout.
                Loaded += window_Loaded;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Requests the avatar synchronously with a 5-second timeout; the URL carries the MD5 of
        /// the email and d=404, so Gravatar answers 404 for an address without an avatar,
        /// EnsureSuccessStatusCode throws and the catch returns null. Null therefore means no
        /// avatar, a network error or a timeout alike.
        /// </summary>
        private BitmapImage getGravatarImage(string email)
        {
            try
            {
                log.Debug("Get Gravatar Image for email " + email);
                string lUrl = string.Empty;

                lUrl = "http://www.gravatar.com/avatar/" + Hashing.CalculateMd5Hash(email) + "?s=&d=404&r=PG";

                HttpClient httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(5);

                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, lUrl);
                var _response = httpClient.SendAsync(httpRequestMessage).Result;

                // raise an Exceptions if not 200
                _response.EnsureSuccessStatusCode();

                // start bitmap stream
                var _image = new BitmapImage();
                using (Stream stream = _response.Content.ReadAsStreamAsync().Result)
                {
                    _image.BeginInit();
                    _image.StreamSource = stream;
                    // OnLoad reads the whole stream during EndInit, so the image stays usable
                    // after the using block disposes the stream; Freeze makes it usable from other
                    // threads.
                    _image.CacheOption = BitmapCacheOption.OnLoad;
                    _image.EndInit();
                    _image.Freeze();
                }

                return _image;
            }
            // no Gravatar Icon for this email
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Exactly one entry shows details; any other count, including zero, takes the
        /// multiple-tickets branch with the count in the title. A single entry with no
        /// conversations leaves image, title and body as they are.
        /// </summary>
        public void showMessage(ConversationUpdater viewer, Dictionary<string, BitmapImage> gravatarDic, List<UpdateEntry> updatedEntries)
        {
            log.Debug("Show Message in Toast");

            this.viewer = viewer;

            ticketCount = updatedEntries.Count;
            this.updatedEntries = updatedEntries;

            if (ticketCount == 1)
            {
                if (updatedEntries[0].conversations.Count > 0)
                {
                    message = updatedEntries[0].conversations.Last();

                    //img
                    string start = message.user_email.Split('@')[0];
                    // The cache is keyed by the part of the email before '@', e.g. "ab.cd@host"
                    // looks up "ab.cd".
                    if (gravatarDic.ContainsKey(start))
                    {
                        //Case: profile-image cached
                        image.ImageSource = gravatarDic[start];
                    }
                    else
                    {
                        //Case: no profile-image in cache
                        BitmapImage gImage = getGravatarImage(message.user_email); //Get image from Gravatar

                        if (gImage != null)
                        {
                            //Case: got online (gravatar) profile image
                            image.ImageSource = gImage;
                        }
                        else
                        {
                            //Case: internet error , no gravatar found, default
                            setDefaultPic(message.user_email);

                            // The initials icon and label are made visible only when neither the
                            // cache nor Gravatar supplied a picture.
                            img_IconCompany.Visibility = Visibility.Visible;
                            lbl_IconCompany.Visibility = Visibility.Visible;
                        }
                    }

                    //title
                    txt_Title.Text = String.Format(Properties.Resources.toast_caption, message.ticket_id);

                    //msg body 
                    var parsed = getFlowDocFromMessage(message);
                    if (parsed != null)
                    {
                        // The dictionary holds one entry whose key is the number of attachment
                        // images; each image lifts the window 100 px, e.g. two images move it 200
                        // px up, matching the 100 px maximum image height.
                        txt_Message.Document = parsed.First().Value;

                        // shift window up when picture is displayed
                        Top = Top - (100 * parsed.First().Key);
                    }
                }
            }
            //multiple tickets
            else
            {
                txt_Title.Text = String.Format(Properties.Resources.toast_multiCaption, ticketCount);

                FlowDocument doc = new FlowDocument();
                Paragraph paragraph = new Paragraph();
                paragraph.Inlines.Add(new Run(Properties.Resources.toast_multi));
                doc.Blocks.Add(paragraph);
                txt_Message.Document = doc;
            }
        }

        /// <summary>
        /// Writes one or two initials into the label; when no letters come back the label keeps its
        /// XAML content.
        /// </summary>
        private void setDefaultPic(string userEmail)
        {
            List<char> startLetter = new List<char>();
            startLetter = getStartLetterOfName(userEmail);

            if (startLetter != null && startLetter.Count > 0)
            {
                if(startLetter.Count < 2)
                {
                    lbl_IconCompany.Content = startLetter[0].ToString();
                    return;
                }

                lbl_IconCompany.Content = startLetter[0].ToString() + startLetter[1].ToString();
            }
        }

        /// <summary>
        /// Upper-cases the address, splits the part before '@' on dots and takes the first
        /// character of the first two pieces: "ab.cd.ef@host" gives 'A','C' and "abc@host" gives
        /// 'A'.
        /// </summary>
        private List<char> getStartLetterOfName(string userEmail)
        {
            userEmail = userEmail.ToUpper();
            string[] name = userEmail.Split('@')[0].Split('.');

            if (name.Length >= 2)
            {
                return new List<char>() {
                    name[0][0], name[1][0]
                };
            }
            else
            {
                if (name.Length < 1)
                    return null;

                return new List<char>() {
                name[0][0]
            };
            }
        }

        /// <summary>
        /// Moves the Toast into the bottom right corner of the working area.
        /// </summary>
        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            // WorkArea excludes the taskbar; the right edge is aligned with it and the bottom sits
            // 10 px below its bottom edge.
            Rect workingArea = SystemParameters.WorkArea;
            Left = workingArea.Right - ActualWidth;
            Top = workingArea.Bottom - ActualHeight + 10;

            // Fires once after 10000 ms (ten seconds) because AutoReset is false.
            timer = new Timer(10000);
            timer.AutoReset = false;
            timer.Elapsed += endToast;
            timer.Start();
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so Close is marshalled to the UI thread;
        /// exceptions from a window already closed by another path are swallowed.
        /// </summary>
        private void endToast(object sender, ElapsedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() => { Close(); }));
            }
            catch
            {
                //Something went wrong while trying to close the window. This only shouldn't effect the performance,
                //but there are other exceptions thrown by the window.close overlay al already closed.
            }
        }

        private void btn_showTicket_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                    // A failure here is only logged; the toast closes either way.
                    viewer.showNotifedTicket(updatedEntries);

            }
            catch(Exception ex)
            {
                log.Error(ex);
            }
            this.Dispatcher.Invoke(new Action(() => { Close(); }));
        }

        private void btn_removeToast_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() => { Close(); }));
        }

        #region convert conversation-elements

        /// <summary>
        /// Parses the new conversation to FlowDocument(s) (WPF Output).
        /// </summary>
        /// <param name="con">Message(Conversation) from API</param>
        /// <returns>Parsed result (FlowDocuments)</returns>
        private static Dictionary<int, FlowDocument> getFlowDocFromMessage(Conversation con)
        {
            // Uses body, else content, else an empty string, and cuts it at the first "---".
            // Attachment URLs are then walked in order: the HTML before each is converted to
            // blocks, followed by an image block, and the remainder is converted at the end. Any
            // exception yields null, which showMessage treats as no body.
            try
            {
                //Get body of conversation
                Dictionary<int, FlowDocument> result = new Dictionary<int, FlowDocument>();

                string bodyContent = string.Empty;

                if (con.body == null)
                {
                    if (con.content == null)
                        bodyContent = string.Empty;
                    else
                        bodyContent = con.content;
                }
                else
                    bodyContent = con.body;

                //Devide the Content to text and pictures
                FlowDocument flowDoc = new FlowDocument();

                // Everything from the first "---" onward is dropped, e.g. "Hi---quoted" becomes
                // "Hi".
                if (bodyContent.IndexOf("---") != -1)
                    bodyContent = bodyContent.Remove(bodyContent.IndexOf("---"));

                Regex urls = new Regex(@"\b(?:https?://|www\.)\S+\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                List<string> imageUrls = new List<string>();
                foreach(Match s in urls.Matches(bodyContent))
                {
                    // Only URLs on the attachment host become images; other links stay in the
                    // converted text.
                    if(s.Value.IndexOf("https://attachment.freshdesk.com") != -1)
                    {
                        imageUrls.Add(s.Value);
                    }
                }

                foreach (string image in imageUrls)
                {
                    // Converts the text up to one character before the URL, dropping the character
                    // directly before it; Math.Max keeps the length at 0 when the URL starts at
                    // index 0 or 1.
                    var textFlowBeforeImg = CustomConverters.convertHtmlToRtf(bodyContent.Substring(0, Math.Max(0, bodyContent.IndexOf(image) - 1)));

                    flowDoc.Blocks.AddRange(textFlowBeforeImg.Blocks.ToList());

                    var uiContainer = new BlockUIContainer(new PictureImage
                    {
                        Source = new BitmapImage(new Uri(image)),
                        MaxWidth = 100,
                        MaxHeight = 100,
                        Stretch = System.Windows.Media.Stretch.Fill,
                        HorizontalAlignment = HorizontalAlignment.Left
                    });
                    uiContainer.IsEnabled = true;
                    uiContainer.Margin = new Thickness(0.0);
                    flowDoc.Blocks.Add(uiContainer);

                    // After each image the text is consumed through the URL and then up to and
                    // including the next '>', so the rest of the tag isn't rendered; the next URL
                    // is searched in this shortened string. With no '>' left, IndexOf gives -1 and
                    // Remove(0, 0) changes nothing.
                    bodyContent = bodyContent.Remove(0, bodyContent.IndexOf(image) + image.Length);      //Delete substring before <\img>
                    bodyContent = bodyContent.Remove(0, bodyContent.IndexOf(">") + 1);                  //Delete substring <img ...
                }
                var temp = CustomConverters.convertHtmlToRtf(bodyContent);
                flowDoc.Blocks.AddRange(temp.Blocks.ToList());

                // Zero padding and NaN page sizes let the document size itself to the toast
                // instead of a fixed page.
                flowDoc.PagePadding = new Thickness(0.0);
                flowDoc.PageWidth = double.NaN;
                flowDoc.PageHeight = double.NaN;
                
                result.Add(imageUrls.Count(), flowDoc);
                
                return result;
            }
            catch (Exception e)
            {
                log.Error(e);
                return null;
            }
        }

        #endregion
    }
}
