/*
 * Base for layout items: holds a node row, a centre point and an optional visual element. It
 * derives the item's bounding edges from the centre and the element's size. Subclasses can
 * override how the centre is read and set.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using Welralix.Cayra.Model;

namespace Welralix.Cayra.Layout
{
    public abstract class ILayoutItem
    {
        private Size nodeSize = new Size();

        private FrameworkElement element;
        protected readonly MapData.NodesRow data;

        protected Point center = new Point();

        public double CenterX { get { return center.X; } }
        public double CenterY { get { return center.Y; } }

        public virtual Point GetCenter() { return center; }

        public virtual void SetCenter(double x, double y) { center = new Point(x, y); }
        public virtual void SetCenter(Point p) { center = p; }

        /// <summary>
        /// The edges put the centre in the middle of the size: centre (100, 50) with size 40 by 20
        /// gives Left 80, Top 40, Right 120 and Bottom 60.
        /// </summary>
        public double Left { get { return center.X - NodeSize.Width / 2; } }
        public double Top { get { return center.Y - NodeSize.Height / 2; } }
        public double Right { get { return center.X + NodeSize.Width / 2; } }
        public double Bottom { get { return center.Y + NodeSize.Height / 2; } }

        public Size GetSize() { return NodeSize; }

        public FrameworkElement Element
        {
            get { return element; }
            set 
            { 
                this.element = value;
                this.element.SizeChanged += new SizeChangedEventHandler(element_SizeChanged);
            }
        }

        /// <summary>
        /// Keeps the cached size current once the element has been laid out.
        /// </summary>
        private void element_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.nodeSize = e.NewSize;
        }

        public MapData.NodesRow Data
        {
            get { return data; }
        }

        /// <summary>
        /// An empty size means the size is not yet known. It is then filled from the element's
        /// actual size, or, if that has a zero side, from measuring with unlimited space. Without
        /// an element it stays empty.
        /// </summary>
        private Size NodeSize
        {
            get
            {
                if (nodeSize == new Size())
                {
                    if (element != null)
                    {
                        if (element.ActualWidth != 0 && element.ActualHeight != 0)
                            nodeSize = new Size(element.ActualWidth, element.ActualHeight);
                        else
                        {
                            element.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                            nodeSize = new Size(element.DesiredSize.Width, element.DesiredSize.Height);
                        }
                    }
                }
                return nodeSize;
            }
        }

        public Boolean Collapsed = true;

        public ILayoutItem(MapData.NodesRow data)
        {
            this.data = data;
        }
    }
}
