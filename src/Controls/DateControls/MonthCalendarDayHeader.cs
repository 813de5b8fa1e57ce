using System.Windows;
using System.Windows.Controls;

namespace Welralix.Cayra.Controls.DateControls
{
	/// <summary>
	/// Represents a DayHeader control, a month calendar component that displays
	/// a day of the week. The DayHeader is at the top of each column of buttons
	/// displaying the days of the month.
	/// </summary>
	public class MonthCalendarDayHeader : Control
	{
		#region Constructors

		/// <summary>
		/// Initializes static members of the <see cref="MonthCalendarDayHeader"/> class.
		/// </summary>
		static MonthCalendarDayHeader()
		{
			// Makes the control take its default template from a style keyed by this type.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(MonthCalendarDayHeader),
				new FrameworkPropertyMetadata(typeof(MonthCalendarDayHeader)));
		}

		#endregion Constructors
	}
}
