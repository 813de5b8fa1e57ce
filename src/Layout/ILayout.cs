using System.Collections.Generic;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;
using System.Windows;
using System.Windows.Controls;

namespace Welralix.Cayra.Layout
{
    /// <summary>
    /// Abstract base despite the interface-style name; holds the canvas that the layout items are
    /// placed on.
    /// </summary>
    public abstract class ILayout
    {
        protected readonly Canvas canvas;

        public ILayout(Canvas canvas)
        {
            this.canvas = canvas;
        }

        /// <summary>
        /// get all items that belongs to this layout
        /// </summary>
        internal abstract ILayoutItem[] GetLayoutItems();

        /// <summary>
        /// Callers treat null as "this node has no item in the layout", e.g. hidden or never added.
        /// </summary>
        internal abstract ILayoutItem GetItemByData(NodesRow node);

        internal abstract ILayoutItem AddItem(NodesRow node);

        /// <summary>
        /// perform layout with collapsing consideration
        /// </summary>
        internal abstract void PerformLayout(Change change, NodesRow[] nodes, List<string> list);

        /// <returns>
        /// if Width is double.NaN than layout is of any width
        /// </returns>
        public virtual double Width
        { get { return double.NaN; } }
        /// <returns>
        /// if Height is double.NaN than layout is of any height
        /// </returns>
        public virtual double Height
        { get { return double.NaN; } }


        /// <summary>
        /// Identity by default; layouts with their own coordinate space override both methods,
        /// which must stay inverses of each other.
        /// </summary>
        internal virtual Point FromPanelToLayout(Point point)
        {
            return point;
        }
        internal virtual Point FromLayoutToPanel(Point point)
        {
            return point;
        }
    }
}
