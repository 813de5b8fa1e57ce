/*
 * Per-node layout state: force components, the previous center, and the space copied from the row
 * when constructed.
 */
using System.Windows;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;
namespace Welralix.Cayra.Layout
{
	public class ForcedLayoutItem : ILayoutItem
	{
		public double ForceX;
		public double ForceY;
		public Point OldCenter;
		
		public string Space;
		
		public ForcedLayoutItem(NodesRow data) : base(data)
		{
			Space = data.Space;
		}
	}
}
