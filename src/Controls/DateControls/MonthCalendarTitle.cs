/*
 * Declares a WPF control whose look comes only from the default style keyed to its own type, and a
 * helper that returns one shared boxed object for true and one for false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welralix.Cayra.Controls.DateControls
{
	public class MonthCalendarTitle : Control
    {
        static MonthCalendarTitle()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MonthCalendarTitle),
                new FrameworkPropertyMetadata(typeof(MonthCalendarTitle)));
        }

        public MonthCalendarTitle()
       {
        }
    }
    static class BooleanBoxes
    {
        internal static object TrueBox = true;
        internal static object FalseBox = false;

        internal static object Box(bool value)
        {
            if (value)
            {
                return TrueBox;
            }
            else
            {
                return FalseBox;
            }
        }
    }
}
