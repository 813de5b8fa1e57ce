using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using Welralix.Cayra.Model.Parameters;
using Welralix.Cayra.Model.Styles;

namespace Welralix.Cayra.Model
{
	/// <summary>
	/// The map's data, written by hand in the shape of a typed DataSet: the Nodes and Links tables
	/// joined by the FromLinks (Nodes.Id to Links.From) and ToLinks (Nodes.Id to Links.To)
	/// relations. Spaces, types, link types, bookmarks and icons are nodes too.
	/// </summary>
	[Serializable]
	public class MapData : DataSet
	{
		private const string XmlKey = "Xml";

		public MapData()
		{
			InitTables();
		}

		/// <summary>
		/// BinaryFormatter (the clipboard) comes back here: the typed tables are built again and
		/// the XML that GetObjectData stored is read into them.
		/// </summary>
		protected MapData(SerializationInfo info, StreamingContext context)
		{
			InitTables();
			ReadXml(new StringReader(info.GetString(XmlKey)), XmlReadMode.IgnoreSchema);
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			StringWriter writer = new StringWriter();
			WriteXml(writer);
			info.AddValue(XmlKey, writer.ToString());
		}

		private void InitTables()
		{
			DataSetName = "MapData";
			Tables.Add(new NodesDataTable());
			Tables.Add(new LinksDataTable());
			// No constraints: the map itself removes the links of a removed node.
			Relations.Add("FromLinks", Nodes.Columns["Id"], Links.Columns["From"], false);
			Relations.Add("ToLinks", Nodes.Columns["Id"], Links.Columns["To"], false);
		}

		public NodesDataTable Nodes { get { return (NodesDataTable) Tables["Nodes"]; } }

		public LinksDataTable Links { get { return (LinksDataTable) Tables["Links"]; } }

		private static object Get(DataRow row, string column)
		{
			object value = row[column];
			return value == DBNull.Value ? null : value;
		}

		#region Nodes

		public class NodesDataTable : DataTable
		{
			public NodesDataTable() : base("Nodes")
			{
				DataColumn id = Columns.Add("Id", typeof(string));
				foreach (string name in new string[] { "Name", "Space", "Type", "Note", "FillColor", "TextColor",
					"Parameters", "Icons", "Bookmark", "BodyType", "BodyPath" })
					Columns.Add(name, typeof(string));
				Columns.Add("BodySize", typeof(long));
				PrimaryKey = new DataColumn[] { id };
			}

			public NodesRow FindById(string id)
			{
				return id == null ? null : (NodesRow) Rows.Find(id);
			}

			protected override Type GetRowType() { return typeof(NodesRow); }

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new NodesRow(builder); }
		}

		public class NodesRow : DataRow
		{
			private ParametersList paramList;
			private string paramText;
			private string id;

			internal NodesRow(DataRowBuilder builder) : base(builder)
			{
			}

			private MapData Data { get { return (MapData) Table.DataSet; } }

			/// <summary>
			/// Still readable once the row was removed from its table.
			/// </summary>
			public string Id
			{
				get
				{
					if (IsInTable)
						id = (string) this["Id"];
					return id;
				}
			}

			public string Name { get { return (string) Get(this, "Name"); } }
			public string Space { get { return (string) Get(this, "Space"); } }
			public string Type { get { return (string) Get(this, "Type"); } }
			public string Note { get { return (string) Get(this, "Note"); } }
			public string BodyType { get { return (string) Get(this, "BodyType"); } }
			public long BodySize { get { return (long) this["BodySize"]; } }
			/// <summary>
			/// The file that holds the node's image in the map's temporary folder.
			/// </summary>
			internal string BodyPath { get { return (string) Get(this, "BodyPath"); } }

			public bool IsNoteNull() { return IsNull("Note"); }
			public bool IsTypeNull() { return IsNull("Type"); }
			public bool IsBodySizeNull() { return IsNull("BodySize"); }

			public bool IsSpaceEmpty { get { return Space == null || Space == Map.NoSpaceId; } }
			public bool IsTypeEmpty { get { return Type == null || Type == Map.EmptyNodeTypeId; } }

			/// <summary>
			/// False once the row was removed from its table.
			/// </summary>
			public bool IsInTable { get { return RowState != DataRowState.Detached && RowState != DataRowState.Deleted; } }

			internal NodesRow SpaceNode { get { return Data.Nodes.FindById(Space); } }
			public NodesRow TypeNode { get { return Data.Nodes.FindById(Type); } }
			public string SpaceName { get { return SpaceNode == null ? null : SpaceNode.Name; } }
			public string TypeName { get { return TypeNode == null ? null : TypeNode.Name; } }

			public bool HasImage { get { return !IsBodySizeNull() && BodySize > 0; } }

			/// <summary>
			/// The image as a stream; null when the node has none.
			/// </summary>
			public Stream Resource
			{
				get { return HasImage && File.Exists(BodyPath) ? new MemoryStream(File.ReadAllBytes(BodyPath)) : null; }
			}

			/// <summary>
			/// A new Style on every read; a node with no stored colour is black text on white.
			/// </summary>
			public Style NodeStyle
			{
				get { return new Style((string) Get(this, "FillColor") ?? "#FFFFFFFF", (string) Get(this, "TextColor") ?? "#FF000000"); }
			}

			/// <summary>
			/// The same list object on every read until the stored text changes.
			/// </summary>
			public ParametersList NodeParamList
			{
				get
				{
					string text = (string) Get(this, "Parameters");
					if (paramList == null || text != paramText)
					{
						paramList = ParametersList.Parse(text);
						paramText = text;
					}
					return paramList;
				}
			}

			/// <summary>
			/// Stores the list as the node's parameters and keeps it as the object NodeParamList
			/// returns.
			/// </summary>
			internal void StoreParameters(ParametersList list)
			{
				string text = list.Count == 0 ? null : list.ToString();
				paramList = list;
				paramText = text;
				this["Parameters"] = (object) text ?? DBNull.Value;
			}

			internal List<string> IconIds
			{
				get { return new List<string>(((string) Get(this, "Icons") ?? string.Empty).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)); }
				set { this["Icons"] = value.Count == 0 ? (object) DBNull.Value : string.Join(";", value.ToArray()); }
			}

			/// <summary>
			/// The node's icons in order; ids of removed icon nodes are passed over.
			/// </summary>
			public List<Icon> Icons
			{
				get
				{
					List<Icon> icons = new List<Icon>();
					foreach (string id in IconIds)
					{
						NodesRow icon = Data.Nodes.FindById(id);
						if (icon != null)
							icons.Add(new Icon(icon));
					}
					return icons;
				}
			}

			public LinksRow[] GetLinksRowsByFromLinks() { return (LinksRow[]) GetChildRows("FromLinks"); }
			public LinksRow[] GetLinksRowsByToLinks() { return (LinksRow[]) GetChildRows("ToLinks"); }

			/// <summary>
			/// Links that start or end at the node.
			/// </summary>
			public int LinksNumber
			{
				get { return GetLinksRowsByFromLinks().Length + GetLinksRowsByToLinks().Length; }
			}

			/// <summary>
			/// Nodes at the other end of the outgoing links.
			/// </summary>
			public NodesRow[] Children()
			{
				List<NodesRow> nodes = new List<NodesRow>();
				foreach (LinksRow link in GetLinksRowsByFromLinks())
					if (link.NodesRowByToLinks != null)
						nodes.Add(link.NodesRowByToLinks);
				return nodes.ToArray();
			}

			/// <summary>
			/// Nodes at the other end of the incoming links.
			/// </summary>
			public NodesRow[] Parents()
			{
				List<NodesRow> nodes = new List<NodesRow>();
				foreach (LinksRow link in GetLinksRowsByToLinks())
					if (link.NodesRowByFromLinks != null)
						nodes.Add(link.NodesRowByFromLinks);
				return nodes.ToArray();
			}

			/// <summary>
			/// Adds every node reachable through children, each once; a cycle stops where it meets
			/// a node already listed.
			/// </summary>
			public void AllDescendants(ref IList<NodesRow> list)
			{
				foreach (NodesRow child in Children())
				{
					if (list.Contains(child))
						continue;
					list.Add(child);
					child.AllDescendants(ref list);
				}
			}

			/// <summary>
			/// Adds the node itself, then each child all of whose parents are already listed, and
			/// so on: the nodes that hang from this one alone.
			/// </summary>
			public void DirectDescendants(ref IList<NodesRow> list)
			{
				if (!list.Contains(this))
					list.Add(this);
				foreach (NodesRow child in Children())
				{
					if (list.Contains(child))
						continue;
					bool own = true;
					foreach (NodesRow parent in child.Parents())
						if (!list.Contains(parent))
							own = false;
					if (own)
						child.DirectDescendants(ref list);
				}
			}

			public override string ToString()
			{
				return Name;
			}
		}

		#endregion

		#region Links

		public class LinksDataTable : DataTable
		{
			public LinksDataTable() : base("Links")
			{
				DataColumn id = Columns.Add("Id", typeof(string));
				Columns.Add("From", typeof(string));
				Columns.Add("To", typeof(string));
				Columns.Add("Type", typeof(string));
				PrimaryKey = new DataColumn[] { id };
			}

			public LinksRow FindById(string id)
			{
				return id == null ? null : (LinksRow) Rows.Find(id);
			}

			protected override Type GetRowType() { return typeof(LinksRow); }

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new LinksRow(builder); }
		}

		public class LinksRow : DataRow
		{
			internal LinksRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string Id { get { return (string) this["Id"]; } }
			public string From { get { return (string) Get(this, "From"); } }
			public string To { get { return (string) Get(this, "To"); } }
			public string Type { get { return (string) Get(this, "Type"); } }

			public NodesRow NodesRowByFromLinks { get { return (NodesRow) GetParentRow("FromLinks"); } }
			public NodesRow NodesRowByToLinks { get { return (NodesRow) GetParentRow("ToLinks"); } }

			/// <summary>
			/// Name of the link-type node; empty for the default type.
			/// </summary>
			public string TypeName
			{
				get
				{
					NodesRow type = ((MapData) Table.DataSet).Nodes.FindById(Type);
					return type == null || type.Id == Map.EmptyLinkTypeId ? string.Empty : type.Name;
				}
			}
		}

		#endregion
	}
}
