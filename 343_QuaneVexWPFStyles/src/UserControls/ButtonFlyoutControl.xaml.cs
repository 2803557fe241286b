using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles.UserControls
{
    /// <summary>The control that ButtonFlyout wraps; its members are the ones ButtonFlyout calls.</summary>
    public partial class ButtonFlyoutControl : UserControl
    {
        public bool hasBeenManuallyClosed;

        public ButtonFlyoutControl()
        {
            InitializeComponent();
        }

        public void show()
        {
            Visibility = Visibility.Visible;
            hasBeenManuallyClosed = false;
        }

        public void hide()
        {
            Visibility = Visibility.Collapsed;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            hasBeenManuallyClosed = true;
            hide();
        }
    }
}
