/*
 * Keeps the node rows the diagram canvas shows and the inner links between them. Rows arrive
 * through the filter query in Refresh or through ShowNodes, and leave through HideNodes. Each of
 * these paths edits items and then rebuilds links from it. Unless the main window's layout is
 * fixed, items is trimmed to a count derived from the canvas area.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Welralix.Cayra.Layout;
using Welralix.Cayra.Model;


namespace Welralix.Cayra.Data
{
    public class DiagramNodesList : IFilteredNodeList, INodeList
    {
        private readonly Map map;
        private LayoutPanel panel;

        private ObservableCollection<MapData.NodesRow> items =
            new ObservableCollection<MapData.NodesRow>();

        private Filter filter = 
            Filter.GetSelectionFilter(new Selection(new[] { "1" }));


        private readonly ObservableCollection<MapData.LinksRow> links = 
            new ObservableCollection<MapData.LinksRow>();

        public ObservableCollection<MapData.NodesRow> Items
        {
            get { return items; }
        }
        
        public Filter Filter
        {
            get { return filter; }
            set
            {
                // Assigning a filter reruns the query at once.
                filter = value;
                Refresh();
            }
        }
        
        public ObservableCollection<MapData.LinksRow> Links
        {
            get { return links; }
        }


        public DiagramNodesList(Map map)
        {
            this.map = map;
            panel = WindowMain.MainWindow.ItemsCanvas;
        }


        public void Refresh()
        {
            ResultSet resultSet = map.GetResultSetByFilter(filter);
            // Rows gone from the map are dropped, but shown rows that the new filter no longer
            // returns stay unless trimmed.
            CleanUpList();

            foreach (MapData.NodesRow nodesRow in resultSet.Nodes)
            {
                if (!items.Contains(nodesRow))
                    items.Add(nodesRow);
            }

            if (!WindowMain.MainWindow.IsLayoutFixed)
                DeleteExcessiveNodes(new List<MapData.NodesRow>(resultSet.Nodes));

            RefreshLinks();
        }


        public void ShowNodes(IEnumerable<MapData.NodesRow> nodes)
        {
            foreach (MapData.NodesRow nodesRow in nodes)
                if (!items.Contains(nodesRow))
                    items.Add(nodesRow);

            if (!WindowMain.MainWindow.IsLayoutFixed)
                DeleteExcessiveNodes(new List<MapData.NodesRow>(nodes));

            RefreshLinks();
        }


        private void RefreshLinks()
        {
            links.Clear();
            foreach (MapData.LinksRow linksRow in map.GetInnerLinks(items))
                links.Add(linksRow);
        }


        private void CleanUpList()
        {
            if (items.Count != 0)
            {
                bool isEnough = false;
                int i = 0;

                // i advances only when a row is kept, since a removal shifts the next row into
                // slot i: [A,B] with A gone becomes [B] at i=0, then keeping B gives i=1 and the
                // loop stops.
                while (!isEnough)
                {
                    if (!map.IsNodeInTable(items[i])) items.Remove(items[i]);
                    else i++;

                    isEnough = i == items.Count;
                }
            }
        }


        private void DeleteExcessiveNodes(List<MapData.NodesRow> nodes)
        {
            // One element is allowed per 35000 square units of canvas, so a 700 by 500 canvas
            // allows 10.
            int maxElementCount = (int) (panel.ActualWidth*panel.ActualHeight/35000);

            while (items.Count > maxElementCount)
            {
                int i = 0;
                while (i < items.Count - 1 && nodes.Contains(items[i])) i++;
                if (i == items.Count - 1 && nodes.Contains(items[i]))
                    break;

                items.RemoveAt(i);
            }

            if (filter != null && filter.Selection != null)
            {
                // The second pass keeps rows whose Id is in the filter's selection and may remove
                // rows that the first pass protected.
                while (items.Count > maxElementCount)
                {
                    int i = 0;
                    while ((i < items.Count - 1) && filter.Selection.Contains(items[i].Id)) i++;
                    if ((i == items.Count - 1) && filter.Selection.Contains(items[i].Id))
                        break;

                    items.RemoveAt(i);
                }
            }
        }


        public void HideNodes(IEnumerable<MapData.NodesRow> nodes)
        {
            foreach (MapData.NodesRow nodesRow in nodes)
                if (items.Contains(nodesRow))
                    items.Remove(nodesRow);

            RefreshLinks();
        }

        internal void UpdateItems()
        {
            for (int i = 0; i < items.Count; i++)
                items[i] = map.GetNodeById(items[i].Id);
        }
    }
}
