using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneVex.WPFStyles.UserControls
{
    /// <summary>
    /// The control that QuaneVex.WPFStyles.ScrollViewer wraps. It holds the scroll viewer and the
    /// three thumb colours the wrapper reads and writes (the stock scroll bar draws the thumb).
    /// </summary>
    public partial class ScrollViewerControl : UserControl
    {
        public Color staticThumbColor = (Color)ColorConverter.ConvertFromString("#FFC1C1C1");
        public Color pressedThumbColor = (Color)ColorConverter.ConvertFromString("#FF606060");
        public Color mouseOverThumbColor = (Color)ColorConverter.ConvertFromString("#FFA8A8A8");

        public ScrollViewerControl()
        {
            InitializeComponent();
        }
    }
}
