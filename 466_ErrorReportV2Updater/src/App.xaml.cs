using System.Windows;

namespace ErrorReportV2Updater
{
    /// <summary>The updater application; the generated Main starts it (see App.xaml).</summary>
    public partial class App : Application
    {
    }
}
