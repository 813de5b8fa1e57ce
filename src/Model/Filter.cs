using System.Collections.Generic;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Model
{
	/// <summary>
	/// A set of ids (or, for names, texts) that a value passes when it is among them, or with
	/// include false when it is not.
	/// </summary>
	public class FilterItem
	{
		private readonly List<string> ids;
		private readonly bool include;

		public FilterItem(string id) : this(new string[] { id }, true)
		{
		}

		public FilterItem(IEnumerable<string> ids) : this(ids, true)
		{
		}

		public FilterItem(IEnumerable<string> ids, bool include)
		{
			this.ids = new List<string>(ids);
			this.include = include;
		}

		internal bool Pass(string id)
		{
			return ids.Contains(id) == include;
		}

		internal bool PassName(string name)
		{
			bool found = false;
			foreach (string text in ids)
				if (name != null && name.ToUpperInvariant().Contains(text.ToUpperInvariant()))
					found = true;
			return found == include;
		}

		internal bool PassLinks(NodesRow node)
		{
			bool found = false;
			foreach (LinksRow link in node.GetLinksRowsByFromLinks())
				found |= ids.Contains(link.Type);
			foreach (LinksRow link in node.GetLinksRowsByToLinks())
				found |= ids.Contains(link.Type);
			return found == include;
		}
	}

	/// <summary>
	/// A node passes when it passes every item that is not null: its id, its name, its type, its
	/// space and the types of its links.
	/// </summary>
	public class Filter
	{
		private readonly FilterItem ids;
		private readonly FilterItem names;
		private readonly FilterItem types;
		private readonly FilterItem spaces;
		private readonly FilterItem linkTypes;
		private Selection selection;

		public Filter(FilterItem ids, FilterItem names, FilterItem types, FilterItem spaces, FilterItem linkTypes)
		{
			this.ids = ids;
			this.names = names;
			this.types = types;
			this.spaces = spaces;
			this.linkTypes = linkTypes;
		}

		/// <summary>
		/// The selection of a selection filter; null for other filters.
		/// </summary>
		public Selection Selection { get { return selection; } }

		public bool Pass(NodesRow node)
		{
			return (ids == null || ids.Pass(node.Id))
				&& (names == null || names.PassName(node.Name))
				&& (types == null || types.Pass(node.Type))
				&& (spaces == null || spaces.Pass(node.Space))
				&& (linkTypes == null || linkTypes.PassLinks(node));
		}

		public static Filter GetSelectionFilter(Selection selection)
		{
			Filter filter = new Filter(new FilterItem(selection), null, null, null, null);
			filter.selection = selection;
			return filter;
		}

		/// <summary>
		/// Nodes whose name contains the text, ignoring case; nodes of the system spaces are left
		/// out.
		/// </summary>
		public static Filter GetSearchFilter(string text)
		{
			return new Filter(null, new FilterItem(text), null, new FilterItem(Map.SystemSpacesIds, false), null);
		}

		public static Filter GetSpaceFilter(FilterItem spaces)
		{
			return new Filter(null, null, null, spaces, null);
		}

		/// <summary>
		/// The type and link-type filters leave out the nodes of the system spaces too.
		/// </summary>
		public static Filter GetTypeFilter(FilterItem types)
		{
			return new Filter(null, null, types, new FilterItem(Map.SystemSpacesIds, false), null);
		}

		public static Filter GetLinkTypeFilter(FilterItem linkTypes)
		{
			return new Filter(null, null, null, new FilterItem(Map.SystemSpacesIds, false), linkTypes);
		}
	}

	/// <summary>
	/// The nodes that passed a filter, in table order.
	/// </summary>
	public class ResultSet
	{
		private readonly List<NodesRow> nodes = new List<NodesRow>();

		public List<NodesRow> Nodes { get { return nodes; } }
	}
}
