using System.Windows.Controls;

namespace ErrorReportV2.UserControls.LiveLogViewer
{
    /// <summary>One log file in a tab of LiveLogViewerControl (see LiveLogDisplay.xaml).</summary>
    public partial class LiveLogDisplay : UserControl
    {
        public LiveLogDisplay()
        {
            InitializeComponent();
        }
    }
}
