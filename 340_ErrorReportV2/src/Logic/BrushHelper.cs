using System.Windows.Media;

namespace ErrorReportV2.Logic
{
    /// <summary>
    /// This class bundels function which support the creation of brushes
    /// </summary>
    public static class BrushHelper
    {
        /// <summary>
        /// This function creates a brush from a string
        /// </summary>
        /// <param name="colorString">Color string for brush</param>
        /// <returns>Created Brush</returns>
        public static Brush createBrushFromColorString(string colorString)
        {
            // ConvertFromString accepts names such as "Red" or hex such as "#FF0000"; an
            // unparsable string throws, and this method does not catch it.
            BrushConverter converter = new BrushConverter();
            return (Brush)converter.ConvertFromString(colorString);
        }
    }
}
