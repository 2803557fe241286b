/*
 * TreeView subclass whose default style key is Tree, so a theme style with that key applies.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    public class Tree : TreeView
    {
        static Tree()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Tree), new FrameworkPropertyMetadata(typeof(Tree)));
        }
    }
}
