using System;
using System.Windows;

namespace Welralix.Cayra.Controls.DateControls
{
	/// <summary>
	/// WPF's date picker with the members the property grid uses: Value, DropDownClosed and
	/// InvalidEntry (raised for text that does not parse as a date).
	/// </summary>
	public class DatePicker : System.Windows.Controls.DatePicker
	{
		public static readonly RoutedEvent InvalidEntryEvent = EventManager.RegisterRoutedEvent(
			"InvalidEntry", RoutingStrategy.Bubble, typeof(InvalidEntryEventHandler), typeof(DatePicker));

		public DatePicker()
		{
			DateValidationError += (sender, e) => RaiseEvent(new InvalidEntryEventArgs(InvalidEntryEvent, e.Text));
		}

		public DateTime Value
		{
			get { return SelectedDate ?? DateTime.Today; }
			set { SelectedDate = value; }
		}

		public event RoutedEventHandler DropDownClosed
		{
			add { CalendarClosed += value; }
			remove { CalendarClosed -= value; }
		}

		public event InvalidEntryEventHandler InvalidEntry
		{
			add { AddHandler(InvalidEntryEvent, value); }
			remove { RemoveHandler(InvalidEntryEvent, value); }
		}
	}

	/// <summary>
	/// Carries a change of the selected dates.
	/// </summary>
	public class DateSelectionChangedEventArgs : RoutedEventArgs
	{
	}
}
