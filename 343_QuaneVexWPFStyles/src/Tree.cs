using System.Windows;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Makes WPF look up a default style keyed to this Tree type instead of the TreeView one.
    /// </summary>
    public class Tree : System.Windows.Controls.TreeView
    {
        static Tree()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Tree), new FrameworkPropertyMetadata(typeof(Tree)));
        }
    }
}
