/*
 * Links two layout nodes, holding a mutable Distance that starts at (0,0).
 */
using System.Windows;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Layout
{
	internal class LayoutLink
	{
		public readonly NodesRow From;
		public readonly NodesRow To;
		public Point Distance;

		public LayoutLink(NodesRow from, NodesRow to)
		{
			From = from;
			To = to;
			Distance = new Point(0, 0);
		}
	}
}
