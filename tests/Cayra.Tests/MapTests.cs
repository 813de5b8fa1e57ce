/*
 * Tests Map's node and link editing, its change events, undo and redo, and NavigationHistory. The
 * assembly attribute makes xUnit run tests one at a time. Every class here creates its map through
 * the static MapManager, and MapUtils calls take no map at all. Each test records the events of a
 * fresh map, then checks rows, styles, spaces, types and the Change and NodeIds of the last event.
 */
using System.Collections.Generic;
using Welralix.Cayra.Model;
using Welralix.Cayra.Model.Parameters;
using Xunit;
using static Welralix.Cayra.Model.MapData;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welralix.Cayra.Tests
{
	public class MapTests
	{
		private readonly Map map = MapManager.NewMap();
		private readonly List<ChangeEventArgs> events = new List<ChangeEventArgs>();

		public MapTests()
		{
			// Every DataChanged event is recorded, so tests can check the kind and node ids of the
			// latest one.
			map.DataChanged += (sender, e) => events.Add(e);
		}

		/// <summary>
		/// MapUtils.AddNode is given no map. The asserts on map show it acts on the map that NewMap
		/// just made. EmptyPoint is passed as the position.
		/// </summary>
		private NodesRow Add(string parentId)
		{
			return MapUtils.AddNode(parentId, MapUtils.EmptyPoint);
		}

		[Fact]
		public void AddNodeLinksItFromTheParentWithTheParentsSpaceAndColourAndSelectsIt()
		{
			NodesRow parent = Add("$MAIN");
			map.Begin(Change.NodeEdit);
			map.ChangeNodeSpace(parent.Id, "Work");
			map.Commit();

			// The child takes the parent's space and fill colour and becomes the last id of the
			// current navigation selection. The MapData event names both parent and child.
			NodesRow child = Add(parent.Id);

			Assert.Equal(new[] { child }, parent.Children());
			Assert.Equal("Work", child.SpaceName);
			Assert.Equal(parent.NodeStyle.FillColor, child.NodeStyle.FillColor);
			Assert.Equal(child.Id, map.NavigationHistory.GetCurrent().Last);
			Assert.Equal(Change.MapData, events[events.Count - 1].Change);
			Assert.Contains(child.Id, events[events.Count - 1].NodeIds);
			Assert.Contains(parent.Id, events[events.Count - 1].NodeIds);
		}

		[Fact]
		public void AddNodeWithoutParentOrUnderMainGetsAColourOfItsOwn()
		{
			// With no parent, or with $MAIN as parent, the node gets $NO_SPACE and a random opaque
			// fill in GetRandomColor's "#FFRRGGBB" form.
			NodesRow orphan = Add(null);
			Assert.Empty(orphan.Parents());
			Assert.Equal("$NO_SPACE", orphan.Space);
			Assert.Matches("^#FF[0-9A-F]{6}$", orphan.NodeStyle.FillColor);
			Assert.Matches("^#FF[0-9A-F]{6}$", Add("$MAIN").NodeStyle.FillColor);
		}

		[Fact]
		public void DeleteNodeRemovesItsLinksAndLeavesMandatoryNodes()
		{
			NodesRow node = Add("$MAIN");
			// The self-link is removed with the node, and so is the link from $MAIN. The current
			// navigation selection is emptied too. Deleting $MAIN does nothing and raises no
			// event.
			MapUtils.AddLink(node.Id, node.Id, null);
			MapUtils.DeleteNode(node.Id);
			Assert.Null(map.GetNodeById(node.Id));
			Assert.False(node.IsInTable);
			Assert.Equal(0, map.GetNodeById("$MAIN").LinksNumber);
			Assert.Equal(0, map.NavigationHistory.GetCurrent().Count);

			int steps = events.Count;
			MapUtils.DeleteNode("$MAIN");
			Assert.NotNull(map.GetNodeById("$MAIN"));
			Assert.Equal(steps, events.Count);
		}

		[Fact]
		public void DeleteSelectionSkipsMandatoryNodes()
		{
			NodesRow a = Add("$MAIN");
			NodesRow b = Add(a.Id);
			MapUtils.DeleteSelection(new Selection(new[] { "$MAIN", a.Id, b.Id }));
			Assert.NotNull(map.GetNodeById("$MAIN"));
			Assert.Null(map.GetNodeById(a.Id));
			Assert.Null(map.GetNodeById(b.Id));
		}

		[Fact]
		public void DeleteBranchRemovesOnlyNodesThatHangFromItAlone()
		{
			// The links are top to own, own to shared and own to grandChild, plus other to shared.
			// DeleteBranch removes top, own and grandChild. Shared stays because other still links
			// to it, and only its link from own goes.
			NodesRow top = Add(null);
			NodesRow own = Add(top.Id);
			NodesRow shared = Add(own.Id);
			NodesRow other = Add(null);
			MapUtils.AddLink(other.Id, shared.Id, null);
			NodesRow grandChild = Add(own.Id);

			MapUtils.DeleteBranch(top);

			Assert.Null(map.GetNodeById(top.Id));
			Assert.Null(map.GetNodeById(own.Id));
			Assert.Null(map.GetNodeById(grandChild.Id));
			Assert.NotNull(map.GetNodeById(shared.Id));
			Assert.Equal(new[] { other }, shared.Parents());
		}

		[Fact]
		public void DescendantsStopAtCyclesAndDirectOnesLeaveSharedChildren()
		{
			// The links are a to b, b to c and c to a, which makes a cycle, plus b to shared and
			// outside to shared.
			NodesRow a = Add(null);
			NodesRow b = Add(a.Id);
			NodesRow c = Add(b.Id);
			MapUtils.AddLink(c.Id, a.Id, null);
			NodesRow outside = Add(null);
			NodesRow shared = Add(b.Id);
			MapUtils.AddLink(outside.Id, shared.Id, null);

			IList<NodesRow> all = new List<NodesRow>();
			a.AllDescendants(ref all);
			// AllDescendants goes depth first and lists each node once: b, then c, then a again
			// through the cycle, then shared. It stops there because a's child b is already
			// listed.
			Assert.Equal(new[] { b, c, a, shared }, all);

			IList<NodesRow> direct = new List<NodesRow>();
			a.DirectDescendants(ref direct);
			// DirectDescendants starts with a itself and leaves out shared, which also hangs from
			// outside.
			Assert.Equal(new[] { a, b, c }, direct);
		}

		[Fact]
		public void AddLinkWithATypeNameMakesTheTypeOnceAndRemoveLinkDeletesIt()
		{
			NodesRow a = Add(null);
			NodesRow b = Add(null);
			NodesRow c = Add(null);
			// Two links with the same type name share one type node, which lives in $LINK_TYPE. An
			// empty name gives $EMPTY_LINK_TYPE, whose TypeName is the empty string.
			MapUtils.AddLink(a.Id, b.Id, "depends on");
			MapUtils.AddLink(a.Id, c.Id, "depends on");

			LinksRow[] links = a.GetLinksRowsByFromLinks();
			Assert.Equal("depends on", links[0].TypeName);
			Assert.Equal(links[0].Type, links[1].Type);
			Assert.Equal("$LINK_TYPE", map.GetNodeById(links[0].Type).Space);

			MapUtils.AddLink(b.Id, c.Id, "");
			Assert.Equal("$EMPTY_LINK_TYPE", b.GetLinksRowsByFromLinks()[0].Type);
			Assert.Equal(string.Empty, b.GetLinksRowsByFromLinks()[0].TypeName);

			map.Begin(Change.Links);
			map.RemoveLink(links[0].Id);
			map.Commit();
			Assert.Equal(new[] { c }, a.Children());
			Assert.Equal(Change.MapData, events[events.Count - 1].Change);
		}

		[Fact]
		public void NodeEditsChangeTheNodeAndRaiseOneStyleChangeWithItsId()
		{
			NodesRow node = Add("$MAIN");
			map.Begin(Change.NodeEdit);
			map.ChangeNodeName(node.Id, "Plan");
			map.ChangeNodeNote(node.Id, "first note");
			map.ChangeNodeTextColor(node.Id, "#FF112233");
			map.ChangeNodeFillColor(node.Id, "#FF445566");
			int before = events.Count;
			// Four edits in one step raise a single StylesChange event that holds only the node's
			// id.
			map.Commit();

			Assert.Equal(before + 1, events.Count);
			Assert.Equal(Change.StylesChange, events[before].Change);
			Assert.Equal(new[] { node.Id }, events[before].NodeIds);
			Assert.Equal("Plan", node.ToString());
			Assert.Equal("first note", node.Note);
			Assert.Equal("#FF112233", node.NodeStyle.TextColor);
			Assert.Equal("#FF445566", node.NodeStyle.FillColor);
			Assert.True(map.IsChanged);

			// A new space or type is a new node, so the lists are rebuilt.
			map.Begin(Change.NodeEdit);
			map.ChangeNodeSpace(node.Id, "Home");
			map.ChangeNodeType(node.Id, "Task");
			map.Commit();
			// A new space or a new type is a node, so this step raises MapData instead of
			// StylesChange.
			Assert.Equal(Change.MapData, events[before + 1].Change);
			Assert.Equal("Home", node.SpaceName);
			Assert.Equal("Task", node.TypeName);
			Assert.False(node.IsTypeEmpty);
			Assert.Equal("$NODE_TYPE", node.TypeNode.Space);

			map.Begin(Change.NodeEdit);
			// Setting the type name "No type", the name the types list gives to having no type,
			// leaves the node with an empty type.
			map.ChangeNodeType(node.Id, "No type");
			map.Commit();
			Assert.True(node.IsTypeEmpty);
		}

		[Fact]
		public void UndoAndRedoRestoreRowsInPlaceAndReturnTheSelections()
		{
			// The rename is one step, with the selection given to Begin, and adding the child is a
			// second step.
			NodesRow node = Add("$MAIN");
			Selection selected = new Selection(new[] { node.Id });
			map.Begin(selected, Change.NodeEdit);
			map.ChangeNodeName(node.Id, "Renamed");
			map.Commit();
			NodesRow child = Add(node.Id);

			// Both Undo calls return a selection equal to selected. The second brings back the
			// same row object with its old name "New node", not a copy.
			Assert.Equal(selected, map.Undo());
			Assert.Null(map.GetNodeById(child.Id));
			Assert.Equal(Change.MapData, events[events.Count - 1].Change);
			Assert.Equal(selected, map.Undo());
			Assert.Same(node, map.GetNodeById(node.Id));
			Assert.Equal("New node", node.Name);
			Assert.True(map.CanRedo());

			Assert.Equal(selected, map.Redo());
			Assert.Equal("Renamed", node.Name);
			// The second Redo returns the selection holding the re-added child's id.
			Assert.Equal(new[] { child.Id }, Ids(map.Redo()));
			Assert.Equal("Renamed", map.GetNodeById(child.Id).Parents()[0].Name);
			Assert.False(map.CanRedo());

			// Committing a new step after an Undo drops the redo history.
			map.Undo();
			map.Begin(Change.NodeEdit);
			map.ChangeNodeNote(node.Id, "new branch");
			map.Commit();
			Assert.False(map.CanRedo());
		}

		[Fact]
		public void UndoAndRedoKeepParametersWrittenOutsideSteps()
		{
			NodesRow other = Add("$MAIN");
			NodesRow child = Add("$MAIN");
			ParametersList list = other.NodeParamList;
			// The parameter is written outside any Begin and Commit. Undoing and redoing the
			// child's addition must keep its value "12".
			list.AddParameter("PositionX", ParamType.PT_STRING).ChangeValue("12");
			map.ChangeNodeParameters(other.Id, list);

			map.Undo();
			Assert.Null(map.GetNodeById(child.Id));
			Assert.Equal("12", other.NodeParamList.GetParamByName("PositionX").Value);
			map.Redo();
			Assert.NotNull(map.GetNodeById(child.Id));
			Assert.Equal("12", other.NodeParamList.GetParamByName("PositionX").Value);
		}

		[Fact]
		public void AStepThatChangesNothingIsNoUndoStep()
		{
			// Renaming $MAIN to its current name changes nothing, so no undo step is made and
			// IsChanged stays false.
			map.Begin(Change.NodeEdit);
			map.ChangeNodeName("$MAIN", map.GetName());
			map.Commit();
			Assert.False(map.CanUndo());
			Assert.False(map.IsChanged);
		}

		[Fact]
		public void NavigationHistoryJumpsBackAndForthWithinItsBounds()
		{
			NavigationHistory history = new NavigationHistory();
			List<Selection> steps = new List<Selection>();
			history.Navigate += (sender, e) => steps.Add(e.Step);
			Assert.Equal(0, history.GetCurrent().Count);

			// AddJump returns false for a selection equal to the current one. Equality compares
			// the text form, so the second "a" is no new jump.
			Assert.True(history.AddJump(new Selection(new[] { "a" })));
			Assert.False(history.AddJump(new Selection(new[] { "a" })));
			Assert.True(history.AddJump(new Selection(new[] { "a", "b" })));
			Selection current = history.GetCurrent();
			// GetCurrent returns a copy: adding "c" to it leaves the stored selection with 2 ids.
			current.Add("c");
			Assert.Equal(2, history.GetCurrent().Count);

			Assert.False(history.CanMoveForward());
			// Forward at the end and Back at the start change nothing. Only the first Back moves
			// the history, back to "a". Three Navigate events are expected by this point.
			history.Forward();
			history.Back();
			Assert.False(history.CanMoveBack());
			history.Back();
			Assert.Equal(new[] { "a" }, Ids(history.GetCurrent()));
			Assert.Equal(3, steps.Count);

			// A jump made after going back drops the forward entries, so there is nothing to move
			// forward to. Back returns to "a".
			history.AddJump(new Selection(new[] { "d" }));
			Assert.False(history.CanMoveForward());
			history.Back();
			Assert.Equal(new[] { "a" }, Ids(history.GetCurrent()));
		}

		private static string[] Ids(Selection selection)
		{
			return new List<string>(selection).ToArray();
		}
	}
}
