// LoadingSpinner.xaml keeps its five storyboards as resources (x:Name inside
// Resources makes no field), while LoadingSpinner.xaml.cs calls them as fields. These properties
// hand the code-behind the resources by their keys.
using System.Windows.Media.Animation;

namespace QuaneVex.WPFStyles
{
    public partial class LoadingSpinner
    {
        private Storyboard LoadingDot1 => (Storyboard)Resources["LoadingDot1"];
        private Storyboard LoadingDot2 => (Storyboard)Resources["LoadingDot2"];
        private Storyboard LoadingDot3 => (Storyboard)Resources["LoadingDot3"];
        private Storyboard LoadingDot4 => (Storyboard)Resources["LoadingDot4"];
        private Storyboard LoadingDot5 => (Storyboard)Resources["LoadingDot5"];
    }
}
