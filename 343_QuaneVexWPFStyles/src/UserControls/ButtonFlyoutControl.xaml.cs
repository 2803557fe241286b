// Written for the build: QuaneVex.WPFStyles.UserControls.ButtonFlyoutControl is used by ButtonFlyout
// but missing from the first commit. Members are the ones ButtonFlyout calls.
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles.UserControls
{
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
