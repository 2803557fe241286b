/*
 * Wraps a check box and a description text block in one user control, keeping each setting in a
 * private field and copying it onto the named child control in the setter. The constructor does
 * not push the field defaults to the children, so the XAML content shows until a property is set.
 * The Checked and Unchecked handlers keep the isChecked field in step with clicks. The IsChecked
 * getter then writes that field back onto the check box unless the box is indeterminate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
	/// <summary>
	/// Interaktionslogik für CheckboxWithInfo.xaml
	/// </summary>
	public partial class CheckboxWithInfo : UserControl
	{
		private string title = string.Empty;
		private string description = string.Empty;
		private bool isChecked;
		private bool isActive = true;

		private string fontFamilyTitle = string.Empty;
		private string fontFamilyDescription = string.Empty;

		private bool isThreeState = false;



		public CheckboxWithInfo()
		{
			InitializeComponent();
		}
		public string Title
		{
			get { return title; }
			set
			{
				title = value;
				checkbox.Content = value;
			}
		}
		public bool IsThreeState
		{
			get { return isThreeState; }
			set
			{
				isThreeState = value;
				// With three states enabled, a click can leave the box indeterminate, and
				// IsChecked then reports the last checked or unchecked value.
				checkbox.IsThreeState = value;
			}
		}
		public string Description
		{
			get { return description; }
			set
			{
				description = value;
				txtBlock.Text = value;
			}
		}
		public bool IsActive
		{
			get { return isActive; }
			set
			{
				// Enables or disables both children together, so the description greys out along
				// with the box.
				isActive = value;
				if (isActive)
				{
					checkbox.IsEnabled = true;
					txtBlock.IsEnabled = true;
				}
				else
				{
					checkbox.IsEnabled = false;
					txtBlock.IsEnabled = false;
				}
			}
		}
		public string FontFamilyTitle
		{
			get { return fontFamilyTitle; }
			set
			{
				fontFamilyTitle = value;
				checkbox.FontFamily = new FontFamily(value);
			}
		}
		public string FontFamilyDescription
		{
			get { return fontFamilyDescription; }

			set
			{
				fontFamilyDescription = value;
				txtBlock.FontFamily = new FontFamily(value);
			}
		}

		public bool IsChecked
		{
			// An indeterminate state raises neither Checked nor Unchecked, so the field keeps its
			// previous value. Reading this property leaves an indeterminate checkbox untouched.
			get
			{
				if (isChecked && checkbox.IsChecked.HasValue)
				{
					checkbox.IsChecked = true;
				}
				else if (checkbox.IsChecked.HasValue)
				{
					checkbox.IsChecked = false;
				}
				// Returns the stored field rather than the check box value, so the result is
				// always true or false.
				return isChecked;
			}

			set
			{
				isChecked = value;
				if (isChecked)
				{
					checkbox.IsChecked = true;
				}
				else
				{
					checkbox.IsChecked = false;
				}
			}
		}

		private void checkbox_Checked(object sender, RoutedEventArgs e)
		{
			isChecked = true;
		}

		private void checkbox_Unchecked(object sender, RoutedEventArgs e)
		{
			isChecked = false;
		}
	}
}
