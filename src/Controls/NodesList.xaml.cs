/*
 * Code-behind for a list of map node rows that turns the user's selection into jumps in the
 * current map's navigation history. Selection changes are turned into a Selection of node ids by
 * GetNodesListSelection and passed to NavigateToSelection, which also repaints the selected rows.
 * The Suspend flag blocks this while code sets the selection and while plain arrow keys move it.
 * Keys delete or add nodes or hand focus to the diagram, and a left-button drag over a text block
 * marks it bold as the connect target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Welralix.Cayra.Model;

namespace Welralix.Cayra.Controls
{
    /// <summary>
    /// Interaction logic for NodesList.xaml
    /// </summary>
	public partial class NodesList : System.Windows.Controls.UserControl
	{
        /// <summary>
        /// Containers painted with the highlight brush by the last HighlightFocusedItems call;
        /// cleared and refilled on each call.
        /// </summary>
        private List<ListViewItem> highlightedItems = new List<ListViewItem>();
        public System.Collections.IEnumerable ItemsSource
        {
            get { return List.ItemsSource; }
            set { List.ItemsSource = value; }
        }

        /// <summary>
        /// While true, List_SelectionChanged returns without navigating, so changes made by code or
        /// by plain arrow-key moves add no navigation jumps.
        /// </summary>
        private bool suspend = false;
        public bool Suspend
        {
            get { return suspend; }
            set { suspend = value; }
        }

        /// <summary>
        /// Text block currently shown in bold during a left-button drag; null when there is none.
        /// </summary>
        private TextBlock ConnectTarget = null;

        public NodesList()
        {
            this.InitializeComponent();
        }

        public void SelectItems(MapData.NodesRow node)
        {
            SelectItems(new List<MapData.NodesRow>(new MapData.NodesRow[] { node }));
        }

		/// <summary>
		/// Selection events raised by Clear and Add are suspended so they don't navigate; Suspend
		/// ends false whatever it was before the call.
		/// </summary>
		public void SelectItems(List<MapData.NodesRow> nodes)
		{
            Suspend = true;
            List.SelectedItems.Clear();

            foreach (MapData.NodesRow node in nodes)
                List.SelectedItems.Add(node);
            HighlightFocusedItems();
            Suspend = false;
		}

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            ChangeConnectTarget(null);
        }

        /// <summary>
        /// Unbolds the previous target before bolding the new one, so at most one text block is
        /// bold; null clears it and restores the arrow cursor.
        /// </summary>
        private void ChangeConnectTarget(TextBlock NewConnectTarget)
        {
            if (ConnectTarget != null)
                ConnectTarget.FontWeight = FontWeights.Normal;
            ConnectTarget = NewConnectTarget;
            if (ConnectTarget != null)
            {
                ConnectTarget.FontWeight = FontWeights.Bold;
                this.Cursor = Cursors.Hand;
            }
            else
                this.Cursor = Cursors.Arrow;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Only an exact TextBlock under a held left button counts, and text equal to "Nodes
            // List" is excluded; any other move clears the target.
            if ((e.OriginalSource.GetType() == typeof(TextBlock)) && 
                (e.LeftButton == MouseButtonState.Pressed) && (((TextBlock)e.OriginalSource).Text != "Nodes List"))
                ChangeConnectTarget((TextBlock)e.OriginalSource);
            else
                ChangeConnectTarget(null);
        }

        /// <summary>
        /// Plain Up/Down suspends navigation so the selection follows the keys quietly; with Shift
        /// alone held, each selection change navigates at once.
        /// </summary>
        private void List_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Up) || (e.Key == Key.Down))
            {
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                    this.Suspend = false;
                else
                    this.Suspend = true;
            }
        }

        private void List_KeyUp(object sender, KeyEventArgs e)
        {
            ListView list = sender as ListView;
            if (list == null)
                return;

            // Releasing a plain arrow key only lifts Suspend; the moved selection is navigated to
            // on Return or on the next unsuspended selection change.
            if ((e.Key == Key.Up) || (e.Key == Key.Down))
            {
                if (Keyboard.Modifiers != ModifierKeys.Shift)
                    this.Suspend = false;
            }
            else
            {
                // Delete and Insert act only on a non-empty selection; Insert passes the
                // selection's Last to MapUtils.AddNode.
                Selection selection = GetNodesListSelection(list);
                if (e.Key == Key.Delete)
                {
                    if ((selection != null) && (selection.Count > 0))
                        MapUtils.DeleteSelection(selection);

                }
                else if (e.Key == Key.Insert)
                {
                    if ((selection != null) && (selection.Count > 0))
                        MapUtils.AddNode(selection.Last, MapUtils.EmptyPoint);
                }
                else if (e.Key == Key.Return)
                {
                    // Return navigates, hands focus to the diagram and lifts any Suspend left by
                    // arrow keys.
                    NavigateToSelection(selection);
                    WindowMain.GetMainWindow(this).FocusOnDiagram();
                    Suspend = false;
                }
                else if (e.Key == Key.Escape)
                {
                    WindowMain.GetMainWindow(this).FocusOnDiagram();
                }
            }
        }

        private void NavigateToSelection(Selection selection)
        {
            if ((selection != null) && (selection.Count > 0))
            {
                MapManager.CurrentMap.NavigationHistory.AddJump(selection);
                HighlightFocusedItems();
            }
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Suspend)
                return;
            NavigateToSelection(GetNodesListSelection(sender as ListView));
        }

        /// <summary>
        /// The first pass records the focused container; the second paints selected containers with
        /// the highlight brush and the rest with the window brush. Items without a generated
        /// container are skipped, and focus is given back to the recorded container at the end.
        /// </summary>
        private void HighlightFocusedItems()
        {
            ListViewItem lastfocuseditem = null;
            foreach (object o in List.Items)
            {
                ListViewItem container = 
                    List.ItemContainerGenerator.ContainerFromItem(o) as ListViewItem;
                if ((container != null) && (container.IsFocused))
                    lastfocuseditem = container;

            }

            Brush highlightBrush = SystemColors.HighlightBrush;
            
            highlightedItems.Clear();
            foreach (object o in List.Items)
            {
                ListViewItem container = List.ItemContainerGenerator.ContainerFromItem(o) as ListViewItem;
                if (container != null)
                {
                    if (List.SelectedItems.Contains(o))
                    {
                        container.Background = highlightBrush;
                        highlightedItems.Add(container);
                    }
                    else
                        container.Background = SystemColors.WindowBrush;

                }
            }
            if (lastfocuseditem != null)
                lastfocuseditem.Focus();
        }

        /// <summary>
        /// Keeps only NodesRow items, as ids. Returns null for a null list and an empty Selection
        /// when nothing is selected, which callers check through Count.
        /// </summary>
        private static Selection GetNodesListSelection(ListView listView)
        {
            Selection selection = null;
            if (listView != null)
            {
                selection = new Selection();
                foreach (object o in listView.SelectedItems)
                {
                    MapData.NodesRow selectedNode = o as MapData.NodesRow;
                    if (selectedNode != null)
                        selection.Add(selectedNode.Id);
                }
            }
            return selection;
        }
    }
}
