/*
 * Implements a search box with a placeholder label, a search icon and a delete button that swap
 * places as text appears and disappears. Text changes and key presses both run checkInput, which
 * toggles those elements and copies the text into searchText, the value SearchText returns. A
 * no-result label, localized by DisplayLanguage, stays hidden until showNoSearchResult plays the
 * SaveFade storyboard on it. A separate helper element passes mouse hover on to the delete button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace QuaneVex.WPFStyles
{
    public partial class SearchBar : UserControl
    {
        public string SearchText
        {
            get { return searchText; }
        }


        public enum Languages
        {
            German,
            Dutch,
            English
        }

        private Languages language = Languages.German;


        /// <summary>
        /// Exposes the delete button to callers; it is assigned in the constructor after
        /// InitializeComponent has created it.
        /// </summary>
        public ButtonOnlyFAIcon closeButton;

        public SearchBar()
        {
            InitializeComponent();
            lblNoSearchResult.Visibility = Visibility.Hidden;
            btnDeleteInput.Visibility = Visibility.Hidden;
            closeButton = btnDeleteInput;
            // language still holds its German default at this point, so the label starts in German
            // until DisplayLanguage is set.
            switch (language)
            {
                case Languages.German: lblNoSearchResult.Content = "Kein Suchergebnis"; break;
                case Languages.English: lblNoSearchResult.Content = "No search result"; break;
                case Languages.Dutch: lblNoSearchResult.Content = "Geen resultaat gevonden"; break;
                default: break;
            }
        }

        public bool IsActive
        {
            get { return IsEnabled; }
            set
            {
                // Besides the control itself, the text box and both delete elements are switched
                // explicitly.
                IsEnabled = value;
                SetValue(IsEnabledProperty, value);
                txtBoxSearch.IsEnabled = value;
                btnDeleteInputHelper.IsEnabled = value;
                btnDeleteInput.IsEnabled = value;
            }
        }

        public string TextBox
        {
            get { return txtBoxSearch.Text; }
            set
            {
                txtBoxSearch.Text = value;
                // Setting Text also raises TextChanged, which runs checkInput and updates the
                // placeholder, the icon and the delete button.
                searchText = value;
            }
        }

        private string topicToSearchText = "Kategorie durchsuchen";

        public string TopicToSearchText
        {
            get { return topicToSearchText; }
            set
            {
                topicToSearchText = value;
                lblTopicToSearch.Content = topicToSearchText;
            }
        }

        public Languages DisplayLanguage
        {
            get { return language; }
            set
            {
                language = value;
                // Uses the same mapping as the constructor; any other value leaves the label text
                // as it was.
                switch (language)
                {
                    case Languages.German: lblNoSearchResult.Content = "Kein Suchergebnis"; break;
                    case Languages.English: lblNoSearchResult.Content = "No search result"; break;
                    case Languages.Dutch: lblNoSearchResult.Content = "Geen resultaat gevonden"; break;
                    default: break;
                }
            }
        }

        private Thickness searchBarTxtBoxThickness = new Thickness(0, 0, 0, 0);

        private string searchText = string.Empty;

        public void showNoSearchResult()
        {
            ((Storyboard)FindResource("SaveFade")).Begin(lblNoSearchResult);
        }

        private void txtBoxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            checkInput();
        }

        private void checkInput()
        {
            // Empty text shows the placeholder and icon and hides the delete button, and any text
            // does the reverse. For example, typing "a" hides the placeholder, and deleting it
            // back to "" shows it again, even while the box has focus.
            if (string.IsNullOrEmpty(txtBoxSearch.Text) || txtBoxSearch.Text == "")
            {
                lblTopicToSearch.Visibility = Visibility.Visible;
                lblSearchIcon.Visibility = Visibility.Visible;
                btnDeleteInput.Visibility = Visibility.Hidden;
            }
            else
            {
                lblTopicToSearch.Visibility = Visibility.Hidden;
                lblSearchIcon.Visibility = Visibility.Hidden;
                btnDeleteInput.Visibility = Visibility.Visible;
            }
            searchText = txtBoxSearch.Text;
        }

        private void txtBoxSearch_KeyDown(object sender, KeyEventArgs e)
        {
            checkInput();
        }

        private void btnDeleteInput_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clearing the text goes through TextChanged, so checkInput then hides this button and
            // shows the placeholder.
            txtBoxSearch.Text = "";
        }

        private void btnDeleteInputHelper_MouseEnter(object sender, MouseEventArgs e)
        {
            // The helper only relays hover, so the delete button shows its hover state while the
            // pointer is over the helper.
            btnDeleteInput.enterHoverMode();
        }

        private void btnDeleteInputHelper_MouseLeave(object sender, MouseEventArgs e)
        {
            btnDeleteInput.exitHoverMode();
        }

        private void lblTopicToSearch_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the placeholder removes it and moves focus to the text box beneath it.
            lblTopicToSearch.Visibility = System.Windows.Visibility.Collapsed;
            txtBoxSearch.Focus();
        }

        private void txtBoxSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder comes back on leaving the box only if nothing was typed.
            if (txtBoxSearch.Text == "")
            {
                lblTopicToSearch.Visibility = System.Windows.Visibility.Visible;
            }
        }
        private void txtBoxSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Arrow;
            lblTopicToSearch.Visibility = System.Windows.Visibility.Collapsed;

        }

        private void lblTopicToSearch_MouseEnter(object sender, MouseEventArgs e)
        {
            // An I-beam cursor over the placeholder makes it read as a text field; focusing the
            // box or leaving the label sets the arrow again.
            Cursor = Cursors.IBeam;
        }

        private void lblTopicToSearch_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }
    }
}
