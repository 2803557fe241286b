/*
 * Shows a text block inside a hyperlink and, when it is clicked, starts the hyperlink's target
 * through the shell so the system's default handler opens it. The display text and address fields
 * reach the controls only once their setters run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace QuaneVex.WPFStyles
{
	/// <summary>
	/// Interaktionslogik für CustomHyperlink.xaml
	/// </summary>
	public partial class CustomHyperlink : UserControl
	{
		string displayText = "Link";
		public string DisplayText
		{
			get { return displayText; }
			set 
			{ 
				displayText = value;
				txtbox.Text = displayText;
			}
		}
		string url = "https://www.vendor.example/";
		public string URL
		{
			get { return url; }
			set 
			{ 
				url = value;
				// new Uri throws UriFormatException for a relative or malformed string, and by
				// then the field has already been updated.
				hyperlink.NavigateUri = new Uri(url);
				
			}
		}

		public CustomHyperlink()
		{
			InitializeComponent();
		}

		private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
				// Handled is set only when starting the process succeeds; any exception is caught
				// and ignored.
				e.Handled = true;
			}
			catch
			{

			}
		}
	}
}
