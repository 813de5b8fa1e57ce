using System.Windows;
using System.Windows.Controls;

namespace Welralix.Cayra.Controls.DateControls
{
	/// <summary>
	/// Represents a WeekNumber control, a month calendar component that 
	/// displays a number identifying the week. The number occurs in a row of
	/// buttons labeled <see cref="Calendar.DayHeader"/>.
	/// </summary>
	public class MonthCalendarWeekNumber : Control
	{
		#region Constructors

		/// <summary>
		/// Initializes static members of the <see cref="MonthCalendarWeekNumber"/> class.
		/// </summary>
		static MonthCalendarWeekNumber()
		{
			// Makes the control take its default template from a style keyed by this type.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(MonthCalendarWeekNumber),
				new FrameworkPropertyMetadata(typeof(MonthCalendarWeekNumber)));
		}

		#endregion Constructors
	}
}
