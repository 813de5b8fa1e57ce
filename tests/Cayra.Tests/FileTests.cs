/*
 * Tests saving and reopening native maps, importing FreeMind and MindManager files, undoing
 * resource changes and pasting copied nodes, all through MapManager. Each test instance makes its
 * own empty temporary folder in the constructor. Dispose asks MapManager to remove its temporary
 * files and then deletes that folder with everything in it. Tests build a map with
 * MapManager.NewMap and make most edits between Begin and Commit. They then reopen, import or
 * paste, and compare names, notes, colours, parameters, resource bytes, icons and bookmarks with
 * what went in. One test pairs each kind of broken file with the exception it must raise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using Welralix.Cayra.Data;
using Welralix.Cayra.Model;
using Welralix.Cayra.Model.Parameters;
using Xunit;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Tests
{
	public class FileTests : IDisposable
	{
		/// <summary>
		/// The GUID, in "N" format without hyphens, gives every test instance a folder of its own,
		/// so files written by one test never meet another's.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "cayra-files-" + Guid.NewGuid().ToString("N"));

		public FileTests()
		{
			Directory.CreateDirectory(folder);
		}

		/// <summary>
		/// Temporary files are cleaned before the folder goes. The save test shows that
		/// CleanUpTempFiles deletes the files that node BodyPath values point to.
		/// </summary>
		public void Dispose()
		{
			MapManager.CleanUpTempFiles();
			Directory.Delete(folder, true);
		}

		private string PathOf(string name)
		{
			return Path.Combine(folder, name);
		}

		/// <summary>
		/// Reads the rest of the stream into memory so resource bytes can be compared as arrays
		/// with Assert.Equal. This method does not dispose the stream.
		/// </summary>
		private static byte[] Bytes(Stream stream)
		{
			MemoryStream memory = new MemoryStream();
			PackageUtils.CopyStream(stream, memory);
			return memory.ToArray();
		}

		/// <summary>
		/// Returns the first child with that exact name, or null when there is none. A missing
		/// child therefore fails the calling test with a NullReferenceException on its next use,
		/// not with an assertion message.
		/// </summary>
		private static NodesRow Child(NodesRow node, string name)
		{
			foreach (NodesRow child in node.Children())
				if (child.Name == name)
					return child;
			return null;
		}

		[Fact]
		public void SavedMapOpensAgainWithAllItHolds()
		{
			// One child of $MAIN gets every kind of data a saved file must keep: name, note, text
			// colour, space, a Double parameter, an image resource, an icon and a bookmark.
			Map map = MapManager.NewMap();
			NodesRow node = MapUtils.AddNode("$MAIN", MapUtils.EmptyPoint);
			map.Begin(Change.NodeEdit);
			map.ChangeNodeName("$MAIN", "Trip");
			map.ChangeNodeName(node.Id, "Tickets");
			map.ChangeNodeNote(node.Id, "buy early");
			map.ChangeNodeTextColor(node.Id, "#FF102030");
			map.ChangeNodeSpace(node.Id, "Plans");
			// The value goes in as the text "12" and comes back after reopening as the double
			// 12.0, so the parameter's type decides how it is read.
			node.NodeParamList.AddParameter("Price", ParamType.Double).ChangeValue("12");
			map.ChangeNodeParameters(node.Id);
			map.SetNodeResource(node.Id, new MemoryStream(new byte[] { 9, 8, 7 }), ".png");
			// The icon is an ordinary node in a space named "Icons". Icon's constructor reads the
			// image from the node's BodyPath, so the resource must be set before the Icon is built
			// on the next lines.
			NodesRow icon = map.AddNode();
			map.ChangeNodeSpace(icon.Id, "Icons");
			map.SetNodeResource(icon.Id, new MemoryStream(new byte[] { 5 }), ".png");
			map.AddNodeIcon(node.Id, new Model.Styles.Icon(icon));
			map.AddBookmark(new Selection(new[] { node.Id }));
			map.Commit();
			// A committed step marks the map as changed. Saving clears that flag and sets Url to
			// the saved path.
			Assert.True(map.IsChanged);

			MapManager.SaveMap(map, PathOf("trip.cayra"));
			Assert.False(map.IsChanged);
			Assert.Equal(PathOf("trip.cayra"), map.Url);
			// Clearing the temporary files before opening means the reopened map must get its
			// resources from the saved file, not from files the first map left behind.
			MapManager.CleanUpTempFiles();

			Map opened = MapManager.OpenMap(PathOf("trip.cayra"));
			// OpenMap also makes the opened map MapManager's current map.
			Assert.Same(opened, MapManager.CurrentMap);
			Assert.Equal("Trip", opened.GetName());
			// The node is found by name, but its id must equal the original id, so saving and
			// opening keep node ids.
			NodesRow tickets = Child(opened.GetNodeById("$MAIN"), "Tickets");
			Assert.Equal(node.Id, tickets.Id);
			Assert.Equal("buy early", tickets.Note);
			Assert.Equal("#FF102030", tickets.NodeStyle.TextColor);
			Assert.Equal("Plans", tickets.SpaceName);
			Assert.Equal(12.0, tickets.NodeParamList.GetParamByName("Price").Value);
			Assert.Equal(new byte[] { 9, 8, 7 }, Bytes(opened.GetNodeResourceStream(tickets.Id)));
			Assert.Equal(new byte[] { 5 }, tickets.Icons[0].Image);
			BookmarksList bookmarks = new BookmarksList(opened);
			bookmarks.Refresh();
			// The bookmark's stored selection still names the node's original id.
			Assert.Equal(tickets.Id, opened.GetBookmarkSelection(bookmarks.Items[0].Id)[0]);
			Assert.False(opened.IsChanged);

			// The row indexer gives the BodyPath column, which points to a temporary file made
			// when the map was opened. The last asserts show that CleanUpTempFiles deletes that
			// file.
			string image = (string) tickets["BodyPath"];
			Assert.True(File.Exists(image));
			MapManager.CleanUpTempFiles();
			Assert.False(File.Exists(image));
		}

		[Fact]
		public void UndoOfAnImageChangeBringsTheOldImageBack()
		{
			// Three steps: set a .png resource, replace it with a .jpg, then remove it. Each Undo
			// goes back one step. The first brings back the bytes {2, 2}, and the second brings
			// back {1} together with the ".png" body type.
			Map map = MapManager.NewMap();
			map.Begin(Change.NodeEdit);
			map.SetNodeResource("$MAIN", new MemoryStream(new byte[] { 1 }), ".png");
			map.Commit();
			map.Begin(Change.NodeEdit);
			map.SetNodeResource("$MAIN", new MemoryStream(new byte[] { 2, 2 }), ".jpg");
			map.Commit();
			map.Begin(Change.NodeEdit);
			map.RemoveNodeResource("$MAIN");
			map.Commit();
			Assert.False(map.GetNodeById("$MAIN").HasImage);
			Assert.Null(map.GetNodeResourceStream("$MAIN"));

			map.Undo();
			Assert.Equal(new byte[] { 2, 2 }, Bytes(map.GetNodeResourceStream("$MAIN")));
			map.Undo();
			Assert.Equal(new byte[] { 1 }, Bytes(map.GetNodeResourceStream("$MAIN")));
			Assert.Equal(".png", map.GetNodeById("$MAIN").BodyType);
		}

		[Fact]
		public void FreemindMapIsImported()
		{
			// A root "Plan" has two children. "Design" has a link, colours, an HTML note, two
			// icons and an arrowlink to ID_3. ID_3 has no TEXT; its name "Build" comes from
			// richcontent of TYPE NODE. Both children use the icon "idea".
			File.WriteAllText(PathOf("plan.mm"),
				"<map version=\"1.0.1\"><node TEXT=\"Plan\" ID=\"ID_1\">" +
				"<node TEXT=\"Design\" ID=\"ID_2\" LINK=\"http://example.org/\" COLOR=\"#112233\" BACKGROUND_COLOR=\"#ffeedd\">" +
				"<richcontent TYPE=\"NOTE\"><html><body><p>Draft <b>first</b></p></body></html></richcontent>" +
				"<icon BUILTIN=\"idea\"/><icon BUILTIN=\"button_ok\"/>" +
				"<arrowlink DESTINATION=\"ID_3\"/></node>" +
				"<node ID=\"ID_3\"><richcontent TYPE=\"NODE\"><html><body>Build</body></html></richcontent><icon BUILTIN=\"idea\"/></node>" +
				"</node></map>");

			Map map = MapManager.OpenMap(PathOf("plan.mm"));
			// An imported map gets no Url; the save test shows that saving is what sets one.
			Assert.Null(map.Url);
			Assert.Equal("Plan", map.GetName());
			NodesRow design = Child(map.GetNodeById("$MAIN"), "Design");
			NodesRow build = Child(map.GetNodeById("$MAIN"), "Build");
			// The FreeMind note keeps its HTML markup, starting at <html>.
			Assert.StartsWith("<html>", design.Note);
			Assert.Contains("<b>first</b>", design.Note);
			Assert.Equal("http://example.org/", design.NodeParamList.GetParamByName("HLink").Value);
			// Six-digit FreeMind colours gain an opaque alpha and become upper case: "#112233"
			// becomes "#FF112233" and "#ffeedd" becomes "#FFFFEEDD".
			Assert.Equal("#FF112233", design.NodeStyle.TextColor);
			Assert.Equal("#FFFFEEDD", design.NodeStyle.FillColor);
			// The arrowlink becomes a link from Design to Build, so Build is both a child of the
			// root and Design's only child.
			Assert.Equal(new[] { build }, design.Children());
			Assert.Equal("idea", design.Icons[0].Name);
			Assert.Equal("button_ok", design.Icons[1].Name);
			// The same built-in icon name on two nodes gives equal Icons (Icon equality is by node
			// id). The single "Freemind" group holds one icon per distinct name, here 2, and each
			// has image bytes.
			Assert.Equal(design.Icons[0], build.Icons[0]);
			Assert.Equal("Freemind", map.IconSet.Groups[0].Name);
			Assert.Equal(2, map.IconSet.Groups[0].Icons.Count);
			Assert.NotEmpty(design.Icons[0].Image);
		}

		[Fact]
		public void MindManagerMapIsImported()
		{
			// A .mmap file is a zip archive holding Document.xml. Topic t1 is the root "Plan" with
			// sub-topics t2 "Design" and t3 "Build". The relationship's ConnectionGroup Index 0
			// refers to t3 and Index 1 to t2.
			using (ZipArchive zip = ZipFile.Open(PathOf("plan.mmap"), ZipArchiveMode.Create))
			using (StreamWriter writer = new StreamWriter(zip.CreateEntry("Document.xml").Open()))
				writer.Write(
					"<ap:Map xmlns:ap=\"http://schemas.mindjet.com/MindManager/Application/2003\"><ap:OneTopic>" +
					"<ap:Topic OId=\"t1\"><ap:SubTopics>" +
					"<ap:Topic OId=\"t2\"><ap:Text PlainText=\"Design\"><ap:Font Color=\"ff112233\"/></ap:Text>" +
					"<ap:NotesGroup><ap:NotesXhtmlData PreviewPlainText=\"Draft\"/></ap:NotesGroup>" +
					"<ap:Hyperlink Url=\"http://example.org/\"/><ap:Color FillColor=\"ffffeedd\"/>" +
					"<ap:IconsGroup><ap:Icons><ap:Icon IconType=\"urn:mindjet:SmileyHappy\"/></ap:Icons></ap:IconsGroup></ap:Topic>" +
					"<ap:Topic OId=\"t3\"><ap:Text PlainText=\"Build\"/></ap:Topic>" +
					"</ap:SubTopics><ap:Text PlainText=\"Plan\"/></ap:Topic></ap:OneTopic>" +
					"<ap:Relationships><ap:Relationship>" +
					"<ap:ConnectionGroup Index=\"0\"><ap:Connection><ap:ObjectReference OIdRef=\"t3\"/></ap:Connection></ap:ConnectionGroup>" +
					"<ap:ConnectionGroup Index=\"1\"><ap:Connection><ap:ObjectReference OIdRef=\"t2\"/></ap:Connection></ap:ConnectionGroup>" +
					"</ap:Relationship></ap:Relationships></ap:Map>");

			Map map = MapManager.OpenMap(PathOf("plan.mmap"));
			Assert.Null(map.Url);
			Assert.Equal("Plan", map.GetName());
			NodesRow design = Child(map.GetNodeById("$MAIN"), "Design");
			NodesRow build = Child(map.GetNodeById("$MAIN"), "Build");
			// The note comes from PreviewPlainText, so it is plain "Draft", unlike the HTML kept
			// from FreeMind.
			Assert.Equal("Draft", design.Note);
			Assert.Equal("http://example.org/", design.NodeParamList.GetParamByName("HLink").StringValue);
			// MindManager colours are eight hex digits with alpha first: "ff112233" becomes
			// "#FF112233".
			Assert.Equal("#FF112233", design.NodeStyle.TextColor);
			Assert.Equal("#FFFFEEDD", design.NodeStyle.FillColor);
			// Only the last part of the IconType "urn:mindjet:SmileyHappy" is kept as the name.
			Assert.Equal("SmileyHappy", design.Icons[0].Name);
			Assert.Equal("MindManager", map.IconSet.Groups[0].Name);
			// The relationship runs from group Index 0 to Index 1, so Build (t3) becomes the
			// parent of Design (t2).
			Assert.Equal(new[] { design }, build.Children());
		}

		[Fact]
		public void FilesOfTheWrongKindGiveTheErrorsTheWindowShows()
		{
			// An unknown extension raises NotSupportedException. A .mm file raises XmlException
			// when it is not well-formed XML, and ApplicationException when its root is not a map.
			// A .cayra file that is not a package, or a package without the expected part, raises
			// ApplicationException. So does a .mmap file that is not a zip, or a zip without
			// Document.xml.
			File.WriteAllText(PathOf("notes.txt"), "text");
			Assert.Throws<NotSupportedException>(() => MapManager.OpenMap(PathOf("notes.txt")));

			File.WriteAllText(PathOf("broken.mm"), "<map><node TEXT=\"x\">");
			Assert.Throws<XmlException>(() => MapManager.OpenMap(PathOf("broken.mm")));
			File.WriteAllText(PathOf("other.mm"), "<html><node TEXT=\"x\"/></html>");
			Assert.Throws<ApplicationException>(() => MapManager.OpenMap(PathOf("other.mm")));

			File.WriteAllText(PathOf("text.cayra"), "not a package");
			Assert.Throws<ApplicationException>(() => MapManager.OpenMap(PathOf("text.cayra")));
			using (Package package = Package.Open(PathOf("empty.cayra"), FileMode.Create))
				package.CreatePart(new Uri("/other.xml", UriKind.Relative), "text/xml");
			Assert.Throws<ApplicationException>(() => MapManager.OpenMap(PathOf("empty.cayra")));

			File.WriteAllText(PathOf("text.mmap"), "not a zip");
			Assert.Throws<ApplicationException>(() => MapManager.OpenMap(PathOf("text.mmap")));
			using (ZipArchive zip = ZipFile.Open(PathOf("empty.mmap"), ZipArchiveMode.Create))
				zip.CreateEntry("Other.xml");
			Assert.Throws<ApplicationException>(() => MapManager.OpenMap(PathOf("empty.mmap")));
		}

		[Fact]
		public void CopiedNodesPasteWithNewIdsIntoTheSameAndAnotherMap()
		{
			// A links to B. B gets the node type "Task" and a .gif resource, and the A-to-B link
			// gets the type "has". Then both nodes are copied.
			Map map = MapManager.NewMap();
			NodesRow a = MapUtils.AddNode("$MAIN", MapUtils.EmptyPoint);
			NodesRow b = MapUtils.AddNode(a.Id, MapUtils.EmptyPoint);
			map.Begin(Change.NodeEdit);
			map.ChangeNodeName(a.Id, "A");
			map.ChangeNodeName(b.Id, "B");
			map.ChangeNodeType(b.Id, "Task");
			map.ChangeLinkType(a.GetLinksRowsByFromLinks()[0].Id, "has");
			map.SetNodeResource(b.Id, new MemoryStream(new byte[] { 4, 4 }), ".gif");
			map.Commit();
			Selection selection = new Selection(new[] { a.Id, b.Id });

			MemoryStream clipboard = new MemoryStream();
			// The copied MapData goes through BinaryFormatter and back, as it would through the
			// clipboard, so it must survive serialization with its resources.
			new BinaryFormatter().Serialize(clipboard, map.GetDataSetBySelection(selection, true));
			clipboard.Position = 0;
			MapData data = (MapData) new BinaryFormatter().Deserialize(clipboard);
			// The selection also travels as text, ids joined by ';', and is read back with
			// FromString.
			Selection fromText = Selection.FromString(selection.ToString());

			// The same data is pasted into its own map and into a new map, and each paste must get
			// new ids.
			foreach (Map target in new[] { map, MapManager.NewMap() })
			{
				target.Begin(Change.None);
				// AddDataSet returns the pasted ids in the order of the copied selection, so
				// pasted[0] is A's copy. Commit takes them, and CanUndo then shows the paste is an
				// undo step.
				Selection pasted = target.AddDataSet(data, fromText);
				target.Commit(pasted);

				Assert.Equal(2, pasted.Count);
				NodesRow copyA = target.GetNodeById(pasted[0]);
				NodesRow copyB = target.GetNodeById(pasted[1]);
				Assert.NotEqual(a.Id, copyA.Id);
				Assert.Equal("A", copyA.Name);
				Assert.Equal(new[] { copyB }, copyA.Children());
				Assert.Equal("has", copyA.GetLinksRowsByFromLinks()[0].TypeName);
				Assert.Equal("Task", copyB.TypeName);
				Assert.Equal(new byte[] { 4, 4 }, Bytes(copyB.Resource));
				Assert.True(target.CanUndo());
			}
			// After the paste into the original map there is still only one "Task" node in
			// $NODE_TYPE, so pasting reuses a type that has the same name.
			Assert.Single(map.GetResultSetByFilter(Filter.GetSpaceFilter(new FilterItem("$NODE_TYPE")))
				.Nodes.FindAll(type => type.Name == "Task"));
		}
	}
}
