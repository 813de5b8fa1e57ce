using System.Windows;
using System.Windows.Controls;

namespace Welralix.Cayra.Controls.DateControls
{
	/// <summary>
	/// Provides information about an attempt to parse an invalid date entry
	/// using the <see cref="DatePicker"/>.
	/// </summary>
	public class InvalidEntryEventArgs : RoutedEventArgs
	{
		/// <summary>
		/// The text that could not be parsed; it may be null.
		/// </summary>
		private string _entry;

		/// <summary>
		/// Initializes a new instance of the <see cref="InvalidEntryEventArgs"/> class.
		/// </summary>
		/// <param name="id">Identifies the routed event.</param>
		/// <param name="entry">The entry string that could not be parsed.</param>
		public InvalidEntryEventArgs(RoutedEvent id, string entry) : base()
		{
			// A null event id throws, so these args are always tied to a routed event.
			if (id == null)
			{
				throw new System.ArgumentNullException("id");
			}

			RoutedEvent = id;
			_entry = entry;
		}

		/// <summary>
		/// Gets the entry string that could not be parsed.
		/// </summary>
		/// <returns>Value of the Entry property.</returns>
		public string Entry
		{
			get
			{
				return _entry;
			}
		}
		
		/// <summary>
		/// When overridden in a derived class, provides a way to invoke the event 
		/// using type-specific information instead of relying on the base 
		/// System.Delegate type.
		/// </summary>
		protected override void InvokeEventHandler(System.Delegate genericHandler, object genericTarget)
		{
			// This is called by the class Delegate when someone attaches a
			// text string to the 'Handler'. Called with the delegate
			// const and 'this' (for that instance). Essentially, does
			// the delegate invoke. Way too duck-typed (ie, violates the
			// type system) if you ask me, but such is the nature of the
			// lowly RoutedEventArgs class (that is, only the one actually
			// defining the delegate are guaranteed which arguments are in
			// what order -- everyone else just sees Object, Object).
			InvalidEntryEventHandler handler = ((InvalidEntryEventHandler)genericHandler);
			handler(genericTarget, this);
		}
	}

	/// <summary>
	/// Handles a change of the selected dates.
	/// </summary>
	public delegate void DateSelectionChangedEventHandler(object sender, DateSelectionChangedEventArgs e);

	/// <summary>
	/// Handles an entry that could not be parsed as a date.
	/// </summary>
	public delegate void InvalidEntryEventHandler(object sender, InvalidEntryEventArgs e);
}
