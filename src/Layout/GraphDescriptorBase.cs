/*
 * Supplies default graph values for layout: outgoing neighbours read from the map's link rows,
 * constant charge, mass, link stiffness and length, zero fields, and a rule that keeps the current
 * selection fixed. These members are virtual, so subclasses can replace them.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Welralix.Cayra.Model;


namespace Welralix.Cayra.Layout
{
    public class GraphDescriptorBase : IGraphDescriptor
    {
        protected static System.Random random = new System.Random();

        /// <summary>
        /// Returns the target node of each link whose source is the given node, in link order. A
        /// null node gives an empty array rather than null.
        /// </summary>
        public MapData.NodesRow[] GetOutgoingLinks(MapData.NodesRow node)
        {
            if (node != null)
            {
                System.Collections.Generic.List<MapData.NodesRow> result = new System.Collections.Generic.List<MapData.NodesRow>();

                MapData.LinksRow[] links = node.GetLinksRowsByFromLinks();
                for (int i = 0; i < links.Length; i++)
                {
                    MapData.LinksRow link = links[i];
                    result.Add(link.NodesRowByToLinks);
                }

                return result.ToArray();
            }
            else
                return new MapData.NodesRow[] { };
        }

        public virtual double GetNodeCharge() { return 100; }

        public virtual double GetNodeMass() { return 10; }

        /// <summary>
        /// A null node, or any node whose id is in the current navigation selection, counts as
        /// fixed.
        /// </summary>
        public virtual Boolean IsFixedNode(MapData.NodesRow node)
        {
            if (
                    node == null ||
                    MapManager.CurrentMap.NavigationHistory.GetCurrent().Contains(node.Id)
               )
                return true;

            return false;
        }

        public virtual double GetLinkStiffness()
        {
            return 10;
        }

        public virtual double GetLinkLength()
        {
            return 80;
        }


        public virtual Point GetElectricField(Point point, FrameworkElement container)
        {
            return new Point(0, 0);
        }

        public virtual Point GetGravityField(Point point, FrameworkElement container)
        {
            return new Point(0, 0);
        }

    }
}
