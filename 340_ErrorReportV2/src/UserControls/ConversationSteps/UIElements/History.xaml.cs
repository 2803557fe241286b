/*
 * Shows a ticket's conversation history as a chat and builds the chat items from ticket
 * conversations. initialFill stores the ticket directory and the conversation overview, then
 * passes each Conversation through addMessage. addMessage calls addMessageUnify, which builds a
 * ChatMessage with its attachments, cached or downloaded pictures, a Gravatar icon and a display
 * name, and appends it to ChatMessages. The delegate properties are then handed to the chat
 * control cc_histroy, with ChatMessages as its items source; ContentControlDeliverer renders each
 * message's HTML into a read-only RichTextBox and places inline attachment images in it. Picture
 * clicks open one shared zoom window held in zoomImage, or reload the ticket when the picture is a
 * placeholder.
 */
using GravatarSharp.Core;
using log4net;
using MarkupConverter;
using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using ErrorReportV2.UserControls.DesignElements;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaneVex.WPFStyles;
using static QuaneVex.WPFStyles.ChatControl;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Markup;

namespace ErrorReportV2.UserControls.ConversationSteps.UIElements
{
    /// <summary>
    /// Interaction logic for History.xaml
    /// </summary>
    public partial class History : UserControl
    {
        /// <summary>
        /// Logger named after the declaring type, so every log entry from this control is filed
        /// under History.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
         public static readonly int HEIGHT_PICTURE = 80;
        /// <summary>
        /// Set by initialFill and used by reloadPicture to rebuild the conversation elements, so a
        /// reload only works after initialFill has run.
        /// </summary>
        private ConversationOverview overview;

        /// <summary>
        /// Joins first name and last name with one space; a string concatenated with null adds
        /// nothing, so a missing first name gives a leading space, e.g. null and "Berg" give "
        /// Berg". An item that is not a ChatMessage gives an empty name.
        /// </summary>
        public StringDeliverer NameDeliverer
        {
            get
            {
                return (obj) =>
                {
                    var chatMessage = obj as ChatMessage;
                    if (chatMessage == null)
                    {
                        return string.Empty;
                    }

                    return chatMessage.User_FirstName + " " + chatMessage.User_Name;
                };
            }
        }

        /// <summary>
        /// Takes the first character of the first name and of the last name and skips empty parts,
        /// e.g. "Anna" and "Berg" give "AB", and only "Berg" gives "B".
        /// </summary>
        public StringDeliverer InitialsDeliverer
        {
            get
            {
                return (obj) =>
                {
                    var chatMessage = obj as ChatMessage;
                    if (chatMessage != null)
                    {
                        string firstInitial = string.IsNullOrEmpty(chatMessage.User_FirstName) ? string.Empty : chatMessage.User_FirstName.Substring(0, 1);
                        string secondInitial = string.IsNullOrEmpty(chatMessage.User_Name) ? string.Empty : chatMessage.User_Name.Substring(0, 1);

                        return firstInitial + secondInitial;
                    }

                    return string.Empty;

                };
            }
        }

        /// <summary>
        /// Returns the message's own read state; an item that is not a ChatMessage is reported as
        /// Sent.
        /// </summary>
        public ReadingStateDeliverer ReadStateDeliverer
        {
            get
            {
                return (obj) =>
                {
                    var chatMessage = obj as ChatMessage;
                    if (chatMessage != null)
                    {
                        return chatMessage.readStates;
                    }

                    return ReadStates.Sent;
                };
            }
        }

        /// <summary>
        /// Returns the stored sending time, or the current time for an item that is not a
        /// ChatMessage.
        /// </summary>
        public DateTimeDeliverer DateDeliverer
        {
            get
            {
                return (obj) =>
                {
                    var chatMessage = obj as ChatMessage;
                    if (chatMessage != null)
                    {
                        return chatMessage.SendingTime;
                    }

                    return DateTime.Now;
                };
            }
        }

        /// <summary>
        /// Round-trips the block through a XAML string, which gives a copy that belongs to no
        /// document, so it can be added to the RichTextBox while the original stays in its
        /// temporary FlowDocument.
        /// </summary>
        private static Block CloneBlock(Block original)
        {
            return XamlReader.Parse(XamlWriter.Save(original)) as Block;
        }


        /// <summary>
        /// new Uri throws on relative or malformed text; the catch logs it and returns null, and
        /// the caller then simply leaves the image out.
        /// </summary>
        private BitmapImage loadBitmapImage(string url)
        {
            try
            {
                BitmapImage myBitmapImage = new BitmapImage();
                myBitmapImage.BeginInit();
                myBitmapImage.UriSource = new Uri(url);
  
                myBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                myBitmapImage.EndInit();

                return myBitmapImage;

            } catch(Exception e)
            {
                log.Error($"Bitmap couldnt be loaded, {e}");
                return null;
            }
        }

        /// <summary>
        /// Renders one chat message. The HTML is cut at the first "---", and each attachment image
        /// URL splits the rest into a part before the URL (converted HTML to RTF to blocks)
        /// followed by the image paragraph. The remaining HTML is converted last. The page width is
        /// then sized from the widest table and the measured text width. Any failure returns a
        /// TextBlock with fallback text instead of the RichTextBox.
        /// </summary>
        public WpfControlDeliverer ContentControlDeliverer
        {
            get
            {
                return (obj) =>
                {
                    try
                    {
                        
                        var chatMessage = obj as ChatMessage;
                        if (chatMessage != null)
                        {

                            // Tracks the widest table seen so far plus its 25 unit padding; it
                            // only grows, so the page width follows the widest table.
                            double maxBlockwidth = 0;
                            double maxLinemsgLength = 0;

                            // Upper bound for text-driven page width, two thirds of the control's
                            // current width; e.g. ActualWidth 600 gives 396.
                            double maxMessageLength = ActualWidth * 0.66;

                            RichTextBox rtb = new RichTextBox();
                            rtb.IsReadOnly = true;
                            rtb.Background = Brushes.Transparent;
                            rtb.BorderBrush = Brushes.Transparent;
                            rtb.FontFamily = new FontFamily("/QuaneVex.Toolkit;component/Resources/Fonts/#Roboto");
                            rtb.FocusVisualStyle = null;
                            rtb.BorderThickness = new Thickness(0);
                            rtb.BorderBrush = Brushes.Transparent;
                            // Vertical scrolling is hidden while the document is filled; both
                            // scrollbars are switched to their final settings once sizing is done.
                            rtb.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                            rtb.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;


                            // A new RichTextBox document starts with an empty paragraph; removing
                            // all blocks makes the rendered content begin with the first converted
                            // block.
                            while (rtb.Document.Blocks.FirstBlock != null)
                            {
                                rtb.Document.Blocks.Remove(rtb.Document.Blocks.FirstBlock);
                            }
                            try
                            {

                                var msg = chatMessage.Message;


                                // Everything from the first "---" on is dropped, e.g.
                                // "Hello<br>---<br>older text" keeps only "Hello<br>".
                                int docStart = msg.IndexOf("---");

                                if (docStart != -1)
                                {
                                    msg = msg.Remove(docStart);
                                }

                                // Empty div wrappers would turn into blank paragraphs after
                                // conversion, so they are removed before the HTML is parsed.
                                msg = msg.Replace("<div></div>", "");
                                msg = msg.Replace("<div><br></div>", "");
                                msg = msg.Replace("<br>/span", "/span");


                                Regex urlRx = new Regex(@"\b(?:https?://|www\.)\S+\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

                                List<string> imageUrls = new List<string>();
                          

                                // Only URLs on the attachment host prefix are treated as inline
                                // images; every other URL stays in the text and is rendered as
                                // ordinary content.
                                foreach (Match match in urlRx.Matches(msg))
                                {
                                    if (match.Value.IndexOf("https://attachment.freshdesk.com") != -1)
                                    {
                                        imageUrls.Add(match.Value);
                                    }
                                }
                                // Each image URL is handled in message order: the HTML in front of
                                // it is rendered, the image follows, and msg is then cut to what
                                // comes after the image tag, so the next IndexOf finds the next
                                // URL.
                                foreach (var url in imageUrls)
                                {
                                    // The prefix stops one character before the URL, so the
                                    // character directly in front of it is left out of the
                                    // rendered text.
                                    string imageInstertPoint = msg.Substring(0, msg.IndexOf(url) - 1);

                                    FlowDocument handlerFlow = new FlowDocument();

                                    // The HTML fragment is converted to RTF and loaded into a
                                    // temporary FlowDocument through a TextRange, which yields WPF
                                    // blocks that can then be copied into the RichTextBox.
                                    string imageInsertPointConvert = HtmlToRtfConverter.ConvertHtmlToRtf(imageInstertPoint);
                                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(imageInsertPointConvert)))
                                    {
                                        TextRange tempTr = new TextRange(handlerFlow.ContentStart, handlerFlow.ContentEnd);
                                        tempTr.Load(ms, DataFormats.Rtf);
                                        // Trailing blocks whose text is only whitespace are
                                        // dropped so no blank gap appears above the image; tables
                                        // are kept even when their text is blank. Leading blanks
                                        // are not trimmed here, unlike the final segment.
                                        while (handlerFlow.Blocks.LastBlock != null && (string.IsNullOrWhiteSpace(new TextRange(handlerFlow.Blocks.LastBlock.ContentStart, handlerFlow.Blocks.LastBlock.ContentEnd).Text) && !(handlerFlow.Blocks.LastBlock is Table)))
                                        {
                                            handlerFlow.Blocks.Remove(handlerFlow.Blocks.LastBlock);
                                        }
                                    }



                                    // Iterates a snapshot list, so the loop does not walk
                                    // handlerFlow's live block collection while blocks are added
                                    // to the other document.
                                    foreach (Block asd in handlerFlow.Blocks.ToList<Block>())
                                    {
                                        rtb.BeginChange();
                                        // The width of a table is the sum of its column widths
                                        // plus 25; e.g. columns 120 and 80 give 225, which becomes
                                        // the page width if no wider table came before.
                                        if (asd is Table)
                                        {
                                            double tableWidth = 0;
                                            foreach (TableColumn y in ((Table)asd).Columns)
                                            {
                                                tableWidth += y.Width.Value;
                                            }
                                            rtb.Document.Blocks.Add(asd as Table);
                                            if (tableWidth + 25 > maxBlockwidth)
                                            {
                                                maxBlockwidth = tableWidth + 25;
                                                rtb.Document.PageWidth = tableWidth + 25;
                                            }
                                        }
                                        else
                                        {
                                            // Non-table blocks are copied and forced to left
                                            // alignment, whatever alignment the converted RTF
                                            // carried.
                                            var clone = CloneBlock(asd);
                                            clone.TextAlignment = TextAlignment.Left;
                                            rtb.Document.Blocks.Add(clone);
                                        }
                                        rtb.EndChange();
                                    }




                                    // Cuts the message to just after the URL and then to just
                                    // after the next '>', which drops the rest of the image tag;
                                    // e.g. `a.png" alt="x">Rest` leaves "Rest".
                                    msg = msg.Remove(0, msg.IndexOf(url) + url.Length);
                                    msg = msg.Remove(0, msg.IndexOf(">") + 1);

                                    // If the download or URI fails, no image paragraph is added
                                    // and rendering goes on with the following text.
                                    BitmapImage imageFromNetwork = loadBitmapImage(url);

                                    if(imageFromNetwork != null)
                                    {
                                        var image = new Image();
                                        image.Source = imageFromNetwork;
                                        image.Stretch = Stretch.None;
                                        // The handlers capture this Image, so hovering changes
                                        // only its cursor and a click opens the zoom window with
                                        // its own source.
                                        image.MouseEnter += (o, e) => Image_MouseEnter(image);
                                        image.MouseLeave += (o, e) => Image_MouseLeave(image);
                                        image.PreviewMouseLeftButtonDown += (o, e) => Image_PreviewMouseLeftButtonDown(image.Source);
                                        image.HorizontalAlignment = HorizontalAlignment.Left;
                                        image.IsHitTestVisible = true;
                                        // A UI element cannot sit in a flow document by itself, so
                                        // the Image is wrapped in an inline container inside a new
                                        // paragraph.
                                        Paragraph paragraph = new Paragraph(new InlineUIContainer(image));
                                        rtb.Document.Blocks.Add(paragraph);
                                    }
                                    
                                }

                                // Converts whatever HTML is left after the last image, or the
                                // whole message when there was no image URL, in the same way as
                                // the segments above.
                                FlowDocument tempFlow = new FlowDocument();

                                var msgConvert = HtmlToRtfConverter.ConvertHtmlToRtf(msg);
                                using (MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(msgConvert)))
                                {
                                    TextRange tr = new TextRange(tempFlow.ContentStart, tempFlow.ContentEnd);
                                    tr.Load(memStream, DataFormats.Rtf);
                                    while (tempFlow.Blocks.LastBlock != null && (string.IsNullOrWhiteSpace(new TextRange(tempFlow.Blocks.LastBlock.ContentStart, tempFlow.Blocks.LastBlock.ContentEnd).Text) && !(tempFlow.Blocks.LastBlock is Table)))
                                    {
                                        tempFlow.Blocks.Remove(tempFlow.Blocks.LastBlock);
                                    }
                                    // Unlike the image segments, this final part also drops
                                    // leading blank blocks, so no empty space appears above the
                                    // message text.
                                    while (tempFlow.Blocks.FirstBlock != null && (string.IsNullOrWhiteSpace(new TextRange(tempFlow.Blocks.FirstBlock.ContentStart, tempFlow.Blocks.FirstBlock.ContentEnd).Text) && !(tempFlow.Blocks.FirstBlock is Table)))
                                    {
                                        tempFlow.Blocks.Remove(tempFlow.Blocks.FirstBlock);
                                    }


                                }

                                // Same copy rule as for the image segments: tables are added
                                // directly and may widen the page, other blocks are cloned and
                                // left-aligned.
                                foreach (Block asd in tempFlow.Blocks.ToList<Block>())
                                {
                                    rtb.BeginChange();
                                    if (asd is Table)
                                    {
                                        double tableWidth = 0;
                                        foreach (TableColumn y in ((Table)asd).Columns)
                                        {
                                            tableWidth += y.Width.Value;
                                        }
                                        rtb.Document.Blocks.Add(asd as Table);
                                        if (tableWidth + 25 > maxBlockwidth)
                                        {
                                            maxBlockwidth = tableWidth + 25;
                                            rtb.Document.PageWidth = tableWidth + 25;
                                        }

                                    }
                                    else
                                    {
                                        var clone = CloneBlock(asd);
                                        clone.TextAlignment = TextAlignment.Left;
                                        rtb.Document.Blocks.Add(clone);
                                    }
                                    rtb.EndChange();
                                }


                            }
                            catch (Exception e)
                            {
                                log.Error($"ChatMessage could not be deserialized correctly, {e}");
                                return new TextBlock() { Text = "No ChatMessage" };
                            }



                            // Measures the document's plain text with the RichTextBox font to
                            // estimate how wide it needs to be; 40 units of padding are added to
                            // the measured width.
                            TextRange shortSizeTr = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);

                            FormattedText shortSizeMeasure = new FormattedText(shortSizeTr.Text.Trim(new[] { '\r', '\n' }), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(rtb.FontFamily, rtb.FontStyle, rtb.FontWeight, rtb.FontStretch),
                            rtb.FontSize, Brushes.Black, new NumberSubstitution(), 1);




                            maxLinemsgLength = shortSizeMeasure.WidthIncludingTrailingWhitespace + 40;

                            // PageWidth stays NaN unless a table set it. double.Equals treats NaN
                            // as equal to NaN, unlike ==, so this branch runs for table-free
                            // messages. The width is clamped to at least 100 and at most
                            // maxMessageLength; e.g. text 60 wide gives 100+ → 100, text 250 gives
                            // 290, text 500 gives 540 and is capped at 396 when ActualWidth is
                            // 600.
                            if (rtb.Document.PageWidth.Equals(double.NaN))
                            {
                                if (maxLinemsgLength < 100)
                                {
                                    rtb.Document.PageWidth = 100;
                                }
                                else if (maxLinemsgLength < maxMessageLength)
                                {
                                    rtb.Document.PageWidth = maxLinemsgLength;
                                }
                                else
                                {
                                    rtb.Document.PageWidth = maxMessageLength;
                                }
                            }

                            // A table may have set a page width narrower than the text; the page
                            // is then widened to the text width, capped at maxMessageLength. E.g.
                            // table 225 and text 290 give 290. A table wider than the cap keeps
                            // its own width.
                            if (rtb.Document.PageWidth < maxLinemsgLength)
                            {
                                if (maxLinemsgLength < maxMessageLength)
                                {
                                    rtb.Document.PageWidth = maxLinemsgLength;
                                }
                                else
                                {
                                    rtb.Document.PageWidth = maxMessageLength;
                                }
                            }

                            rtb.HorizontalAlignment = HorizontalAlignment.Stretch;
                            rtb.VerticalAlignment = VerticalAlignment.Stretch;
                            // With the width fixed, horizontal scrolling appears only when content
                            // is wider than the page, and vertical scrolling is turned off so the
                            // box grows with its content.
                            rtb.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                            rtb.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;

                            return rtb;
                        }

                        // Items other than ChatMessage get the same fallback text block as a
                        // failed conversion.
                        log.Debug("Loaded Obj is not a ChatMessage obj");
                        return new TextBlock() { Text = "No ChatMessage" };
                    }
                    catch (Exception e)
                    {
                        log.Error($"Unknown Error, {e}");
                        return new TextBlock() { Text = "No ChatMessage" };
                    }
                };
            }
        }

        /// <summary>
        /// Icon is the cached Gravatar image set by addMessageUnify; it can be null when none was
        /// found, and it is null for items that are not chat messages.
        /// </summary>
        public BitmapDeliverer IconDeliverer
        {
            get
            {
                return (obj) =>
                {
                    var chatMessage = obj as ChatMessage;
                    if (chatMessage != null)
                    {
                        return chatMessage.Icon;
                    }

                    return null;
                };
            }
        }

        /// <summary>
        /// A message counts as "own" only when User_Id is 1, which addMessage assigns to customer
        /// messages.
        /// </summary>
        public ValueComparer IsOwnComparer
        {
            get
            {
                return (obj) =>
                {
                    var chatMessage = obj as ChatMessage;
                    return chatMessage != null && chatMessage.User_Id == 1;
                };
            }
        }

        /// <summary>
        /// Two items share an owner when both are ChatMessage objects with equal User_Email; string
        /// equality also makes two null emails match, and any other item type gives false.
        /// </summary>
        public Comparer OwnerComparer
        {
            get
            {
                return (obj1, obj2) =>
                {
                    var chatmsg1 = obj1 as ChatMessage;
                    if (chatmsg1 != null)
                    {
                        var chatmsg2 = obj2 as ChatMessage;
                        if (chatmsg2 != null)
                        {
                            return chatmsg1.User_Email == chatmsg2.User_Email;
                        }
                    }

                    return false;
                };
            }
        }

        /// <summary>
        /// One chat entry, filled by addMessageUnify and read back by the deliverer delegates and
        /// by the chat control's bindings.
        /// </summary>
        public class ChatMessage
        {
            public string Message { get; set; }

            /// <summary>
            /// Defaults to the creation time; addMessageUnify overwrites it with the conversation's
            /// creation time converted to local time.
            /// </summary>
            public DateTime SendingTime { get; set; } = DateTime.Now;

            /// <summary>
            /// Set by addMessage to 1 for customer messages and 2 for all others; IsOwnComparer
            /// relies on the value 1.
            /// </summary>
            public int User_Id { get; set; }
            public string User_Name { get; set; }

            public string User_FirstName { get; set; }
            public string User_Email { get; set; }

            public BitmapImage Icon { get; set; }

            /// <summary>
            /// Both attachment lists start empty, so addMessageUnify can add to them without null
            /// checks.
            /// </summary>
            public List<PictureAsAttachment> ImageAttachments { get; set; } = new List<PictureAsAttachment>();

            public List<GeneralAttachment> Attachments { get; set; } = new List<GeneralAttachment>();

            /// <summary>
            /// When picture attachments exist, the top margin is the sum of their heights plus 25,
            /// which makes room for the pictures above the message.
            /// </summary>
            public Thickness AttachmentMargin { get; set; } = new Thickness(0, 0, 0, 0);

            /// <summary>
            /// Set only when the conversation has an attachments array; otherwise it keeps the enum
            /// default, which is Visible.
            /// </summary>
            public Visibility imgVisibility { get; set; }

            /// <summary>
            /// Starts as Sent; addMessage marks non-customer messages, and earlier messages, as
            /// Read.
            /// </summary>
            public ReadStates readStates { get; set; } = ReadStates.Sent;

        }

        /// <summary>
        /// One picture attachment in a message. isDeprecated marks a placeholder, and a click on it
        /// reloads the ticket instead of zooming. Tag holds the ticket id as a boxed long, which
        /// the click handler casts back.
        /// </summary>
        public class PictureAsAttachment
        {
            public string PictureName { get; set; } = "";

            /// <summary>
            /// Glyph drawn as the hover cursor over the picture; placeholders switch it to a
            /// different glyph.
            /// </summary>
            public string OnPictureSymbol { get; set; } = "\uF002";

            public ImageSource AttachmentSource { get; set; }

            /// <summary>
            /// Pixel-independent height of the loaded image, summed in addMessageUnify to size
            /// AttachmentMargin.
            /// </summary>
            public double AttachmentHeight { get; set; }

            public bool isDeprecated { get; set; } = false;

            public Object Tag { get; set; }

            public String toolTip { get; set; }

        }

        /// <summary>
        /// Any attachment of a message, picture or not. isShadowAttachment is true when the
        /// conversation gave neither a URL nor file data for it.
        /// </summary>
        public class GeneralAttachment
        {
            public string FileName { get; set; }

            public double FileSize { get; set; }

            public long TicketId{ get; set; }

            public string Url { get; set; }
            public string TempTicketPath { get; set; }
            public bool isShadowAttachment { get; set; } = false;

            public byte[] FileData { get; set; }
        }

        /// <summary>
        /// Items source of the chat control; addMessage appends to it and replaces entries by index
        /// to refresh their read state.
        /// </summary>
        public ObservableCollection<ChatMessage> ChatMessages { get; } = new ObservableCollection<ChatMessage>();

        /// <summary>
        /// Base folder for saved picture attachments; resolveTicketPath keeps every file path
        /// inside it and falls back to the working directory when it is empty.
        /// </summary>
        private string ticketDir;
        /// <summary>
        /// The one open zoom window; any previous window is closed before a new one is opened.
        /// </summary>
        private ZoomImage zoomImage = null;
        public History()

        {
            InitializeComponent();
        }

        /// <summary>
        /// Stores the directory and overview before any message is built, because picture lookups
        /// need ticketDir. The method adds all messages with a 50 ms pause between them and then
        /// wires the delegates and items source into the chat control. An exception is logged and
        /// leaves whatever was already added.
        /// </summary>
        public async Task initialFill(ConversationOverview overview, string ticketDir, List<Conversation> cons)
        {
            try
            {
                log.Debug($"Initial Fill of History with {cons.Count} conversations");
                this.ticketDir = ticketDir;
                this.overview = overview;
                // The overview is also attached to overviewHolder's Tag, where the XAML side can
                // reach it.
                overviewHolder.Tag = overview;

                foreach (var con in cons)
                {
                    addMessage(con);
                    // The sleep runs on a pool thread and is awaited, so the UI thread stays free
                    // during each 50 ms pause between messages.
                    await Task.Run(() => System.Threading.Thread.Sleep(50));
                }

                // The delegates and the items source are assigned only after every message is in
                // ChatMessages, so the control first renders the complete list.
                cc_histroy.DateDeliverer = DateDeliverer;
                cc_histroy.IconDeliverer = IconDeliverer;
                cc_histroy.InitialsDeliverer = InitialsDeliverer;
                cc_histroy.IsOwnComparer = IsOwnComparer;
                cc_histroy.MessageOwnerComparer = OwnerComparer;
                cc_histroy.NameDeliverer = NameDeliverer;
                cc_histroy.ContentControlDeliverer = ContentControlDeliverer;
                cc_histroy.ItemsSource = ChatMessages;
                cc_histroy.ShowReadState = true;
                cc_histroy.ReadStateDeliverer = ReadStateDeliverer;
                cc_histroy.ShowNewItemsNotification = true;

            }
            catch (Exception e)
            {
                log.Error($"Initial Fill failed, {e}");
            }

        }

        /// <summary>
        /// Converts one conversation, sets its ownership and read state, and appends it. An
        /// incoming non-customer message arrives as Read and marks the earlier messages as read
        /// too. If addMessageUnify returned null, the first property assignment throws, the catch
        /// logs it and nothing is added.
        /// </summary>
        public void addMessage(Conversation conversation)
        {
            try
            {
                log.Debug("Add Message to History");

                var msg = addMessageUnify(conversation);

                if (conversation.isCustomerMessage)
                {
                    msg.User_Id = 1;
                }
                else
                {
                    msg.User_Id = 2;

                    msg.readStates = ReadStates.Read;
                    // Only the last entry is checked: if it is already Read, earlier entries are
                    // left as they are.
                    if (ChatMessages.Count > 0)
                    { 
                        if (ChatMessages.Last().readStates == ReadStates.Sent)
                        {
                            log.Debug("Change readState");

                            // ChatMessage has no change notification, so each entry is set to null
                            // and back in place; the two Replace notifications make the chat
                            // control render it again with its new read state.
                            foreach (var item in ChatMessages.ToList())
                            {
                                item.readStates = ReadStates.Read;
                                var i = ChatMessages.IndexOf(item);
                                
                                ChatMessages[i] = null;

                                ChatMessages[i] = item;
                            }
                        }

                    }
                   
                }

                ChatMessages.Add(msg);
            }
            catch(Exception e)
            {
                log.Error($"Add Message failed, {e}");
            }
        }

        /// <summary>
        /// OnLoad makes the bitmap read the whole file during EndInit, so the file stream can be
        /// closed by the using block and the file is not kept locked. A missing or unreadable file
        /// returns null.
        /// </summary>
        public ImageSource getImage(string filePath)
        {
            try
            {
                BitmapImage image = new BitmapImage();

                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }


                return image;
            }
            catch (Exception e)
            {
                log.Error($"Get image failed, {e}");
                return null;
            }
        }

        /// <summary>
        /// Builds a Gravatar URL from the hash of the email returned by Hashing.CalculateMd5Hash,
        /// with d=404 so a missing avatar answers 404, which EnsureSuccessStatusCode turns into an
        /// exception and a null result. The request blocks on .Result with a 5 second timeout.
        /// Freezing makes the bitmap usable from other threads and in the shared cache.
        /// </summary>
        private BitmapImage getGravatarImage(string email)
        {
            try
            {
                String downloadGravatarUrl = string.Empty;

                downloadGravatarUrl = "http://www.gravatar.com/avatar/" + Hashing.CalculateMd5Hash(email);
                downloadGravatarUrl += "?s=" + "";
                downloadGravatarUrl += "&d=" + "404";
                downloadGravatarUrl += "&r=" + "PG";

              
                var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(5);

                var httpRequestMessage = new HttpRequestMessage(
                    HttpMethod.Get, downloadGravatarUrl);

                HttpResponseMessage response = httpClient.SendAsync(httpRequestMessage).Result;
                response.EnsureSuccessStatusCode();
                



                BitmapImage myBitmapImage = new BitmapImage();

                using (var imgStream = response.Content.ReadAsStreamAsync().Result)
                {
                    myBitmapImage.BeginInit();
                    myBitmapImage.StreamSource = imgStream;

                    
                    myBitmapImage.CacheOption = BitmapCacheOption.OnLoad;


                    myBitmapImage.EndInit();
                    myBitmapImage.Freeze();
                }




                return myBitmapImage;

            }
            catch
            {
                log.Error("Couldnt get gravatarImage for email " + email);
                return null;
            }
        }

        /// <summary>
        /// Fetches fresh start attachments and conversations for the ticket and has the overview
        /// rebuild its elements. The first conversation takes the ticket id of the second and the
        /// start attachments, so at least two conversations are needed. Failures are only logged.
        /// </summary>
        private async Task reloadPicture(long ticketId)
        {
            try
            {
                log.Debug($"Reload Picture for ticket {ticketId}");

                var api_attachments = ErtAPIActions.getRefreshedStartAttachment(ticketId.ToString());
                List<Conversation> api_conversations = ErtAPIActions.getRefreshedConversations(ticketId.ToString());

                if (api_conversations != null)
                {
                    api_conversations[0].ticket_id = api_conversations[1].ticket_id;
                    api_conversations[0].attachments = api_attachments.ToArray();
                    await overview.loadConversationUiElements(api_conversations);
                }
                else
                {
                    log.Error($"Could not update Conversations from ticket {ticketId}");
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }

           
        }

        /// <summary>
        /// Downloads a file into the ticket folder. CreateNew never overwrites an existing file. A
        /// failure after the file was created deletes the partial file. If the failure came before
        /// that and its message says the file already exists, this counts as success, since the
        /// picture is already on disk.
        /// </summary>
        private async Task<bool> tryPictureDownload(string downloadUrl, string fileName)
        {
            string targetPath = null;
            bool fileCreated = false;
            try
            {
                var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(5);

                targetPath = resolveTicketPath(fileName);

                // fileCreated is set only once both the download stream and the new file are open,
                // so the cleanup never deletes a file this call did not create.
                using (Stream contentStream = await httpClient.GetStreamAsync(downloadUrl),
                                fileStream = new FileStream(targetPath, FileMode.CreateNew))
                {
                    fileCreated = true;
                    await contentStream.CopyToAsync(fileStream);
                }

                return true;
            }
            catch (Exception e)
            {
                if (fileCreated)
                {
                    try
                    {
                        File.Delete(targetPath);
                    }
                    catch (Exception deleteError)
                    {
                        log.Error("Could not remove incomplete file", deleteError);
                    }
                }
                else if (e.Message.Contains("already exists"))
                {
                    return true;
                }
                log.Error("Could not download file", e);
                return false;
            }
            
        }

        /// <summary>
        /// Saves the drawing bitmap as BMP into memory and rewinds the stream, so WPF decodes from
        /// its start. OnLoad reads it fully before the using block disposes the stream. Used for
        /// the placeholder picture.
        /// </summary>
        private BitmapImage bitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            try
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                    memory.Position = 0;
                    BitmapImage bitmapimage = new BitmapImage();
                    bitmapimage.BeginInit();
                    bitmapimage.StreamSource = memory;
                    bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapimage.EndInit();
                    return bitmapimage;
                }
            }
            catch(Exception e)
            {
                log.Error(e);
                return null;
            }


        }

        /// <summary>
        /// Combines and normalizes the path, then requires it to start with the base folder plus a
        /// separator, compared case-insensitively. E.g. base C:\t with "a.png" gives C:\t\a.png,
        /// while "..\a.png" normalizes to C:\a.png and throws. A rooted file name replaces the base
        /// in Path.Combine and is rejected unless it lies inside.
        /// </summary>
        private string resolveTicketPath(string fileName)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(ticketDir) ? "." : ticketDir);
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"File name {fileName} leads outside the ticket directory");
            }
            return fullPath;
        }

        /// <summary>
        /// Returns the full path only when the file exists inside the ticket folder; a missing file
        /// or a rejected name gives an empty string, which callers treat as "not saved".
        /// </summary>
        private string getSavedImagePath(string fileName)
        {
            try
            {  
                string fullPath = resolveTicketPath(fileName);

                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
                else
                {
                    return string.Empty;
                }

            }
            catch (Exception e)
            {
                log.Error($"Couldnt get Imagepath, filename {fileName}, {e}");
                return string.Empty;
            }
        }

       
        /// <summary>
        /// Builds a ChatMessage from one conversation, step by step: general attachments, picture
        /// attachments with their heights and margin, message text, cached Gravatar icon, and a
        /// display name split into first and last name. Any error escaping the steps is logged and
        /// gives null.
        /// </summary>
        private ChatMessage addMessageUnify(Conversation message)
        {
            try
            {
                //Eintrag erstellen
                ChatMessage chatMessage = new ChatMessage();
                chatMessage.SendingTime = message.created_at.ToLocalTime();
                var conMessage = chatMessage;

                // Every attachment goes into the general list; those with neither URL nor file
                // data are marked as shadow attachments and keep no location.
                if (message.attachments != null && message.attachments.Length != 0)
                {
                    foreach (var att in message.attachments)
                    {
                        if (att.attachment_url == null && att.attachment_file == null)

                        {
                            conMessage.Attachments.Add(new GeneralAttachment { FileName = att.name, FileSize = att.size, TicketId = message.ticket_id, isShadowAttachment = true });
                        }
                        else
                        {
                            conMessage.Attachments.Add(new GeneralAttachment { FileName = att.name, FileSize = att.size, TicketId = message.ticket_id, Url = att.attachment_url, FileData = att.attachment_file, TempTicketPath = ticketDir });
                        }

                    }
                }

                conMessage.User_Email = message.user_email;

                if (message.attachments != null) { 
                    double attachmentHeights = 0;
                    foreach (Attachment attachment in message.attachments)
                    {
                        try
                        {
                            FileInfo fileCheck = new FileInfo(attachment.name);
                            // Only ".jpg" and ".png" count as pictures, and the comparison is
                            // case-sensitive, so ".JPG" is handled as a plain attachment only.
                            if (fileCheck.Extension == ".jpg" || fileCheck.Extension == ".png")
                            {

                                // URL pictures are read from the ticket folder when already saved;
                                // otherwise they are downloaded and read again from disk. Every
                                // failure path sets the placeholder, the reload tooltip and glyph,
                                // and isDeprecated.
                                if (attachment.attachment_url != null)
                                {
                                    var picture = new PictureAsAttachment();
                                    picture.Tag = message.ticket_id;
                                    picture.toolTip = Properties.Resources.tooltip_sizeUpDown;
                                    picture.PictureName = attachment.name;
                                    string filepath = getSavedImagePath(attachment.name);


                                    if (filepath != string.Empty)
                                    {
                                        log.Debug($"Get image from file {filepath}");
                                        var imageFile = getImage(filepath);

                                        //Check for corruption
                                        if(imageFile != null)
                                        {
                                            picture.AttachmentSource = imageFile;
                                            picture.AttachmentHeight = picture.AttachmentSource.Height;
                                        }

                                    }
                                    else
                                    {
                                        log.Debug($"Get image from download {attachment.attachment_url}");
                                        // The asynchronous download runs on the thread pool and is
                                        // awaited synchronously there; Task.Run gives it no UI
                                        // synchronization context to resume on while the calling
                                        // thread waits on .Result.
                                        var isDownloaded = Task<bool>.Run<bool>(() => tryPictureDownload(attachment.attachment_url, attachment.name)).Result;

                                        if (!isDownloaded)
                                        {
                                            log.Debug("Set default image, failed download");
                                            picture.AttachmentSource = bitmapToImageSource(Properties.Resources.messageimageplaceholder);
                                            picture.toolTip = Properties.Resources.tooltip_reloadPicture;
                                            picture.AttachmentHeight = picture.AttachmentSource.Height;
                                            picture.OnPictureSymbol = "\uF06E";
                                            picture.isDeprecated = true;
                                        }
                                        else
                                        {
                                            // Even after a successful download the path is checked
                                            // again, since the file may still be missing or
                                            // unreadable; each case gets its own log text.
                                            filepath = getSavedImagePath(attachment.name);

                                            if (filepath != string.Empty)
                                            {

                                                picture.AttachmentSource = getImage(filepath);

                                                if (picture.AttachmentSource != null)
                                                {
                                                    picture.AttachmentHeight = picture.AttachmentSource.Height;
                                                }
                                                else
                                                {
                                                    log.Debug("Set default image, corrupted data");
                                                    picture.AttachmentSource = bitmapToImageSource(Properties.Resources.messageimageplaceholder);
                                                    picture.toolTip = Properties.Resources.tooltip_reloadPicture;
                                                    picture.AttachmentHeight = picture.AttachmentSource.Height;
                                                    picture.OnPictureSymbol = "\uF06E";
                                                    picture.isDeprecated = true;
                                                }
                                            }
                                            else
                                            {
                                                log.Debug("Set default image, failed load");
                                                picture.AttachmentSource = bitmapToImageSource(Properties.Resources.messageimageplaceholder);
                                                picture.toolTip = Properties.Resources.tooltip_reloadPicture;
                                                picture.AttachmentHeight = picture.AttachmentSource.Height;
                                                picture.OnPictureSymbol = "\uF06E";
                                                picture.isDeprecated = true;
                                            }
                                        }
                                    }

                                    // Heights are added even for placeholders, so the margin
                                    // covers every picture shown.
                                    attachmentHeights += picture.AttachmentHeight;
                                    conMessage.ImageAttachments.Add(picture);

                                }
                                else if (attachment.attachment_file != null)
                                {
                                    string filepath = getSavedImagePath(attachment.name);
                                    var picture = new PictureAsAttachment();
                                    picture.Tag = message.ticket_id;
                                    picture.PictureName = attachment.name;
                                    picture.AttachmentSource = getImage(filepath);
                                    picture.AttachmentHeight = picture.AttachmentSource.Height;

                                    attachmentHeights += picture.AttachmentHeight;

                                    conMessage.ImageAttachments.Add(picture);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error(e);

                        }



                    }

                    // Example: pictures 80 and 120 high give 200, plus 20 is 220, and the top
                    // margin becomes 225.
                    if (conMessage.ImageAttachments.Count() > 0)
                    {
                        conMessage.imgVisibility = Visibility.Visible;

                        attachmentHeights += 20;

                        conMessage.AttachmentMargin = new Thickness(0, attachmentHeights + 5, 0, 0); 
                    }
                    else
                    {
                        conMessage.imgVisibility = Visibility.Collapsed;
                    }
                }

                // The message text prefers body, falls back to content, and is empty when both are
                // null.
                var msgString = string.Empty;
                if (message.body == null)
                {
                    if (message.content == null)
                    {
                        msgString = string.Empty;
                    }
                    else
                    {
                        msgString = message.content;
                    }
                }
                else
                {
                    msgString = message.body;
                }

                conMessage.Message = msgString;

                // The cache key is the email with '@' replaced by '.'. Only successful lookups are
                // cached in the shared dictionary, so a failed lookup is tried again for the next
                // message from that address.
                string gravatarId = message.user_email.Replace("@", ".");


                if (!GlobalDictionaryClass.gravatarDic.ContainsKey(gravatarId))
                {
                    var gravatarImage = getGravatarImage(message.user_email);

                    if (gravatarImage != null)
                    {
                        GlobalDictionaryClass.gravatarDic.Add(gravatarId, gravatarImage);
                       conMessage.Icon = gravatarImage;
                    }
                }
                else
                {
                    conMessage.Icon = GlobalDictionaryClass.gravatarDic[gravatarId];
                }

                try
                {
                    conMessage.User_Name = message.user_name;

                    string[] chatUserName;

                    if (conMessage.User_Name == string.Empty || conMessage.User_Name == null)
                    {
                        chatUserName = gravatarId.Split(new[] { '.' });
                    }
                    else
                    {
                        chatUserName = conMessage.User_Name.Split(new[] { ' ' });
                    }

                    // Only the first two parts are used, each with its first letter upper-cased,
                    // e.g. "Anna" and "Berg". A single part becomes the last name and the first
                    // name stays unset.
                    if (chatUserName.Length > 1)
                    {
                        conMessage.User_FirstName = chatUserName[0][0].ToString().ToUpper() + chatUserName[0].Substring(1);
                        conMessage.User_Name = chatUserName[1][0].ToString().ToUpper() + chatUserName[1].Substring(1);
                    }
                    else
                    {
                        conMessage.User_Name = chatUserName[0][0].ToString().ToUpper() + chatUserName[0].Substring(1);
                    }
                }
                catch
                {
                    conMessage.User_Name = "unbekannt";
                }

                return conMessage;
            }
            catch(Exception e)
            {
                log.Error(e);
            }

            return null;
        }


       
       

        /// <summary>
        /// A click on a normal picture closes any open zoom window and opens a new one on the UI
        /// thread. A click on a placeholder starts reloadPicture without awaiting it, so the
        /// handler returns at once and reload errors are logged inside reloadPicture.
        /// </summary>
        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ListViewItem li = sender as ListViewItem;

                if (li != null)
                {
                    // The list item's content is expected to be a PictureAsAttachment; a different
                    // type throws on the cast and is logged by the catch.
                    PictureAsAttachment attPicture = (PictureAsAttachment)li.Content;

                    if(attPicture != null)
                    {
                        if (!attPicture.isDeprecated)
                        {
                            if (zoomImage != null)
                            {
                                zoomImage.Close();
                            }

                            this.Dispatcher.Invoke(() =>
                            {
                                ZoomForImage zoomHandler = new ZoomForImage();

                                  zoomImage = zoomHandler.zoomImage(attPicture.AttachmentSource, this);
                            });
                        }
                        else
                        {
                            reloadPicture((long)attPicture.Tag);
                        }
                        

                    }
                    
                }
            }
            catch (Exception ex)
            {
                log.Error($"Couldnt handle picture left click, {ex}");

            }
        }

        /// <summary>
        /// Replaces the mouse cursor with the picture's glyph, drawn white on dark pictures and
        /// black on light ones. The cursor is cleared first; if IsDark throws, for example for a
        /// source that is not a BitmapSource, it stays hidden until MouseLeave restores the arrow.
        /// </summary>
        private void ListViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                ListViewItem li = sender as ListViewItem;
                if (li != null)
                {
                    PictureAsAttachment attPicture = (PictureAsAttachment)li.Content;

                    if(attPicture != null)
                    {
                        this.Cursor = Cursors.None;

                        bool isGetBrushBlack = IsDark(attPicture.AttachmentSource);
                        SolidColorBrush toBrush = Brushes.Black; 
                        if (isGetBrushBlack)
                        {
                            toBrush = Brushes.White;
                        }
                        else
                        {
                            toBrush = Brushes.Black;
                        }
                        TextBlock tb = new TextBlock()
                        {
                            Text = attPicture.OnPictureSymbol,
                            FontSize = 25,
                            Foreground = toBrush,
                            FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "/Resources/Fonts/#Font Awesome 5 Pro Solid")
                        };
                        this.Cursor = CustomCursor.CreateCursor(tb, 7, 7);
                    }
                    
                }
            }
            catch(Exception x)
            {
                log.Error(x.Message);
            }

        }

        /// <summary>
        /// Converts the image to Bgra32 so every pixel is four bytes in blue, green, red, alpha
        /// order, then counts pixels whose weighted brightness rounds below 40. The image is dark
        /// when at least half its pixels are. E.g. R 30, G 40, B 20 gives 8.97+23.48+2.28=34.73,
        /// rounded 35, so that pixel is dark. Alpha is ignored. A zero-size image gives 0/0, which
        /// is NaN, so the result is false.
        /// </summary>
        public bool IsDark(ImageSource source)
        {
            BitmapSource bitmapSource = source as BitmapSource;
            if (bitmapSource == null)
                throw new ArgumentException("Provided ImageSource is not a BitmapSource or is not initialized correctly.");

            if (bitmapSource.Format != PixelFormats.Bgra32)
            {
                var formattedBitmapSource = new FormatConvertedBitmap();
                formattedBitmapSource.BeginInit();
                formattedBitmapSource.Source = bitmapSource;
                formattedBitmapSource.DestinationFormat = PixelFormats.Bgra32;
                formattedBitmapSource.EndInit();
                bitmapSource = formattedBitmapSource;
            }

            int width = bitmapSource.PixelWidth;
            int height = bitmapSource.PixelHeight;
            // Rounds bits up to whole bytes; for Bgra32 this is (32+7)/8 = 4.
            int bytesPerPixel = (bitmapSource.Format.BitsPerPixel + 7) / 8;
            byte[] pixelData = new byte[width * height * bytesPerPixel];
            // Rows are packed with no padding, so the stride is exactly width times four bytes and
            // the buffer holds every pixel once.
            int stride = width * bytesPerPixel;

            bitmapSource.CopyPixels(pixelData, stride, 0);

            int darkPixelCount = 0;
            byte darkPixelThreshold = 40;
            double darkPixelPercentageThreshold = 0.5;
            double size = width * height;
            for (int i = 0; i < pixelData.Length; i += bytesPerPixel)
            {
                var blue = pixelData[i];
                var green = pixelData[i + 1];
                var red = pixelData[i + 2];

                // Calculate luminocity (as in https://en.wikipedia.org/wiki/Relative_luminance).
                if ((byte)Math.Round((0.299 * red + 0.587 * green + 0.114 * blue)) < darkPixelThreshold)
                    darkPixelCount++;
            }

            return ((double)darkPixelCount / size) >= darkPixelPercentageThreshold;
        }

        /// <summary>
        /// Restores the arrow cursor on the control after a picture item's hover cursor.
        /// </summary>
        private void ListViewItem_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
               
                    
                    this.Cursor = Cursors.Arrow;
                
            }
            catch(Exception x)
            {
                log.Error(x.Message);
            }
        }

        /// <summary>
        /// Same zoom logic as for list pictures: closes the previous zoom window, then builds a new
        /// one on the UI thread for the clicked inline image.
        /// </summary>
        private void Image_PreviewMouseLeftButtonDown(ImageSource imageSource)
        {
            try
            {
                if (zoomImage != null)
                {
                    zoomImage.Close();
                }

                this.Dispatcher.Invoke(() =>
                {
                    ZoomForImage zoomHandler = new ZoomForImage();

                    zoomImage = zoomHandler.zoomImage(imageSource, this);
                });

            }catch(Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Sets a glyph cursor on the inline image itself, always black and in the light font
        /// style, unlike list pictures, whose cursor colour follows IsDark.
        /// </summary>
        private void Image_MouseEnter(Image image)
        {
           
            try
            {
                image.Cursor = Cursors.None;

                TextBlock tb = new TextBlock()
                {
                    Text = "\uF002",
                    FontSize = 25,
                    Foreground = Brushes.Black,
                    FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "/Resources/Fonts/#Font Awesome 5 Pro Light")
                };
                image.Cursor = CustomCursor.CreateCursor(tb, 7, 7);
            }
            catch (Exception x)
            {
                log.Error(x.Message);
            }

        }

        /// <summary>
        /// Resets only this image's cursor to the arrow; the control's own cursor is not touched.
        /// </summary>
        private void Image_MouseLeave(Image image)
        {
            try
            {

                image.Cursor = Cursors.Arrow;

            }
            catch (Exception x)
            {
                log.Error(x.Message);

            }
        }
    }
}
