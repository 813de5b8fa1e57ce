/*
 * Tests for map parameters and icons, each run against a fresh map, because xUnit builds a new
 * test-class instance for every test. The tests cover node parameter lists, icon groups, and how
 * edits are grouped into undo steps. Most tests change nodes through Begin, the map's change calls
 * and Commit, then check the node lists directly and step back and forth with Undo and Redo. The
 * parameter-list tests also check value parsing, merging and the round trip through stored text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Welralix.Cayra.Model;
using Welralix.Cayra.Model.Parameters;
using Welralix.Cayra.Model.Styles;
using Xunit;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Tests
{
	public class ParametersTests
	{
		private readonly Map map = MapManager.NewMap();

		/// <summary>
		/// What NodeEdit.NodeParams_Changed does with one edit of the property grid: the edit is
		/// replayed on every selected node inside one step.
		/// </summary>
		private void Edit(IEnumerable<NodesRow> nodes, Action<ParametersList> edit)
		{
			map.Begin(Change.NodeEdit);
			foreach (NodesRow node in nodes)
			{
				edit(node.NodeParamList);
				map.ChangeNodeParameters(node.Id);
			}
			map.Commit();
		}

		[Fact]
		public void GridEditsReachEveryNodeAsOneStepEach()
		{
			NodesRow a = map.AddNode();
			NodesRow b = map.AddNode();
			NodesRow[] both = { a, b };
			// This one instance is added to both lists, yet the assertion further down expects the
			// two nodes to end up with different objects.
			IParam added = new ParametersList().AddParameter("Cost", ParamType.Int);

			Edit(both, list => list.Add(added));
			Edit(both, list => list.GetParamByName("Cost").ChangeValue("42"));
			Edit(both, list => list.ChangeParamName(list.GetParamByName("Cost"), "Price"));
			Edit(both, list => list.GetParamByName("Price").Visible = false);

			foreach (NodesRow node in both)
			{
				IParam price = node.NodeParamList.GetParamByName("Price");
				Assert.Equal(42, price.Value);
				Assert.Equal(ParamType.Int, price.Type);
				Assert.False(price.Visible);
			}
			Assert.NotSame(a.NodeParamList.GetParamByName("Price"), b.NodeParamList.GetParamByName("Price"));

			// The removal is given a newly created parameter, so the test expects removal to match
			// by name and type rather than by reference.
			Edit(both, list => list.Remove(ParametersList.CreateParameter("Price", ParamType.Int)));
			Assert.Equal(0, a.NodeParamList.Count);

			// Five steps were recorded: add, value, rename, hide, remove. This first Undo reverses
			// the removal; the next two reverse the hide and the rename, leaving Cost visible
			// again; Redo then reapplies the rename.
			map.Undo();
			Assert.Equal(42, b.NodeParamList.GetParamByName("Price").Value);
			map.Undo();
			map.Undo();
			Assert.Null(a.NodeParamList.GetParamByName("Price"));
			Assert.True(a.NodeParamList.GetParamByName("Cost").Visible);
			map.Redo();
			Assert.NotNull(a.NodeParamList.GetParamByName("Price"));
		}

		[Fact]
		public void ValuesThatDoNotFitTheTypeChangeNothing()
		{
			ParametersList list = new ParametersList();
			IParam number = list.AddParameter("N", ParamType.Double);
			IParam flag = list.AddParameter("F", ParamType.Bool);
			IParam date = list.AddParameter("D", ParamType.Date);
			IParam text = list.AddParameter("T", ParamType.PT_STRING);
			// Swapping in the current culture's decimal separator lets "2.5" parse whatever
			// culture runs the test.
			number.ChangeValue("2.5".Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
			// A rejected value must leave the previous value in place, so N stays 2.5 and F stays
			// true.
			number.ChangeValue("two");
			flag.ChangeValue("True");
			flag.ChangeValue("maybe");
			DateTime day = new DateTime(2020, 2, 29);
			date.ChangeValue(day.ToString());
			date.ChangeValue("not a date");

			Assert.Equal(2.5, number.Value);
			Assert.Equal(true, flag.Value);
			Assert.Equal(day, date.Value);
			// The test expects PT_STRING to be stored as Text.
			Assert.Equal(ParamType.Text, text.Type);
			// Adding a name that already exists returns null, even with a different type.
			Assert.Null(list.AddParameter("N", ParamType.Text));
			// A name match with a different type (Text instead of Double) is not removed.
			Assert.False(list.RemoveParameter(ParametersList.CreateParameter("N", ParamType.Text)));

			ParametersList stored = ParametersList.Parse(list.ToString());
			Assert.Equal(2.5, stored.GetParamByName("N").Value);
			Assert.Equal(day, stored.GetParamByName("D").Value);
			Assert.IsType<BooleanParam>(stored.GetParamByName("F"));
		}

		[Fact]
		public void MergeKeepsTheParametersEveryNodeHas()
		{
			ParametersList first = new ParametersList();
			first.AddParameter("Shared", ParamType.Text);
			first.AddParameter("OnlyFirst", ParamType.Text);
			first.AddParameter("Kind", ParamType.Int);
			ParametersList second = new ParametersList();
			second.AddParameter("Shared", ParamType.Text);
			second.AddParameter("Kind", ParamType.Text);

			// Merging the clone keeps only Shared, which both lists hold with the same type; Kind
			// is dropped because its types differ (Int and Text). The original keeps all three
			// entries.
			ParametersList merged = first.Clone();
			merged.Merge(second);

			Assert.Equal(1, merged.Count);
			Assert.NotNull(merged.GetParamByName("Shared"));
			Assert.Equal(3, first.Count);
		}

		[Fact]
		public void NodeParamListIsTheSameObjectUntilTheStoredTextChanges()
		{
			NodesRow main = map.GetNodeById("$MAIN");
			IParam layout = main.NodeParamList.AddParameter("LayoutType", ParamType.String);
			Assert.Same(layout, main.NodeParamList.GetParamByName("LayoutType"));
			Assert.False(layout.Visible);
			// Called outside Begin and Commit with unchanged text, the list object is kept and no
			// undo step is expected.
			map.ChangeNodeParameters("$MAIN");
			Assert.Same(layout, main.NodeParamList.GetParamByName("LayoutType"));
			Assert.False(map.CanUndo());
		}

		/// <summary>
		/// Builds an icon as a node in the Icons space with a name, a three-byte PNG resource and a
		/// link from the group node.
		/// </summary>
		private Icon AddIcon(NodesRow group, string name)
		{
			NodesRow icon = map.AddNode();
			map.ChangeNodeName(icon.Id, name);
			map.ChangeNodeSpace(icon.Id, "Icons");
			map.SetNodeResource(icon.Id, new MemoryStream(new byte[] { 1, 2, 3 }), ".png");
			map.AddLink(group.Id, icon.Id);
			return new Icon(icon);
		}

		[Fact]
		public void IconsAreAddedSteppedThroughTheirGroupAndRemoved()
		{
			NodesRow group = map.AddNode();
			map.ChangeNodeName(group.Id, "Flags");
			map.ChangeNodeSpace(group.Id, "Icons");
			Icon red = AddIcon(group, "red");
			Icon green = AddIcon(group, "green");
			NodesRow node = map.AddNode();

			List<IconGroup> groups = map.IconSet.Groups;
			Assert.Equal("Flags", groups[0].Name);
			Assert.Equal(new[] { red, green }, groups[0].Icons);
			Assert.Equal(new byte[] { 1, 2, 3 }, groups[0].Icons[0].Image);

			map.Begin(Change.Icons);
			map.AddNodeIcon(node.Id, red);
			map.AddNodeIcon(node.Id, red);
			map.Commit();
			map.Begin(Change.StylesChange);
			// Changing an icon steps its first occurrence to the next icon in the group: red
			// becomes green, and green wraps round to red.
			map.ChangeNodeIcon(node.Id, red);
			map.Commit();
			Assert.Equal(new[] { green, red }, node.Icons);
			map.ChangeNodeIcon(node.Id, green);
			Assert.Equal(new[] { red, red }, node.Icons);

			// Only one red is removed, while RemoveAllNodeIcons clears the list as a single
			// undoable step.
			map.RemoveNodeIcon(node.Id, red);
			Assert.Equal(new[] { red }, node.Icons);
			map.RemoveAllNodeIcons(node.Id);
			Assert.Empty(node.Icons);
			map.Undo();
			Assert.Equal(new[] { red, red }, node.Icons);

			// Deleting the icon's node removes it both from the node's icons and from its group.
			map.RemoveNode(red.NodeId);
			Assert.Empty(node.Icons);
			Assert.Equal(new[] { green }, map.IconSet.Groups[0].Icons);
		}
	}
}
