/*
 * Hosts the diagram of the current map on a WPF Canvas, delegates node placement to an ILayout
 * (force-directed or fixed) and redraws the overlays that live in panels of the main window:
 * per-space clouds, link elements and selection borders. Refresh is the entry point for model
 * changes; it filters the change kind, runs the layout over a copy of the node list, sizes the
 * diagram in fixed mode, then redraws clouds, links and borders and hands the items to the linker.
 * Mouse input runs as a state machine over shared fields: left-down starts a node drag or a rubber
 * band, mouse-move extends it once past the double-click size, and left-up finishes the drag or
 * runs the click logic, where a 100 ms timer tells single from double clicks. LoadParameters and
 * SaveParameters keep the layout type and scroll offset as parameters of the "$MAIN" node. Setting
 * LayoutType needs window to be set already, which OnInitialized does.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Data;
using System.Windows.Threading;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;
using Welralix.Cayra.Model.Parameters;
using Welralix.Cayra.Model.Styles;
using Welralix.Cayra.Controls;
using SystemInformation = System.Windows.Forms.SystemInformation;

namespace Welralix.Cayra.Layout
{
    /// <summary>
    /// Besides its own children, it clears and refills the window's PlaceForClouds, PlaceForLinks
    /// and PlaceForSelection panels, so it treats their content as its own.
    /// </summary>
    public class LayoutPanel : Canvas
    {
        /// <summary>
        /// Holds the enum name of the layout type; any stored value other than "Fixed" loads as
        /// ForceDirected.
        /// </summary>
        public static readonly string LayoutParamName = "LayoutType";
        /// <summary>
        /// Holds the scroll offset as "X Y", the text form read back with Point.Parse.
        /// </summary>
        public static readonly string OffsetParamName = "ScrollOffset";

        private ILayout layout;
        private WindowMain window;
        private LayoutTypes layoutType;
        private Point scrollOffset;
        /// <summary>
        /// Set when a double click on empty space creates a node; the next growth of the diagram
        /// scrolls toward it once and then clears it.
        /// </summary>
        private NodesRow lastCreatedNode;
        public List<NodesRow> List;
        /// <summary>
        /// Raised by LoadParameters so that the first growth of the diagram restores the saved
        /// scroll offset instead of following a node.
        /// </summary>
        private bool bFirstRefresh;

        public ILayout Layout
        {
            get { return layout; }
        }
        public LayoutTypes LayoutType
        {
            get { return layoutType; }
            // Init runs before the new layout object is built, so the old items, links, rubber
            // band and click state are dropped first. Force-directed mode lets the diagram size
            // itself (NaN), while fixed mode gets an explicit size in Refresh. The toolbar toggle
            // is checked only for Fixed.
            set
            {
                layoutType = value;
                Init();
                if (LayoutType == LayoutTypes.ForceDirected)
                {
                    layout = new ForceDirectedLayout(this);
                    window.Diagram.Width = Double.NaN;
                    window.Diagram.Height = Double.NaN;
                }
                else if (LayoutType == LayoutTypes.Fixed)
                    layout = new FixedLayout(this);
                window.LayoutButton.IsChecked = LayoutType == LayoutTypes.Fixed;
            }
        }

        /// <summary>
        /// Each item whose node has a non-empty space gets a cloud: a fixed 60x30 ellipse left of
        /// centre, unioned with five ellipses scaled by Noise, one to the right and four at ±15
        /// horizontally and a fixed vertical offset. Clouds of nodes sharing a Space key are
        /// unioned into one geometry. Example: centre (200,100) gives a base ellipse at (170,100)
        /// and a right lobe at (230,100) with radiusX between 45 and 75. Because Noise is random,
        /// outlines change on every redraw.
        /// </summary>
        public void DrawClouds()
        {
            if (this.Layout == null) return;

            window.PlaceForClouds.Children.Clear();
            Dictionary<string, System.Windows.Media.Geometry> spaces = new Dictionary<string, Geometry>();
            foreach (ILayoutItem item in this.Layout.GetLayoutItems())
            {
                NodesRow node = item.Data;
                if (node != null && !node.IsSpaceEmpty)
                {
                    System.Windows.Point itemCenter = this.Layout.FromLayoutToPanel(item.GetCenter());
                    double itemX = itemCenter.X;
                    double itemY = itemCenter.Y;
                    Geometry ellips = new EllipseGeometry(new Point(itemX - 30, itemY), 60, 30);
                    CombineEllipse(ref ellips, itemX + 30, itemY, 60 * Noise(), 60 * Noise() / 2);
                    CombineEllipse(ref ellips, itemX - 15, itemY - 19.108280254777068, 60 * Noise() / 1.4, 60 * Noise() / 2);
                    CombineEllipse(ref ellips, itemX - 15, itemY + 19.108280254777068, 60 * Noise() / 1.4, 60 * Noise() / 2);
                    CombineEllipse(ref ellips, itemX + 15, itemY - 19.108280254777068, 60 * Noise() / 1.4, 60 * Noise() / 2);
                    CombineEllipse(ref ellips, itemX + 15, itemY + 19.108280254777068, 60 * Noise() / 1.4, 60 * Noise() / 2);
                    // The Space string is the dictionary key, and ColoringClouds later looks it up
                    // as a node id to pick the colour.
                    if (spaces.ContainsKey(node.Space))
                    {
                        spaces[node.Space] = Geometry.Combine(spaces[node.Space], ellips, GeometryCombineMode.Union, null);
                    }
                    else
                        spaces.Add(node.Space, ellips);
                }
            }
            ColoringClouds(spaces);
        }
        /// <summary>
        /// Link changes only redraw links. Other changes go on only for node add, remove, rename,
        /// reparent, restyle and move; all other kinds return without redrawing.
        /// </summary>
        public void Refresh(Change change, string[] changedIds)
        {
            // SaveDragNodePosition raises this flag while committing a dragged position, so the
            // change it triggers itself does not start a second layout pass.
            if (suspend)
                return;
            if (this.Layout == null)
                return;
            if (change == Model.Change.LineCreated || change == Model.Change.LineChanged)
            {
                DrawLinks();
                return;
            }
            if (change != Model.Change.NodeAdded && change != Model.Change.RemoveNode && change != Model.Change.NameChanged
                && change != Model.Change.ParentChanged && change != Model.Change.StyleChanged
                && change != Model.Change.PositionChanged)
                return;

            // The window is fetched again on each call; nothing is laid out until a data manager
            // is loaded.
            this.window = WindowMain.GetMainWindow(this);
            if (window == null || window.DataManager == null)
                return;

            NodesRow[] allNodes = new NodesRow[window.DataManager.DiagramList.Count];
            window.DataManager.DiagramList.CopyTo(allNodes, 0);
            this.Layout.PerformLayout(change, allNodes, new List<string>(changedIds));

            // A layout narrower than the viewport leaves the diagram auto-sized (NaN); a wider one
            // sets an explicit size so scrollbars appear. Example: viewport 800 and layout width
            // 1200 give Width 1200; layout width 600 gives NaN.
            if (LayoutType == LayoutTypes.Fixed)
            {
                this.window.Diagram.Width = layout.Width < this.window.DiagramScroll.ViewportWidth ? double.NaN : this.layout.Width;
                this.window.Diagram.Height = layout.Height < this.window.DiagramScroll.ViewportHeight ? double.NaN : this.layout.Height;
            }
            // Clouds, links and borders read the positions the layout has just produced, and the
            // linker is given the fresh item list last.
            DrawClouds();
            DrawLinks();
            DrawSelectionsBorder();
            window.Linker.Init(this.Layout.GetLayoutItems());
        }

        /// <summary>
        /// The window must be resolved here because the later handlers dereference it.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            this.Focusable = true;
            window = WindowMain.GetMainWindow(this);

            window.Diagram.SizeChanged += new SizeChangedEventHandler(Diagram_SizeChanged);

            KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);

            //// настройки для rubberBand
            rubberBand.Fill = new SolidColorBrush(Color.FromRgb(209, 210, 238));
            rubberBand.Stroke = new SolidColorBrush(Color.FromRgb(108, 109, 205));
            rubberBand.Opacity = 0.3;
            rubberBand.MouseLeftButtonUp += rubberBand_MouseLeftButtonUp;
            NullRubberBandItems();
            rubberBand.MouseMove += new MouseEventHandler(rubberBand_MouseMove);

            // Each tick adds 100 to milliseconds, so the double-click wait ends on the first
            // multiple of 100 that reaches DoubleClickTime.
            doubleClickTimer.Interval = 100;
            doubleClickTimer.Tick += new EventHandler(doubleClickTimer_Tick);

            // The background rectangle is bound to the panel's actual size so it covers the whole
            // area; it is focusable because FocusItem(null) parks keyboard focus on it.
            Binding bind = new Binding("ActualWidth");
            bind.Source = this;
            background.SetBinding(FrameworkElement.WidthProperty, bind);
            bind = new Binding("ActualHeight");
            bind.Source = this;
            background.SetBinding(FrameworkElement.HeightProperty, bind);
            background.Focusable = true;
            background.Fill = this.Background;

            // FinishDragging sets IsAutoScrollDisabled, so the bring-into-view request caused by
            // refocusing a node after a drop is swallowed.
            this.RequestBringIntoView += new RequestBringIntoViewEventHandler(OnRequestBringIntoView);
        }
        /// <summary>
        /// Only growth in either dimension is handled. The first growth after loading restores
        /// scrollOffset. Later growths scroll so the last created or last dropped node is kept near
        /// the pointer: when its centre lies right of or below the pointer, the offset grows by the
        /// gap. Example: centre X 900, pointer X 700 and offset 100 give offset 300. Both
        /// references are then cleared and the offset is recorded. When the diagram shrinks in
        /// force-directed mode, the layout reruns as if a node had been added.
        /// </summary>
        void Diagram_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width > e.PreviousSize.Width || e.NewSize.Height > e.PreviousSize.Height)
            {
                if (bFirstRefresh)
                {
                    bFirstRefresh = false;
                    window.DiagramScroll.ScrollToHorizontalOffset(scrollOffset.X);
                    window.DiagramScroll.ScrollToVerticalOffset(scrollOffset.Y);
                }
                else
                {
                    ILayoutItem viewElem = null;
                    if (lastCreatedNode != null)
                        viewElem = layout.GetItemByData(lastCreatedNode);
                    else if (lastDraggingElem != null)
                        viewElem = lastDraggingElem;
                    if (viewElem != null)
                    {
                        Point mousePoint = Mouse.GetPosition(this);

                        // The centre is taken from Margin because nodes are placed by Margin;
                        // dragging animates Margin as well.
                        Point elemPoint = new Point(viewElem.Element.Margin.Left + viewElem.GetSize().Width / 2, viewElem.Element.Margin.Top + viewElem.GetSize().Height / 2);
                        if (elemPoint.X > mousePoint.X)
                        {
                            double dx = window.DiagramScroll.HorizontalOffset + (elemPoint.X - mousePoint.X);
                            window.DiagramScroll.ScrollToHorizontalOffset(dx);
                        }
                        if (elemPoint.Y > mousePoint.Y)
                        {
                            double dy = window.DiagramScroll.VerticalOffset + (elemPoint.Y - mousePoint.Y);
                            window.DiagramScroll.ScrollToVerticalOffset(dy);
                        }
                        lastDraggingElem = null;
                        lastCreatedNode = null;

                        scrollOffset.X = window.DiagramScroll.HorizontalOffset;
                        scrollOffset.Y = window.DiagramScroll.VerticalOffset;
                    }
                }
            }
            else
                if (LayoutType == LayoutTypes.ForceDirected)
                    Refresh(Model.Change.NodeAdded, new string[] { });
        }

        #region DrawSelBorders
        /// <summary>
        /// Rebuilds a blue rounded border for each layout item whose id is in the current
        /// selection. Margin and actual size are bound rather than copied, so a border follows its
        /// node during a drag without being redrawn.
        /// </summary>
        private void DrawSelectionsBorder()
        {
            if (MapManager.CurrentMap == null || MapManager.CurrentMap.NavigationHistory.GetCurrent() == null)
                return;

            Selection sel = MapManager.CurrentMap.NavigationHistory.GetCurrent();

            window.PlaceForSelection.Children.Clear();

            foreach (ILayoutItem item in layout.GetLayoutItems())
            {
                if (sel.Contains(item.Data.Id))
                {
                    Border border = new Border();
                    border.BorderBrush = System.Windows.Media.Brushes.Blue;
                    border.BorderThickness = new Thickness(2);
                    border.CornerRadius = new CornerRadius(6);

                    Binding bind = new Binding("Margin");
                    bind.Source = item.Element;
                    border.SetBinding(FrameworkElement.MarginProperty, bind);

                    bind = new Binding("ActualWidth");
                    bind.Source = item.Element;
                    border.SetBinding(FrameworkElement.WidthProperty, bind);

                    bind = new Binding("ActualHeight");
                    bind.Source = item.Element;
                    border.SetBinding(FrameworkElement.HeightProperty, bind);

                    window.PlaceForSelection.Children.Add(border);
                }
            }
        }
        #endregion

        #region Links
        /// <summary>
        /// Brings the link elements in line with DataManager.DiagramLinks. The first pass queues
        /// links whose data is gone. Kept links whose two ends both have layout items get fresh
        /// colours, text, bindings and arrow, and are recorded. Kept links with a missing end are
        /// neither removed nor recorded. The second pass asks CreateLink for each unrecorded row,
        /// and it yields null while an end has no item.
        /// </summary>
        private void DrawLinks()
        {
            if (window.DataManager == null)
                return;
            Panel linkPanel = window.PlaceForLinks;

            List<LinksRow> haveToViewLinks = new List<LinksRow>();
            List<Link> linksToRemoveList = new List<Link>();
            // The foreach casts every child to Link, so this panel must hold only Link elements.
            foreach (Link link in linkPanel.Children)
            {
                if (!window.DataManager.DiagramLinks.Contains(link.Data))//если линка не должно быть
                {
                    linksToRemoveList.Add(link);
                    continue;
                }

                NodesRow fromNode = link.Data.NodesRowByFromLinks;
                NodesRow toNode = link.Data.NodesRowByToLinks;

                ILayoutItem fromViewNode = this.Layout.GetItemByData(fromNode);
                ILayoutItem toViewNode = this.Layout.GetItemByData(toNode);
                if (fromViewNode == null || toViewNode == null)//если линка должна быть, но ее концы не на экране
                    continue;

                link.toColor = Model.Styles.Style.ConvertColor(toNode.NodeStyle.FillColor);
                link.fromColor = Model.Styles.Style.ConvertColor(fromNode.NodeStyle.FillColor);

                link.Text = link.Data.TypeName;
                Binding bind = new Binding("Margin");
                bind.Source = fromViewNode.Element;
                link.SetBinding(Link.FromThicknessProperty, bind);
                bind = new Binding("Margin");
                bind.Source = toViewNode.Element;
                link.SetBinding(Link.ToThicknessProperty, bind);
                link.DrawArrow();
                haveToViewLinks.Add(link.Data);
            }
            //удаление ненужных линков
            foreach (Link linkToRemove in linksToRemoveList)
                linkPanel.Children.Remove(linkToRemove);

            //создание недостающих линков
            foreach (LinksRow data in window.DataManager.DiagramLinks)
                if (!haveToViewLinks.Contains(data))//если не создавали линк для элемента
                {
                    Link link = CreateLink(data);
                    if (link != null)
                        linkPanel.Children.Add(link);
                }
        }
        /// <summary>
        /// Returns null when either end has no layout item. Both ends' Margins are bound, so the
        /// link tracks node moves. Its single colour comes from the source node's fill.
        /// </summary>
        private Link CreateLink(LinksRow linksRow)
        {
            NodesRow fromData = linksRow.NodesRowByFromLinks;
            NodesRow toData = linksRow.NodesRowByToLinks;

            ILayoutItem fromViewNode = this.Layout.GetItemByData(fromData);
            ILayoutItem toViewNode = this.Layout.GetItemByData(toData);
            if (fromViewNode == null || toViewNode == null)
                return null;
            Link link = new Link(fromViewNode.Element, toViewNode.Element, fromData, toData);
            link.Data = linksRow;

            Binding bind = new Binding("Margin");
            bind.Source = fromViewNode.Element;
            link.SetBinding(Link.FromThicknessProperty, bind);
            bind = new Binding("Margin");
            bind.Source = toViewNode.Element;
            link.SetBinding(Link.ToThicknessProperty, bind);

            link.Text = linksRow.TypeName;
            link.Color = Model.Styles.Style.ConvertColor(fromData.NodeStyle.FillColor);
            return link;
        }
        #endregion

        #region Clouds
        /// <summary>
        /// Replaces the referenced geometry with its union with a new ellipse; each call wraps the
        /// previous result in another combined geometry.
        /// </summary>
        private static void CombineEllipse(ref Geometry ellips, double pointX, double pointY, double radiusX, double radiusY)
        {
            ellips = Geometry.Combine(ellips,
                new EllipseGeometry(new Point(pointX, pointY), radiusX, radiusY), 
                GeometryCombineMode.Union, null);
        }
        /// <summary>
        /// Adds one Path per space, coloured by the fill of the node whose id equals the space key.
        /// The stroke uses alpha 100, and the fill is a 90-degree gradient from alpha 10 to alpha
        /// 40 of that colour. Color is a struct, so changing whiteColor's alpha leaves color at 40.
        /// </summary>
        private void ColoringClouds(Dictionary<string, Geometry> spaces)
        {
            Map map = MapManager.CurrentMap;
            foreach (KeyValuePair<string, Geometry> space in spaces)
            {
                Path path = new Path();
                System.Windows.Media.Color color = Model.Styles.Style.ConvertColor( map.GetNodeById(space.Key).NodeStyle.FillColor);
                color.A = 100;
                path.Stroke = new SolidColorBrush(color);
                color.A = 40;
                System.Windows.Media.Color whiteColor = color;
                whiteColor.A = 10;
                LinearGradientBrush fill = new LinearGradientBrush(whiteColor, color, 90);
                path.Fill = fill;
                path.Data = space.Value;
                window.PlaceForClouds.Children.Add(path);
            }
        }
        /// <summary>
        /// NextDouble is in [0,1), so the factor is in [0.75,1.25). Scaled by 60 this gives radiusX
        /// in [45,75), halved radiusY in [22.5,37.5), and /1.4 radiusX in about [32.1,53.6).
        /// </summary>
        private static double Noise()
        {
            return LayoutUtils.Random.NextDouble() / 2 + 0.75;
        }
        #endregion

        #region Линковка
        public bool IsRubberBanding
        {
            get { return isRubberBanding; }
        }
        public bool IsDragging
        {
            get { return isDragging; }
        }
        public bool IsLinking
        {
            get { return isLinking; }
            set { isLinking = value; }
        }
        /// <summary>
        /// When true, clouds are redrawn on every mouse move while dragging a node in a space; when
        /// false, they are redrawn once on drop.
        /// </summary>
        public bool FunnyCloudMove
        {
            get { return funnyCloudMove; }
            set { funnyCloudMove = value; }
        }
        /// <summary>
        /// Moves over the band rectangle itself are forwarded, so the band keeps resizing while the
        /// pointer is over it.
        /// </summary>
        void rubberBand_MouseMove(object sender, MouseEventArgs e)
        {
            RubberBand(e.GetPosition(this));
        }
        #endregion

        #region Events
        /// <summary>
        /// Ctrl+Delete with exactly one node selected deletes the branch of the node under the
        /// focused element; any other Delete removes the whole selection. Focus then returns to the
        /// background. Insert with no modifiers adds a free node, and other modifier combinations
        /// add nothing apart from Ctrl+Alt. Return makes the focused node the only selection.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Delete:
                    if (Keyboard.Modifiers == ModifierKeys.Control && MapManager.CurrentMap.NavigationHistory.GetCurrent().Count == 1)
                    {
                        FrameworkElement element = e.OriginalSource as FrameworkElement;
                        if (element != null && element.DataContext is NodesRow)
                            MapUtils.DeleteBranch((NodesRow)element.DataContext);
                    }
                    else
                        MapUtils.DeleteCurrentSelection();
                    FocusItem(null);
                    break;
                case Key.Insert:
                    if (Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Control)
                        && MapManager.CurrentMap.NavigationHistory.GetCurrent().Count > 0)
                    {
                        // Ctrl+Alt+Insert adds the new node under the last entry of Parents() of
                        // the first selected node. Nothing is added when nothing is selected or
                        // that node has no parents.
                        string nodeId = MapManager.CurrentMap.NavigationHistory.GetCurrent()[0];
                        NodesRow node = MapManager.CurrentMap.GetNodeById(nodeId);
                        NodesRow[] parents = node.Parents();
                        if (parents.Length > 0)
                            MapUtils.AddNode(parents[parents.Length - 1].Id, MapUtils.EmptyPoint);
                    }
                    if (Keyboard.Modifiers == ModifierKeys.None)
                        MapUtils.AddNode(MapUtils.EmptyPoint);
                    break;
                case Key.Return:
                    FrameworkElement origin = e.OriginalSource as FrameworkElement;
                    if (origin != null && origin.DataContext is NodesRow)
                    {
                        MapManager.CurrentMap.NavigationHistory.AddJump(new Selection(new string[] { ((NodesRow)origin.DataContext).Id }));
                    }
                    break;
                default:
                    base.OnKeyDown(e);
                    break;
            }
        }
        /// <summary>
        /// Typing starts renaming only when exactly one node is selected and neither Tab nor Space
        /// is held. The typed text is passed on so the first character goes into the edit.
        /// </summary>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            if (MapManager.CurrentMap.NavigationHistory.GetCurrent().Count != 1)
                return;
            if (Keyboard.IsKeyDown(Key.Tab) || Keyboard.IsKeyDown(Key.Space))
                return;
            WindowMain.MainWindow.NodeEdit.StartNameInput(e.Text);
        }
        /// <summary>
        /// Focuses the last id of the current selection.
        /// </summary>
        public void FocusItem()
        {
            FocusItem(MapManager.CurrentMap.GetNodeById(MapManager.CurrentMap.NavigationHistory.GetCurrent().Last));
        }
        /// <summary>
        /// Focuses the node's control when it has a layout item whose element is a Node; for null
        /// or any other case, focus goes to the background rectangle.
        /// </summary>
        public void FocusItem(NodesRow node)
        {
            ILayoutItem viewNode = layout.GetItemByData(node);
            if (viewNode != null && viewNode.Element is Controls.Node)
                ((Controls.Node)viewNode.Element).FocusNode();
            else
                background.Focus();
        }
        /// <summary>
        /// The original source is preferred, with the routed source as fallback when it is not
        /// bound to a NodesRow. On a node, the grab offset inside the element is kept so the node
        /// does not jump under the pointer. Elsewhere a zero-size band starts at the pointer; its
        /// position is read relative to the band, which NullRubberBandItems leaves at (0,0), so it
        /// equals panel coordinates.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            FrameworkElement source = e.OriginalSource as FrameworkElement;
            if (source == null || !(source.DataContext is NodesRow))
                source = e.Source as FrameworkElement;
            startPos = e.GetPosition(this);
            if (source != null && source.DataContext is NodesRow)//если попали на узел
            {
                draggingElem = layout.GetItemByData((NodesRow)source.DataContext);
                if (draggingElem != null)
                    dragPoint = e.GetPosition(draggingElem.Element);
            }
            else//если попали мимо узла
            {
                NullDraggingItems();
                Canvas.SetLeft(rubberBand, e.GetPosition(rubberBand).X);
                Canvas.SetTop(rubberBand, e.GetPosition(rubberBand).Y);
                rubberBand.Width = 0;
                rubberBand.Height = 0;
                isRubberBanding = true;
            }
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsDragging)
            {
                FinishDragging();
            }
            else//если перемещения не было
            {
                // Moving past the double-click size since mouse-down counts as a plain click. The
                // selection is applied at once and any pending double-click wait is cancelled, so
                // this release starts a new first click.
                if (!MapUtils.IsInDoubleClickSize(e.GetPosition(this), startPos))
                {
                    SingleClick();
                    doubleClickTimer.Stop();
                    isFirstClick = true;
                    isDoubleClick = false;
                    milliseconds = 0;
                }
                // The first release records its source and a DoubleClickSize rectangle centred on
                // the pointer, then starts the timer. A second release inside it before
                // DoubleClickTime marks a double click, which the timer tick acts on. Example:
                // with a 4x4 size, a release at (100,50) gives the rectangle from (98,48) to
                // (102,52).
                if (isFirstClick)//если это первый клик 
                {
                    isFirstClick = false;
                    clickSource = e.OriginalSource as FrameworkElement;
                    if (clickSource == null)
                        clickSource = e.Source as FrameworkElement;
                    doubleClickRect = new System.Drawing.Rectangle((int)e.GetPosition(this).X - SystemInformation.DoubleClickSize.Width / 2,
                        (int)e.GetPosition(this).Y - SystemInformation.DoubleClickSize.Height / 2, 
                        SystemInformation.DoubleClickSize.Width, SystemInformation.DoubleClickSize.Height);
                    
                    doubleClickTimer.Start();
                }
                else
                {
                    if (doubleClickRect.Contains(new System.Drawing.Point((int)e.GetPosition(this).X, (int)e.GetPosition(this).Y)) &&
                        milliseconds < SystemInformation.DoubleClickTime)
                        isDoubleClick = true;
                }
            }

        }
        /// <summary>
        /// lastDraggingElem is stored and the cloud check made before NullDraggingItems clears
        /// draggingElem. The dropped item is kept for Diagram_SizeChanged, and focus returns to the
        /// last selected node with its scroll-into-view suppressed once.
        /// </summary>
        void FinishDragging()
        {
            //Последний перетаскиваемый узел
            lastDraggingElem = draggingElem;

            SaveDragNodePosition();
            if (!funnyCloudMove && !draggingElem.Data.IsSpaceEmpty)
                DrawClouds();
            NullDraggingItems();
            IsAutoScrollDisabled = true;
            FocusItem();
        }
        private void NullDraggingItems()
        {
            draggingElem = null;
            isDragging = false;
            dragPoint = new Point();
        }
        /// <summary>
        /// Once the accumulated time reaches DoubleClickTime, a double click on empty space (no
        /// source or no DataContext) creates a node at the pointer and remembers it for scrolling.
        /// A double click on a node does nothing here, and a lone click runs SingleClick. The click
        /// state is then reset for the next first click.
        /// </summary>
        void doubleClickTimer_Tick(object sender, EventArgs e)
        {
            milliseconds += 100;
            if (milliseconds >= SystemInformation.DoubleClickTime)
            {
                doubleClickTimer.Stop();
                if (isDoubleClick)//если таки было двойное нажатие
                {
                    if (clickSource == null || clickSource.DataContext == null)//по Layout
                        lastCreatedNode = MapUtils.AddNode(Mouse.GetPosition(this));
                }
                else
                    SingleClick();
                isFirstClick = true;
                isDoubleClick = false;
                milliseconds = 0;
                clickSource = null;
            }
        }

        /// <summary>
        /// Parks focus on the background, then applies the rubber band selection if one is active.
        /// </summary>
        private void SingleClick()
        {
            FocusItem(null);
            SelectItems(); 
        }
        /// <summary>
        /// Hit-tests the links panel and walks up the Parent chain to the nearest Link; the hit
        /// element itself is never taken as the link. LastSelectedLink stays null when the chain
        /// ends without one.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            window.LastSelectedLink = null;
            FrameworkElement root = window.PlaceForLinks;
            FrameworkElement target = root.InputHitTest(e.GetPosition(root)) as FrameworkElement;
            Link link = null;
            while (link == null)
            {
                if (target == null)
                    return;
                FrameworkElement nextTarget = target.Parent as FrameworkElement;
                link = nextTarget as Link;
                target = nextTarget;
            }
            window.LastSelectedLink = link;
        }

        /// <summary>
        /// With the left button down, moves within the double-click size of the press are ignored,
        /// so small jitter neither drags nor bands. The node's new top-left is pointer minus grab
        /// offset. Example: pointer (300,200) and grab (20,10) give margin (280,190). With the
        /// button up, state is kept while the click timer runs, because SelectItems still needs the
        /// band; otherwise a leftover band or drag is cleared.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPos = e.GetPosition(this);
                if (MapUtils.IsInDoubleClickSize(currentPos, startPos))
                    return;
                if (draggingElem != null)
                {
                    isDragging = true;
                    Point dragPos = new Point(currentPos.X - dragPoint.X, currentPos.Y - dragPoint.Y);
                    DragNode(dragPos);

                    if (funnyCloudMove && !draggingElem.Data.IsSpaceEmpty)
                    {
                        // The layout centre is updated on each move so DrawClouds draws around the
                        // new position.
                        draggingElem.SetCenter(dragPos.X + draggingElem.GetSize().Width / 2, dragPos.Y + draggingElem.GetSize().Height / 2);
                        DrawClouds();
                    }
                }
                else
                {
                    if (isRubberBanding)
                        RubberBand(currentPos);
                }
            }
            else
            {
                if (doubleClickTimer.Enabled)
                    return;
                if (isRubberBanding)
                    NullRubberBandItems();
                if (draggingElem != null)
                    NullDraggingItems();
            }
        }

        /// <summary>
        /// A zero-duration ThicknessAnimation sets Margin at once; the animated value overrides the
        /// local Margin, and SaveDragNodePosition reads that value.
        /// </summary>
        void DragNode(Point point)
        {
            ThicknessAnimation thicknessAnimation = new ThicknessAnimation();
            thicknessAnimation.To = new Thickness(point.X, point.Y, 0, 0);
            thicknessAnimation.Duration = new Duration(new TimeSpan(0));
            draggingElem.Element.BeginAnimation(MarginProperty, thicknessAnimation);
        }

        /// <summary>
        /// In fixed mode the centre update is one PositionChanged transaction, and the fixed layout
        /// then refreshes positions and the diagram size as in Refresh. The centre is Margin plus
        /// half the actual size.
        /// </summary>
        void SaveDragNodePosition()
        {
            suspend = true;

            //блок добавлен потому что при перебиравыдлении одного элемнет бразуется несколько транзаций
            if (LayoutType == LayoutTypes.Fixed)
                MapManager.CurrentMap.Begin(Change.PositionChanged);
            FrameworkElement viewElement = draggingElem.Element;
            draggingElem.SetCenter(viewElement.Margin.Left + viewElement.ActualWidth / 2, viewElement.Margin.Top + viewElement.ActualHeight / 2);
            if (LayoutType == LayoutTypes.Fixed)
                MapManager.CurrentMap.Commit();

            if (LayoutType == LayoutTypes.Fixed)
            {
                ((FixedLayout)layout).RefreshPositions();

                this.window.Diagram.Width = layout.Width < this.window.DiagramScroll.ViewportWidth ? double.NaN : this.layout.Width;
                this.window.Diagram.Height = layout.Height < this.window.DiagramScroll.ViewportHeight ? double.NaN : this.layout.Height;
            }
            suspend = false;
        }

        /// <summary>
        /// Acts only while banding with no click pending. Left and top move to the pointer only
        /// when it is left of or above the start, and width and height are absolute distances.
        /// Example: start (100,100) and pointer (60,150) give left 60, width 40, height 50, with
        /// top kept at 100.
        /// </summary>
        void RubberBand(Point current)
        {
            if (IsRubberBanding && !doubleClickTimer.Enabled)
            {
                if (current.X < startPos.X)
                    Canvas.SetLeft(rubberBand, current.X);
                rubberBand.Width = Math.Abs(startPos.X - current.X);

                if (current.Y < startPos.Y)
                    Canvas.SetTop(rubberBand, current.Y);
                rubberBand.Height = Math.Abs(startPos.Y - current.Y);
            }
        }
        void rubberBand_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OnMouseLeftButtonUp(e);
        }
        /// <summary>
        /// Selects items whose centre lies strictly inside the band and replaces the selection
        /// through AddJump, even when nothing falls inside, then resets the band. It does nothing
        /// when no band is active.
        /// </summary>
        public void SelectItems()
        {
            if (IsRubberBanding)
            {
                Selection sel = new Selection();
                double left = Canvas.GetLeft(rubberBand);
                double top = Canvas.GetTop(rubberBand);
                double right = left + rubberBand.Width;
                double bottom = top + rubberBand.Height;
                foreach (ILayoutItem item in layout.GetLayoutItems())
                {
                    double centerX = item.Element.Margin.Left + item.Element.ActualWidth / 2;
                    double centerY = item.Element.Margin.Top + item.Element.ActualHeight / 2;
                    if (centerX > left && centerX < right && centerY > top && centerY < bottom)
                        sel.Add(item.Data.Id);
                }
                MapManager.CurrentMap.NavigationHistory.AddJump(sel);
                NullRubberBandItems();
            }
        }
        private void NullRubberBandItems()
        {
            rubberBand.Width = 0;
            rubberBand.Height = 0;
            Canvas.SetLeft(rubberBand, 0);
            Canvas.SetTop(rubberBand, 0);
            isRubberBanding = false;
        }
        /// <summary>
        /// After clearing its own children it re-adds only the band and background; node elements
        /// are left to the new layout.
        /// </summary>
        private void Init()
        {
            NullRubberBandItems();
            NullDraggingItems();
            window.PlaceForLinks.Children.Clear();
            Children.Clear();
            Children.Add(rubberBand);
            Children.Add(background);
            isRubberBanding = false;
            isLinking = false;
            isDragging = false;
            isFirstClick = true;
            isDoubleClick = false;
            milliseconds = 0;
            clickSource = null;
        }
        #endregion

        /// <summary>
        /// Missing parameters are created with ForceDirected and "0 0". Setting LayoutType here
        /// runs Init and builds the layout. An offset that Point.Parse rejects falls back to (0,0).
        /// </summary>
        internal void LoadParameters(Map map)
        {
            bFirstRefresh = true;
            NodesRow node = map.GetNodeById("$MAIN");
            IParam param = node.NodeParamList.GetParamByName(LayoutParamName);
            if (param == null)
            {
                param = node.NodeParamList.AddParameter(LayoutParamName, ParamType.String);
                param.ChangeValue(LayoutTypes.ForceDirected.ToString());
            }
            if (param.Value.ToString() == LayoutTypes.Fixed.ToString())
                LayoutType = LayoutTypes.Fixed;
            else
                LayoutType = LayoutTypes.ForceDirected;

            param = node.NodeParamList.GetParamByName(OffsetParamName);
            if (param == null)
            {
                param = node.NodeParamList.AddParameter(OffsetParamName, ParamType.String);
                param.ChangeValue(0 + " " + 0);
            }
            try
            {
                scrollOffset = Point.Parse(param.Value.ToString());
            }
            catch
            {
                scrollOffset = new Point();
            }
            // Stored outside a step, so undo keeps them and the map stays unchanged.
            map.ChangeNodeParameters("$MAIN");
        }
        /// <summary>
        /// Writes only parameters that already exist. The offset is rounded to whole pixels, e.g.
        /// 120.6 and 45.2 give "121 45"; Math.Round's default rounds halves to even.
        /// </summary>
        internal void SaveParameters(Map map)
        {
            NodesRow node = map.GetNodeById("$MAIN");
            IParam param = node.NodeParamList.GetParamByName(LayoutParamName);
            if (param != null)
                param.ChangeValue(layoutType.ToString());
            param = node.NodeParamList.GetParamByName(OffsetParamName);
            if (param != null)
            {
                param.ChangeValue(Math.Round(window.DiagramScroll.HorizontalOffset) + " " + Math.Round(window.DiagramScroll.VerticalOffset));
            }
            MapManager.CurrentMap.ChangeNodeParameters("$MAIN");
        }

        /// <summary>
        /// Ends any gesture as if the button were released: linking is cancelled, a band selects,
        /// and a drag is dropped.
        /// </summary>
        public void MouseOutOfWindow()
        {
            if (IsLinking)
               window.Linker.NullLinkingItems();
            if (IsRubberBanding)
                SelectItems();
            if (isDragging)
                FinishDragging();
        }

        private Rectangle rubberBand = new Rectangle();
        /// <summary>
        /// Press point in panel coordinates; used for the drag threshold and as the band's fixed
        /// corner.
        /// </summary>
        private Point startPos = new Point();
        private bool isRubberBanding = false;
        private bool isDragging = false;
        private bool isLinking = false;
        private ILayoutItem draggingElem = null;
        private ILayoutItem lastDraggingElem = null;
        /// <summary>
        /// Offset of the pointer inside the dragged element at press time.
        /// </summary>
        private Point dragPoint = new Point();
        private System.Windows.Forms.Timer doubleClickTimer = new System.Windows.Forms.Timer();
        private bool isFirstClick = true;
        private bool isDoubleClick = false;
        /// <summary>
        /// Time accumulated by timer ticks since the first click, in steps of 100.
        /// </summary>
        private int milliseconds = 0;
        private Rectangle background = new Rectangle();
        private bool funnyCloudMove = false;
        private System.Drawing.Rectangle doubleClickRect = new System.Drawing.Rectangle();
        private FrameworkElement clickSource = null;
        /// <summary>
        /// True only while SaveDragNodePosition runs, so Refresh returns at once.
        /// </summary>
        private bool suspend = false;

        /// <summary>
        /// One-shot flag consumed by the next bring-into-view request.
        /// </summary>
        private bool IsAutoScrollDisabled = false;
        /// <summary>
        /// Marking the request handled stops the scroll viewer from scrolling the focused node into
        /// view; only one request is swallowed per flag.
        /// </summary>
        void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            if (IsAutoScrollDisabled)
            {
                e.Handled = true;
                IsAutoScrollDisabled = false;
            }
        }
    }
}
