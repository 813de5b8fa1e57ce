/*
 * Holds an observable list of the map's nodes that pass a fixed filter built from "$BOOKMARK" and
 * "$SYSTEM_SPACE" items.
 */
using System.Collections.ObjectModel;
using Welralix.Cayra.Model;

namespace Welralix.Cayra.Data
{
	public class BookmarksList : INodeList 
	{
        private readonly Map map;

        private ObservableCollection<MapData.NodesRow> items = new ObservableCollection<MapData.NodesRow>();

        private Filter filter = new Filter(null, null, new FilterItem("$BOOKMARK"), new FilterItem("$SYSTEM_SPACE"), null);

        public BookmarksList(Map map)
        {
            this.map = map;
        }
	
		public ObservableCollection<MapData.NodesRow> Items { get { return this.items; } }

        public void Refresh()
        {
            // Refresh empties and refills the same collection instance, so anything bound to Items
            // sees the change.
            this.items.Clear();
            foreach (MapData.NodesRow nRow in map.GetResultSetByFilter(filter).Nodes)
                this.items.Add(nRow);
        }

	}
}
