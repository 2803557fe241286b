// Written for the build: code-behind of App.xaml (the first commit lacks both); the generated Main
// starts this application.
using System.Windows;

namespace ErrorReportV2Updater
{
    public partial class App : Application
    {
    }
}
