// ReportStep2Create reads its texts as Resources.<name> (ErrorReportV2.Properties), also in field
// initializers; inside a UserControl that name meets FrameworkElement.Resources first. This nested
// name points Resources back at the string resources (their static members are reached through the
// derived class).
namespace ErrorReportV2.UserControls.ReportSteps
{
    public partial class ReportStep2Create
    {
        private new class Resources : global::ErrorReportV2.Properties.Resources
        {
        }
    }
}
