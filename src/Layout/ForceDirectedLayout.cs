/*
 * Lays out Node controls on a canvas with a force simulation and animates them into place.
 * PerformLayout syncs the nodes dictionary with the given rows, rebuilds links from the diagram
 * links whose ends are both laid out, runs InternalLayout, then animates each node's margin from
 * its old center to its new one. InternalLayout pins the first node of the current navigation
 * entry at the view center and runs rounds of UpdatePosition under primary and secondary
 * descriptors, mixed with random crossing-reduction passes unless the change is light. Each move
 * goes through ChangeNodeCenter, which caps its size and keeps the node inside the canvas.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Welralix.Cayra.Controls;
using Welralix.Cayra.Model;

namespace Welralix.Cayra.Layout
{
	public class ForceDirectedLayout : ILayout
	{
		public delegate void ProcessLinkDelegate(ILayoutItem from, ILayoutItem to);

		/// <summary>
		/// A round counts as still moving while its summed force exceeds this per node; with 5
		/// nodes that means above 300.
		/// </summary>
		private const int settleThreshold = 60;

		private Map map;
		private WindowMain window;
		private List<LayoutLink> links = new List<LayoutLink>();
		private readonly TimeSpan timeSpan = TimeSpan.FromSeconds(0.5);
		private Dictionary<MapData.NodesRow, ForcedLayoutItem> nodes = new Dictionary<MapData.NodesRow, ForcedLayoutItem>();

		public ForceDirectedLayout(Canvas canvas) : base(canvas)
		{
			map = MapManager.CurrentMap;
		}

		internal override void PerformLayout(Change change, MapData.NodesRow[] items, List<string> list)
		{
			map = MapManager.CurrentMap;
			window = WindowMain.GetMainWindow(canvas);
			if (window == null || map==null)
				return;

			var contentCenter = new Point();

			// Uses the center of the visible viewport, scroll offset included, when the canvas is
			// larger than it, so the pinned node lands on screen rather than in a scrolled-away area.
			if (canvas.ActualWidth > window.DiagramScroll.ViewportWidth)
				contentCenter.X = window.DiagramScroll.HorizontalOffset + window.DiagramScroll.ViewportWidth/2;
			else
				contentCenter.X = canvas.ActualWidth/2;

			if (canvas.ActualHeight > window.DiagramScroll.ViewportHeight)
				contentCenter.Y = window.DiagramScroll.VerticalOffset + window.DiagramScroll.ViewportHeight/2;
			else
				contentCenter.Y = canvas.ActualHeight/2;


			// CleanUpNodes first drops laid-out rows that are deleted or absent from this list.
			var it = new List<MapData.NodesRow>(items);
			CleanUpNodes(it);
			foreach (var item in it)
			{
				// A deleted row still passed in is not laid out again.
				if (!item.IsInTable)
					continue;
				// New rows get a node control, start at the view center with a fade-in and join
				// the canvas; existing rows whose id is in list are refreshed and re-measured.
				if (!nodes.ContainsKey(item))
				{
					ForcedLayoutItem layoutItem = new ForcedLayoutItem(item);
                    layoutItem.Element = new Welralix.Cayra.Controls.Node(item);
					nodes[item] = layoutItem;
                    
					layoutItem.SetCenter(contentCenter);
					AppearElement(layoutItem);
					canvas.Children.Add(layoutItem.Element);
				}
				else
				{
					if (list.Contains(item.Id))
					{
						((Node) nodes[item].Element).Refresh();
                        nodes[item].Element.InvalidateMeasure();
						// Element_SizeChanged unsubscribes itself, so each refresh re-animates the
						// node once, when its new size arrives.
						nodes[item].Element.SizeChanged += Element_SizeChanged;
					}
				}
			}

            links.Clear();
            List<MapData.LinksRow> outerlinks = new List<MapData.LinksRow>();
			// Only links with both ends laid out get springs; the others are gathered in
			// outerlinks.
			foreach (var link in window.DataManager.DiagramLinks)
			{
				if (nodes.ContainsKey(link.NodesRowByFromLinks) && nodes.ContainsKey(link.NodesRowByToLinks))
					links.Add(new LayoutLink(link.NodesRowByFromLinks, link.NodesRowByToLinks));
                else
                    outerlinks.Add(link);
			}


			InternalLayout(change==Change.LightChanges, contentCenter);

            // Canvas children that are not laid-out nodes get no layout item and are not moved.
            foreach (UIElement element in canvas.Children)
            {
                ForcedLayoutItem item = GetLayoutItemByElement(element);
                if (item != null)
                    MoveElementCenter(item);
            }
		}

        void Element_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is FrameworkElement)
                ((FrameworkElement)sender).SizeChanged -= Element_SizeChanged;
            // Acts only when the rounded width or height changes; 100.2 to 100.4 rounds to 100
            // both times and causes no move.
            if (!e.NewSize.Equals(e.PreviousSize) && (Math.Round(e.NewSize.Width) != Math.Round(e.PreviousSize.Width) ||
                                              Math.Round(e.NewSize.Height) != Math.Round(e.PreviousSize.Height)))
            {
                if (sender is Node && ((Node)sender).DataContext is MapData.NodesRow)
                {
                    ForcedLayoutItem item = GetItemByData((MapData.NodesRow)((Node)sender).DataContext) as ForcedLayoutItem;
                    if (item != null)
                        MoveElementCenter(item);
                }
            }
        }

		private void CleanUpNodes(List<MapData.NodesRow> items)
		{
			// Keys are copied first because removing from a Dictionary while enumerating its Keys
			// throws.
			MapData.NodesRow[] rowsData = new MapData.NodesRow[nodes.Count];
			nodes.Keys.CopyTo(rowsData, 0);
			foreach (MapData.NodesRow rowData in rowsData)
			{
				MapData.NodesRow node = rowData;
				if (!node.IsInTable || !items.Contains(node))
				{
					canvas.Children.Remove(nodes[node].Element);
					nodes.Remove(node);
				}
			}
		}

		/// <summary>
		/// Stops early and returns false at the first round that settles; true only if every round
		/// stayed above the threshold.
		/// </summary>
		private bool UpdatePosition(int times, IGraphDescriptor descriptor)
		{
			for (int i = 0; i < times; i++)
			{
				bool res = UpdatePosition(descriptor);
				if (!res)
					return false;
			}
			return true;
		}

		private void InternalLayout(bool light, Point center)
		{
			if (map != null)
			{
				// Store olds
				foreach (ForcedLayoutItem node in nodes.Values)
				{
					// OldCenter is the animation start; Space is cached from the row for
					// ChargeMassPotential.
					node.OldCenter = node.GetCenter();
					node.Space = node.Data.Space;
				}

				// Fix selected node
				if (map.NavigationHistory.GetCurrent().Count > 0)
				{
					// The pinned node is placed exactly at the view center; IsFixed keeps it there
					// in every later round.
					MapData.NodesRow selectedNode = map.GetNodeById(map.NavigationHistory.GetCurrent()[0]);
					if (selectedNode != null && nodes.ContainsKey(selectedNode))
					{
						ForcedLayoutItem item = nodes[selectedNode] as ForcedLayoutItem;
						item.SetCenter(center);
					}
				}

				// If the primary descriptor settles within 100 rounds, 15 secondary rounds run
				// here and 15 more below; otherwise only the 15 below. Then come 20 and 100
				// primary rounds, each preceded by crossing passes when not light.
				int count = 100;
				IGraphDescriptor descriptorPrimary = new PrimaryGraphDescriptor();
				IGraphDescriptor descriptorSecondary = new SecondaryGraphDescriptor();
				if (!UpdatePosition(count, descriptorPrimary))
					UpdatePosition(15, descriptorSecondary);
				UpdatePosition(15, descriptorSecondary);
				if (!light)
				{
                    ReduceLinksCrossing();
                    ReduceLinksCrossing();
				}
				UpdatePosition(20, descriptorPrimary);
				if (!light)
					ReduceLinksCrossing();
				UpdatePosition(100, descriptorPrimary);
			}
		}

		private void ReduceLinksCrossing()
		{
            // For each node but the pinned one, tries 10 random positions within 300 in each axis
            // and moves toward the one with fewest crossings, capped at 300 per axis by
            // ChangeNodeCenter.
            foreach (MapData.NodesRow currentNode in nodes.Keys)
			{
                Point center = nodes[currentNode].GetCenter();
                Point bestPosition = center;
                // A candidate must strictly lower the current count to be chosen; the pinned node
                // is scored but never moved.
                int bestCrossings = CountCrossings(bestPosition, currentNode);

                for (int i = 0; i < 10; i++)
				{
					Point point = new Point(center.X + (LayoutUtils.Random.NextDouble()*600 - 300), center.Y + (LayoutUtils.Random.NextDouble()*600 - 300));
					int crossings = CountCrossings(point, currentNode);
					if (crossings < bestCrossings)
					{
						bestCrossings = crossings;
						bestPosition = point;
					}
				}
				if (bestPosition != center && !IsFixed(currentNode))
				{
                    ChangeNodeCenter(nodes[currentNode], bestPosition.X - center.X, bestPosition.Y - center.Y, 300);
				}
			}
		}

	

		/// <summary>
		/// For each link touching node, with node moved to testPoint, counts links that share no
		/// endpoint with it and cross it; links meeting at a common node are skipped, and crossings
		/// between links not touching node are ignored.
		/// </summary>
		private int CountCrossings(Point testPoint, MapData.NodesRow node)
		{
			int result = 0;
			foreach (var link in links)
			{
				if (link.From == node || link.To == node)
				{
					foreach (var link2 in links)
					{
						if (link.From != link2.To
							&& link.From != link2.From
							&& link.To != link2.To
							&& link.To != link2.From)
						{
							Point from1 = nodes[link.From].GetCenter();
							Point to1 = nodes[link.To].GetCenter();
							Point from2 = nodes[link2.From].GetCenter();
							Point to2 = nodes[link2.To].GetCenter();
							if (link.From == node)
								from1 = testPoint;
							else
								to1 = testPoint;
							if (IsLinesCrossing(from1.X, from1.Y, to1.X, to1.Y, from2.X, from2.Y, to2.X, to2.Y))
								result++;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Cramer's rule: u is the position along the first segment, v along the second; a of 0
		/// means parallel or collinear, reported as no crossing. Strict bounds make touching at an
		/// endpoint not count. For (0,0)-(2,2) and (0,2)-(2,0), a=8 and b=c=4, so u=v=0.5, a
		/// crossing.
		/// </summary>
		static bool IsLinesCrossing(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4)
		{
			double a = (x2 - x1) * (y3 - y4) - (x3 - x4) * (y2 - y1);

			if (a == 0)
				return false;

			double b = (x3 - x1) * (y3 - y4) - (y3 - y1) * (x3 - x4);
			double c = (x2 - x1) * (y3 - y1) - (x3 - x1) * (y2 - y1);
			double u = b/a;
			double v = c/a;

			if ((0 < v && v < 1) && (0 < u && u < 1))
				return true;

			return false;
		}

		private void MoveElementCenter(ForcedLayoutItem item)
		{
			Size size = item.GetSize();
			// The margin puts the top-left corner at center minus half the size, with center
			// coordinates truncated to whole numbers.
			Thickness startMargin = new Thickness((int)item.OldCenter.X - size.Width/2, (int)item.OldCenter.Y - size.Height/2, 0, 0);
			Thickness endMargin = new Thickness((int)item.CenterX - size.Width/2, (int)item.CenterY - size.Height/2, 0, 0);
			ThicknessAnimation animation = new ThicknessAnimation(startMargin, endMargin, timeSpan);
			item.Element.BeginAnimation(FrameworkElement.MarginProperty, animation);
		}

		private void AppearElement(ILayoutItem item)
		{
			DoubleAnimation animation = new DoubleAnimation(0, 1, new Duration(timeSpan));
			item.Element.BeginAnimation(UIElement.OpacityProperty, animation);
		}

		/// <summary>
		/// Each unpinned node first moves by its field, repulsion and space forces; spring forces
		/// are then computed from the new positions and applied. Moves are capped at 15, while
		/// total sums the uncapped force sizes.
		/// </summary>
		private bool UpdatePosition(IGraphDescriptor descriptor)
		{
			ForcedLayoutItem[] nodesArray = new ForcedLayoutItem[nodes.Values.Count];
			nodes.Values.CopyTo(nodesArray, 0);
			double total = 0;

			double desiredLinkLength = descriptor.GetLinkLength();
			double linkStiffness = descriptor.GetLinkStiffness();
			foreach (ForcedLayoutItem item in nodesArray)
			{
				if (!IsFixed(item.Data))
				{
					Point mainForce = ChargeMassPotential(descriptor, item, nodesArray);
					ChangeNodeCenter(item, mainForce.X, mainForce.Y, 15);
					total += Math.Abs(mainForce.X) + Math.Abs(mainForce.Y);
				}
			}

			SetNodesForce(nodesArray, desiredLinkLength, linkStiffness);
			foreach (ForcedLayoutItem item in nodesArray)
			{
				total += Math.Abs(item.ForceX) + Math.Abs(item.ForceY);
				// The pinned node's force stays 0, but ChangeNodeCenter still clamps it inside the
				// canvas.
				ChangeNodeCenter(item, item.ForceX, item.ForceY, 15);
			}
			return total > settleThreshold * nodes.Count;
		}

		/// <summary>
		/// Force is stiffness times the gap minus the desired length; positive pulls the ends
		/// together, negative is squared and kept negative, pushing them apart. With stiffness 0.1
		/// and desired 100, a gap of 150 gives 5 and a gap of 50 gives -25.
		/// </summary>
		private void SetNodesForce(ForcedLayoutItem[] nodesList, double desiredLinkLength, double linkStiffness)
		{
			foreach (ForcedLayoutItem node in nodesList)
			{
				node.ForceX = 0;
				node.ForceY = 0;
			}

		    foreach (LayoutLink link in links)
		    {
		        Point distance = GetNodeDistance(nodes[link.From], nodes[link.To]);
                link.Distance = distance;

                double d = LayoutUtils.DistanceLength(distance);
				double dx = distance.X / d;
				double dy = distance.Y / d;
                ForcedLayoutItem to = nodes[link.To];
                ForcedLayoutItem from = nodes[link.From];
				double force = linkStiffness * (Math.Abs(d) - desiredLinkLength);
			
				if (force < 0)
					force = -force * force;

				if (!IsFixed(from.Data))
				{
					from.ForceX += force*dx;
					from.ForceY += force*dy;
				}

				if (!IsFixed(to.Data))
				{
					to.ForceX -= force*dx;
					to.ForceY -= force*dy;
				}
			}
		}

		private bool IsFixed(MapData.NodesRow node)
		{
			// Pinned only when the current navigation entry is non-empty and its first id matches.
			if (map.NavigationHistory.GetCurrent().Count <= 0 || map.NavigationHistory.GetCurrent()[0] != node.Id)
				return false;

			return true;
		}

		private Point ChargeMassPotential(IGraphDescriptor descriptor, ForcedLayoutItem fromNode,
										  ForcedLayoutItem[] nodesArray)
		{
			Point center = fromNode.GetCenter();

			double charge = descriptor.GetNodeCharge();
			double mass = descriptor.GetNodeMass();

			// The field is read at this center relative to the canvas's visual parent; each other
			// node then adds its terms.
			Point mainForce = descriptor.GetElectricField(center, GetContentPane());

			double toX = mainForce.X;
			double toY = mainForce.Y;

			foreach (ForcedLayoutItem node in nodesArray)
			{
				if (node != fromNode)
				{
					Point distance = GetNodeDistance(fromNode, node);
					double d = LayoutUtils.DistanceLength(distance);
					double dx = distance.X/d;
					double dy = distance.Y/d;

					// Repulsion acts only within half the canvas width and falls with the square
					// of the gap; charge 10 at a gap of 20 gives 100/400 = 0.25 away.
					if (d < canvas.ActualWidth/2)
					{
						double force = -(charge*charge)/(d*d);
						toX += force*dx;
						toY += force*dy;
					}

					string nodeSpace = fromNode.Space;
					string compareSpace = node.Space;

					// A Space of "$NO_SPACE" takes part in neither grouping force. Nodes sharing a
					// space attract by mass beyond a gap of 7.5; nodes in different spaces repel
					// by half the mass within 90.
					if ((d > 7.5) && (!nodeSpace.Equals("$NO_SPACE")))
					{
						if (compareSpace.Equals(nodeSpace))
						{
							toX += mass*dx;
							toY += mass*dy;
						}
					}

					if ((d < 90) && (!nodeSpace.Equals("$NO_SPACE")))
					{
						if ((!compareSpace.Equals("$NO_SPACE")) && (compareSpace != nodeSpace))
						{
							toX -= mass*dx/2;
							toY -= mass*dy/2;
						}
					}
				}
			}
			return new Point(toX, toY);
		}

		/// <summary>
		/// Per-axis gap between the bounding boxes, not the centers: centers 100 apart with widths
		/// 80 each give 20, and centers 50 apart give the floor of 1 with the sign kept. Equal
		/// centers on an axis get a random value in [-0.5, 0.5) so stacked nodes separate.
		/// </summary>
		private static Point GetNodeDistance(ILayoutItem a, ILayoutItem b)
		{
			const double inf = 1;

			Point center = a.GetCenter();
			Point center2 = b.GetCenter();
			Size size = a.GetSize();
			Size size2 = b.GetSize();

			double xDistance = center2.X - center.X;
			double yDistance = center2.Y - center.Y;
			double ySafeDistance = size.Height/2 + size2.Height/2;
			double xSafeDistance = size.Width/2 + size2.Width/2;
			if (xDistance > 0)
				xDistance = Math.Max(inf, xDistance - xSafeDistance);
			else if (xDistance < 0)
				xDistance = Math.Min(-inf, xDistance + xSafeDistance);
			else
				xDistance = LayoutUtils.Random.NextDouble() - 0.5;

			if (yDistance > 0)
				yDistance = Math.Max(inf, yDistance - ySafeDistance);
			else if (yDistance < 0)
				yDistance = Math.Min(-inf, yDistance + ySafeDistance);
			else
				yDistance = LayoutUtils.Random.NextDouble() - 0.5;
			return new Point(xDistance, yDistance);
		}

		/// <summary>
		/// Scales the move so no axis exceeds maxMovePerTurn while keeping its direction: (30, 10)
		/// with a cap of 15 becomes (15, 5). The node is then clamped to lie wholly inside the
		/// canvas.
		/// </summary>
		private void ChangeNodeCenter(ILayoutItem node, double dx, double dy, int maxMovePerTurn)
		{
			Size size = node.GetSize();
			Point nodeSizeDelta = new Point(size.Width/2, size.Height/2);
			if (Math.Abs(dx) > maxMovePerTurn)
			{
				dy /= Math.Abs(dx)/maxMovePerTurn;
				dx = Math.Sign(dx)*maxMovePerTurn;
			}
			if (Math.Abs(dy) > maxMovePerTurn)
			{
				dx /= Math.Abs(dy)/maxMovePerTurn;
				dy = Math.Sign(dy)*maxMovePerTurn;
			}

			double width = canvas.ActualWidth;
			double height = canvas.ActualHeight;
			double nodeX = Math.Max(nodeSizeDelta.X, node.CenterX + dx);
			nodeX = Math.Min(nodeX, width - nodeSizeDelta.X);
			double nodeY = Math.Max(nodeSizeDelta.Y, node.CenterY + dy);
			nodeY = Math.Min(nodeY, height - nodeSizeDelta.Y);
			node.SetCenter(nodeX, nodeY);
		}

		private FrameworkElement GetContentPane()
		{
			return (FrameworkElement)VisualTreeHelper.GetParent(canvas);
		}

		/// <summary>
		/// Linear search; null for canvas children that are not laid-out nodes.
		/// </summary>
		private ForcedLayoutItem GetLayoutItemByElement(UIElement element)
		{
			foreach (ForcedLayoutItem item in nodes.Values)
			{
				if (item.Element == element)
					return item;
			}
			return null;
		}


		#region ILayout members
		/// <summary>
		/// return visual elements
		/// </summary>
		internal override ILayoutItem[] GetLayoutItems()
		{
			// The returned array is a copy, so later changes to nodes don't alter it.
			List<ILayoutItem> items = new List<ILayoutItem>();
			foreach (ForcedLayoutItem item in nodes.Values)
				items.Add(item);
			return items.ToArray();
		}

	

		internal override ILayoutItem GetItemByData(MapData.NodesRow node)
		{
			if (node == null || !nodes.ContainsKey(node))
				return null;
			return nodes[node];
		}

		internal override ILayoutItem AddItem(MapData.NodesRow node)
		{
			// Unlike PerformLayout, the new item gets no starting center or fade-in; a row already
			// present returns its existing item.
			if (!nodes.ContainsKey(node))
			{
				Node element = new Node(node);
				ForcedLayoutItem item = new ForcedLayoutItem(node);
				item.Element = element;
				nodes.Add(node, item);
				canvas.Children.Add(element);
			}
			return nodes[node];
		}
		#endregion
	}
}
