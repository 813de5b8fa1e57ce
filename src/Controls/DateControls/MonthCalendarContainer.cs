/*
 * Makes a list box whose item containers are MonthCalendarItem objects, creating a new one for
 * each item unless the item already is one.
 */
using System.Windows.Controls;
using System.Windows;

namespace Welralix.Cayra.Controls.DateControls
{
    public class MonthCalendarContainer : ListBox
    {
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is MonthCalendarItem);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MonthCalendarItem();
        }
    }
}
