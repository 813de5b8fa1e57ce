/*
 * Keeps six node lists built from one map and keyed by ListType: spaces, types, link types,
 * bookmarks, a plain list and a diagram list. When the map raises DataChanged, it refreshes the
 * lists that the change affects and then forwards the same event to controls such as Node. It
 * raises its own DataChanged when diagram nodes are shown or hidden, or when the diagram filter
 * changes. SaveDiagramListState and RestoreDiagramListState snapshot and reapply the set of nodes
 * shown on the diagram.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;
using Welralix.Cayra.Controls;

namespace Welralix.Cayra.Data
{
    public class DataManager
    {
        /// <summary>
        /// The casts in the properties and methods rely on each key holding the concrete list type
        /// added in the constructor.
        /// </summary>
        private Dictionary<ListType, INodeList> lists = new Dictionary<ListType, INodeList>();
        /// <summary>
        /// Stays null until SaveDiagramListState runs, and Restore does nothing before then.
        /// </summary>
        private ObservableCollection<NodesRow> SavedDiagramList;

        public event DataChangedEventHandler DataChanged;

        // types
        public ObservableCollection<NodesRow> Types { get { return lists[ListType.Types].Items; } }
        public ObservableCollection<string> TypesNames { get { return ((TypesList)(lists[ListType.Types])).Names; } }
        // spaces
        public ObservableCollection<NodesRow> Spaces { get { return lists[ListType.Spaces].Items; } }
        public ObservableCollection<string> SpacesNames { get { return ((SpacesList)(lists[ListType.Spaces])).Names; } }
        // link types
        public ObservableCollection<NodesRow> LinkTypes { get { return lists[ListType.LinkTypes].Items; } }
        public ObservableCollection<string> LinkTypesNames { get { return ((LinkTypesList)(lists[ListType.LinkTypes])).Names; } }
        // bookmarks
        public ObservableCollection<NodesRow> Bookmarks { get { return lists[ListType.Bookmarks].Items; } }

        // lists
        public ObservableCollection<NodesRow> PlainList { get { return lists[ListType.PlainList].Items; } }
        public ObservableCollection<NodesRow> DiagramList { get { return lists[ListType.DiagramList].Items; } }
        // links list
        public ObservableCollection<LinksRow> DiagramLinks
        { 
            // When the diagram entry is not a DiagramNodesList, a new empty collection is
            // returned, so anything added to it is not kept.
            get 
            {
                DiagramNodesList nodesList = lists[ListType.DiagramList] as DiagramNodesList;
                return nodesList == null ?
                    new ObservableCollection<LinksRow>() :
                    nodesList.Links;
            }
        }

        // filters
        public Filter PlainListFilter
        {
            get
            {
                return ((IFilteredNodeList)lists[ListType.PlainList]).Filter;
            }
            set
            {
                ((IFilteredNodeList)lists[ListType.PlainList]).Filter = value;
            }
        }
        public Filter DiagramListFilter
        {
            get
            {
                return ((IFilteredNodeList)lists[ListType.DiagramList]).Filter;
            }
            // Setting the diagram filter raises ChangeAll so node controls recount their links;
            // the plain-list filter raises nothing.
            set
            {
                ((IFilteredNodeList)lists[ListType.DiagramList]).Filter = value;

                // notify model
                if (DataChanged != null) DataChanged(this, new ChangeEventArgs(Change.ChangeAll));
            }
        }

        #region Constructors

        /// <summary>
        /// All lists are registered before the first Refresh fills them, and the map subscription
        /// comes after that initial fill.
        /// </summary>
        public DataManager(Map map)
        {
            lists.Add(ListType.Spaces, new SpacesList(map));
            lists.Add(ListType.Types, new TypesList(map));
            lists.Add(ListType.LinkTypes, new LinkTypesList(map));
            lists.Add(ListType.Bookmarks, new BookmarksList(map));
            lists.Add(ListType.PlainList, new PlainNodesList(map));
            lists.Add(ListType.DiagramList, new DiagramNodesList(map));

            // initialize
            Refresh();

            // model listening
            map.DataChanged += new DataChangedEventHandler(map_DataChanged);
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// The ObservableCollection constructor copies the items, so later changes to DiagramList
        /// don't alter the snapshot.
        /// </summary>
        public void SaveDiagramListState()
        {
            SavedDiagramList = new ObservableCollection<NodesRow>(DiagramList);
        }
        /// <summary>
        /// Hides every node currently shown, then shows the saved ones. This raises
        /// NodesVisibilityChange and then ChangeAll. The shown nodes are first copied into a List,
        /// so the argument does not depend on DiagramList while it may be changing.
        /// </summary>
        public void RestoreDiagramListState()
        {
            if (SavedDiagramList != null)
            {
                List<NodesRow> l = new List<NodesRow>(DiagramList);
                HideDiagramNodes(l);
                ShowDiagramNodes(SavedDiagramList);
            }
        }
        #endregion

        #region Private Methods
        
        /// <summary>
        /// The checks are separate ifs, not else-ifs, so one change can refresh several lists; for
        /// example, StylesChange updates the diagram, spaces, types and bookmarks, and also the
        /// plain list. The event is forwarded even when e is null.
        /// </summary>
        void map_DataChanged(object sender, ChangeEventArgs e)
        {
            if (e != null)
            {
                if (e.Change == Change.ChangeAll || e.Change == Change.FileChange
                    || e.Change == Change.MapData)
                    Refresh();
                if (e.Change == Change.SelectionChange || e.Change == Change.NodesVisibilityChange)
                    lists[ListType.DiagramList].Refresh();
                if (e.Change == Change.NodesPropertyChange || e.Change == Change.StylesChange)
                {
                    ((DiagramNodesList)lists[ListType.DiagramList]).UpdateItems();
                    lists[ListType.Spaces].Refresh();
                    lists[ListType.Types].Refresh();
                    lists[ListType.Bookmarks].Refresh();
                }
                if (e.Change == Change.StylesChange)
                    lists[ListType.PlainList].Refresh();
                if (e.Change == Change.BookmarksChange)
                    lists[ListType.Bookmarks].Refresh();
            }

            // notify controls
            if (DataChanged != null) DataChanged(this, e);
        }
        
        /// <summary>
        /// Null entries are skipped.
        /// </summary>
        void Refresh()
        {
            foreach (INodeList l in lists.Values)
                if (l != null)
                    l.Refresh();
        }

        public void ShowDiagramNodes(IEnumerable<NodesRow> nodes)
        {
            ((DiagramNodesList)lists[ListType.DiagramList]).ShowNodes(nodes);
            if (DataChanged != null) DataChanged(this, new ChangeEventArgs(Change.ChangeAll));
        }

        public void HideDiagramNodes(IEnumerable<NodesRow> nodes)
        {
            ((DiagramNodesList)lists[ListType.DiagramList]).HideNodes(nodes);
            if (DataChanged != null)
                DataChanged(this, new ChangeEventArgs(Change.NodesVisibilityChange));
        }

        #endregion
    }
}
