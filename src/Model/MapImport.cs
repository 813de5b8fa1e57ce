using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Welralix.Cayra.Model.Parameters;
using Welralix.Cayra.Model.Styles;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Model
{
	/// <summary>
	/// Imports Freemind (.mm) and MindManager (.mmap) files into a new map with no Url: the root
	/// names $MAIN, each child becomes a node linked from its parent, and notes, hyperlinks,
	/// colours, icons and cross links come along. Icons get a blank placeholder image in one group
	/// named after the format, since the formats' own art is not available.
	/// </summary>
	internal class MapImport
	{
		private const string HLink = "HLink";
		/// <summary>
		/// A grey 1x1 PNG.
		/// </summary>
		private static readonly byte[] Placeholder = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGM4AAAAwgDBUl5XUQAAAABJRU5ErkJggg==");

		private readonly Map map = MapManager.CreateMap();
		private readonly string format;
		private NodesRow iconGroup;
		private readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>();
		/// <summary>
		/// The file's ids of the imported topics, with the ids of their nodes.
		/// </summary>
		private readonly Dictionary<string, string> ids = new Dictionary<string, string>();

		private MapImport(string format)
		{
			this.format = format;
		}

		internal static Map ImportFreemind(string url)
		{
			XmlDocument document = new XmlDocument();
			document.Load(url);
			XmlElement root = Child(document.DocumentElement, "node");
			if (document.DocumentElement.Name != "map" || root == null)
				throw new ApplicationException("The file is not a Freemind map");

			MapImport import = new MapImport("Freemind");
			import.AddFreemindNode(root, null);
			foreach (XmlElement arrow in document.GetElementsByTagName("arrowlink"))
				import.AddLink(((XmlElement) arrow.ParentNode).GetAttribute("ID"), arrow.GetAttribute("DESTINATION"));
			return import.map;
		}

		private void AddFreemindNode(XmlElement element, string parentId)
		{
			string text = element.GetAttribute("TEXT");
			string note = null;
			foreach (XmlElement rich in Children(element, "richcontent"))
			{
				if (rich.GetAttribute("TYPE") == "NOTE")
					note = Html(Child(rich, "html"));
				else if (rich.GetAttribute("TYPE") == "NODE" && !element.HasAttribute("TEXT"))
					text = rich.InnerText.Trim();
			}
			string id = AddNode(parentId, element.GetAttribute("ID"), text, note, element.GetAttribute("LINK"),
				Color("FF", element.GetAttribute("BACKGROUND_COLOR").TrimStart('#')), Color("FF", element.GetAttribute("COLOR").TrimStart('#')));
			foreach (XmlElement icon in Children(element, "icon"))
				map.AddNodeIcon(id, GetIcon(icon.GetAttribute("BUILTIN")));
			foreach (XmlElement child in Children(element, "node"))
				AddFreemindNode(child, id);
		}

		internal static Map ImportMindManager(string url)
		{
			XmlDocument document = new XmlDocument();
			try
			{
				using (ZipArchive zip = ZipFile.OpenRead(url))
				{
					ZipArchiveEntry entry = zip.GetEntry("Document.xml");
					if (entry == null)
						throw new ApplicationException("The file holds no MindManager map");
					using (Stream stream = entry.Open())
						document.Load(stream);
				}
			}
			catch (InvalidDataException)
			{
				throw new ApplicationException("The file is not a MindManager map");
			}
			XmlElement root = Child(Child(document.DocumentElement, "OneTopic"), "Topic");
			if (document.DocumentElement.LocalName != "Map" || root == null)
				throw new ApplicationException("The file is not a MindManager map");

			MapImport import = new MapImport("MindManager");
			import.AddTopic(root, null);
			foreach (XmlElement relationship in document.GetElementsByTagName("Relationship", document.DocumentElement.NamespaceURI))
			{
				List<string> ends = new List<string>();
				foreach (XmlElement reference in relationship.GetElementsByTagName("ObjectReference", document.DocumentElement.NamespaceURI))
					ends.Add(reference.GetAttribute("OIdRef"));
				if (ends.Count == 2)
					import.AddLink(ends[0], ends[1]);
			}
			return import.map;
		}

		private void AddTopic(XmlElement topic, string parentId)
		{
			XmlElement text = Child(topic, "Text");
			XmlElement notes = Child(Child(topic, "NotesGroup"), "NotesXhtmlData");
			string note = null;
			if (notes != null)
				note = notes.FirstChild is XmlElement ? Html((XmlElement) notes.FirstChild) : notes.GetAttribute("PreviewPlainText");
			XmlElement link = Child(topic, "Hyperlink");
			XmlElement color = Child(topic, "Color");
			XmlElement font = Child(text, "Font");
			string id = AddNode(parentId, topic.GetAttribute("OId"), text == null ? string.Empty : text.GetAttribute("PlainText"), note,
				link == null ? null : link.GetAttribute("Url"),
				color == null ? null : Color(string.Empty, color.GetAttribute("FillColor")),
				font == null ? null : Color(string.Empty, font.GetAttribute("Color")));
			foreach (XmlElement icon in Children(Child(Child(topic, "IconsGroup"), "Icons"), "Icon"))
				map.AddNodeIcon(id, GetIcon(icon.GetAttribute("IconType").Replace("urn:mindjet:", string.Empty)));
			foreach (XmlElement child in Children(Child(topic, "SubTopics"), "Topic"))
				AddTopic(child, id);
		}

		/// <summary>
		/// The root names $MAIN; any other topic becomes a new node linked from its parent.
		/// </summary>
		private string AddNode(string parentId, string sourceId, string name, string note, string hyperlink, string fillColor, string textColor)
		{
			NodesRow node = parentId == null ? map.GetNodeById(Map.MainId) : map.AddNode();
			if (parentId != null)
				map.AddLink(parentId, node.Id);
			map.ChangeNodeName(node.Id, name);
			if (!string.IsNullOrEmpty(note))
				map.ChangeNodeNote(node.Id, note);
			if (!string.IsNullOrEmpty(fillColor))
				map.ChangeNodeFillColor(node.Id, fillColor);
			if (!string.IsNullOrEmpty(textColor))
				map.ChangeNodeTextColor(node.Id, textColor);
			if (!string.IsNullOrEmpty(hyperlink))
			{
				node.NodeParamList.AddParameter(HLink, ParamType.Text).ChangeValue(hyperlink);
				map.ChangeNodeParameters(node.Id);
			}
			if (!string.IsNullOrEmpty(sourceId))
				ids[sourceId] = node.Id;
			return node.Id;
		}

		private void AddLink(string fromSourceId, string toSourceId)
		{
			if (ids.ContainsKey(fromSourceId) && ids.ContainsKey(toSourceId))
				map.AddLink(ids[fromSourceId], ids[toSourceId]);
		}

		/// <summary>
		/// The icon of that name in the format's group, made with a placeholder image on first
		/// use.
		/// </summary>
		private Icon GetIcon(string name)
		{
			if (!icons.ContainsKey(name))
			{
				if (iconGroup == null)
					iconGroup = AddIconNode(format);
				NodesRow icon = AddIconNode(name);
				map.SetNodeResource(icon.Id, new MemoryStream(Placeholder), ".png");
				map.AddLink(iconGroup.Id, icon.Id);
				icons[name] = new Icon(icon);
			}
			return icons[name];
		}

		private NodesRow AddIconNode(string name)
		{
			NodesRow node = map.AddNode();
			map.ChangeNodeName(node.Id, name);
			node["Space"] = Map.IconSpaceId;
			return node;
		}

		/// <summary>
		/// A note kept as HTML, which the note editor converts for display.
		/// </summary>
		private static string Html(XmlElement html)
		{
			return html == null ? null : "<html>" + html.InnerXml + "</html>";
		}

		/// <summary>
		/// "#AARRGGBB" from the hex digits of a colour, with the alpha given when they lack one.
		/// </summary>
		private static string Color(string alpha, string hex)
		{
			return string.IsNullOrEmpty(hex) ? null : "#" + (alpha + hex).ToUpperInvariant();
		}

		private static XmlElement Child(XmlElement parent, string localName)
		{
			foreach (XmlElement child in Children(parent, localName))
				return child;
			return null;
		}

		private static List<XmlElement> Children(XmlElement parent, string localName)
		{
			List<XmlElement> children = new List<XmlElement>();
			if (parent != null)
				foreach (XmlNode child in parent.ChildNodes)
					if (child is XmlElement && child.LocalName == localName)
						children.Add((XmlElement) child);
			return children;
		}
	}
}
