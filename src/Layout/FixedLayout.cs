/*
 * Places map nodes on a canvas at fixed positions and keeps one layout item and one Node control
 * per row in a dictionary. PerformLayout drops rows no longer in their table, creates items for
 * new rows and refreshes changed ones. It then recomputes the diagram bounds and panel offset,
 * places every item that has no centre yet, and moves all controls. Placement walks from the main
 * node through its children and puts each new node on a circle around its parent, at the point
 * where an inverse-square sum over nearby nodes is lowest. Panel coordinates are layout
 * coordinates plus the offset.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace Welralix.Cayra.Layout
{
    public class FixedLayout : ILayout
    {
        /// <summary>
        /// Отступ от границ панели в пикселах
        /// </summary>
        private const double margin = 200;

        /// <summary>
        /// Координаты зоны в которой находится вся диаграмма
        /// </summary>
        private double top = 0;
        private double left = 0;
        private double bottom = 0;
        private double right = 0;

        #region ILayout Members

        /// <summary>
        /// Bounds are recomputed only while left or right is zero; after any refresh both lie at
        /// least margin away from zero, so later reads reuse them. Since left is never above 0 and
        /// right never below it, the sum of absolute values equals right minus left.
        /// </summary>
        public override double Width
        {
            get
            {
                if (left == 0 || right == 0) RefreshBounds();
                return Math.Abs(left) + Math.Abs(right);
            }
        }

        public override double Height
        {
            get
            {
                if (top == 0 || bottom == 0) RefreshBounds();
                return Math.Abs(top) + Math.Abs(bottom);
            }
        }

        /// <summary>
        /// Bounds always enclose the layout origin because they start at zero; for example, items
        /// spanning x from -50 to 300 give left -250 and right 500 after the margin, which is a
        /// width of 750.
        /// </summary>
        private void RefreshBounds()
        {
            top = 0;
            bottom = 0;
            left = 0;
            right = 0;
            foreach (FixedLayoutItem item in nodes.Values)
            {
                top = Math.Round(Math.Min(top, item.Top));
                bottom = Math.Round(Math.Max(bottom, item.Bottom));
                left = Math.Round(Math.Min(left, item.Left));
                right = Math.Round(Math.Max(right, item.Right));
            }
            top -= margin;
            bottom += margin;
            left -= margin;
            right += margin;

            // Width and Height are read only after all four bounds are set to nonzero values, so
            // they do not call back into this method. A diagram that fits the viewer puts the
            // layout origin at its centre; a larger one maps the left or top bound to panel 0.
            ScrollViewer canvasScroll = WindowMain.MainWindow.DiagramScroll;
            if (Width <= canvasScroll.ActualWidth)
                offset.X = Math.Round(canvasScroll.ActualWidth / 2.0);
            else
                offset.X = Math.Abs(left);

            if (Height <= canvasScroll.ActualHeight)
                offset.Y = Math.Round(canvasScroll.ActualHeight / 2.0);
            else
                offset.Y = Math.Abs(top);
        }
        #endregion

        /// <summary>
        /// Shift added to layout coordinates to get panel coordinates; only RefreshBounds sets it.
        /// </summary>
        private Point offset = new Point();
        private Dictionary<NodesRow, FixedLayoutItem> nodes = new Dictionary<NodesRow, FixedLayoutItem>();

        public FixedLayout(Canvas canvas)
            : base(canvas)
        {
            
        }

        /// <summary>
        /// Проверка координат для всех узлов кеширумых в текущем layout
        /// </summary>
        private void CheckCenters()
        {
			List<NodesRow> checkedNodes = new List<NodesRow>();
            
            // An unplaced main node goes to the layout origin and its descendants are placed
            // around it; checkedNodes is shared with the second pass, so children already visited
            // are not walked again.
            CheckNodeCenter(MapManager.CurrentMap.GetNodeById("$MAIN"), new Point(), checkedNodes, false);

            foreach (FixedLayoutItem item in nodes.Values)
            {
                // Items not reachable from the main node are placed on the wider floating circle
                // around their first placed parent, or around the origin if they have none.
                if (item.IsCenterNull)
                {
                    CheckNodeCenter(item.Data, GetParentCenter(item.Data), checkedNodes, true);
                }
            }
		}

        /// <summary>
        /// Рекурсивное вычисление расположения для узлов
        /// </summary>
        /// <param name="node"></param>
        /// <param name="parentC">Координаты центра родительского узла</param>
        /// <param name="checkedNodes"></param>
        /// <param name="floating"></param>
        private void CheckNodeCenter(NodesRow node, Point parentC, List<NodesRow> checkedNodes, bool floating)
        {
            Point center = parentC;
            // Rows without an item are still walked, and their children are placed around the
            // centre passed down to them. Only the main node takes the given point as its layout
            // centre; the others get a panel position from GetNewItemPosition.
            if (nodes.ContainsKey(node))
            {
                if (nodes[node].IsCenterNull)
                {
                    if (node.Id == "$MAIN")
                        nodes[node].SetLayoutCenter(parentC);
                    else
                        nodes[node].SetPanelCenter(GetNewItemPosition(parentC, floating));
                }
                center = nodes[node].GetCenter();
            }
            // The node is marked before its children are visited, so cycles cannot recurse
            // forever.
            checkedNodes.Add(node);
            foreach (NodesRow childNode in node.Children())
            {
                if (!checkedNodes.Contains(childNode))
                    CheckNodeCenter(childNode, center, checkedNodes, false);
            }
        }
        
        private Point GetParentCenter(NodesRow nodesRow)
        {
            foreach (NodesRow parent in nodesRow.Parents())
            {
                if (nodes.ContainsKey(parent) && !nodes[parent].IsCenterNull)
                    return nodes[parent].GetCenter();
            }
            return new Point();
        }
        
        /// <summary>
        /// Очистка списка items от несуществующих
        /// </summary>
        private void CleanUpNodes()
        {
            // Keys are copied first because removing from the dictionary while enumerating it
            // would throw.
            NodesRow[] keys = new NodesRow[nodes.Count];
            nodes.Keys.CopyTo(keys, 0);
            foreach (NodesRow key in keys)
            {
                if (!key.IsInTable)
                {
                    canvas.Children.Remove(nodes[key].Element);
                    nodes.Remove(key);
                }
            }
		}

        /// <summary>
        /// Перемещение элемента в окончательные координаты
        /// </summary>
        /// <param name="item"></param>
        private void MoveElementCenter(ILayoutItem item)
        {
            // The final margin is applied through a zero-length animation, which holds the new
            // panel position on Margin in place of any earlier animation of that property.
            ThicknessAnimation animation = new ThicknessAnimation();
            animation.To = new Thickness(item.Left + offset.X, item.Top + offset.Y, 0, 0);
            animation.Duration = new Duration(new System.TimeSpan(0, 0, 0));
            item.Element.BeginAnimation(FrameworkElement.MarginProperty, animation);
        }
        
        /// <summary>
        /// Inverse of FromLayoutToPanel; for example, with offset (400, 300) the panel point (450,
        /// 320) is the layout point (50, 20).
        /// </summary>
        internal override Point FromPanelToLayout(Point point)
        {
            return new Point(point.X - offset.X, point.Y - offset.Y);
        }

        internal override Point FromLayoutToPanel(Point point)
        {
            return new Point(point.X + offset.X, point.Y + offset.Y);
        }
        
        /// <summary>
        /// Вычисление прзиции для нового узла. Для этого проходим по кругу и находим точку с минимальным потенциалом
        /// </summary>
        /// <returns></returns>
        private Point GetNewItemPosition(Point center, bool floating)
        {
            // Samples 101 points, 2π/101 apart, on a circle of radius 150, or 250 for floating
            // nodes, around the parent centre shifted by the offset. It keeps the first point with
            // the lowest potential, rounded to whole pixels.
            double radius = floating ? 250 : 150;
            double minPotential = Double.MaxValue;
            Point result = new Point(radius, 0);
            FixedLayoutItem[] nodesArray = new FixedLayoutItem[nodes.Values.Count];
            nodes.Values.CopyTo(nodesArray, 0);
            for (int angle = 0; angle <= 100; angle++)
            {
                double x = (Math.Cos(angle * 2 * Math.PI / 101) * radius + center.X + offset.X);
                double y = (Math.Sin(angle * 2 * Math.PI / 101) * radius + center.Y + offset.Y);
                double potential = GetPotential(new Point(x, y), nodesArray);
                if (potential < minPotential)
                {
                    minPotential = potential;
                    result = new Point(Math.Round(x), Math.Round(y));
                }
            }
            return result;
        }

        /// <summary>
        /// Вычисление "потенциала", к которым перемещается узлы
        /// </summary>
        /// <param name="center">Координаты, в которые размещается узел</param>
        /// <param name="nodesArray">массив с узлами. Если хотя бы один узел - находиться в радиусе видимости и не равен текущему,
        /// то потенциал вычисляем. Иначе - потенциал = 0</param>
        /// <returns></returns>
        private double GetPotential(Point center, FixedLayoutItem[] nodesArray)
        {
            // Each placed item within half the canvas width adds 100 over the squared distance,
            // for example 0.01 at 100 pixels and 0.04 at 50, so points away from crowded areas
            // score lower. The candidate is wrapped in a temporary item with no row, and unplaced
            // items, including the one being placed, are skipped.
            double result = 0;
            FixedLayoutItem current = new FixedLayoutItem(null, this);
            current.SetPanelCenter(center);

            foreach (FixedLayoutItem tempItem in nodesArray)
            {
                if (tempItem.IsCenterNull)
                    continue;
               
                Point distance = GetNodeDistance(current, tempItem);
                double dist = LayoutUtils.DistanceLength(distance);
                if (dist < canvas.ActualWidth / 2) //Potential has any sence only if node near current point
                    result += 100 / (dist * dist);
            }
            return result;
        }

        private static Point GetNodeDistance(ILayoutItem a, ILayoutItem b)
        {
            // Each component is pushed to at least 1 in size, and an exact zero becomes random
            // jitter in [-0.5, 0.5), so nodes on one line still get a direction. With both
            // components nonzero the distance is at least √2, which caps one item's potential at
            // 50.
            double min = 1;

            Point pa = a.GetCenter();
            Point pb = b.GetCenter();
            double dx = (pb.X - pa.X);
            double dy = (pb.Y - pa.Y);
            
            if (dx > 0)
                dx = Math.Max(min, dx);
            else if (dx < 0)
                dx = Math.Min(-min, dx);
            else
                dx = LayoutUtils.Random.NextDouble() - 0.5;

            if (dy > 0)
                dy = Math.Max(min, dy);
            else if (dy < 0)
                dy = Math.Min(-min, dy);
            else
                dy = LayoutUtils.Random.NextDouble() - 0.5;

            return new Point(dx, dy);
        }
                
        internal override ILayoutItem[] GetLayoutItems()
        {
            // Returns a new array, so callers can iterate it while the dictionary changes.
            List<ILayoutItem> resList = new List<ILayoutItem>();
            foreach (FixedLayoutItem item in nodes.Values)
            {
                resList.Add(item);
            }
            return resList.ToArray();
        }

        internal override ILayoutItem GetItemByData(NodesRow node)
        {
            if (node != null && nodes.ContainsKey(node))
                return nodes[node];
            else
                return null;
        }

        /// <summary>
        /// Основной метод алгоритма.
        /// Менеджер рисунков вызывает этот метод для того, чтобы расположить рисунки на панели
        /// </summary>
        /// <param name="change"></param>
        /// <param name="nodesList"></param>
        /// <param name="list"></param>
        internal override void PerformLayout(Change change, NodesRow[] nodesList, List<string> list)
        {
            // Stale rows are removed first, so bounds and placement use only live items.
            CleanUpNodes();
            foreach (NodesRow row in nodesList)
            {
                // A deleted row still passed in is not added again.
                if (!row.IsInTable)
                    continue;
                if (!nodes.ContainsKey(row))
                {
                    Controls.Node panel = new Controls.Node(row);
                    FixedLayoutItem item = new FixedLayoutItem(row, this);
                    item.Element = panel;
                    nodes.Add(row, item);
                    canvas.Children.Add(panel);
                }
                else if (list.Contains(row.Id))
                {
                    //Если узел менялся, то перерассчитываем
                    nodes[row].CheckPositionParams();
                    ((Controls.Node)nodes[row].Element).Refresh();
                    nodes[row].Element.InvalidateMeasure();
                    // Subscribes a one-shot handler that removes itself on its first call; after
                    // the remeasure, a real size change moves the control to its item's position.
                    nodes[row].Element.SizeChanged += new SizeChangedEventHandler(Element_SizeChanged);
                }
            }
            // Bounds and offset must be current before CheckCenters, because new positions are
            // computed from the offset; RefreshPositions then recomputes them with the newly
            // placed items included.
            RefreshBounds();
            if (nodes.Count > 0)
                CheckCenters();
            RefreshPositions();
        }

        void Element_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is FrameworkElement)
                ((FrameworkElement)sender).SizeChanged -= new SizeChangedEventHandler(Element_SizeChanged);
            // Sizes that are equal after rounding to whole pixels are ignored.
            if (e.NewSize.Equals(e.PreviousSize) || (Math.Round(e.NewSize.Width) == Math.Round(e.PreviousSize.Width) && Math.Round(e.NewSize.Height) == Math.Round(e.PreviousSize.Height)))
                return;
            if (sender is Controls.Node && ((Controls.Node)sender).DataContext is NodesRow)
            {
                    ILayoutItem item = GetItemByData((NodesRow)((Controls.Node)sender).DataContext);
                    if (item != null) MoveElementCenter(item);
            }
        }

        internal void RefreshPositions()
        {
            RefreshBounds();
            foreach (FixedLayoutItem item in nodes.Values)
            {
                MoveElementCenter(item);
            }            
        }

        /// <summary>
        /// Добавляем в лист элементов элемент
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        internal override ILayoutItem AddItem(NodesRow node)
        {
            // Creates the item and its control only for a new row and returns the existing item
            // otherwise; the new item gets no centre or margin here.
            if (!nodes.ContainsKey(node))
            {
                Controls.Node panel = new Controls.Node(node);
                FixedLayoutItem item = new FixedLayoutItem(node, this);
                item.Element = panel;
                nodes.Add(node, item);
                canvas.Children.Add(panel);
            }
            return nodes[node];
        }
    }		
}
