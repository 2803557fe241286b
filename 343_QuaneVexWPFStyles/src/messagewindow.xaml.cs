using QuaneVex.WPFStyles.Classes.Chat;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using Path = System.IO.Path;

namespace QuaneVex.WPFStyles
{
	/// <summary>
	/// Interaktionslogik für MessageWindow.xaml
	/// </summary>
	///
	public partial class MessageWindow : UserControl
	{
		private string picturePath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\KIM - Kunden Intelligent Managen\Pictures\";

		private bool showAttachmentCount = false;
		private bool hasAttachments = false;
		private int attachmentsCount = 0;
		private bool isOwnMessage = false;

		private string messageID = string.Empty;

		/// <summary>
		/// Used to set the Type of the message
		/// </summary>
		public QuaneVex.WPFStyles.Classes.Chat.MessageType MessageType
		{
			get { return messageType; }
			set { messageType = value; }
		}

		public MessageType messageType = MessageType.DEFAULT;
		/// <summary>
		/// The Message itself
		/// </summary>
		private string message = string.Empty;

		/// <summary>
		/// The message sender.
		/// </summary>
		private string userName = string.Empty;
		/// <summary>
		/// Used to set the message sender
		/// </summary>
		public string UserName { get { return userName; } set { userName = value; lbl_user.Content = value; } }

		/// <summary>
		/// Used to set wether a message has attachments or not. 
		/// If true the Attachments Icon appears.
		/// </summary>
		/// 
		public bool HasAttachments
		{
			get { return hasAttachments; }
			set
			{
				hasAttachments = value;
				// Hidden rather than Collapsed keeps the button's space reserved, so the date
				// label does not shift when attachments appear.
				if (hasAttachments)
				{
					btn_attachments.Visibility = Visibility.Visible;
				}
				else
				{
					btn_attachments.Visibility = Visibility.Hidden;
				}
			}
		}
		/// <summary>
		/// Used to define wether the number of attachments should be displayed or not.
		/// If the control and group attachments are changed it can be prefereable not to show the numberic value.
		/// </summary>
		public bool ShowAttachmentCount
		{
			get { return showAttachmentCount; }
			set
			{
				showAttachmentCount = value;
				if (showAttachmentCount)
				{
					lbl_attachmentsCount.Visibility = Visibility.Visible;
				}
				else
				{
					lbl_attachmentsCount.Visibility = Visibility.Hidden;
				}
			}
		}
		/// <summary>
		/// Used to set the number of attachments of a message
		/// </summary>
		public int AttachmentsCount
		{
			get { return attachmentsCount; }
			// The count is written even when it is zero. Whether it shows depends only on
			// ShowAttachmentCount.
			set { attachmentsCount = value; lbl_attachmentsCount.Content = value; }
		}

		/// <summary>
		/// Used to change the attachment icon size
		/// </summary>
		public int AttachmentIconSize
		{
			get { return btn_attachments.IconSize; }
			set { btn_attachments.IconSize = value; }
		}
		/// <summary>
		/// Used to change the attachment count size
		/// </summary>
		public double AttachmentCountSize
		{
			get { return lbl_attachmentsCount.FontSize; }
			set { lbl_attachmentsCount.FontSize = value; }
		}
		/// <summary>
		/// Used to change the date size
		/// </summary>
		public double DateSize
		{
			get { return lbl_date.FontSize; }
			set { lbl_date.FontSize = value; }
		}


		/// <summary>
		/// Date and count use newSize, and the icon uses twice that, truncated to int. For example,
		/// 7.7 gives an icon size of 15 (15.4).
		/// </summary>
		public void changeBottomControlSize(double newSize)
		{
			this.DateSize = newSize;
			this.AttachmentCountSize = newSize;
			this.AttachmentIconSize = (int)(newSize * 2);
		}

		private string[] options = new string[] { };

		/// <summary>
		/// Used to set the options of a message => Message is reply automatically.
		/// </summary>
		public string[] Options
		{
			get { return options; }
			set
			{
				options = value;
				// A null array throws ArgumentNullException here, before the list view is touched.
				List<string> optionList = new List<string>(value);
				TextBlock tb = new TextBlock
				{
					Text = "\uF111",
					FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "/Resources/Fonts/#Font Awesome 6 Pro Solid")
				};
				for (int i = 0; i < optionList.Count; i++)
				{
					ListViewItem itm = new ListViewItem
					{
						Content = tb
					};
					Grid.SetColumn(itm, 0);
					Grid.SetRow(itm, i);


					ListViewItem itm2 = new ListViewItem();
					itm2.Content = optionList[i];

					lstBx_options.Items.Add(optionList[i]);
				}
				// The list becomes visible even when the array is empty.
				lstBx_options.Visibility = Visibility.Visible;
			}
		}
		private Color ownMessageColor = new Color { R = 221, G = 224, B = 238, A = 255 };
		private string backgroundColor = "#FFE8E8E8";

		/// <summary>
		/// Used to mark the message as own message, which gives it the own message color.
		/// </summary>
		public bool IsOwnMessage
		{
			get { return isOwnMessage; }
			set { isOwnMessage = value; Background = isOwnMessage ? new SolidColorBrush(ownMessageColor) : (SolidColorBrush)new BrushConverter().ConvertFromString(backgroundColor); }
		}

		private string timeStamp = string.Empty;
		/// <summary>
		/// Used to set the TimeStamp, which will be used to determine age of the messages.
		/// </summary>
		public string TimeStamp
		{
			get { return timeStamp; }
			set
			{
				// The value is stored before parsing, so a string DateTime.Parse rejects under the
				// current culture still ends up in the field when the setter throws.
				timeStamp = value;

				setTimeStamp();
			}
		}

		public string Message
		{
			get { return message; }
			set
			{
				message = value;
				txt_message.Text = value;
			}
		}

		/// <summary>
		/// Used to recognize the Message on reaction.
		/// </summary>
		public string MessageID
		{
			get { return messageID; }
			set { messageID = value; }
		}

		/// <summary>
		/// Used to change the background color of message.
		/// </summary>
		public string BackgroundColor
		{
			get { return backgroundColor; }
			set
			{
				backgroundColor = value;
				// Accepts any text BrushConverter parses, such as "#FFE8E8E8" or a color name.
				// Invalid text throws after the field has already been updated.
				messageWindow.Background = (SolidColorBrush)new BrushConverter().ConvertFromString(backgroundColor);

			}
		}
		public MessageWindow()
		{
			InitializeComponent();
		}
		/// <summary>
		/// It is required that the current date and time of the client are in the right format. It will be used to determine the time that the message was sent and to set the sending date. Is normally used by the internal codes.
		/// </summary>
		public void setTimeStamp()
		{
			// The label is computed once, when the timestamp is set. It does not refresh as the
			// message ages.
			TimeSpan age = DateTime.Now - DateTime.Parse(timeStamp);
			double timestamp = age.TotalSeconds;


			string date = string.Empty;
			// For example, 42.6 seconds shows "vor 43 Sekunde(n)". Math.Round rounds halves to
			// even, so 42.5 shows 42. After 90 seconds the clock time is shown, like "14:05".
			if (timestamp < 60)
			{
				date = "vor " + Math.Round(timestamp).ToString() + " Sekunde(n)";
			}
			else
			{
				// Beyond one minute only the time of day is shown, without the date.
				date = DateTime.Parse(timeStamp).ToString("HH:mm");
			}

			lbl_date.Content = date;
		}
		/// <summary>
		/// Used to forward the Event of Attachment Button to parent control
		/// </summary>
		public event RoutedEventHandler EditBtn_attachmentsValue
		{
			// Handlers attach to this MessageWindow. With Direct routing the event does not bubble
			// to parent elements, so subscribe here.
			add { AddHandler(btn_attachmentsPreviewMouseLeftButtonDownEvent, value); }
			remove { RemoveHandler(btn_attachmentsPreviewMouseLeftButtonDownEvent, value); }
		}


		/// <summary>
		/// Used to forward the Event of Attachment Button to parent control. 
		/// </summary>
		private void RaiseCustomPreviewMouseLeftButtonDownRoutedEvent()
		{
			RoutedEventArgs newEventArgs = new RoutedEventArgs(MessageWindow.btn_attachmentsPreviewMouseLeftButtonDownEvent);
			RaiseEvent(newEventArgs);
		}

		/// <summary>
		/// Direct routing means only handlers on the raising element are invoked.
		/// </summary>
		private static readonly RoutedEvent btn_attachmentsPreviewMouseLeftButtonDownEvent =
			EventManager.RegisterRoutedEvent(
				"btn_attachmentsLeftButtonDown",
				RoutingStrategy.Direct,
				typeof(RoutedEventHandler), typeof(ButtonOnlyFAIcon));

		private void Btn_reShowMessage_Click(object sender, RoutedEventArgs e)
		{

		}

		private void btn_attachments_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Forwarded on the tunneling preview event, so subscribers are notified before the
			// button handles the click itself.
			this.RaiseCustomPreviewMouseLeftButtonDownRoutedEvent();
		}
	}
}
