// Written for the build: code-behind of LiveLogDisplay.xaml (see there).
using System.Windows.Controls;

namespace ErrorReportV2.UserControls.LiveLogViewer
{
    public partial class LiveLogDisplay : UserControl
    {
        public LiveLogDisplay()
        {
            InitializeComponent();
        }
    }
}
