using System.Collections.ObjectModel;

using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Data
{
	/// <summary>
	/// Kinds of lists that a node list can be.
	/// </summary>
	public enum ListType { Types, Spaces, LinkTypes, Bookmarks, PlainList, DiagramList }

	/// <summary>
	/// A node list that has its filter property.
	/// </summary>
	interface IFilteredNodeList : INodeList
	{
		/// <summary>
		/// The filter that decides which nodes the list holds.
		/// </summary>
		Model.Filter Filter { get; set; }
	}

	/// <summary>
	/// Node list interface
	/// </summary>
	interface INodeList
	{
		/// <summary>
		/// Reloads Items from the current map.
		/// </summary>
		void Refresh();

		ObservableCollection<NodesRow> Items { get; }
	}
}
