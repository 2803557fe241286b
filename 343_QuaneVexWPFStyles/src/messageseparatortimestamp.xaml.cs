using System;
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
	/// <summary>
	/// Interaktionslogik für MessageSeparatorTimestamp.xaml
	/// </summary>
	public partial class MessageSeparatorTimestamp : UserControl
	{
		/// <summary>
		/// Only the XAML initialization runs here, so the label stays empty until setTimeStamp is
		/// called.
		/// </summary>
		public MessageSeparatorTimestamp()
		{
			InitializeComponent();
		}


		/// <summary>
		/// Used to set the TimeStamp, if og. user wants to only use the message separator e.g. for a information
		/// </summary>
		public void setTimeStamp(DateTime timeStamp)
		{
			// Dates are compared as "dd.MM" strings, so the year plays no part in the match.
			string today = DateTime.Now.ToString("dd.MM");
			string yesterday = DateTime.Now.AddDays(-1).ToString("dd.MM");
			string messageDate = timeStamp.ToString("dd.MM");

			if (messageDate == today)
			{
				lbl_message.Content = "Heute";
			}
			else if (messageDate == yesterday)
			{
				lbl_message.Content = "Gestern";
			}
			else
			{
				// Older dates show day, full month name and year, for example "05 March 2024",
				// with the month name following the current culture.
				lbl_message.Content = timeStamp.ToString("dd MMMM yyyy");
			}
		}
	}
}
