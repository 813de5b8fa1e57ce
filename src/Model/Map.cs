using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using Welralix.Cayra.Model.Parameters;
using Welralix.Cayra.Model.Styles;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Model
{
	/// <summary>
	/// One open map: its data, its editing members and its undo steps. A change made between
	/// Begin and Commit is one undo step and raises DataChanged once; a change made outside them
	/// (the layouts writing positions) is applied at once, with no step and no event.
	/// </summary>
	public class Map
	{
		public const string MainId = "$MAIN";
		public const string SpaceId = "$SPACE";
		public const string NoSpaceId = "$NO_SPACE";
		public const string NodeTypeId = "$NODE_TYPE";
		public const string EmptyNodeTypeId = "$EMPTY_NODE_TYPE";
		public const string LinkTypeId = "$LINK_TYPE";
		public const string EmptyLinkTypeId = "$EMPTY_LINK_TYPE";
		public const string SystemSpaceId = "$SYSTEM_SPACE";
		public const string BookmarkId = "$BOOKMARK";
		public const string IconSpaceId = "$ICON";

		/// <summary>
		/// The system nodes; they are never deleted.
		/// </summary>
		public static readonly ReadOnlyCollection<string> MandatoryIds = Array.AsReadOnly(new string[] {
			MainId, SpaceId, NoSpaceId, NodeTypeId, EmptyNodeTypeId, LinkTypeId, EmptyLinkTypeId,
			SystemSpaceId, BookmarkId, IconSpaceId });

		/// <summary>
		/// Spaces whose nodes stay out of the node list and the HTML export.
		/// </summary>
		public static readonly ReadOnlyCollection<string> SystemSpacesIds = Array.AsReadOnly(new string[] {
			SpaceId, NodeTypeId, LinkTypeId, SystemSpaceId, IconSpaceId });

		private readonly MapData data;
		private readonly NavigationHistory navigationHistory = new NavigationHistory();
		private readonly List<Step> steps = new List<Step>();
		private int done = 0;
		private Step open = null;
		private string tempFolder = null;
		private string url;
		private bool isChanged = false;

		public event DataChangedEventHandler DataChanged;

		internal Map(MapData data)
		{
			this.data = data;
		}

		internal MapData Data { get { return data; } }

		public string Url
		{
			get { return url; }
			internal set { url = value; }
		}

		public bool IsChanged
		{
			get { return isChanged; }
			internal set { isChanged = value; }
		}

		public NavigationHistory NavigationHistory { get { return navigationHistory; } }

		public IconSet IconSet { get { return new IconSet(data); } }

		public string GetName()
		{
			return GetNodeById(MainId).Name;
		}

		public string GetDefaultFocusNodeId()
		{
			return MainId;
		}

		#region Reading

		public NodesRow GetNodeById(string id)
		{
			return data.Nodes.FindById(id);
		}

		public NodesRow GetNodeByName(string name)
		{
			foreach (NodesRow node in data.Nodes.Rows)
				if (node.Name == name)
					return node;
			return null;
		}

		public bool IsNodeInTable(NodesRow node)
		{
			return node != null && node.IsInTable && node.Table == data.Nodes;
		}

		/// <summary>
		/// Links whose both ends are among the nodes.
		/// </summary>
		public List<LinksRow> GetInnerLinks(IEnumerable<NodesRow> nodes)
		{
			List<NodesRow> list = new List<NodesRow>(nodes);
			List<LinksRow> links = new List<LinksRow>();
			foreach (LinksRow link in data.Links.Rows)
				if (list.Contains(link.NodesRowByFromLinks) && list.Contains(link.NodesRowByToLinks))
					links.Add(link);
			return links;
		}

		/// <summary>
		/// The nodes that pass the filter, in table order; a null filter passes every node.
		/// </summary>
		public ResultSet GetResultSetByFilter(Filter filter)
		{
			ResultSet result = new ResultSet();
			foreach (NodesRow node in data.Nodes.Rows)
				if (filter == null || filter.Pass(node))
					result.Nodes.Add(node);
			return result;
		}

		#endregion

		#region Editing

		internal static NodesRow NewNode(MapData data, string id, string name, string space, string type)
		{
			NodesRow row = (NodesRow) data.Nodes.NewRow();
			row["Id"] = id;
			row["Name"] = name;
			row["Space"] = space;
			row["Type"] = type;
			data.Nodes.Rows.Add(row);
			return row;
		}

		private static string NewId()
		{
			return Guid.NewGuid().ToString("N");
		}

		private static void Set(DataRow row, string column, object value)
		{
			if (row != null)
				row[column] = value ?? DBNull.Value;
		}

		/// <summary>
		/// A new node with an id never used before, in no space and of no type.
		/// </summary>
		public NodesRow AddNode()
		{
			return NewNode(data, NewId(), "New node", NoSpaceId, EmptyNodeTypeId);
		}

		public LinksRow AddLink(string from, string to)
		{
			LinksRow link = (LinksRow) data.Links.NewRow();
			link["Id"] = NewId();
			link["From"] = from;
			link["To"] = to;
			link["Type"] = EmptyLinkTypeId;
			data.Links.Rows.Add(link);
			return link;
		}

		/// <summary>
		/// Removes the node with its links and its uses as an icon; nodes in its space or of its
		/// type, and links of its type, fall back to the empty ones.
		/// </summary>
		public void RemoveNode(string id)
		{
			NodesRow node = GetNodeById(id);
			if (node == null)
				return;
			List<LinksRow> links = new List<LinksRow>(node.GetLinksRowsByFromLinks());
			links.AddRange(node.GetLinksRowsByToLinks());
			foreach (LinksRow link in links)
				if (link.RowState != DataRowState.Detached)
					data.Links.Rows.Remove(link);
			foreach (LinksRow link in data.Links.Rows)
				if (link.Type == id)
					Set(link, "Type", EmptyLinkTypeId);
			foreach (NodesRow other in data.Nodes.Rows)
			{
				if (other.Space == id) Set(other, "Space", NoSpaceId);
				if (other.Type == id) Set(other, "Type", EmptyNodeTypeId);
				List<string> icons = other.IconIds;
				if (icons.RemoveAll(icon => icon == id) > 0)
					other.IconIds = icons;
			}
			data.Nodes.Rows.Remove(node);
		}

		public void RemoveLink(string id)
		{
			LinksRow link = data.Links.FindById(id);
			if (link != null)
				data.Links.Rows.Remove(link);
		}

		public void ChangeNodeName(string id, string name)
		{
			Set(GetNodeById(id), "Name", name);
		}

		public void ChangeNodeNote(string id, string note)
		{
			Set(GetNodeById(id), "Note", note);
		}

		public void ChangeNodeFillColor(string id, string color)
		{
			Set(GetNodeById(id), "FillColor", color);
		}

		public void ChangeNodeTextColor(string id, string color)
		{
			Set(GetNodeById(id), "TextColor", color);
		}

		/// <summary>
		/// A name that names no space makes a new space node.
		/// </summary>
		public void ChangeNodeSpace(string id, string spaceName)
		{
			Set(GetNodeById(id), "Space", GetSystemNode(SpaceId, spaceName, NoSpaceId));
		}

		/// <summary>
		/// A name that names no node type makes a new type node.
		/// </summary>
		public void ChangeNodeType(string id, string typeName)
		{
			Set(GetNodeById(id), "Type", GetSystemNode(NodeTypeId, typeName, EmptyNodeTypeId));
		}

		/// <summary>
		/// A name that names no link type makes a new link type; an empty name is the default type.
		/// </summary>
		public void ChangeLinkType(string id, string typeName)
		{
			Set(data.Links.FindById(id), "Type", GetSystemNode(LinkTypeId, typeName, EmptyLinkTypeId));
		}

		/// <summary>
		/// Id of the node of that name in the given space, made when there is none; an empty name
		/// gives the empty node of the space.
		/// </summary>
		private string GetSystemNode(string space, string name, string emptyId)
		{
			if (string.IsNullOrEmpty(name))
				return emptyId;
			foreach (NodesRow node in data.Nodes.Rows)
				if (node.Space == space && node.Name == name)
					return node.Id;
			NodesRow created = NewNode(data, NewId(), name, space, EmptyNodeTypeId);
			Set(created, "FillColor", Style.GetRandomColor());
			return created.Id;
		}

		/// <summary>
		/// Stores the node's current parameter list.
		/// </summary>
		public void ChangeNodeParameters(string id)
		{
			NodesRow node = GetNodeById(id);
			if (node != null)
				node.StoreParameters(node.NodeParamList);
		}

		public void ChangeNodeParameters(string id, ParametersList list)
		{
			NodesRow node = GetNodeById(id);
			if (node != null)
				node.StoreParameters(list);
		}

		#endregion

		#region Images

		/// <summary>
		/// Copies the image into a new file of the map's temporary folder; an older file stays, so
		/// undo can bring it back.
		/// </summary>
		public void SetNodeResource(string id, Stream stream, string extension)
		{
			NodesRow node = GetNodeById(id);
			if (node == null)
				return;
			if (tempFolder == null)
				tempFolder = MapManager.CreateTempFolder();
			string path = Path.Combine(tempFolder, NewId() + extension);
			using (FileStream file = new FileStream(path, FileMode.CreateNew))
				PackageUtils.CopyStream(stream, file);
			Set(node, "BodyPath", path);
			Set(node, "BodyType", extension);
			Set(node, "BodySize", new FileInfo(path).Length);
		}

		public void RemoveNodeResource(string id)
		{
			NodesRow node = GetNodeById(id);
			Set(node, "BodyPath", null);
			Set(node, "BodyType", null);
			Set(node, "BodySize", null);
		}

		/// <summary>
		/// The node's image in memory, so the caller may leave it open; null when there is none.
		/// </summary>
		public Stream GetNodeResourceStream(string id)
		{
			NodesRow node = GetNodeById(id);
			return node == null ? null : node.Resource;
		}

		#endregion

		#region Icons

		public void AddNodeIcon(string nodeId, Icon icon)
		{
			NodesRow node = GetNodeById(nodeId);
			List<string> icons = node.IconIds;
			icons.Add(icon.NodeId);
			node.IconIds = icons;
		}

		public void RemoveNodeIcon(string nodeId, Icon icon)
		{
			NodesRow node = GetNodeById(nodeId);
			List<string> icons = node.IconIds;
			icons.Remove(icon.NodeId);
			node.IconIds = icons;
		}

		public void RemoveAllNodeIcons(string nodeId)
		{
			GetNodeById(nodeId).IconIds = new List<string>();
		}

		/// <summary>
		/// Replaces the icon with the next one of its group, after the last one the first.
		/// </summary>
		public void ChangeNodeIcon(string nodeId, Icon icon)
		{
			NodesRow node = GetNodeById(nodeId);
			NodesRow iconNode = GetNodeById(icon.NodeId);
			List<string> icons = node.IconIds;
			int index = icons.IndexOf(icon.NodeId);
			if (iconNode == null || index < 0)
				return;
			foreach (NodesRow parent in iconNode.Parents())
			{
				if (parent.Space != IconSpaceId)
					continue;
				List<Icon> group = new IconGroup(parent).Icons;
				icons[index] = group[(group.IndexOf(icon) + 1) % group.Count].NodeId;
				node.IconIds = icons;
				return;
			}
		}

		#endregion

		#region Bookmarks

		/// <summary>
		/// A bookmark node in the system space, named after the selected nodes, that keeps the
		/// selection's ids.
		/// </summary>
		public NodesRow AddBookmark(Selection selection)
		{
			List<string> names = new List<string>();
			foreach (string id in selection)
			{
				NodesRow node = GetNodeById(id);
				if (node != null)
					names.Add(node.Name);
			}
			NodesRow bookmark = NewNode(data, NewId(), string.Join(", ", names.ToArray()), SystemSpaceId, BookmarkId);
			Set(bookmark, "Bookmark", selection.ToString());
			return bookmark;
		}

		public Selection GetBookmarkSelection(string bookmarkId)
		{
			NodesRow bookmark = GetNodeById(bookmarkId);
			return Selection.FromString(bookmark == null ? null : bookmark["Bookmark"] as string);
		}

		#endregion

		#region Clipboard

		/// <summary>
		/// A MapData with the selected nodes, with withLinks the links among them, and the space,
		/// type and link-type nodes they refer to.
		/// </summary>
		public MapData GetDataSetBySelection(Selection selection, bool withLinks)
		{
			MapData result = new MapData();
			List<NodesRow> nodes = new List<NodesRow>();
			foreach (string id in selection)
			{
				NodesRow node = GetNodeById(id);
				if (node == null)
					continue;
				nodes.Add(node);
				Import(result, node);
				Import(result, node.SpaceNode);
				Import(result, node.TypeNode);
			}
			if (withLinks)
			{
				foreach (LinksRow link in GetInnerLinks(nodes))
				{
					result.Links.ImportRow(link);
					Import(result, GetNodeById(link.Type));
				}
			}
			return result;
		}

		private static void Import(MapData target, NodesRow node)
		{
			if (node != null && target.Nodes.FindById(node.Id) == null)
				target.Nodes.ImportRow(node);
		}

		/// <summary>
		/// Adds copies of the selected nodes of the data with new ids, with their links, matching
		/// spaces and types by name; returns the selection of the copies.
		/// </summary>
		public Selection AddDataSet(MapData source, Selection selection)
		{
			Selection copies = new Selection();
			Dictionary<string, string> ids = new Dictionary<string, string>();
			foreach (NodesRow node in source.Nodes.Rows)
			{
				if (!selection.Contains(node.Id))
					continue;
				NodesRow copy = AddNode();
				foreach (string column in new string[] { "Name", "Note", "FillColor", "TextColor", "Parameters" })
					copy[column] = node[column];
				List<string> icons = node.IconIds;
				icons.RemoveAll(icon => GetNodeById(icon) == null);
				copy.IconIds = icons;
				ChangeNodeSpace(copy.Id, node.SpaceName);
				ChangeNodeType(copy.Id, node.TypeName);
				if (node.HasImage && File.Exists(node.BodyPath))
					using (Stream image = File.OpenRead(node.BodyPath))
						SetNodeResource(copy.Id, image, node.BodyType);
				ids[node.Id] = copy.Id;
				copies.Add(copy.Id);
			}
			foreach (LinksRow link in source.Links.Rows)
				if (ids.ContainsKey(link.From) && ids.ContainsKey(link.To))
					ChangeLinkType(AddLink(ids[link.From], ids[link.To]).Id, link.TypeName);
			return copies;
		}

		#endregion

		#region Steps

		/// <summary>
		/// The rows of both tables as they stand.
		/// </summary>
		private class Snapshot
		{
			public readonly List<object[]> Nodes = new List<object[]>();
			public readonly List<object[]> Links = new List<object[]>();

			public Snapshot(MapData data)
			{
				foreach (DataRow row in data.Nodes.Rows)
					Nodes.Add(row.ItemArray);
				foreach (DataRow row in data.Links.Rows)
					Links.Add(row.ItemArray);
			}
		}

		private class Step
		{
			public Change Kind;
			public Selection Before;
			public Selection After;
			public Snapshot Old;
			public Snapshot New;
		}

		/// <summary>
		/// Opens an undo step; the selection before it is the history's current one.
		/// </summary>
		public void Begin(Change kind)
		{
			Begin(null, kind);
		}

		public void Begin(Selection selection, Change kind)
		{
			open = new Step();
			open.Kind = kind;
			open.Before = selection ?? navigationHistory.GetCurrent();
			open.Old = new Snapshot(data);
		}

		public void Commit()
		{
			Commit(null);
		}

		/// <summary>
		/// Closes the step (the selection after it is the one given, else the one before) and
		/// raises DataChanged once with the ids of the nodes it touched. A step that added or
		/// removed nodes or links raises Change.MapData whatever its kind.
		/// </summary>
		public void Commit(Selection selection)
		{
			Step step = open;
			if (step == null)
				return;
			open = null;
			step.After = selection ?? step.Before;
			step.New = new Snapshot(data);

			List<string> touched = new List<string>();
			bool structural = false;
			Diff(step.Old.Nodes, step.New.Nodes, new int[] { 0 }, touched, ref structural);
			Diff(step.Old.Links, step.New.Links, new int[] { 1, 2 }, touched, ref structural);
			if (touched.Count > 0)
			{
				steps.RemoveRange(done, steps.Count - done);
				steps.Add(step);
				done = steps.Count;
				isChanged = true;
			}
			OnDataChanged(new ChangeEventArgs(structural ? Change.MapData : step.Kind, touched.ToArray()));
		}

		public bool CanUndo()
		{
			return done > 0;
		}

		public bool CanRedo()
		{
			return done < steps.Count;
		}

		/// <summary>
		/// Puts the map back as it was before the last step; returns that step's selection before.
		/// </summary>
		public Selection Undo()
		{
			Step step = steps[--done];
			Restore(step.New, step.Old);
			return step.Before;
		}

		/// <summary>
		/// Applies the undone step again; returns its selection after.
		/// </summary>
		public Selection Redo()
		{
			Step step = steps[done++];
			Restore(step.Old, step.New);
			return step.After;
		}

		/// <summary>
		/// Puts back only what the step changed: the rows it added or removed and, in rows both
		/// snapshots hold, the cells that differ between them. Values written outside steps, such
		/// as the layouts' positions, stay. Rows that exist before and after keep their objects.
		/// </summary>
		private void Restore(Snapshot from, Snapshot to)
		{
			Restore(data.Links, from.Links, to.Links);
			Restore(data.Nodes, from.Nodes, to.Nodes);
			isChanged = true;
			List<string> ids = new List<string>();
			foreach (NodesRow node in data.Nodes.Rows)
				ids.Add(node.Id);
			OnDataChanged(new ChangeEventArgs(Change.MapData, ids.ToArray()));
		}

		private static void Restore(DataTable table, List<object[]> from, List<object[]> to)
		{
			Dictionary<object, object[]> left = new Dictionary<object, object[]>();
			foreach (object[] values in from)
				left[values[0]] = values;
			foreach (object[] values in to)
			{
				DataRow row = table.Rows.Find(values[0]);
				object[] was;
				if (!left.TryGetValue(values[0], out was))
				{
					if (row == null)
						table.Rows.Add(values);
					continue;
				}
				left.Remove(values[0]);
				for (int i = 0; row != null && i < values.Length; i++)
					if (!Equals(was[i], values[i]))
						row[i] = values[i];
			}
			foreach (object id in left.Keys)
			{
				DataRow row = table.Rows.Find(id);
				if (row != null)
					table.Rows.Remove(row);
			}
		}

		private static bool Same(object[] a, object[] b)
		{
			for (int i = 0; i < a.Length; i++)
				if (!Equals(a[i], b[i]))
					return false;
			return true;
		}

		/// <summary>
		/// Adds to touched the node ids (in the given columns) of every row added, removed or
		/// changed between the two lists.
		/// </summary>
		private static void Diff(List<object[]> before, List<object[]> after, int[] columns, List<string> touched, ref bool structural)
		{
			Dictionary<object, object[]> old = new Dictionary<object, object[]>();
			foreach (object[] values in before)
				old[values[0]] = values;
			foreach (object[] values in after)
			{
				object[] was;
				if (!old.TryGetValue(values[0], out was))
				{
					structural = true;
					Touch(values, columns, touched);
					continue;
				}
				old.Remove(values[0]);
				if (!Same(was, values))
				{
					Touch(was, columns, touched);
					Touch(values, columns, touched);
				}
			}
			foreach (object[] values in old.Values)
			{
				structural = true;
				Touch(values, columns, touched);
			}
		}

		private static void Touch(object[] values, int[] columns, List<string> touched)
		{
			foreach (int column in columns)
			{
				string id = values[column] as string;
				if (id != null && !touched.Contains(id))
					touched.Add(id);
			}
		}

		private void OnDataChanged(ChangeEventArgs e)
		{
			if (DataChanged != null)
				DataChanged(this, e);
		}

		#endregion
	}
}
