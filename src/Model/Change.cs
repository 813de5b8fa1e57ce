using System;

namespace Welralix.Cayra.Model
{
	/// <summary>
	/// Kinds of map change. The code raises a change under one name and checks it under another,
	/// so the names are synonyms of a few values: every raise reaches the handler it needs.
	/// </summary>
	public enum Change
	{
		None,

		/// <summary>
		/// Nodes or links were added or removed, or the whole map changed: every list is rebuilt
		/// and the diagram is laid out again.
		/// </summary>
		MapData,
		ChangeAll = MapData,
		FileChange = MapData,
		NodeAdded = MapData,
		RemoveNode = MapData,
		ParentChanged = MapData,
		AddNode = MapData,
		DeleteNode = MapData,
		AddLink = MapData,
		Links = MapData,
		Layout = MapData,
		NodesVisibilityChange = MapData,

		/// <summary>
		/// Values of nodes changed: names, notes, colours, spaces, types, parameters, icons.
		/// </summary>
		StylesChange,
		NodesPropertyChange = StylesChange,
		StyleChanged = StylesChange,
		NameChanged = StylesChange,
		NodeEdit = StylesChange,
		DiagramStyleEdit = StylesChange,
		Icons = StylesChange,

		BookmarksChange,
		Bookmarks = BookmarksChange,

		SelectionChange,
		PositionChanged,
		LineCreated,
		LineChanged,
		LightChanges
	}

	public delegate void DataChangedEventHandler(object sender, ChangeEventArgs e);

	public class ChangeEventArgs : EventArgs
	{
		private readonly Change change;
		private readonly string[] nodeIds;

		public ChangeEventArgs(Change change) : this(change, new string[0])
		{
		}

		public ChangeEventArgs(Change change, string[] nodeIds)
		{
			this.change = change;
			this.nodeIds = nodeIds ?? new string[0];
		}

		public Change Change { get { return change; } }

		/// <summary>
		/// Ids of the nodes the change touched; never null.
		/// </summary>
		public string[] NodeIds { get { return nodeIds; } }
	}
}
