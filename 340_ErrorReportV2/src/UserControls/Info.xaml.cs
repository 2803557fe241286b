using System.Reflection;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls
{
    /// <summary>The Info screen: program name and version (see Info.xaml).</summary>
    public partial class Info : UserControl
    {
        public Info()
        {
            InitializeComponent();
            lblVersion.Content = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
