/*
 * Draws one map node (a NodesRow) on the canvas: its name, type badge, optional image, icons,
 * visible parameters, note marker, hyperlink icon, and markers for hidden links and collapsible
 * children. The constructor subscribes to the main window's DataManager.DataChanged event, and the
 * handler refreshes either the child markers or the style, depending on the kind of change. A
 * click on the link counter reveals neighbours through DataManager.ShowDiagramNodes. A click on
 * the collapse element hides descendants through HideDiagramNodes, and any other click adds a
 * selection jump to the current map's navigation history. The LinkCounterMouseHit flag carries
 * state from the counter handler into OnMouseLeftButtonUp, so a counter click does not also select
 * the node.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Welralix.Cayra.Layout;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;
using Welralix.Cayra.Model.Parameters;
using Welralix.Cayra.Model.Styles;
using Welralix.Cayra.Data;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Windows.Controls.Primitives;

namespace Welralix.Cayra.Controls
{   
    public partial class Node : UserControl
    {
        /// <summary>
        /// Set from WindowMain.MainWindow in the constructor; it gives access to the DataManager,
        /// the items canvas and the search box.
        /// </summary>
        private WindowMain window = null;
        private NodesRow data;
        private bool LinkCounterMouseHit = false;

        #region Constructors
        /// <summary>
        /// InitializeComponent must run before Refresh, which writes to the named elements, and
        /// window and data must be assigned before Refresh reads them.
        /// </summary>
        public Node(NodesRow node)
        {
            InitializeComponent();
            window = WindowMain.MainWindow;
            data = node;            

            // listen for changes in visibility
            window.DataManager.DataChanged += new DataChangedEventHandler(DataManager_DataChanged);

            // fill default info 
            Refresh();
        }
        #endregion
            
        #region Event Handlers

        /// <summary>
        /// Rows not in the table are ignored. ChangeAll refreshes child info on every node;
        /// selection, file, visibility and map-data changes refresh it only when this node's id is
        /// in e.NodeIds; property changes only restyle. Other change kinds, such as StylesChange,
        /// do nothing here.
        /// </summary>
        void DataManager_DataChanged(object sender, ChangeEventArgs e)
        {
            List<string> ids;

            // !!! hack: dont hide if is not in table
            if (!data.IsInTable) return;

            if (e.Change == Change.ChangeAll)
                // update child info
                RefreshChildInfo();
            else if (e.Change == Change.SelectionChange || e.Change == Change.FileChange ||
                e.Change == Change.NodesVisibilityChange || e.Change == Change.MapData)
            {
                // update child info aswell its actual node
                ids = new List<string>(e.NodeIds);
                // e.NodeIds is copied into a List so that Contains can test for this node's id.
                if (ids.Contains(data.Id)) RefreshChildInfo();
            }
            else if (e.Change == Change.NodesPropertyChange)
                RefreshNodeStyle();
        }

        /// <summary>
        /// Sets the flag that OnMouseLeftButtonUp reads and clears, so this click only shows the
        /// neighbours and does not navigate.
        /// </summary>
        private void LinkCounter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

            LinkCounterMouseHit = true;

            // show 1-distance children&parents
            List<NodesRow> nodes = new List<NodesRow>();
            nodes.AddRange(data.Children());
            nodes.AddRange(data.Parents());
            // List.Remove drops only the first occurrence of this node from the combined children
            // and parents.
            nodes.Remove(data);
            // ShowDiagramNodes raises ChangeAll, so every node control, including this one,
            // recounts its hidden links.
            window.DataManager.ShowDiagramNodes(nodes);
        }

        /// <summary>
        /// Rebuilds the parameter text from scratch. Each visible parameter goes on its own line as
        /// an italic name cut to 30 characters, then ": " and its value cut to 50. The hyperlink
        /// parameter shows HLinkIcon whether or not it is marked visible.
        /// </summary>
        void RefreshParams()
        {
            // Setting Text to empty clears the previous inlines, so repeated refreshes don't pile
            // up entries.
            Params.Text = string.Empty;
            HLinkIcon.Visibility = Visibility.Hidden;

            foreach (IParam p in data.NodeParamList)
            {
                if (p.Visible)
                {
                    // A line break goes before every entry except the first.
                    if (Params.Inlines.Count != 0)
                        Params.Inlines.Add(new LineBreak());

                    Params.Inlines.Add(new Italic(new Run(Cut(p.Name, 30))));
                    Params.Inlines.Add(": " + Cut(p.StringValue, 50));
                }

                // !!! hack
                if ((p.Name == PropertyGrid.HLink) && !string.IsNullOrEmpty(p.Value.ToString()))
                {
                    // The Tag keeps the link value for HyperlinkClicked, and the tooltip shows it
                    // as text.
                    HLinkIcon.Visibility = Visibility.Visible;
                    HLinkIcon.Tag = p.Value;
                    HLinkIcon.ToolTip = p.Value.ToString();
                }
            }

            // Hidden, unlike Collapsed, keeps the block's layout space when there are no visible
            // parameters.
            if (Params.Inlines.Count == 0)
                Params.Visibility = Visibility.Hidden;
            else
                Params.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// For example, a 35-character string with length 30 gives its first 30 characters plus
        /// "...", 33 in all. Strings at or under the limit come back unchanged.
        /// </summary>
        private static string Cut(string str, int length)
        {
            return str.Length > length ?
                str.Substring(0, length) + "..." :
                str;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Does nothing when the row is null or no longer in the table. Otherwise it fills the
        /// name, icons, type name and DataContext, sizes the image, applies the style, tints the
        /// type badge from the type node's fill color, cuts names longer than 25 characters to 25
        /// plus "...", and shows the note marker. It then refreshes the child markers and
        /// parameters when a window is present.
        /// </summary>
        public void Refresh()
        {
            if ((data == null) || !data.IsInTable) return;

            NodeName.Text = data.Name;
            IconsList.ItemsSource = data.Icons;
            TypeName.Text = data.TypeName;
            DataContext = data;
            // image
            if (!data.IsBodySizeNull() && (data.BodySize > 0))
            {
                // "as ImageSource" yields null if the converter returns something else; reading
                // Width on a null Source then throws, and the catch shrinks the image to zero.
                Image.Source = new ImageConverter().Convert(data.Resource, null, null, null) as ImageSource;
                try
                {
                    Image.Width = Image.Source.Width;
                    Image.Height = Image.Source.Height;
                }
                catch
                {
                    Image.Width = 0;
                    Image.Height = 0;
                }
            }
            else
            {
                Image.Source = null;
                Image.Width = 0;
                Image.Height = 0;
            }          
            // style
            RefreshNodeStyle();
            // type
            if (!data.IsTypeNull() && !data.IsTypeEmpty)
            {
                TypeBorder.Opacity = 1;
                // Alpha 150 of 255 makes the type background about 59% opaque, so the content
                // behind it shows through.
                Color c = Welralix.Cayra.Model.Styles.Style.ConvertColor(data.TypeNode.NodeStyle.FillColor);
                c.A = 150;
                TypeBG.Background = new SolidColorBrush(c);
            }
            else
                TypeBorder.Opacity = 0;
            // show note on miniature node
            if (data.Name.Length > 25) NodeName.Text = data.Name.Substring(0, 25) + "...";

            // A null note and an empty note both hide the marker.
            if ((data.Note != null) && data.Note.Length > 0)
                HasNote.Visibility = Visibility.Visible;
            else
                HasNote.Visibility = Visibility.Hidden;

            // get information about children
            if (window != null)
            {
                // These helpers use window.DataManager, hence the null guard.
                RefreshChildInfo();
                RefreshParams();
            }
        }

        /// <summary>
        /// Color is a struct, and SolidColorBrush is given a copy. Lowering A from 200 to 100 after
        /// the border brush is made therefore leaves the border at 200 while the background gets
        /// 100.
        /// </summary>
        private void RefreshNodeStyle()
        {
            NodeName.Foreground = GetBrushByColor(data.NodeStyle.TextColor);

            Color c = Welralix.Cayra.Model.Styles.Style.ConvertColor(data.NodeStyle.FillColor);
            c.A = 200;
            NodeBorder.BorderBrush = new SolidColorBrush(c);

            c.A = 100;
            BorderBackground.Background = new SolidColorBrush(c);
        }

        /// <summary>
        /// While window.IsLayoutFixed is true, the link counter and collapse marker keep their last
        /// state.
        /// </summary>
        private void RefreshChildInfo()
        {
            if (!window.IsLayoutFixed)
            {
                RefreshLinkCounter();
                RefreshCollapse();
            }
        }

        /// <summary>
        /// Counts displayed diagram links with this node at either end and shows the rest as a
        /// badge. For example, LinksNumber 5 with 3 displayed links shows "+2", and 0 or fewer
        /// hides the badge.
        /// </summary>
        private void RefreshLinkCounter()
        {
            DataManager dm = window.DataManager;

            // count link counts
            int count = 0;
            foreach (LinksRow link in dm.DiagramLinks)
            {
                // count only displayed children
                if ((link.NodesRowByFromLinks == data) ||
                    (link.NodesRowByToLinks == data))
                    count += 1;
            }
            int k = data.LinksNumber - count;

            // show
            if (k > 0)
            {
                LinkCounterBorder.Opacity = 1;
                LinkCounter.Text = "+" + k;
            }
            else
                LinkCounterBorder.Opacity = 0;
        }

        /// <summary>
        /// The collapse control shows only when at least one displayed link starts at this node,
        /// that is, when it has a visible child.
        /// </summary>
        private void RefreshCollapse()
        {
            DataManager dm = window.DataManager;

            // count link counts
            int count = 0;
            foreach (LinksRow link in dm.DiagramLinks)
                if (link.NodesRowByFromLinks == data)
                    count += 1;

            // show
            if (count > 0)
                CollapseBorder.Opacity = 1;
            else
                CollapseBorder.Opacity = 0;
        }

        /// <summary>
        /// A click that came from the link counter, or that ends a drag or link gesture, is
        /// skipped. A click on the Collapse element hides the branch and marks the layout item
        /// collapsed. Any other click expands the item and selects the node.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            // click
            if (LinkCounterMouseHit)
            {
                LinkCounterMouseHit = false;
                return;
            }

            if (window.ItemsCanvas.IsDragging || window.ItemsCanvas.IsLinking)
                return;

            ILayoutItem item = window.ItemsCanvas.Layout.GetItemByData(data);

            // did we click collapsed child?
            if (e.OriginalSource == Collapse)
            {
                // The item is marked collapsed only after CollapseBranch, so CanBeHidden still
                // counts this node as an expanded parent of its children.
                CollapseBranch();
                RefreshChildInfo();
                if (item != null) item.Collapsed = true;
                return;
            }

            // Clicking anywhere else on a collapsed node clears its collapsed state.
            if (item != null) item.Collapsed = false;

            // navigate
            Selection selection = new Selection(new string[] { data.Id });
            // With Ctrl held, this node is toggled in the current selection and the combined
            // selection becomes the jump; without Ctrl, the jump selects only this node.
            Selection current = MapManager.CurrentMap.NavigationHistory.GetCurrent();
            // add node to selection
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)
            {
                // if contains selection then remove it otherwise add it
                if (!current.Contains(selection)) current.Add(selection);
                else current.Remove(selection);

                selection = current;
            }            
            // Recording the jump in the navigation history is what changes the selection.
            MapManager.CurrentMap.NavigationHistory.AddJump(selection);

            // focus NodeGrid aswell when its clicked
            this.Focus();
        }

        /// <summary>
        /// Ignored while rubber-banding, linking or dragging. The sender's DataContext must be an
        /// Icon. The owning NodesRow is found by walking up from the clicked element, and the icon
        /// change is wrapped in Begin(StylesChange) and Commit.
        /// </summary>
        private void ChangeIcon_Click(object sender, RoutedEventArgs e)
        {
            if (window.ItemsCanvas.IsRubberBanding ||
                window.ItemsCanvas.IsLinking ||
                window.ItemsCanvas.IsDragging)
                return;

            FrameworkElement childElement = sender as FrameworkElement;
            if ((childElement == null) || !(childElement.DataContext is Icon))
                return;

            FrameworkElement nodeElement = MapUtils.GetNodesRowParentFE(childElement);
            if ((nodeElement != null) && (nodeElement.DataContext is NodesRow))
            {
                Map map = MapManager.CurrentMap;
                map.Begin(Change.StylesChange);
                map.ChangeNodeIcon(((NodesRow)nodeElement.DataContext).Id, ((Icon)childElement.DataContext));
                map.Commit();
            }
        }

        /// <summary>
        /// A zero-size image gets no margin, so an empty image takes no space; any other size gets
        /// a margin of 3 and is scaled down.
        /// </summary>
        private void Image_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Image image = sender as Image;
            if (image != null)
            {
                if ((e.NewSize.Height == 0) && (e.NewSize.Width == 0))
                    image.Margin = new Thickness(0);
                else
                {
                    image.Margin = new Thickness(3);
                    // scale image
                    ScaleImage(image);
                }
            }
        }

        /// <summary>
        /// Fits images larger than 100×100 into that box, keeping their aspect ratio. For example,
        /// 400×200 has the larger width, so the scale is 100/400 = 0.25 and the limits become
        /// 100×50. Images within 100 on both sides keep their limits unchanged.
        /// </summary>
        private static void ScaleImage(Image image)
        {            
            // scale factor
            System.Drawing.SizeF SmallSize = new System.Drawing.SizeF(100, 100);

            double scale;
            AssertUtils.ArgumentNotNull(image);
            if ((image.ActualWidth > SmallSize.Width) || (image.ActualHeight > SmallSize.Height))
            {
                if (image.ActualWidth > image.ActualHeight)
                    scale = SmallSize.Width / image.ActualWidth;
                else
                    scale = SmallSize.Height / image.ActualHeight;                

                image.MaxWidth = image.ActualWidth * scale;
                image.MaxHeight = image.ActualHeight * scale;
            }
        }
        #endregion

        #region Static Methods
        static Brush GetBrushByColor(string colorName)
        {
            return new SolidColorBrush(Welralix.Cayra.Model.Styles.Style.ConvertColor(colorName));
        }
        #endregion

        /// <summary>
        /// Clearing the search box is done here, not through binding, because this method also runs
        /// for nodes shown in the table.
        /// </summary>
        public void FocusNode()
        {
            // so KeyUp event works fine
            NodeGrid.Focus();

            // clear search box: it is not possible to use data binding
            // because this method is also applied to nodes in table
            window.SearchTextBox.Text = "";
        }

        /// <summary>
        /// Collects all descendants except this node, keeps those CanBeHidden allows, and hides
        /// them in one call, which raises NodesVisibilityChange.
        /// </summary>
        private void CollapseBranch()
        {
            // children and link
            List<NodesRow> children = new List<NodesRow>();
            IList<NodesRow> c = new List<NodesRow>();
            data.AllDescendants(ref c);
            // Removes the clicked node from the list so it stays visible.
            c.Remove(data);
                        
            foreach (NodesRow n in c)
                if (CanBeHidden(n))
                    children.Add(n);

            window.DataManager.HideDiagramNodes(children);
        }

        /// <summary>
        /// Needs an absolute URI; text such as a bare host name without a scheme fails to parse,
        /// and a message asks for the protocol. A file URI must point to an existing file or
        /// folder. Anything else is passed to Process.Start, and any exception is shown as a
        /// message.
        /// </summary>
        private void HyperlinkClicked(object obj, RoutedEventArgs a)
        {
            if (window.ItemsCanvas.IsRubberBanding || window.ItemsCanvas.IsLinking)
                return;

            string s = HLinkIcon.Tag.ToString();

            Uri uri;
            Uri.TryCreate(s, UriKind.Absolute, out uri);
            if (uri == null)
                MessageBox.Show("Please, indicate link protocol (e.g. http://)");
            else if (uri.IsFile && (!System.IO.File.Exists(uri.LocalPath) && !System.IO.Directory.Exists(uri.LocalPath)))
                MessageBox.Show(s + " file or folder doesn't exists");
            else
            {                
                try
                {
                    Process.Start(uri.ToString());
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }

        /// <summary>
        /// A node with no layout item is never hidden. Otherwise parents that are laid out and not
        /// collapsed are counted, and the node may be hidden when there is at most one. For
        /// example, a child of the collapsing node and of one other expanded node counts 2 and
        /// stays visible.
        /// </summary>
        private bool CanBeHidden(NodesRow node)
        {
            ILayout layout = window.ItemsCanvas.Layout;
            if (layout.GetItemByData(node) == null)
                return false;

            int count = 0;
            foreach (NodesRow n in node.Parents())
            {
                ILayoutItem item = layout.GetItemByData(n);
                if ((item != null) && !item.Collapsed)
                    count++;
            }

            return count <= 1;
        }
    }
}
