/*
 * A ListView with a default style keyed to its own type, using ListItem objects as item
 * containers.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
    public class List : ListView
    {
        static List()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(List),
                          new FrameworkPropertyMetadata(typeof(List)));
        }

        /// <summary>
        /// Items that are already ListItem objects act as their own containers; every other item
        /// gets a new ListItem from the override below.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is ListItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ListItem();
        }
    }
}
