/*
 * Edits one or more selected map nodes: name, space, type, note, fill and text colours, image and
 * parameters. Whatever is shown (a single NodesRow, a set of them, or null) is wrapped in a
 * NodesGroup that summarizes the values the rows share, and that group becomes the DataContext
 * that UpdateNodeGroup copies into the editors. Each edit handler reads the group back from
 * DataContext, makes its map changes between Begin and Commit on MapManager.CurrentMap, then calls
 * UpdateCurrent so the group is re-read from the rows and the display refreshed. The accept flag
 * lets Escape make the next focus-loss handler skip one save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using Colours = System.Windows.Media.Colors;

using Windows = System.Windows.Forms;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;
using Welralix.Cayra.Model.Parameters;
using Welralix.Cayra.Model.Styles;

using Style = Welralix.Cayra.Model.Styles.Style;

namespace Welralix.Cayra.Controls
{
	/// <summary>
	/// Interaction logic for NodeEdit.xaml
	/// </summary>
	public partial class NodeEdit : UserControl
	{
		/// <summary>
		/// When false, the next name, type, space or note focus-loss handler only resets it to true
		/// and saves nothing; Edit_KeyDown clears it on Escape so the reverted text is not written
		/// back.
		/// </summary>
		private bool accept = true;
		/// <summary>
		/// One dialog instance serves both the fill and the text colour pickers.
		/// </summary>
		private Windows.ColorDialog colorDlg = new Windows.ColorDialog();

		#region NodesGroup

		/// <summary>
		/// Snapshot of the rows being edited; Refresh recomputes every summary field from the rows,
		/// with separate paths for zero, one and several rows.
		/// </summary>
		private class NodesGroup : IEnumerable<NodesRow>
		{
			private string name;
			private string spaceName;
			private string typeName;
			private string note;
			private Style nodeStyle;
			private bool hasImage;
			private IList<NodesRow> nodes;
			private ParametersList paramsList;

			public string SpaceName
			{
				get { return spaceName; }
			}
			public string TypeName
			{
				get { return typeName; }
			}
			public Style NodeStyle
			{
				get { return nodeStyle; }
			}
			public string Name
			{
				get { return name; }
			}
			public string Note
			{
				get { return note; }
			}
			public int Count
			{
				get { return nodes.Count; }
			}
			public bool HasImage
			{
				get { return hasImage; }
			}
			/// <summary>
			/// Null unless there is exactly one row, so the name, note and image handlers do
			/// nothing for an empty or multi-row group.
			/// </summary>
			public NodesRow First
			{
				get { return nodes.Count == 1 ? nodes[0] : null; }
			}
			public ParametersList ParametersList
			{
				get { return paramsList; }
			}

			/// <summary>
			/// Any argument that is neither a row nor a set of rows, null included, yields an empty
			/// group.
			/// </summary>
			public NodesGroup(object obj)
			{
				if (obj is NodesRow)
					nodes = new List<NodesRow>(new[] {(NodesRow) obj});
				else if (obj is IEnumerable<NodesRow>)
					nodes = new List<NodesRow>((IEnumerable<NodesRow>) obj);
				else
					nodes = new List<NodesRow>();
				Refresh();
			}

			public void Refresh()
			{
				switch (nodes.Count)
				{
					case 0:
						RefreshNull();
						break;
					case 1:
						RefreshNode();
						break;
					default:
						RefreshGroup();
						break;
				}
			}

			/// <summary>
			/// Null space and type leave both combo boxes with no selection, and the empty style
			/// makes both colour swatches show as empty.
			/// </summary>
			private void RefreshNull()
			{
				name = string.Empty;
				spaceName = null;
				typeName = null;
				note = string.Empty;
				nodeStyle = new Style(string.Empty, string.Empty);
				hasImage = false;
				paramsList = new ParametersList();
			}

			private void RefreshNode()
			{
				name = nodes[0].Name;
				spaceName = nodes[0].SpaceName;
				typeName = nodes[0].TypeName;
				note = nodes[0].Note;
				nodeStyle = nodes[0].NodeStyle;
				hasImage = nodes[0].HasImage;
				// The parameter editor gets the result of Clone, not the row's own list; edits
				// reach the rows only through NodeParams_Changed.
				paramsList = nodes[0].NodeParamList.Clone();
			}

			/// <summary>
			/// Starts from the first row's values and blanks each one that any row differs on.
			/// Example: three rows with fill colours A, A and B keep A until the third row, then
			/// FillColor becomes empty and the swatch shows as empty. The loop includes the first
			/// row, and once a value is blanked it stays blank because later rows differ from the
			/// blank.
			/// </summary>
			private void RefreshGroup()
			{
				name = string.Empty;
				spaceName = nodes[0].SpaceName;
				typeName = nodes[0].TypeName;
				note = string.Empty;
				// Cloned so that blanking colours below does not alter the first row's own style.
				nodeStyle = nodes[0].NodeStyle.Clone();
				hasImage = false;
				paramsList = nodes[0].NodeParamList.Clone();
				foreach (NodesRow nodesRow in nodes)
				{
					if (nodesRow.SpaceName != SpaceName) spaceName = null;
					if (nodesRow.TypeName != TypeName) typeName = null;
					if (nodesRow.NodeStyle.FillColor != NodeStyle.FillColor)
						nodeStyle.FillColor = string.Empty;
					if (nodesRow.NodeStyle.TextColor != NodeStyle.TextColor)
						nodeStyle.TextColor = string.Empty;
					// Once the merged list is empty, later rows are no longer merged into it.
					if (paramsList.Count != 0)
						paramsList.Merge(nodesRow.NodeParamList);
				}
			}

			IEnumerator<NodesRow> IEnumerable<NodesRow>.GetEnumerator()
			{
				return nodes.GetEnumerator();
			}

			public IEnumerator GetEnumerator()
			{
				return nodes.GetEnumerator();
			}
		}

		#endregion NodesGroup

		public NodeEdit()
		{
			InitializeComponent();
			// Parameter edits from the list editor are applied to every row through
			// NodeParams_Changed.
			NodeParams.Changed += NodeParams_Changed;
		}

		public void UpdateCurrent()
		{
			// Passes the current group so UpdateNodeEdit refreshes it in place and the same rows
			// are re-read after a change.
			UpdateNodeEdit(DataContext);
		}

		/// <summary>
		/// Null disables every editor; otherwise the multi-node editors are enabled here and the
		/// single-node ones are set by UpdateNodeGroup from the row count.
		/// </summary>
		public void UpdateNodeEdit(object data)
		{
			if (data == null)
			{
				EnableSingleNodeEdits(false);
				EnableMultiNodeEdits(false);
			}
			else
				EnableMultiNodeEdits(true);

			if (!(data is NodesGroup))
				data = new NodesGroup(data);
			else
				((NodesGroup) data).Refresh();

			UpdateNodeGroup((NodesGroup) data);
		}

		private void UpdateNodeGroup(NodesGroup group)
		{
			// Set first, because every handler finds the rows being edited through DataContext.
			DataContext = group;
			NodeParams.Source = group.ParametersList;
			NodeName.Text = group.Name;
			NodeSpace.SelectedItem = group.SpaceName;
			NodeType.SelectedItem = group.TypeName;
			FillNote(group.Note);
			DisplayColor(group.NodeStyle.FillColor, FillColor, EmptyFillColor);
			DisplayFontColor(group.NodeStyle.TextColor, TextColor, EmptyTextColor);
			if (group.HasImage)
				ImageButton.Content = ImageButtonText.Remove;
			else
				ImageButton.Content = ImageButtonText.Set;
			EnableSingleNodeEdits(group.Count == 1);
		}

		/// <summary>
		/// Picks the note format from its first five characters. "&lt;html..." in any case is
		/// converted from HTML to XAML and loaded; "{\rtf..." with exactly that case is loaded as
		/// RTF; anything else, including any note shorter than five characters, is shown as plain
		/// text.
		/// </summary>
		private void FillNote(string note)
		{
			string src = note;
			TextRange textRange = new TextRange(Note.Document.ContentStart,Note.Document.ContentEnd);
			MemoryStream mem;
			if (string.IsNullOrEmpty(src))
			{
				textRange.Text = "";
				return;
			}
			// A length above four guarantees that Substring(0, 5) below has five characters to
			// take.
			if (src.Length > 4)
			{
				if (src.Substring(0,5).ToUpper() == "<HTML")
				{
					src = HTMLConverter.HtmlToXamlConverter.ConvertHtmlToXaml(note, false);
					mem = new MemoryStream();
					// Bytes are written with Encoding.Default, the same encoding NodeNote_Changed
					// uses to turn saved RTF back into a string.
					mem.Write(Encoding.Default.GetBytes(src), 0, Encoding.Default.GetByteCount(src));
					mem.Position = 0;
					textRange.Load(mem,DataFormats.Xaml);
					// If the XAML load produced replacement characters, the note is shown instead
					// as the original text with everything between '<' and '>' removed.
					if (textRange.Text.Contains("�"))
					{
						src = note;
						src = Regex.Replace(src, @"<[^>]*>", "");
						textRange.Text = src;
					}

					return;
				}
				if (src.Substring(0, 5) == "{\\rtf")
				{
					mem = new MemoryStream();
					mem .Write(Encoding.Default.GetBytes(src), 0, Encoding.Default.GetByteCount(src));
					mem.Position = 0;
					textRange.Load(mem, DataFormats.Rtf);
					return;
				}
			}
			textRange.Text = src;
		}
		
		/// <summary>
		/// An empty colour shows the empty marker and a transparent foreground; any other colour
		/// hides the marker and paints the label text in it.
		/// </summary>
		private static void DisplayFontColor(string color, Label colorRect, FrameworkElement emptyColorRect)
		{
			if (string.IsNullOrEmpty(color))
			{
				emptyColorRect.Visibility = Visibility.Visible;
				colorRect.Foreground = Brushes.Transparent;
			}
			else
			{
				emptyColorRect.Visibility = Visibility.Hidden;
				colorRect.Foreground = new SolidColorBrush(Model.Styles.Style.ConvertColor(color));
			}
		}

		/// <summary>
		/// Same rule as DisplayFontColor, applied to the fill of the swatch rectangle.
		/// </summary>
		private static void DisplayColor(string color, System.Windows.Shapes.Rectangle colorRect, FrameworkElement emptyColorRect)
		{
			if (string.IsNullOrEmpty(color))
			{
				emptyColorRect.Visibility = Visibility.Visible;
				colorRect.Fill = Brushes.Transparent;
			}
			else
			{
				emptyColorRect.Visibility = Visibility.Hidden;
				colorRect.Fill = new SolidColorBrush(Model.Styles.Style.ConvertColor(color));
			}
		}

		/// <summary>
		/// Image, name and note belong to a single node, so they are enabled only when the group
		/// holds exactly one row.
		/// </summary>
		private void EnableSingleNodeEdits(bool flag)
		{
			ImageButton.IsEnabled = flag;
			NodeName.IsEnabled = flag;
			Note.IsEnabled = flag;
		}

		private void EnableMultiNodeEdits(bool flag)
		{
			NodeType.IsEnabled = flag;
			NodeSpace.IsEnabled = flag;
			NodeParams.IsEnabled = flag;
		}

		private void NodeName_Focused(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is TextBox) ((TextBox) sender).SelectAll();
		}

		/// <summary>
		/// Runs when the name box loses focus; writes only for a single node whose stored name
		/// differs from the box text.
		/// </summary>
		private void NodeName_Changed(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (!accept)
				accept = true;
			else if (sender is TextBox)
			{
				var node = ((NodesGroup) DataContext).First;
				var text = ((TextBox) sender).Text;
				if (node != null && node.Name != text)
				{
					Map map = MapManager.CurrentMap;
					map.Begin(Change.NodeEdit);
					map.ChangeNodeName(node.Id, text);
					map.Commit();
					UpdateCurrent();
				}
			}
		}

		/// <summary>
		/// Applies the typed type to every row as one change. Empty text is ignored while the box
		/// still has focus; after that it is replaced by the name of the map node with id
		/// "$EMPTY_NODE_TYPE".
		/// </summary>
		private void NodeType_Changed(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (!accept)
				accept = true;
			else if (sender is ComboBox)
			{
				var text = ((ComboBox) sender).Text;
				if (string.IsNullOrEmpty(text))
				{
					if (NodeType.IsFocused) return;
					text = MapManager.CurrentMap.GetNodeById("$EMPTY_NODE_TYPE").Name;
				}
				var group = DataContext as NodesGroup;
				if (group != null && group.Count > 0 && group.TypeName != text)
				{
					Map map = MapManager.CurrentMap;
					map.Begin(Change.NodeEdit);
					foreach (NodesRow nodesRow in group)
						map.ChangeNodeType(nodesRow.Id, text);
					map.Commit();
					UpdateCurrent();
				}
			}
		}

		/// <summary>
		/// Same flow as NodeType_Changed for the space, with "$NO_SPACE" as the id whose name
		/// replaces empty text.
		/// </summary>
		private void NodeSpace_Changed(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (!accept)
				accept = true;
			else if (sender is ComboBox)
			{
				var text = ((ComboBox) sender).Text;
				if (string.IsNullOrEmpty(text))
				{
					if (NodeSpace.IsFocused) return;
					text = MapManager.CurrentMap.GetNodeById("$NO_SPACE").Name;
				}
				var group = DataContext as NodesGroup;
				if (group != null && group.Count > 0 && group.SpaceName != text)
				{
					Map map = MapManager.CurrentMap;
					map.Begin(Change.NodeEdit);
					foreach (NodesRow nodesRow in group)
						map.ChangeNodeSpace(nodesRow.Id, text);
					map.Commit();
					UpdateCurrent();
				}
			}
		}

		/// <summary>
		/// Replays the editor's change on each row's own list, matching parameters by name because
		/// the editor works on a merged clone. A rename looks the row's parameter up by its old
		/// name. For a value or visibility change, a row without that parameter is left unchanged,
		/// yet ChangeNodeParameters is still called for it.
		/// </summary>
		private void NodeParams_Changed(object sender, ParamsListEventArgs e)
		{
			var group = DataContext as NodesGroup;
			if (group != null && group.Count > 0)
			{
				var map = MapManager.CurrentMap;
				map.Begin(Change.NodeEdit);
				foreach (NodesRow nodesRow in group)
				{
					switch (e.Change)
					{
						case ListChange.Added:
							nodesRow.NodeParamList.Add(e.Param);
							break;
						case ListChange.Removed:
							nodesRow.NodeParamList.Remove(e.Param);
							break;
						case ListChange.Changed:
							if (e.Property == ParamProperty.Name)
							{
								nodesRow.NodeParamList.ChangeParamName(
									nodesRow.NodeParamList.GetParamByName(e.OldValue.ToString()),
									e.NewValue.ToString());
							}
							else
							{
								var param = nodesRow.NodeParamList.GetParamByName(e.Param.Name);
								if (param == null)
									break;
								if (e.Property == ParamProperty.Value)
									param.ChangeValue(e.NewValue.ToString());
								else if (e.Property == ParamProperty.Visibile)
									param.Visible = (bool) e.NewValue;
							}
							break;
					}
					map.ChangeNodeParameters(nodesRow.Id);
				}
				map.Commit();
				UpdateCurrent();
			}
		}

		/// <summary>
		/// Focus moving to a button on a ToolBar, or into an element whose parent is a Popup, does
		/// not save the note.
		/// </summary>
		private void NodeNote_Changed(object sender, KeyboardFocusChangedEventArgs e)
		{
			var newFocus = e.NewFocus as FrameworkElement;
			if (newFocus is Button && newFocus.Parent is ToolBar) return;
			if (newFocus != null && newFocus.Parent is System.Windows.Controls.Primitives.Popup) return;
			if (!accept)
				accept = true;
			else if (sender == Note)
			{
				var node = ((NodesGroup) DataContext).First;
				if (node != null)
				{
					string text = "";
					var range = new TextRange(Note.Document.ContentStart,Note.Document.ContentEnd);
					// A range of two characters or fewer, such as a lone line break, is stored as
					// an empty note rather than as RTF.
					if (range.Text.Length > 2)
					{
						var mem = new MemoryStream();
						range.Save(mem, DataFormats.Rtf);
						text = Encoding.Default.GetString(mem.ToArray());
					}

					if (node.Note != text)
					{
						Map map = MapManager.CurrentMap;
						map.Begin(Change.NodeEdit);
						map.ChangeNodeNote(node.Id, text);
						map.Commit();
						UpdateCurrent();
					}
				}
			}
		}

		/// <summary>
		/// Return opens the colour picker, as a click does; Escape returns focus to the diagram.
		/// </summary>
		private void FillColor_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				FillColor_Change(sender, null);
			else if (e.Key == Key.Escape)
				WindowMain.MainWindow.FocusOnDiagram();
		}

		/// <summary>
		/// The sender must be the fill Rectangle. Transparent from the picker means cancel. The
		/// colour is stored as Color.ToString(), for example "#FFFF0000" for opaque red, and
		/// nothing is committed when that string equals the group's current fill.
		/// </summary>
		private void FillColor_Change(object sender, RoutedEventArgs e)
		{
			var rect = (System.Windows.Shapes.Rectangle) sender;
			Color color = ChooseColorDialog(rect);
			if (color == Colours.Transparent) return;
			var group = (NodesGroup) DataContext;
			if (group.Count == 0) return;
			if (group.NodeStyle.FillColor == color.ToString()) return;
			Map map = MapManager.CurrentMap;
			map.Begin(Change.DiagramStyleEdit);
			foreach (NodesRow nodesRow in group)
				map.ChangeNodeFillColor(nodesRow.Id, color.ToString());
			map.Commit();
			UpdateCurrent();
			WindowMain.MainWindow.FocusOnDiagram();
		}

		/// <summary>
		/// White gives the dialog a starting colour in place of the transparent fill an empty
		/// swatch has.
		/// </summary>
		private void EmptyFillColor_Click(object sender, RoutedEventArgs e)
		{
			FillColor.Fill = Brushes.White;
			FillColor_Change(FillColor, null);
		}

		private void TextColor_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				TextColor_Change(sender, null);
			else if (e.Key == Key.Escape)
				WindowMain.MainWindow.FocusOnDiagram();
		}

		/// <summary>
		/// Same flow as FillColor_Change, with the sender a Label and the colour read from its
		/// foreground.
		/// </summary>
		private void TextColor_Change(object sender, RoutedEventArgs e)
		{
			var rect = (Label) sender;
			Color color = ChooseFontColorDialog(rect);
			if (color == Colours.Transparent) return;
			var group = (NodesGroup) DataContext;
			if (group.Count == 0) return;
			if (group.NodeStyle.TextColor == color.ToString()) return;
			Map map = MapManager.CurrentMap;
			map.Begin(Change.DiagramStyleEdit);
			foreach (NodesRow nodesRow in group)
				map.ChangeNodeTextColor(nodesRow.Id, color.ToString());
			map.Commit();
			UpdateCurrent();
			WindowMain.MainWindow.FocusOnDiagram();
		}

		/// <summary>
		/// Black gives the dialog a starting colour in place of the transparent foreground an empty
		/// swatch has.
		/// </summary>
		private void EmptyTextColor_Click(object sender, RoutedEventArgs e)
		{
			TextColor.Foreground = Brushes.Black;
			TextColor_Change(TextColor,null);
		}

		/// <summary>
		/// Returns Transparent for a null rectangle or a cancelled dialog, which callers treat as
		/// no change. Throws if the fill is not a SolidColorBrush. Focus returns to the rectangle
		/// either way.
		/// </summary>
		private Color ChooseColorDialog(System.Windows.Shapes.Rectangle rect)
		{
			if (rect == null) return Colours.Transparent;
			colorDlg.FullOpen = true;
			var colorBrush = rect.Fill as SolidColorBrush;
			if (colorBrush == null) throw new ArgumentNullException();
			Color color = colorBrush.Color;
			colorDlg.Color = ImageTools.ConvertColor(color);
			if (colorDlg.ShowDialog() == Windows.DialogResult.OK)
				color = ImageTools.ConvertColor(colorDlg.Color);
			else
				color = Colours.Transparent;
			rect.Focus();
			return color;
		}

		/// <summary>
		/// Same as ChooseColorDialog, starting from the label's foreground and refocusing the
		/// label.
		/// </summary>
		private Color ChooseFontColorDialog(Label label)
		{
			if (label == null) return Colours.Transparent;
			colorDlg.FullOpen = true;
			var colorBrush = label.Foreground as SolidColorBrush;
			if (colorBrush == null) throw new ArgumentNullException();
			Color color = colorBrush.Color;
			colorDlg.Color = ImageTools.ConvertColor(color);
			if (colorDlg.ShowDialog() == Windows.DialogResult.OK)
				color = ImageTools.ConvertColor(colorDlg.Color);
			else
				color = Colours.Transparent;
			label.Focus();
			return color;
		}

		/// <summary>
		/// The action is chosen from the button text, which UpdateNodeGroup sets from the same
		/// ImageButtonText constants.
		/// </summary>
		private void ImageButton_Click(object sender, RoutedEventArgs e)
		{
			// Works only for a single node; First is null for any other group size.
			var btn = (Button) sender;
			var node = ((NodesGroup) DataContext).First;
			if (node == null) return;
			if (btn.Content.ToString() == ImageButtonText.Set)
			{
				var dlg = new Windows.OpenFileDialog();
				dlg.Filter = ImageTools.GetImageExtensionFilter();
				if (dlg.ShowDialog() == Windows.DialogResult.OK)
				{
					// The stream is disposed even when the map rejects the resource. The change is
					// committed before that disposal. The file is only read, so a read-only file or
					// one another program has open can be set too.
					var stream = File.Open(dlg.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					try
					{
						Map map = MapManager.CurrentMap;
						map.Begin(Change.NodeEdit);
						map.SetNodeResource(node.Id,stream,Path.GetExtension(dlg.FileName));
						map.Commit();
						UpdateCurrent();
					}
					finally
					{
						if (stream != null) stream.Dispose();
					}
				}
				btn.Focus();
			}
			else if (btn.Content.ToString() == ImageButtonText.Remove)
			{
				// Removal needs no dialog and commits at once.
				var map = MapManager.CurrentMap;
				map.Begin(Change.NodeEdit);
				map.RemoveNodeResource(node.Id);
				map.Commit();
				UpdateCurrent();
			}
			WindowMain.MainWindow.FocusOnDiagram();
		}

		private void ImageButton_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
				WindowMain.MainWindow.FocusOnDiagram();
		}

		/// <summary>
		/// Return keeps accept true and moves focus away, so the focus-loss handler saves. Escape
		/// clears accept, reloads the stored values with UpdateCurrent, then moves focus, so the
		/// handler skips that one save.
		/// </summary>
		private void Edit_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				accept = true;
				WindowMain.MainWindow.FocusOnDiagram();
			}
			else if (e.Key == Key.Escape)
			{
				accept = false;
				UpdateCurrent();
				WindowMain.MainWindow.FocusOnDiagram();
			}
		}

		/// <summary>
		/// Focuses the name box and replaces its text; does nothing while Return or Escape is held
		/// down.
		/// </summary>
		internal void StartNameInput(string text)
		{
			if (Keyboard.IsKeyDown(Key.Return) ||
				Keyboard.IsKeyDown(Key.Escape)) return;
			NodeName.Focus();
			NodeName.Text = text;
			// Leaves the caret after the last character with nothing selected.
			NodeName.Select(text.Length,0);
		}
	}

	
}
