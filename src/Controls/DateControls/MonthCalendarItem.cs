using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation.Peers;

namespace Welralix.Cayra.Controls.DateControls
{
	/// <summary>
	/// Represents a Day control, a month calendar component that display calendar
	/// information and allow user selection of a date.
	/// </summary>
	public class MonthCalendarItem : ListBoxItem
	{
		#region Constructors

		static MonthCalendarItem()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(MonthCalendarItem),
				new FrameworkPropertyMetadata(typeof(MonthCalendarItem)));
		}

		#endregion Constructors

		/// <summary>
		/// Left empty so a right click does not reach the ListBoxItem handling and does not select
		/// the day.
		/// </summary>
		protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
		{
		}
	}
}
