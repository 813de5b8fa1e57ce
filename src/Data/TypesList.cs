/*
 * Rebuilds, on demand, the map's node types as two parallel collections holding the same rows: the
 * rows themselves and their names.
 */
using System.Collections.ObjectModel;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Data
{
	class TypesList : INodeList
	{
		private ObservableCollection<NodesRow> items = new ObservableCollection<NodesRow>();
		private ObservableCollection<string> names = new ObservableCollection<string>();
		private readonly Map map;

		public ObservableCollection<NodesRow> Items
		{
			get { return items; }
		}
		public ObservableCollection<string> Names
		{
			get { return names; }
		}

		public TypesList(Map map)
		{
			this.map = map;
		}

		public void Refresh()
		{
			// Both lists are cleared first, so repeated refreshes do not duplicate entries.
			items.Clear();
			names.Clear();
			// Node types are the nodes that the "$NODE_TYPE" space filter returns.
			Filter filter = Filter.GetSpaceFilter(new FilterItem("$NODE_TYPE"));
			foreach (NodesRow row in map.GetResultSetByFilter(filter).Nodes)
			{
				items.Add(row);
				names.Add(row.Name);
			}
		}
	}
}
