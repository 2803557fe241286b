// Written for the build: code-behind of Info.xaml (see there).
using System.Reflection;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls
{
    public partial class Info : UserControl
    {
        public Info()
        {
            InitializeComponent();
            lblVersion.Content = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
