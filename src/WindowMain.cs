using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using Welralix.Cayra.Data;
using Welralix.Cayra.Layout;
using Welralix.Cayra.Model;
using Forms = System.Windows.Forms;

namespace Welralix.Cayra
{
	public partial class WindowMain : Window
	{
		/// <summary>
		/// Supplies the recent-files list read when the Open tooltip opens; saved when the window
		/// closes.
		/// </summary>
		private CayraSettings settings;
		private DispatcherTimer timer;
		private FrameworkElement[] TabNavElements;
		private Forms.Form form;

		private DataManager dataManager = null;
		/// <summary>
		/// Counts tooltip openings since the recent-files menu last closed; anything above zero
		/// keeps MRUListMenuOpening from rebuilding or reopening the menu.
		/// </summary>
		private int OpenMapMouseEnterHits = 0;
		/// <summary>
		/// True while the search box is empty, so that the diagram list is saved only when search
		/// text first appears.
		/// </summary>
		private bool searchFieldWasEmpty = true;
		/// <summary>
		/// Set by ClearSearchBox so that clearing the box does not make Search_TextChanged restore
		/// the saved diagram list.
		/// </summary>
		private bool keepDiagramList = false;
		/// <summary>
		/// Element the context menu was opened on; the menu item handlers read the node or icon
		/// from its DataContext.
		/// </summary>
		private FrameworkElement contextMenuSource = null;

		public Controls.Link LastSelectedLink = null;

		public static RoutedUICommand BackNavigationCmd = new RoutedUICommand();
		public static RoutedUICommand FrwdNavigationCmd = new RoutedUICommand();
		public static RoutedUICommand HomeNavigationCmd = new RoutedUICommand();
		public static RoutedUICommand BookmarkCmd = new RoutedUICommand();
		public static RoutedUICommand ShowHelpCmd = new RoutedUICommand();
		public static RoutedUICommand CloudMoveModeCmd = new RoutedUICommand();
		public static RoutedUICommand SwitchLayoutCmd = new RoutedUICommand();

		public bool IsLayoutFixed
		{
			get { return ItemsCanvas.LayoutType == LayoutTypes.Fixed; }
		}

		public DataManager DataManager
		{
			get { return dataManager; }
		}

		public static WindowMain MainWindow
		{
			get { return Application.Current.MainWindow as WindowMain; }
		}

		/// <summary>
		/// Settings must be assigned before anything that reads the recent-files list.
		/// </summary>
		public WindowMain( CayraSettings settings )
		{
			this.settings = settings;
			InitializeComponent();
			MRUMenuInit();

			NodesList.MouseUp += Linker.WindowNodesList_MouseUp;
			OpenButton.ToolTipOpening += MRUListMenuOpening;
			OpenButton.ToolTipClosing += OpenButton_ToolTipClosing;
			SearchTextBox.LostKeyboardFocus += SearchTextBox_PreviewLostKeyboardFocus;
			SearchTextBox.MouseEnter += SearchTextBox_MouseEnter;
		}

		public static WindowMain GetMainWindow( DependencyObject el )
		{
			return System.Windows.Window.GetWindow( el ) as WindowMain;
		}

		private void SearchTextBox_MouseEnter( object sender, MouseEventArgs e )
		{
			SearchTextBox.IsReadOnly = false;
		}

		private void OpenButton_ToolTipClosing( object sender, ToolTipEventArgs e )
		{
			MRUListMenuClosed( null, null );
		}

		private void SearchTextBox_PreviewLostKeyboardFocus( object sender, KeyboardFocusChangedEventArgs e )
		{
			ClearSearchBox();
		}

		/// <summary>
		/// Empties the search box without restoring the diagram list saved when the search began,
		/// then locks the box until the mouse enters it again.
		/// </summary>
		public void ClearSearchBox()
		{
			// Must be set before Text changes, because the assignment raises Search_TextChanged
			// synchronously.
			keepDiagramList = true;
			bool wasEmpty = SearchTextBox.Text == "";
			SearchTextBox.Text = "";

			// An already empty box raises no TextChanged, so the flags that handler would have
			// reset are reset here.
			if ( wasEmpty )
			{
				keepDiagramList = false;
				searchFieldWasEmpty = true;
			}

			SearchTextBox.IsReadOnly = true;
		}

		private void MRUMenuInit()
		{
			MRUListMenu.PlacementTarget = OpenButton;
			MRUListMenu.VerticalOffset = 15;
			MRUListMenu.Placement = PlacementMode.Bottom;
			MRUListMenu.Closed += MRUListMenuClosed;
		}

		protected override void OnMouseLeave( MouseEventArgs e )
		{
			base.OnMouseLeave( e );
			ItemsCanvas.MouseOutOfWindow();
		}

		public void MRUListMenuClosed( object sender, RoutedEventArgs e )
		{
			OpenMapMouseEnterHits = 0;
		}

		/// <summary>
		/// Opens the recent-files menu in place of the Open tooltip, at most once until
		/// MRUListMenuClosed resets the counter.
		/// </summary>
		public void MRUListMenuOpening( object sender, ToolTipEventArgs e )
		{
			if ( OpenMapMouseEnterHits != 0 )
				return;

			// The list is rebuilt on each opening so that it matches the current order of
			// settings.MRUList.
			if ( settings.MRUList != null && settings.MRUList.Count > 0 && !MRUListMenu.IsOpen )
			{
				MRUListMenu.Items.Clear();

				foreach ( string url in settings.MRUList )
				{
					MenuItem item = new MenuItem();
					item.Header = url;
					item.Click += MRUListMenuClick;
					MRUListMenu.Items.Add( item );
				}

				MRUListMenu.IsOpen = true;
			}

			// A new 15-second timer replaces the last one, which is stopped; its tick closes the menu
			// only while the pointer is directly over it.
			if ( timer != null ) timer.Stop();
			timer = new DispatcherTimer();
			timer.Interval = new TimeSpan( 0, 0, 15 );
			timer.IsEnabled = true;
			timer.Tick += timer_Tick;

			OpenMapMouseEnterHits++;
		}

		private void timer_Tick( object sender, EventArgs e )
		{
			if ( MRUListMenu.IsMouseDirectlyOver )
			{
				timer.IsEnabled = false;
				MRUListMenu.IsOpen = false;
			}
		}

		/// <summary>
		/// Chooses the first map. args[0] is the executable path, so args[1] is the first real
		/// argument. If that file does not exist, Hello.cayra in the working directory is tried,
		/// and a new empty map is made when neither exists.
		/// </summary>
		private void Window_Loaded( object sender, RoutedEventArgs e )
		{
			string url = "Hello.cayra";
			string[] args = Environment.GetCommandLineArgs();

			if ( args.Length > 1 && !string.IsNullOrEmpty( args[1] ) && File.Exists( args[1] ) )
			{
				url = args[1];
				settings.AddMRUFileUrl( args[1] );
			}
			else if ( File.Exists( url ) ) url = Path.GetFullPath( url );
			else url = null;

			CreateMap( url );

			// Ctrl+Tab cycles focus through these elements in this order; OnKeyDown relies on the
			// array being set.
			TabNavElements = new FrameworkElement[] { TopToolBar, ItemsCanvas, NodeEdit, NodesList };
		}

		private void Window_Closing( object sender, CancelEventArgs e )
		{
			// Focus moves to the diagram before the save prompt appears.
			ItemsCanvas.Focus();
			// Only a Cancel answer, or a save that did not go through, keeps the window open.
			e.Cancel = CancelContinue();
		}

		protected override void OnClosed( EventArgs e )
		{
			base.OnClosed( e );
			// Runs after Closing was not cancelled, so temporary files are removed only when the
			// window really closes.
			MapManager.CleanUpTempFiles();
			settings.Save();
		}

		/// <summary>
		/// Returns true only when the user cancels. A null map or an unchanged map continues
		/// without a prompt. Yes saves first, and a map without a Url goes through Save As; a save
		/// that is cancelled or fails leaves the map changed and cancels too.
		/// </summary>
		private bool CancelContinue()
		{
			if ( MapManager.CurrentMap == null )
				return false;

			if ( MapManager.CurrentMap.IsChanged )
			{
				string name = Path.GetFileName( MapManager.CurrentMap.Url );
				// An unsaved map has no file name, so the map's own name is used in the prompt.
				if ( string.IsNullOrEmpty( name ) ) name = MapManager.CurrentMap.GetName();

				switch ( MessageBox.Show( "Do you want to save changes to " + name + "?", "Cayra", MessageBoxButton.YesNoCancel ) )
				{
				case MessageBoxResult.Cancel:
					return true;

				case MessageBoxResult.Yes:
					SaveCommandHandler( null, null );
					return MapManager.CurrentMap.IsChanged;

				case MessageBoxResult.No:
					return false;
				}
			}

			return false;
		}

		private void MRUListMenuClick( object sender, RoutedEventArgs e )
		{
			string url = ( (MenuItem) sender ).Header.ToString();
			CreateMap( url );
			settings.AddMRUFileUrl( url );
		}

		/// <summary>
		/// Replaces the current map. A null url creates a new map. When opening fails, a message is
		/// shown and the current map and title stay as they were.
		/// </summary>
		private void CreateMap( string url )
		{
			if ( CancelContinue() )
				return;

			// The wait cursor is cleared at the end; exception types not listed below leave it
			// set.
			Mouse.OverrideCursor = Cursors.Wait;

			Map map = null;

			if ( url == null ) map = MapManager.NewMap();
			else
			{
				try
				{
					map = MapManager.OpenMap( url );
				}
				catch ( XmlException )
				{
					MessageBox.Show( "Wrong file format" );
				}
				catch ( SecurityException )
				{
					MessageBox.Show( "File permission is not set to Read" );
				}
				catch ( NotSupportedException ex )
				{
					MessageBox.Show( ex.Message );
				}
				catch ( ApplicationException ex )
				{
					MessageBox.Show( ex.Message );
				}
				catch ( IOException ex )
				{
					// A recent file that was moved, deleted or is locked.
					MessageBox.Show( ex.Message );
				}
			}

			if ( map != null )
			{
				SetWindowTitle( url );
				InitItems( map );
			}

			Mouse.OverrideCursor = null;
		}

		/// <summary>
		/// Wires the window to a newly opened map. The new map's events are hooked here, and a
		/// fresh DataManager replaces the old one.
		/// </summary>
		private void InitItems( Map map )
		{
			map.NavigationHistory.Navigate += NavigationHistory_Navigate;

			dataManager = new DataManager( map );
			DataManager.DataChanged += dataManager_DataChanged;

			// Suspend makes the filter SelectionChanged handlers return early, so filling the
			// combo boxes and clearing their selection applies no filter.
			NodesList.Suspend = true;
			NodesList.ItemsSource = DataManager.PlainList;

			TypeFilter.ItemsSource = DataManager.Types;
			TypeFilter.SelectedItem = null;
			SpaceFilter.ItemsSource = DataManager.Spaces;
			SpaceFilter.SelectedItem = null;
			LinkTypeFilter.ItemsSource = DataManager.LinkTypes;
			LinkTypeFilter.SelectedItem = null;
			NodesList.Suspend = false;

			BookmarksList.ItemsSource = DataManager.Bookmarks;

			NodeEdit.NodeSpace.ItemsSource = DataManager.SpacesNames;
			NodeEdit.NodeType.ItemsSource = DataManager.TypesNames;

			ItemsCanvas.LoadParameters( map );

			// The first history entry focuses the map's default node; this raises
			// NavigationHistory_Navigate, which sets the diagram filter.
			map.NavigationHistory.AddJump( new Selection( new string[] { map.GetDefaultFocusNodeId() } ) );

			// A fixed layout shows every node except the system spaces, which replaces the
			// selection filter set just above.
			if ( IsLayoutFixed ) ShowAllNodes();

			ItemsCanvas.Focus();
			ItemsCanvas.FocusItem();
		}

		public void ShowAllNodes()
		{
			if ( DataManager == null )
				return;

			// FilterItem is built with false, so the system spaces are not part of the filter.
			DataManager.DiagramListFilter = Filter.GetSpaceFilter( new FilterItem( Map.SystemSpacesIds, false ) );
		}

		private void SetWindowTitle( string url )
		{
			string name;

			if ( url == null ) name = MapManager.CurrentMap.GetName();
			else name = Path.GetFileNameWithoutExtension( url );

			Title = name + " - Cayra MindMap";
		}

		private void Bookmark_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			if ( e.AddedItems.Count > 0 && e.AddedItems[0] is MapData.NodesRow )
			{
				Selection selection = MapManager.CurrentMap.GetBookmarkSelection( ( (MapData.NodesRow) e.AddedItems[0] ).Id );
				MapManager.CurrentMap.NavigationHistory.AddJump( selection );
			}

			// Clearing the selection lets the same bookmark be chosen again. That clearing
			// re-enters this handler with no added items, which does nothing.
			BookmarksList.SelectedItem = null;
		}

		/// <summary>
		/// The three filter handlers work the same way: apply a filter built from the chosen row,
		/// then clear the combo box. Clearing re-enters the handler with no added items, and the
		/// ids.Count check ignores that pass.
		/// </summary>
		private void TypeFilter_Changed( object sender, SelectionChangedEventArgs e )
		{
			if ( NodesList.Suspend )
				return;

			List<string> ids = new List<string>();

			foreach ( MapData.NodesRow row in e.AddedItems )
				ids.Add( row.Id );

			if ( ids.Count != 0 )
			{
				// A filtered subset is shown with the force-directed layout, so a fixed layout is
				// switched off first.
				if ( IsLayoutFixed ) ItemsCanvas.LayoutType = LayoutTypes.ForceDirected;

				dataManager.DiagramList.Clear();
				DataManager.DiagramListFilter = Filter.GetTypeFilter( new FilterItem( ids ) );
			}

			TypeFilter.SelectedItem = null;
		}

		private void SpaceFilter_Changed( object sender, SelectionChangedEventArgs e )
		{
			if ( NodesList.Suspend )
				return;

			List<string> ids = new List<string>();

			foreach ( MapData.NodesRow row in e.AddedItems )
				ids.Add( row.Id );

			if ( ids.Count != 0 )
			{
				if ( IsLayoutFixed ) ItemsCanvas.LayoutType = LayoutTypes.ForceDirected;

				dataManager.DiagramList.Clear();
				DataManager.DiagramListFilter = Filter.GetSpaceFilter( new FilterItem( ids ) );
			}

			SpaceFilter.SelectedItem = null;
		}

		private void LinkTypeFilter_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			if ( NodesList.Suspend )
				return;

			List<string> ids = new List<string>();

			foreach ( MapData.NodesRow row in e.AddedItems )
				ids.Add( row.Id );

			if ( ids.Count != 0 )
			{
				if ( IsLayoutFixed ) ItemsCanvas.LayoutType = LayoutTypes.ForceDirected;

				dataManager.DiagramList.Clear();
				DataManager.DiagramListFilter = Filter.GetLinkTypeFilter( new FilterItem( ids ) );
			}

			LinkTypeFilter.SelectedItem = null;
		}

		/// <summary>
		/// An empty box restores the diagram list saved when typing began, unless ClearSearchBox
		/// asked to keep the list. Non-empty text saves the state once and then re-filters on every
		/// keystroke.
		/// </summary>
		private void Search_TextChanged( object sender, TextChangedEventArgs e )
		{
			TextBox box = e.Source as TextBox;

			if ( box == null )
				return;

			if ( string.IsNullOrEmpty( box.Text ) )
			{
				if ( !keepDiagramList ) dataManager.RestoreDiagramListState();

				keepDiagramList = false;
				searchFieldWasEmpty = true;
			}
			else
			{
				if ( searchFieldWasEmpty ) dataManager.SaveDiagramListState();

				searchFieldWasEmpty = false;

				if ( IsLayoutFixed ) ItemsCanvas.LayoutType = LayoutTypes.ForceDirected;

				dataManager.DiagramList.Clear();
				DataManager.DiagramListFilter = Filter.GetSearchFilter( box.Text );
			}
		}

		/// <summary>
		/// Applies a history step. The diagram shows the step's nodes, and focus goes to its single
		/// node or, for several nodes, to the last one. An empty step clears the list selection.
		/// </summary>
		private void NavigationHistory_Navigate( object sender, NavigationEventArgs e )
		{
			DataManager.DiagramListFilter = Filter.GetSelectionFilter( e.Step );

			Map map = MapManager.CurrentMap;

			if ( e.Step.Count == 1 )
			{
				MapData.NodesRow node = map.GetNodeById( e.Step[0] );

				// A single id that no longer resolves to a node skips the focus and list update,
				// while the filter above is still applied.
				if ( node == null )
					return;

				ItemsCanvas.FocusItem( node );
				NodesList.SelectItems( node );
			}
			else if ( e.Step.Count > 1 )
			{
				List<MapData.NodesRow> nodes = new List<MapData.NodesRow>();

				foreach ( string id in e.Step )
				{
					MapData.NodesRow node = map.GetNodeById( id );
					if ( node != null ) nodes.Add( node );
				}

				NodesList.SelectItems( nodes );
				ItemsCanvas.FocusItem( map.GetNodeById( e.Step.Last ) );
			}
			else NodesList.SelectItems( new List<MapData.NodesRow>() );
		}

		/// <summary>
		/// Redraws only for real changes. NodeEdit is refreshed every time with the current
		/// selection; nodes stays null when the selection is empty.
		/// </summary>
		private void dataManager_DataChanged( object sender, ChangeEventArgs e )
		{
			if ( e != null && e.Change != Change.None )
				ItemsCanvas.Refresh( e.Change, e.NodeIds );

			Selection current = MapManager.CurrentMap.NavigationHistory.GetCurrent();
			List<MapData.NodesRow> nodes = null;

			if ( current.Count > 0 )
			{
				nodes = new List<MapData.NodesRow>();

				foreach ( string id in current )
				{
					MapData.NodesRow node = MapManager.CurrentMap.GetNodeById( id );
					if ( node != null ) nodes.Add( node );
				}
			}

			NodeEdit.UpdateNodeEdit( nodes );
		}

		public void FocusOnDiagram()
		{
			ItemsCanvas.Focus();
			ItemsCanvas.FocusItem();
		}

		protected override void OnKeyDown( KeyEventArgs e )
		{
			base.OnKeyDown( e );

			// Ctrl+Tab moves to the next element in TabNavElements and wraps from the last back to
			// the first. Nothing moves when focus is outside all of them.
			if ( e.Key == Key.Tab && e.KeyboardDevice.Modifiers == ModifierKeys.Control )
			{
				for ( int i = 0; i < TabNavElements.Length; i++ )
				{
					if ( TabNavElements[i].IsKeyboardFocusWithin )
					{
						if ( i == TabNavElements.Length - 1 ) TabNavElements[0].Focus();
						else TabNavElements[i + 1].Focus();
						break;
					}
				}

				if ( ItemsCanvas.IsFocused ) ItemsCanvas.FocusItem();
			}
		}

		protected override void OnKeyUp( KeyEventArgs e )
		{
			base.OnKeyUp( e );

			if ( e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt )
				TopToolBar.Focus();
		}

		/// <summary>
		/// A button release outside the visible part of the diagram, for example during a drag, is
		/// reported to the canvas as leaving the window.
		/// </summary>
		protected override void OnMouseLeftButtonUp( MouseButtonEventArgs e )
		{
			base.OnMouseLeftButtonUp( e );

			Point position = e.GetPosition( DiagramScroll );

			if ( position.X < 0 || position.Y < 0
				|| position.X > DiagramScroll.ViewportWidth || position.Y > DiagramScroll.ViewportHeight )
				ItemsCanvas.MouseOutOfWindow();
		}

		private void DiagramScroll_Resized( object sender, SizeChangedEventArgs e )
		{
			// An empty id array with Change.Layout asks the canvas to lay out again without naming
			// any nodes.
			ItemsCanvas.Refresh( Change.Layout, new string[0] );
		}

		private void NewCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			CreateMap( null );
		}

		private void New_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = true;
		}

		private void OpenCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			Forms.OpenFileDialog dialog = new Forms.OpenFileDialog();
			dialog.Filter = "Cayra files (*.cayra)|*.cayra|Freemind files (*.mm)|*.mm|MindManager files (*.mmap)|*.mmap|All supported formats (*.cayra;*.mm;*.mmap)|*.cayra;*.mm;*.mmap";

			if ( dialog.ShowDialog() == Forms.DialogResult.OK )
			{
				string fileName = dialog.FileName;
				CreateMap( fileName );
				settings.AddMRUFileUrl( fileName );
			}
		}

		private void Open_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// A map that has never been saved has no Url, so the request goes to Save As.
		/// </summary>
		private void SaveCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			if ( string.IsNullOrEmpty( MapManager.CurrentMap.Url ) ) SaveAsCommandHandler( null, null );
			else
			{
				try
				{
					// Canvas parameters are written into the map before saving, so that they are
					// stored in the file.
					ItemsCanvas.SaveParameters( MapManager.CurrentMap );
					MapManager.SaveMap( MapManager.CurrentMap );
					settings.AddMRUFileUrl( MapManager.CurrentMap.Url );
				}
				catch ( Exception ex )
				{
					SaveMapCatch( ex );
				}
			}
		}

		private void Save_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = true;
		}

		private void SaveAsCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			Forms.SaveFileDialog dialog = new Forms.SaveFileDialog();
			Map map = MapManager.CurrentMap;
			// Path.GetFileNameWithoutExtension returns null only for a null Url. A new map then
			// takes its suggested name from the most recent file, or from the map's name when the
			// recent list is empty.
			string name = Path.GetFileNameWithoutExtension( map.Url );

			if ( name == null )
			{
				if ( settings.MRUList.Count > 0 ) name = Path.GetFileNameWithoutExtension( settings.MRUList[0] );
				else name = map.GetName();
			}

			dialog.FileName = CleanFileName( name );
			dialog.Filter = "Cayra files (*.cayra)|*.cayra|Html files (*.html)|*.html";

			if ( dialog.ShowDialog() == Forms.DialogResult.OK )
			{
				string fileName = dialog.FileName;

				try
				{
					// Only the .cayra choice rebinds the map to the new file, updates the title
					// and adds it to recent files. HTML export writes a copy and leaves the map's
					// Url unchanged.
					switch ( Path.GetExtension( fileName ) )
					{
					case ".cayra":
						ItemsCanvas.SaveParameters( MapManager.CurrentMap );
						MapManager.SaveMap( map, fileName );
						settings.AddMRUFileUrl( map.Url );
						SetWindowTitle( map.Url );
						break;

					case ".html":
						new ExportToHTML().ExportToFile( dialog.FileName, map );
						break;
					}
				}
				catch ( Exception ex )
				{
					SaveMapCatch( ex );
				}
			}
		}

		/// <summary>
		/// Only IO and access errors produce a message; OK there reopens Save As so another
		/// location can be chosen.
		/// </summary>
		private void SaveMapCatch( Exception e )
		{
			string message = null;

			if ( e is IOException || e is UnauthorizedAccessException )
				message = "Can't save file: it's read-only or the location is wrong.";

			if ( message != null )
			{
				Forms.DialogResult result = Forms.MessageBox.Show( message, "Cayra", Forms.MessageBoxButtons.OKCancel, Forms.MessageBoxIcon.Hand );

				if ( result == Forms.DialogResult.OK ) SaveAsCommandHandler( null, null );
			}
		}

		private void SaveAs_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = true;
		}

		private void UndoCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			Selection selection = MapManager.CurrentMap.Undo();

			// AddJump returning false means no navigation took place, so NodeEdit is refreshed
			// here instead of through the navigate event.
			if ( !MapManager.CurrentMap.NavigationHistory.AddJump( selection ) ) NodeEdit.UpdateCurrent();
		}

		private void Undo_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = MapManager.CurrentMap != null && MapManager.CurrentMap.CanUndo();
		}

		private void RedoCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			Selection selection = MapManager.CurrentMap.Redo();

			if ( !MapManager.CurrentMap.NavigationHistory.AddJump( selection ) ) NodeEdit.UpdateCurrent();
		}

		private void Redo_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = MapManager.CurrentMap != null && MapManager.CurrentMap.CanRedo();
		}

		private void CutCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			CopyCommandHandler( null, null );
			MapUtils.DeleteCurrentSelection();
		}

		private void Cut_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = MapManager.CurrentMap != null
				&& MapManager.CurrentMap.NavigationHistory.GetCurrent() != null
				&& MapManager.CurrentMap.NavigationHistory.GetCurrent().Count != 0;
		}

		/// <summary>
		/// Puts several formats on the clipboard: map data and selection ids for pasting within
		/// this application, text lines for other programs, and a bitmap of the whole diagram.
		/// </summary>
		private void CopyCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			Selection selection = MapManager.CurrentMap.NavigationHistory.GetCurrent();

			Forms.DataObject data = new Forms.DataObject();
			data.SetData( "CayraObject", MapManager.CurrentMap.GetDataSetBySelection( selection, true ) );
			data.SetData( "Selection", selection.ToString() );
			data.SetData( Forms.DataFormats.Text, GetCurrentSelectionText() );
			data.SetData( Forms.DataFormats.Bitmap, SaveDiagramToBitmap() );

			Forms.Clipboard.SetDataObject( data );
		}

		private System.Drawing.Image SaveDiagramToBitmap()
		{
			MemoryStream stream = new MemoryStream();
			DiagramToStream( stream, "bmp" );
			stream.Seek( 0, SeekOrigin.Begin );
			return System.Drawing.Image.FromStream( stream );
		}

		private void Copy_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = MapManager.CurrentMap != null
				&& MapManager.CurrentMap.NavigationHistory.GetCurrent() != null
				&& MapManager.CurrentMap.NavigationHistory.GetCurrent().Count != 0;
		}

		private void PasteCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			string selectionText = Forms.Clipboard.GetDataObject().GetData( "Selection" ) as string;
			Selection selection = Selection.FromString( selectionText );
			MapData data = Forms.Clipboard.GetDataObject().GetData( "CayraObject" ) as MapData;

			if ( data != null )
			{
				Map map = MapManager.CurrentMap;
				// Change.None keeps the begin step from redrawing; the pasted nodes are drawn when
				// the commit is made with the new selection.
				map.Begin( Change.None );
				// AddDataSet returns the selection of the pasted copies, and that selection is
				// what the history jumps to.
				selection = map.AddDataSet( data, selection );
				map.NavigationHistory.AddJump( selection );
				map.Commit( selection );
			}
			else Forms.MessageBox.Show( "There is no Cayra data in clipboard" );
		}

		private void Paste_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = Forms.Clipboard.GetDataObject().GetData( "CayraObject" ) is MapData;
		}

		private void BackCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			MapManager.CurrentMap.NavigationHistory.Back();
		}

		private void Back_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = MapManager.CurrentMap != null && MapManager.CurrentMap.NavigationHistory.CanMoveBack();
		}

		private void FrwdCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			MapManager.CurrentMap.NavigationHistory.Forward();
		}

		private void Frwd_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = MapManager.CurrentMap != null && MapManager.CurrentMap.NavigationHistory.CanMoveForward();
		}

		private void HomeCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			// Only the force-directed layout clears the list before the jump; a fixed layout keeps
			// all nodes shown.
			if ( !IsLayoutFixed ) dataManager.DiagramList.Clear();

			MapManager.CurrentMap.NavigationHistory.AddJump(
				new Selection( new string[] { MapManager.CurrentMap.GetDefaultFocusNodeId() } ) );
		}

		private void Home_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			Map map = MapManager.CurrentMap;

			// Disabled only when the current selection is exactly the single node $MAIN.
			e.CanExecute = map != null
				&& map.NavigationHistory.GetCurrent() != null
				&& ( map.NavigationHistory.GetCurrent().Count != 1 || !map.NavigationHistory.GetCurrent().Contains( "$MAIN" ) );
		}

		private void BookmarkCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			Map map = MapManager.CurrentMap;
			// Each Begin is paired with a Commit so that the change becomes one undo step.
			map.Begin( Change.Bookmarks );
			map.AddBookmark( map.NavigationHistory.GetCurrent() );
			map.Commit();
		}

		private void Bookmark_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			Map map = MapManager.CurrentMap;

			e.CanExecute = map != null
				&& map.NavigationHistory.GetCurrent() != null
				&& map.NavigationHistory.GetCurrent().Count > 0;
		}

		private string GetCurrentSelectionText()
		{
			StringBuilder text = new StringBuilder();

			// Ids that no longer name a node are skipped, as GetDataSetBySelection skips them.
			foreach ( string id in MapManager.CurrentMap.NavigationHistory.GetCurrent() )
			{
				MapData.NodesRow node = MapManager.CurrentMap.GetNodeById( id );
				if ( node != null ) text.AppendLine( node.ToString() );
			}

			return text.ToString();
		}

		private void SaveDiagramToImageFile( object sender, RoutedEventArgs e )
		{
			Forms.SaveFileDialog dialog = new Forms.SaveFileDialog();
			StringBuilder name = new StringBuilder( MapManager.CurrentMap.GetName() );

			foreach ( char invalid in Path.GetInvalidFileNameChars() )
				name.Replace( invalid, ' ' );

			dialog.FileName = name.ToString();
			dialog.Filter = "JPEG (*.jpeg)|*.jpeg|Bitmap (*.bmp)|*.bmp";

			if ( dialog.ShowDialog() == Forms.DialogResult.OK )
			{
				using ( FileStream stream = new FileStream( dialog.FileName, FileMode.Create ) )
				{
					DiagramToStream( stream, Path.GetExtension( dialog.FileName ) );
				}
			}
		}

		/// <summary>
		/// Renders the diagram at its actual size. The window background is painted first so that
		/// transparent areas get a solid fill, which JPEG needs because it has no alpha. Any
		/// extension containing "bmp" gives BMP; every other extension gives JPEG.
		/// </summary>
		private void DiagramToStream( Stream stream, string extension )
		{
			RenderTargetBitmap bitmap = new RenderTargetBitmap( (int) Diagram.ActualWidth, (int) Diagram.ActualHeight, 0, 0, PixelFormats.Pbgra32 );
			DrawingVisual visual = new DrawingVisual();

			using ( DrawingContext context = visual.RenderOpen() )
			{
				VisualBrush brush = new VisualBrush( Diagram );
				Rect rect = new Rect( new Point(), new Size( Diagram.ActualWidth, Diagram.ActualHeight ) );
				context.DrawRectangle( this.Background, null, rect );
				context.DrawRectangle( brush, null, rect );
			}

			bitmap.Render( visual );

			BitmapEncoder encoder;
			if ( extension.Contains( "bmp" ) ) encoder = new BmpBitmapEncoder();
			else encoder = new JpegBitmapEncoder();

			encoder.Frames.Add( BitmapFrame.Create( bitmap ) );
			encoder.Save( stream );
		}

		/// <summary>
		/// Fits the diagram inside a 15-unit margin and never enlarges it, then centres it. With a
		/// printable width of 816 and a diagram 1572 wide and 500 tall: scaleX = 786/1572 = 0.5,
		/// scaleY = 1026/500 ≈ 2.05, scale = 0.5, offsetX = (816 − 786)/2 = 15.
		/// </summary>
		private void PrintCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			PrintDialog dialog = new PrintDialog();
			dialog.UserPageRangeEnabled = false;

			if ( dialog.ShowDialog().GetValueOrDefault() )
			{
				double margin = 15;
				double scaleX = ( dialog.PrintableAreaWidth - 2 * margin ) / Diagram.ActualWidth;
				double scaleY = ( dialog.PrintableAreaHeight - 2 * margin ) / Diagram.ActualHeight;
				double scale = scaleX < scaleY ? scaleX : scaleY;

				if ( scale > 1 ) scale = 1;

				DrawingVisual visual = new DrawingVisual();

				using ( DrawingContext context = visual.RenderOpen() )
				{
					VisualBrush brush = new VisualBrush( Diagram );
					Rect rect = new Rect( new Point(), new Size( Diagram.ActualWidth, Diagram.ActualHeight ) );
					context.DrawRectangle( Brushes.White, null, rect );
					context.DrawRectangle( brush, null, rect );
				}

				visual.Transform = new ScaleTransform( scale, scale );

				double offsetX = ( dialog.PrintableAreaWidth - Diagram.ActualWidth * scale ) / 2;
				double offsetY = ( dialog.PrintableAreaHeight - Diagram.ActualHeight * scale ) / 2;
				visual.Offset = new Vector( offsetX, offsetY );

				dialog.PrintVisual( visual, "Cayra map printing" );
			}
		}

		private void Print_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// Replaces each character not allowed in file names with a space, so the result keeps its
		/// length.
		/// </summary>
		private string CleanFileName( string name )
		{
			StringBuilder result = new StringBuilder( name );

			foreach ( char invalid in Path.GetInvalidFileNameChars() )
				result.Replace( invalid, ' ' );

			return result.ToString();
		}

		/// <summary>
		/// Help needs a Windows Forms owner. A hidden form is created once, and its handle is
		/// created on that first use.
		/// </summary>
		private void ShowHelpCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			if ( form == null )
			{
				form = new Forms.Form();
				form.CreateControl();
			}

			Forms.Help.ShowHelp( form, "cayra-help.chm" );
		}

		private void ShowHelp_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = true;
		}

		private void CloudMoveModeCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			// The toggle only happens while F, L and Y are held down together.
			if ( Keyboard.IsKeyDown( Key.F ) && Keyboard.IsKeyDown( Key.L ) && Keyboard.IsKeyDown( Key.Y ) )
				ItemsCanvas.FunnyCloudMove = !ItemsCanvas.FunnyCloudMove;
		}

		private void CloudMoveMode_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// Switches between layouts. Leaving the fixed layout restores the current selection. When
		/// the selection is empty, it goes back in history, and if the diagram is still empty it
		/// jumps to $MAIN.
		/// </summary>
		private void SwitchLayoutCommandHandler( object sender, ExecutedRoutedEventArgs e )
		{
			if ( IsLayoutFixed )
			{
				ItemsCanvas.LayoutType = LayoutTypes.ForceDirected;
				DataManager.DiagramList.Clear();

				Map map = MapManager.CurrentMap;
				Selection current = map.NavigationHistory.GetCurrent();

				if ( current.Count == 0 )
				{
					map.NavigationHistory.Back();

					// Back may bring in no nodes, for example at the start of the history, so
					// $MAIN is the fallback.
					if ( DataManager.DiagramList.Count == 0 )
						map.NavigationHistory.AddJump( new Selection( new string[] { "$MAIN" } ) );
				}
				else DataManager.DiagramListFilter = Filter.GetSelectionFilter( current );
			}
			else
			{
				ItemsCanvas.LayoutType = LayoutTypes.Fixed;
				DataManager.DiagramList.Clear();
				ShowAllNodes();
			}

			FocusOnDiagram();
		}

		private void SwitchLayout_CanExecuteHandler( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// Collapses every menu item first, then shows the set that fits the clicked element.
		/// Checks run in this order: node, icon, selected link, then empty canvas.
		/// </summary>
		private void OnContextMenuOpening( object sender, ContextMenuEventArgs e )
		{
			FrameworkElement source = e.OriginalSource as FrameworkElement;
			if ( source == null ) source = e.Source as FrameworkElement;

			if ( source == null )
				return;

			contextMenuSource = source;

			foreach ( FrameworkElement item in DiagramContextMenu.Items )
				item.Visibility = Visibility.Collapsed;

			Map map = MapManager.CurrentMap;

			if ( source.DataContext is MapData.NodesRow )
			{
				if ( map.IconSet.Groups.Count == 0 ) IconsMI.IsEnabled = false;
				else
				{
					// Setting ItemsSource to null first makes the icon groups rebind on every
					// opening.
					IconsMI.ItemsSource = null;
					IconsMI.ItemsSource = map.IconSet.Groups;
					IconsMI.IsEnabled = true;
				}

				if ( ( (MapData.NodesRow) source.DataContext ).Icons.Count == 0 ) RemoveAllIconsMI.IsEnabled = false;
				else RemoveAllIconsMI.IsEnabled = true;

				IconsMI.Visibility = Visibility.Visible;
				RemoveAllIconsMI.Visibility = Visibility.Visible;
				Sep1.Visibility = Visibility.Visible;
				DeleteNodeMI.Visibility = Visibility.Visible;
				DeleteSelNodesMI.Visibility = Visibility.Visible;
				DeleteBranch.Visibility = Visibility.Visible;
				Sep2.Visibility = Visibility.Visible;
				CutMI.Visibility = Visibility.Visible;
				CopyMI.Visibility = Visibility.Visible;
				PasteMI.Visibility = Visibility.Visible;
			}
			else if ( source.DataContext is Model.Styles.Icon )
			{
				RemoveIconMI.Visibility = Visibility.Visible;
				RemoveAllIconsMI.IsEnabled = true;
				RemoveAllIconsMI.Visibility = Visibility.Visible;
			}
			else if ( LastSelectedLink != null )
			{
				DeleteLinkMI.Visibility = Visibility.Visible;
			}
			else
			{
				AddNodeMI.Visibility = Visibility.Visible;
				DeleteSelNodesMI.Visibility = Visibility.Visible;
				Sep2.Visibility = Visibility.Visible;
				CutMI.Visibility = Visibility.Visible;
				CopyMI.Visibility = Visibility.Visible;
				PasteMI.Visibility = Visibility.Visible;
			}

			Selection current = map.NavigationHistory.GetCurrent();
			// Delete-selected is enabled only while something is selected, whatever kind of
			// element was clicked.
			DeleteSelNodesMI.IsEnabled = current != null && current.Count > 0;
		}

		private void DeleteLink_Click( object sender, RoutedEventArgs e )
		{
			if ( LastSelectedLink != null )
			{
				Map map = MapManager.CurrentMap;
				map.Begin( Change.Links );
				map.RemoveLink( LastSelectedLink.Data.Id );
				map.Commit();
			}
		}

		private void RemoveAllIcons_Click( object sender, RoutedEventArgs e )
		{
			if ( contextMenuSource == null )
				return;

			FrameworkElement element = contextMenuSource;

			// A click on an icon refers to the node that owns the icon, found through the visual
			// parents.
			if ( element.DataContext is Model.Styles.Icon )
				element = MapUtils.GetNodesRowParentFE( element );

			if ( element != null && element.DataContext is MapData.NodesRow )
			{
				Map map = MapManager.CurrentMap;
				map.Begin( Change.Icons );
				map.RemoveAllNodeIcons( ( (MapData.NodesRow) element.DataContext ).Id );
				map.Commit();
			}
		}

		private void RemoveIcon_Click( object sender, RoutedEventArgs e )
		{
			if ( contextMenuSource == null || !( contextMenuSource.DataContext is Model.Styles.Icon ) )
				return;

			FrameworkElement element = MapUtils.GetNodesRowParentFE( contextMenuSource );

			if ( element != null && element.DataContext is MapData.NodesRow )
			{
				Map map = MapManager.CurrentMap;
				map.Begin( Change.Icons );
				map.RemoveNodeIcon( ( (MapData.NodesRow) element.DataContext ).Id, (Model.Styles.Icon) contextMenuSource.DataContext );
				map.Commit();
			}
		}

		private void AddNode_Click( object sender, RoutedEventArgs e )
		{
			Point position = Mouse.GetPosition( ItemsCanvas );
			MapUtils.AddNode( position );
		}

		private void DeleteNode_Click( object sender, RoutedEventArgs e )
		{
			if ( contextMenuSource != null && contextMenuSource.DataContext is MapData.NodesRow )
			{
				MapUtils.DeleteNode( ( (MapData.NodesRow) contextMenuSource.DataContext ).Id );
				ItemsCanvas.FocusItem( null );
			}
		}

		private void DeleteSelNodes_Click( object sender, RoutedEventArgs e )
		{
			MapUtils.DeleteCurrentSelection();
			ItemsCanvas.FocusItem( null );
		}

		private void DeleteBranch_Click( object sender, RoutedEventArgs e )
		{
			MapUtils.DeleteBranch( (MapData.NodesRow) contextMenuSource.DataContext );
		}

		/// <summary>
		/// The clicked menu item's DataContext is the chosen icon, and contextMenuSource is the
		/// node it is added to.
		/// </summary>
		private void SetIcon_Click( object sender, RoutedEventArgs e )
		{
			FrameworkElement element = e.Source as FrameworkElement;

			if ( element == null || element.DataContext == null || contextMenuSource == null )
				return;

			if ( element.DataContext is Model.Styles.Icon && contextMenuSource.DataContext is MapData.NodesRow )
			{
				Map map = MapManager.CurrentMap;
				map.Begin( Change.Icons );
				map.AddNodeIcon( ( (MapData.NodesRow) contextMenuSource.DataContext ).Id, (Model.Styles.Icon) element.DataContext );
				map.Commit();
			}
		}
	}
}
