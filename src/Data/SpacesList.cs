/*
 * Lists the map's space nodes together with their names, which a view can bind to separately.
 */
using System.Collections.ObjectModel;

using Welralix.Cayra.Model;

namespace Welralix.Cayra.Data
{
    public class SpacesList : INodeList
    {
        private readonly Map map;


        private ObservableCollection<MapData.NodesRow> items = 
            new ObservableCollection<MapData.NodesRow>();

        private readonly ObservableCollection<string> names = 
            new ObservableCollection<string>();


        public ObservableCollection<MapData.NodesRow> Items
        {
            get { return items; }
        }


        public ObservableCollection<string> Names
        {
            get { return names; }
        }


        public SpacesList(Map map)
        {
            this.map = map;
        }


        public void Refresh()
        {
            // Both collections are cleared and refilled together, so after Refresh names[i] is the
            // name of items[i].
            items.Clear();
            names.Clear();

            // Each run rebuilds the lists from this query result alone, in its order.
            foreach (MapData.NodesRow nodesRow in map.GetResultSetByFilter(Filter.GetSpaceFilter(new FilterItem("$SPACE"))).Nodes)
            {
                items.Add(nodesRow);
                names.Add(nodesRow.Name);
            }
        }
    }
}
