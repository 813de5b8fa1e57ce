/*
 * Checks the node lists (plain nodes, spaces, node types, link types, bookmarks) and the filters
 * made by Filter's factory methods, on a small map that xUnit builds afresh for every test. Each
 * test refreshes a list, or runs map.GetResultSetByFilter, and compares node names in order. $MAIN
 * is named "New map" and appears in results beside the user nodes, while nodes of the system
 * spaces are left out of searches and lists.
 */
using System.Collections.Generic;
using Welralix.Cayra.Data;
using Welralix.Cayra.Model;
using Xunit;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Tests
{
	public class FilterTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test starts from a new map.
		/// </summary>
		private readonly Map map = MapManager.NewMap();
		private readonly NodesRow idea;
		private readonly NodesRow task;
		private readonly NodesRow note;

		/// <summary>
		/// $MAIN -> "Big Idea" (space Work, type Topic) -depends-> "Task list" (space Work);
		/// "Loose note" stands alone.
		/// </summary>
		public FilterTests()
		{
			idea = Node("Big Idea", "Work", "Topic");
			task = Node("Task list", "Work", null);
			note = Node("Loose note", null, null);
			MapUtils.AddLink("$MAIN", idea.Id, null);
			MapUtils.AddLink(idea.Id, task.Id, "depends");
		}

		/// <summary>
		/// A null space or type leaves the node with none. "Loose note" therefore counts under
		/// $NO_SPACE and $EMPTY_NODE_TYPE in the tests below.
		/// </summary>
		private NodesRow Node(string name, string space, string type)
		{
			NodesRow node = map.AddNode();
			map.ChangeNodeName(node.Id, name);
			map.ChangeNodeSpace(node.Id, space);
			map.ChangeNodeType(node.Id, type);
			return node;
		}

		private static List<string> Names(IEnumerable<NodesRow> nodes)
		{
			List<string> names = new List<string>();
			foreach (NodesRow node in nodes)
				names.Add(node.Name);
			return names;
		}

		[Fact]
		public void NodeListHoldsEveryUserNode()
		{
			PlainNodesList list = new PlainNodesList(map);
			list.Refresh();
			// The list starts with $MAIN ("New map"), then gives the user nodes in the order they
			// were added. Space, type and other system nodes are not in it.
			Assert.Equal(new[] { "New map", "Big Idea", "Task list", "Loose note" }, Names(list.Items));
		}

		[Fact]
		public void SpaceTypeAndLinkTypeListsNameTheirNodes()
		{
			SpacesList spaces = new SpacesList(map);
			spaces.Refresh();
			// System spaces come first and the user space "Work" last. Among types, "Bookmark"
			// sits beside the user type "Topic". An untyped link is listed as "(empty)". Names and
			// Items have the same length.
			Assert.Equal(new[] { "Spaces", "No space", "Node types", "Link types", "System", "Icons", "Work" }, spaces.Names);
			TypesList types = new TypesList(map);
			types.Refresh();
			Assert.Equal(new[] { "No type", "Bookmark", "Topic" }, types.Names);
			LinkTypesList linkTypes = new LinkTypesList(map);
			linkTypes.Refresh();
			Assert.Equal(new[] { "(empty)", "depends" }, linkTypes.Names);
			Assert.Equal(linkTypes.Names.Count, linkTypes.Items.Count);
		}

		[Fact]
		public void SpaceTypeAndLinkTypeFiltersPickTheirNodes()
		{
			// Filters take the space node's id, read from the node's Space, not the name "Work".
			string work = map.GetNodeById(idea.Id).Space;
			Assert.Equal(new[] { "Big Idea", "Task list" }, Names(map.GetResultSetByFilter(Filter.GetSpaceFilter(new FilterItem(work))).Nodes));
			Assert.Equal(new[] { "Big Idea" }, Names(map.GetResultSetByFilter(Filter.GetTypeFilter(new FilterItem(new List<string> { idea.Type }))).Nodes));
			string depends = idea.GetLinksRowsByFromLinks()[0].Type;
			// A link-type filter gives both ends of each link of that type.
			Assert.Equal(new[] { "Big Idea", "Task list" }, Names(map.GetResultSetByFilter(Filter.GetLinkTypeFilter(new FilterItem(depends))).Nodes));
			// System nodes have no type, and an imported map links its icon nodes with no type.
			Assert.Equal(new[] { "New map", "Task list", "Loose note" }, Names(map.GetResultSetByFilter(Filter.GetTypeFilter(new FilterItem("$EMPTY_NODE_TYPE"))).Nodes));
			map.AddLink("$ICON", "$BOOKMARK");
			// The new untyped link joins two system nodes, and neither shows up. The result stays
			// at the ends of the untyped $MAIN to Big Idea link.
			Assert.Equal(new[] { "New map", "Big Idea" }, Names(map.GetResultSetByFilter(Filter.GetLinkTypeFilter(new FilterItem("$EMPTY_LINK_TYPE"))).Nodes));
		}

		[Fact]
		public void ItemsCombineAndExcludeAndANullFilterPassesAll()
		{
			// Items combine so that a node must meet all of them. "e" and $NO_SPACE together pass
			// "New map" and "Loose note". "Big Idea" has an e but is in Work, and "Task list" has
			// no e.
			Filter filter = new Filter(null, new FilterItem("e"), null, new FilterItem("$NO_SPACE"), null);
			Assert.Equal(new[] { "New map", "Loose note" }, Names(map.GetResultSetByFilter(filter).Nodes));
			// The false flag turns the item into an exclusion, so every node whose type is empty
			// is dropped, which leaves "Big Idea".
			filter = new Filter(null, null, new FilterItem(new[] { "$EMPTY_NODE_TYPE" }, false), null, null);
			Assert.Equal(new[] { "Big Idea" }, Names(map.GetResultSetByFilter(filter).Nodes));
			// A null filter passes every row of the Nodes table, system nodes included.
			Assert.Equal(map.Data.Nodes.Rows.Count, map.GetResultSetByFilter(null).Nodes.Count);
		}

		[Fact]
		public void SearchIgnoresCaseAndLeavesOutSystemNodes()
		{
			Assert.Equal(new[] { "Task list" }, Names(map.GetResultSetByFilter(Filter.GetSearchFilter("TASK")).Nodes));
			// "Spaces", "No space" and the space "Work" match too, but live in the system spaces.
			Assert.Empty(map.GetResultSetByFilter(Filter.GetSearchFilter("space")).Nodes);
			// An empty search text matches every user node.
			Assert.Equal(new[] { "New map", "Big Idea", "Task list", "Loose note" }, Names(map.GetResultSetByFilter(Filter.GetSearchFilter("")).Nodes));
		}

		[Fact]
		public void SelectionFilterGivesTheSelectedNodesAndKeepsTheSelection()
		{
			Selection selection = new Selection(new[] { note.Id, task.Id });
			Filter filter = Filter.GetSelectionFilter(selection);
			// The selection filter keeps the very Selection object it was given, while a search
			// filter has none.
			Assert.Same(selection, filter.Selection);
			Assert.Null(Filter.GetSearchFilter("x").Selection);
			// Results follow the map's node order, not the selection's: the note was selected
			// first but comes last.
			Assert.Equal(new[] { "Task list", "Loose note" }, Names(map.GetResultSetByFilter(filter).Nodes));
		}

		[Fact]
		public void BookmarkKeepsItsSelectionAfterTheNodesChange()
		{
			BookmarksList bookmarks = new BookmarksList(map);
			// The bookmark is made from the navigation history's current selection. Its name joins
			// the node names with ", ".
			map.NavigationHistory.AddJump(new Selection(new[] { idea.Id, task.Id }));
			map.Begin(Change.Bookmarks);
			map.AddBookmark(map.NavigationHistory.GetCurrent());
			map.Commit();
			bookmarks.Refresh();

			Assert.Equal(new[] { "Big Idea, Task list" }, Names(bookmarks.Items));
			map.ChangeNodeName(idea.Id, "Renamed");
			MapUtils.DeleteNode(task.Id);
			map.NavigationHistory.AddJump(new Selection());

			// The bookmark keeps the ids it was made with, even after one node is renamed and the
			// other deleted.
			Assert.Equal(new[] { idea.Id, task.Id }, new List<string>(map.GetBookmarkSelection(bookmarks.Items[0].Id)));
			PlainNodesList list = new PlainNodesList(map);
			list.Refresh();
			// The bookmark is a node, but the plain node list does not show it.
			Assert.DoesNotContain(bookmarks.Items[0], list.Items);
		}
	}
}
