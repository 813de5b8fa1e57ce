/*
 * Edits the current map in single change groups: each operation opens with Begin, changes nodes or
 * links, and ends with Commit, usually after recording a new selection in the navigation history.
 * Node creation also links, colours and places the new node, and deletions skip mandatory ids. Two
 * helpers find a node's element in the visual tree and compare points against the system
 * double-click area.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using Welralix.Cayra.Layout;
using Welralix.Cayra.Model;
using Welralix.Cayra.Model.Styles;
using System.Windows.Media;

namespace Welralix.Cayra
{
    public static class MapUtils
    {
        /// <summary>
        /// Marks that no position was given; AddNode places a diagram item only for other points.
        /// </summary>
        public static readonly Point EmptyPoint = new Point(-987, -987);

        public static void AddLink(string idFrom, string idTo, String type)
        {
            Map map = MapManager.CurrentMap;

            map.Begin(Change.AddLink);

            MapData.LinksRow row = map.AddLink(idFrom, idTo);
            if (type != null)
                MapManager.CurrentMap.ChangeLinkType(row.Id, type);

            map.Commit();
        }

        /// <summary>
        /// The parent is the last node of the current selection, or none when the selection is
        /// empty.
        /// </summary>
        public static MapData.NodesRow AddNode(Point position)
        {
            Selection current = MapManager.CurrentMap.NavigationHistory.GetCurrent();
            if (current.Count == 0)
                return MapUtils.AddNode(null, position);
            return MapUtils.AddNode(current.Last, position);
        }

        public static MapData.NodesRow AddNode(String parentId, Point position)
        {
            return AddNode("", parentId, position);
        }

        /// <summary>
        /// The new node starts in the space named by the "$NO_SPACE" node. With an existing parent
        /// it is linked from that parent, takes the parent's space and fill colour, and gets the
        /// link type if one is non-empty. With no parent, or with "$MAIN" as the parent, a random
        /// fill colour replaces the inherited one.
        /// </summary>
        public static MapData.NodesRow AddNode(String linkType, String parentId, Point position)
        {
            Map map = MapManager.CurrentMap;
            map.Begin(Change.AddNode);

            MapData.NodesRow row = map.AddNode();
            String spaceName = map.GetNodeById("$NO_SPACE").Name;

            MapData.NodesRow parentNode = map.GetNodeById(parentId);
            if (parentNode != null)
            {
                MapData.LinksRow newLinkRow = map.AddLink(parentId, row.Id);

                if (linkType != null && linkType.Length > 0)
                    map.ChangeLinkType(newLinkRow.Id, linkType);

                spaceName = parentNode.SpaceName;

                map.ChangeNodeFillColor(row.Id, parentNode.NodeStyle.FillColor);
            }

            if (parentNode == null || parentNode.Id == "$MAIN")
            {
                map.ChangeNodeFillColor(row.Id, Model.Styles.Style.GetRandomColor().ToString());
            }

            map.ChangeNodeSpace(row.Id, spaceName);

            Selection newSelection = new Selection(new String[] { row.Id });

            if (position != EmptyPoint)
                AddDiagramNode(position, row);

            // The new node becomes the current selection both in the history and in the commit.
            map.NavigationHistory.AddJump(newSelection);
            map.Commit(newSelection);

            return row;
        }

        private static void AddDiagramNode(Point position, MapData.NodesRow node)
        {
            if (node != null)
            {
                ILayout layout = WindowMain.MainWindow.ItemsCanvas.Layout;
                ILayoutItem item = layout.AddItem(node);
                item.SetCenter(position);
            }
        }

        public static void DeleteNode(String id)
        {
            Map map = MapManager.CurrentMap;
            // Mandatory or unknown ids return before Begin, so no change group is opened.
            if ((Map.MandatoryIds.Contains(id)) || map.GetNodeById(id) == null)
                return;

            map.Begin(Change.DeleteNode);
            map.RemoveNode(id);

            Selection newSelection = new Selection();
            map.NavigationHistory.AddJump(newSelection);
            map.Commit(newSelection);
        }

        public static void DeleteCurrentSelection()
        {
            DeleteSelection(MapManager.CurrentMap.NavigationHistory.GetCurrent());
        }

        /// <summary>
        /// Null or empty selections do nothing. Mandatory ids in the selection are skipped without
        /// notice, and the selection is cleared afterwards.
        /// </summary>
        public static void DeleteSelection(Selection selection)
        {
            if (selection != null && selection.Count > 0)
            {
                Map map = MapManager.CurrentMap;
                map.Begin(selection, Change.DeleteNode);
                foreach (String id in selection)
                {
                    if (!(Map.MandatoryIds.Contains(id)))
                        map.RemoveNode(id);
                }

                Selection newSelection = new Selection();
                map.NavigationHistory.AddJump(newSelection);
                map.Commit(newSelection);
            }
        }

        /// <summary>
        /// Collects nodes through DirectDescendants and removes each one that is not mandatory in
        /// one change group, then clears the selection.
        /// </summary>
        public static void DeleteBranch(MapData.NodesRow fromNode)
        {
            IList<MapData.NodesRow> nRows = new List<MapData.NodesRow>();
            fromNode.DirectDescendants(ref nRows);
            Map map = MapManager.CurrentMap;
            map.Begin(Change.DeleteNode);
            foreach (MapData.NodesRow nRow in nRows)
            {
                if (!Map.MandatoryIds.Contains(nRow.Id))
                    map.RemoveNode(nRow.Id);
            }
            Selection newSelection = new Selection();
            map.NavigationHistory.AddJump(newSelection);
            map.Commit(newSelection);
        }

        /// <summary>
        /// Walks up the visual tree from the element until one has a node row as its data context.
        /// Returns that element, or null when the walk passes the root.
        /// </summary>
        public static FrameworkElement GetNodesRowParentFE(FrameworkElement srcElem)
        {
            AssertUtils.ArgumentNotNull(srcElem);
            FrameworkElement curItem = srcElem;
            while (curItem != null)
            {
                if (curItem.DataContext is MapData.NodesRow)
                    break;
                DependencyObject vtp = VisualTreeHelper.GetParent(curItem);
                curItem = vtp as FrameworkElement;
            }
            return curItem;
        }

        /// <summary>
        /// True when both axis distances are within the system double-click rectangle, bounds
        /// included.
        /// </summary>
        public static Boolean IsInDoubleClickSize(Point point1, Point point2)
        {
            return Math.Abs(point1.X - point2.X) <= SystemInformation.DoubleClickSize.Width &&
                    Math.Abs(point1.Y - point2.Y) <= SystemInformation.DoubleClickSize.Height;
        }


    }
}
