using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace QuaneVex.WPFStyles
{
	/// <summary>
	/// Interaktionslogik für FlyoutHyperlinks.xaml
	/// </summary>
	public partial class FlyoutHyperlinks : UserControl
	{
		public FlyoutHyperlinks() /* Initializes the component */
		{
			InitializeComponent();
		}

		/// <summary>
		/// Used to track if fly out has be manually closed.
		/// </summary>
		public bool hasBeenManuallyClosed = false;

		public void show()
		{
			// Reset so that a later close by the user is recorded again.
			this.hasBeenManuallyClosed = false;
			this.Visibility = Visibility.Visible;
			Storyboard sb = (Storyboard)this.FindResource("show");
			sb.Begin(this.flyoutHyperlinks);
		}
		/// <summary>
		/// The 200 ms wait matches the hide storyboard's duration, so the control collapses only
		/// after fading out. Sleeping on a pool thread keeps the UI thread free. Callers cannot
		/// await this method.
		/// </summary>
		public async void hide()
		{
			Storyboard sb = (Storyboard)this.FindResource("hide");
			sb.Begin(this.flyoutHyperlinks);
			await Task.Run(() => { System.Threading.Thread.Sleep(200); });
			this.Visibility = Visibility.Collapsed;
		}
		/// <summary>
		/// The 'Title' of the Flyout.
		/// </summary>
		string title = "Title";
		public string Title
		{
			get { return title; }
			set
			{
				title = value;
				lblTitle.Content = title;
			}
		}

		private void btnClose_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Set before hide() so a user close can be told apart from a programmatic hide.
			this.hasBeenManuallyClosed = true;
			hide();
		}

		/// <summary>
		/// List with the CustomHyperlink Controls
		/// </summary>
		List<CustomHyperlink> items = new List<CustomHyperlink>();
		public List<CustomHyperlink> Items
		{
			get { return items; }
			set 
			{
				items = value;
				// The list view is rebuilt from the assigned list. Later Add calls on the returned
				// list do not reach the list view.
				listview.Items.Clear();
				foreach (CustomHyperlink ch in items)
				{
					listview.Items.Add(ch);
				}
			}
		}

	}
}
