namespace Welralix.Cayra.Controls
{
	public enum ListChange { Added, Removed, Changed };

	/// <summary>
	/// Null is a value of the enum, not a null reference.
	/// </summary>
	public enum ParamProperty { Name, Value, Visibile, Null }

	/// <summary>
	/// The delegate of the Changed event
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	public delegate void ParamsListChanged(object sender, ParamsListEventArgs e);
}
