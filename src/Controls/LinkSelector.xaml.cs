/*
 * Shows a floating link-type picker by the diagram node under the mouse and lets the user drag
 * from that node to create a typed link. Hovering a node stores it in lastTarget and places the
 * picker. A press with a type in linkLine.Text copies that node into srcNode, sets the canvas
 * IsLinking flag and shows a rubber-band line that follows the mouse. Releasing on another node
 * adds a link, and releasing off any node adds a new node linked from the source. NullLinkingItems
 * then resets the shared state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welralix.Cayra.Model;
using System.Windows.Media;
using Welralix.Cayra.Layout;
using static Welralix.Cayra.Model.MapData;
using Welralix.Cayra.Model.Styles;

namespace Welralix.Cayra.Controls
{
	public partial class LinkSelector : UserControl
	{
		/// <summary>
		/// Store values
		/// </summary>
		private const string NewTypeText = "New Link Type";
		/// <summary>
		/// Window-relative point of the last press on the new-type box. Release and move positions
		/// are checked against it with IsInDoubleClickSize to tell a click from a drag.
		/// </summary>
		private System.Windows.Point startPos;
		/// <summary>
		/// The single line added to the window once and reused for every drag. Its Text holds the
		/// chosen link type: null means none is chosen, while an empty string still allows a drag
		/// to start.
		/// </summary>
		private Link linkLine = new Link();
		/// <summary>
		/// The node element the picker was last shown for. It supplies the drag source and the
		/// position of nodes added from the picker.
		/// </summary>
		private FrameworkElement lastTarget = null;
		/// <summary>
		/// Non-null only from a press that starts a drag until NullLinkingItems runs.
		/// </summary>
		private NodesRow srcNode = null;
		private WindowMain window = null;

		private System.Windows.Forms.Timer leaveTimer = new System.Windows.Forms.Timer();

		/// <summary>
		/// Constructor
		/// </summary>
		public LinkSelector()
		{
			InitializeComponent();

			// The window is checked only here, and almost every handler below dereferences it.
			window = WindowMain.MainWindow;
			if (window != null)
			{
				linkLine.Color = Colors.Black;
				linkLine.Text = null;
				window.PlaceForLink.Children.Add(linkLine);
				NullLinkingItems();
				window.MouseLeftButtonDown += new MouseButtonEventHandler(window_MouseLeftButtonDown);
				window.MouseMove += new MouseEventHandler(window_MouseMove);
				// The release handler is attached to the items canvas, while the press and move
				// handlers are attached to the whole window.
				window.ItemsCanvas.MouseUp += new MouseButtonEventHandler(window_MouseLeftButtonUp);
			}

			LinkTypeSelector.MouseLeave += new MouseEventHandler(LinkTypeSelector_MouseLeave);

			NewType.KeyUp += new KeyEventHandler(NewType_KeyUp);
			NewType.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(NewType_GotKeyboardFocus);
			NewType.MouseEnter += new MouseEventHandler(NewType_MouseEnter);
			NewTypeGo.MouseEnter += new MouseEventHandler(NewType_MouseEnter);

			NewType.AllowDrop = true;
			NewType.PreviewMouseDown += new MouseButtonEventHandler(NewType_PreviewMouseDown);
			NewTypeGo.PreviewMouseDown += new MouseButtonEventHandler(NewTypeGo_PreviewMouseDown);
			NewTypeGo.PreviewMouseUp += new MouseButtonEventHandler(NewType_PreviewMouseUp);
			PreviewMouseMove += new MouseEventHandler(window_MouseMove);
			PreviewMouseUp += new MouseButtonEventHandler(LinkSelector_PreviewMouseUp);
			NewType.PreviewMouseUp += new MouseButtonEventHandler(NewType_PreviewMouseUp);
			ExistingTypes.PreviewMouseUp += new MouseButtonEventHandler(ExistingTypes_PreviewMouseUp);
		}

		public void WindowNodesList_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Handles a drop onto a text block in a node list. The block's text is looked up as a
			// node name, and a link is added only when that node differs from the drag source.
			if (e.OriginalSource.GetType() == typeof(TextBlock)) //the item with a drag & drop
			{
				string id = (e.OriginalSource as TextBlock).Text;
				NodesRow linkedSrc = MapManager.CurrentMap.GetNodeByName(id);

				if (linkedSrc != null && srcNode != null)
					if (linkedSrc.Id != srcNode.Id)
						MapUtils.AddLink(srcNode.Id, linkedSrc.Id, linkLine.Text);
			}
		}

		private void ExistingTypes_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			AddLinkedNode(linkLine.Text);
		}

		private void NewType_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// The Go button's click is carried out in this preview handler before the linking
			// state is cleared.
			if (NewTypeGo.IsPressed)
			{
				NewTypeGo_Click(sender, e);
				NullLinkingItems();
			}
		}

		private void LinkSelector_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Tunnels before ExistingTypes_PreviewMouseUp, which still needs the type clicked.
			// The released-on element lends its data context to the source node for the drop, and
			// gets its own back after it, so its bindings stay.
			string type = linkLine.Text;
			FrameworkElement source = (FrameworkElement)e.OriginalSource;
			object context = source.ReadLocalValue(DataContextProperty);
			source.DataContext = srcNode;
			window_MouseLeftButtonUp(sender, e);
			// Reading the local value keeps an inherited data context apart from a locally set
			// one. When there was no local value it is cleared rather than set, so inheritance
			// comes back.
			if (context == DependencyProperty.UnsetValue) source.ClearValue(DataContextProperty);
			else source.DataContext = context;
			// The release handler ends in NullLinkingItems, which nulls the type, so it is put
			// back for the existing-types handler that runs next.
			if (ExistingTypes.IsMouseOver)
				linkLine.Text = type;
		}

		private void NewTypeGo_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (lastTarget != null && lastTarget.DataContext is NodesRow)
				srcNode = (NodesRow)lastTarget.DataContext;
			// The placeholder is treated as an empty type. The text is then non-null, so the press
			// below can still start a drag.
			if (NewType.Text == NewTypeText)
				NewType.Text = "";
			linkLine.Text = NewType.Text;
			window_MouseLeftButtonDown(sender, e);
		}
		private void NewType_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			startPos = e.GetPosition(window);
			window_MouseLeftButtonDown(sender, e);
		}

		private void NewType_MouseEnter(object sender, MouseEventArgs e)
		{
			// Hovering during a drag must not change the type being linked.
			if (e.LeftButton != MouseButtonState.Pressed)
				linkLine.Text = NewType.Text;
		}

		private void NewType_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			TextBox text = sender as TextBox;
			// Focusing the box clears both the placeholder and the current type.
			if (text != null) text.Text = "";
			linkLine.Text = "";
		}

		private void ExistingType_MouseDown(object sender, MouseButtonEventArgs e)
		{
			window_MouseLeftButtonDown(sender, e);
		}

		private void NewType_KeyUp(object sender, KeyEventArgs e)
		{
			linkLine.Text = NewType.Text;
			// The type is mirrored on every key. Return adds a node of that type linked from the
			// hovered node.
			if (e.Key == Key.Return)
				AddLinkedNode(NewType.Text);
		}

		private void ExistingTypeSelector_MouseEnter(object sender, MouseEventArgs e)
		{
			TextBlock textBlock = sender as TextBlock;
			// The following can happen if there's a mouse drag over the item
			if ((textBlock != null)
				&& (e.LeftButton != MouseButtonState.Pressed))
			{
				linkLine.Text = textBlock.Text;
			}
		}

		private void LinkTypeSelector_MouseLeave(object sender, MouseEventArgs e)
		{
			// The type is kept while a drag is in progress.
			if (srcNode == null
				&& e.LeftButton != MouseButtonState.Pressed)
			{
				linkLine.Text = null;
			}
		}

		private void window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);

			Point pos = e.GetPosition(this);
			// The original element is preferred, falling back to the routed source when it is not
			// a FrameworkElement.
			FrameworkElement source = e.OriginalSource as FrameworkElement;
			if (source == null) source = e.Source as FrameworkElement;

			if (NewType.IsMouseOver)
			{
				// A release on the new-type box close to where it was pressed counts as a click
				// into the box, so linking is cancelled instead of dropping.
				if (MapUtils.IsInDoubleClickSize(startPos, e.GetPosition(window)))
				{
					NullLinkingItems();
					return;
				}
				source = e.Source as FrameworkElement;
			}

			if (source == null || source.DataContext == null)
				source = window.ItemsCanvas.InputHitTest(pos) as FrameworkElement;

			if (srcNode != null && window.ItemsCanvas.IsLinking)
			{
				NodesRow dest = GetNodesRowDataContext(source);
				if (dest != null)
				{
					if (dest.Id != srcNode.Id)
					{
						MapUtils.AddLink(srcNode.Id, dest.Id, linkLine.Text);
						window.FocusOnDiagram();
					}
					else
					{
						// Dropping on the source node itself forgets the hovered node, unless the
						// pointer is over the picker buttons.
						if (!(NewTypeGo.IsMouseOver || ExistingTypes.IsMouseOver))
							lastTarget = null;
					}
				}
				else
				{
					// A release over empty canvas creates a new node of the chosen type at the
					// release point, linked from the source node.
					MapUtils.AddNode(linkLine.Text, srcNode.Id, pos);
				}
			}
			else
			{
				// A plain click on a node, with no drag under way, re-shows the picker for the
				// last hovered node.
				if (GetNodesRowDataContext(source) != null)
					ShowSelector(null);
			}

			NullLinkingItems();
		}

		/// <summary>
		/// When the element's own data context is not a node row, the node's containing element is
		/// looked up through MapUtils. Null input or no container yields null.
		/// </summary>
		private static NodesRow GetNodesRowDataContext(FrameworkElement elem)
		{
			if (elem != null
				&& !(elem.DataContext is NodesRow))
			{
				elem = MapUtils.GetNodesRowParentFE(elem);
			}

			if (elem == null)
				return null;
			else
				return elem.DataContext as NodesRow;
		}

		private void window_MouseMove(object sender, MouseEventArgs e)
		{
			base.OnMouseMove(e);

			if (e.LeftButton == MouseButtonState.Pressed)
			{
				// The picker is hidden once the pointer moves beyond the double-click distance.
				if (!MapUtils.IsInDoubleClickSize(startPos, e.GetPosition(window)))
					HideSelector();

				Point pos = e.GetPosition(linkLine);

				if (srcNode != null)
				{
					// The end point sits 1 unit short of the pointer toward the line's start, so
					// the line is not hit-tested as the drop target.
					Point orig = linkLine.From;
					//correction point for gradients
					if (pos.X < orig.X)
						orig.X = pos.X + 1;
					else
						orig.X = pos.X - 1;

					if (pos.Y < orig.Y)
						orig.Y = pos.Y + 1;
					else
						orig.Y = pos.Y - 1;
					// For example, with From at (100,100) and the pointer at (200,50), To becomes
					// (199,51).
					linkLine.To = orig;
				}
			}
		}

		private void window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);

			// A drag starts only when a type is set, even an empty one, and a node has been
			// hovered.
			if (linkLine.Text != null && lastTarget != null)
			{
				srcNode = lastTarget.DataContext as NodesRow;
				if (srcNode != null)
				{
					Thickness m = lastTarget.Margin;
					Size size = new Size(lastTarget.ActualWidth, lastTarget.ActualHeight);
					// The line starts at the node's centre, taken from its margin plus half its
					// size: a margin of (40,60) and a size of 100×30 give (90,75).
					linkLine.From = new Point(m.Left + size.Width / 2, m.Top + size.Height / 2);
					linkLine.To = linkLine.From;
					linkLine.Visibility = Visibility.Visible;
					window.ItemsCanvas.IsLinking = true;
					// The line takes the source node's fill colour.
					linkLine.Color = Model.Styles.Style.ConvertColor(srcNode.NodeStyle.FillColor);
				}
			}
		}

		private void NewTypeGo_Click(object sender, RoutedEventArgs e)
		{
			AddLinkedNode(NewType.Text);
		}

		public void Init(ILayoutItem[] nodes)
		{
			// Handlers are taken off before they are added, so calling Init again on the same
			// elements leaves each of them one handler.
			foreach (ILayoutItem item in nodes)
			{
				item.Element.MouseEnter -= new MouseEventHandler(item_MouseEnter);
				item.Element.MouseEnter += new MouseEventHandler(item_MouseEnter);
				item.Element.MouseLeave -= new MouseEventHandler(item_MouseLeave);
				item.Element.MouseLeave += new MouseEventHandler(item_MouseLeave);
			}

			// The picker is hidden and its list is rebuilt on each call.
			HideSelector();
			RefreshExistingList();
		}

		void item_MouseLeave(object sender, MouseEventArgs e)
		{
			// Each leave restarts a one-second poll rather than hiding the picker at once, so the
			// pointer can move from the node onto the picker.
			leaveTimer.Interval = 1000;
			// The handler is taken off first, so the timer keeps one Tick handler however often the
			// mouse leaves a node.
			leaveTimer.Tick -= new EventHandler(leaveTimer_Tick);
			leaveTimer.Tick += new EventHandler(leaveTimer_Tick);
			leaveTimer.Start();
		}

		void leaveTimer_Tick(object sender, EventArgs e)
		{
			Point pos = Mouse.PrimaryDevice.GetPosition(window.ItemsCanvas);
			FrameworkElement el = window.ItemsCanvas.InputHitTest(pos) as FrameworkElement;
			IInputElement selectorElement = this.InputHitTest(Mouse.PrimaryDevice.GetPosition(this));

			// The picker is hidden only when the pointer is over neither a node nor the picker.
			// Otherwise the timer keeps ticking.
			if (GetNodesRowDataContext(el) == null && selectorElement == null)
			{
				leaveTimer.Stop();
				HideSelector();
			}
		}

		private void RefreshExistingList()
		{
			// The new-type box goes back to its placeholder text.
			NewType.Text = NewTypeText;
			ExistingTypes.Items.Clear();
			Map map = MapManager.CurrentMap;
			if (map != null)
			{
				// Find all nodes that result from the following link type filter
				Filter filter = Filter.GetSpaceFilter(new FilterItem("$LINK_TYPE"));
				// Collect all of these link types to be displayed in a nicely sorted list
				ResultSet resultSet = map.GetResultSetByFilter(filter);
				int index = 0;

				if (resultSet != null)
				{
					foreach (NodesRow nodeRow in resultSet.Nodes)
					{
						// Up to seven link types are listed, in result order, and mandatory ids
						// are skipped.
						if (!(Model.Map.MandatoryIds.Contains(nodeRow.Id)) && index < 7)
						{
							ExistingTypes.Items.Add(nodeRow);
							index++;
						}
					}
				}
			}
		}

		private void AddLinkedNode(string type)
		{
			// New nodes are placed at the hovered node's top-left margin, or at the origin if no
			// node was hovered.
			Point position = lastTarget != null ? new Point(lastTarget.Margin.Left, lastTarget.Margin.Top) : new Point(0, 0);
			AddLinkedNode(type, position);
		}

		private void AddLinkedNode(string type, Point position)
		{
			// With no hovered node nothing is added, but the type is still cleared.
			if (lastTarget != null && lastTarget.DataContext is NodesRow)
			{
				MapUtils.AddNode(type, ((NodesRow)(lastTarget.DataContext)).Id, position);
			}
			linkLine.Text = null;
		}

		private void item_MouseEnter(object sender, MouseEventArgs e)
		{
			ShowSelector(sender as FrameworkElement);
		}

		public void HideSelector()
		{
			Visibility = Visibility.Hidden;
		}

		private void ShowSelector(FrameworkElement target)
		{
			// The picker is neither moved nor reset while a drag is in progress.
			if (!window.ItemsCanvas.IsLinking)
			{
				linkLine.Text = null;
				if (NewType.IsFocused)
					NewType.Text = "";
				else
					NewType.Text = NewTypeText;

				// A null target re-shows the picker for the last hovered node, and a given target
				// becomes the new last one.
				if (target == null)
					target = lastTarget;
				else
					lastTarget = target;

				if (target == null) return;

				//element top-left corner
				Vector targetOffset = VisualTreeHelper.GetOffset(target); //offset is outside node's RootPanel

				double top = targetOffset.Y + target.ActualHeight + 5;
				double height = NewTypePanel.ActualHeight + ExistingTypes.ActualHeight;

				// Make sure we display the selector totally in the visible area
				if (top + height - window.DiagramScroll.VerticalOffset > window.DiagramScroll.ViewportHeight)
					top = targetOffset.Y - 5 - height;

				double left = targetOffset.X;
				double width = LinkTypeSelector.ActualWidth;

				// Now do the same for the horizontal.
				if ((left - window.DiagramScroll.HorizontalOffset) < 0)
					left = window.DiagramScroll.HorizontalOffset;
				else if ((left + width - window.DiagramScroll.HorizontalOffset)
						 > (window.DiagramScroll.ViewportWidth))
				{
					left = window.DiagramScroll.ViewportWidth + window.DiagramScroll.HorizontalOffset - width;
				}

				LinkTypeSelector.Margin = new Thickness(left, top, 0, 0);
				Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Ends any drag. It runs after each drop and at construction.
		/// </summary>
		public void NullLinkingItems()
		{
			linkLine.Visibility = Visibility.Collapsed;
			window.ItemsCanvas.IsLinking = false;
			srcNode = null;
			linkLine.Text = null;
		}
	}
}
