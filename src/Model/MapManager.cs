using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Model
{
	/// <summary>
	/// Makes, opens and saves maps. A .cayra file is a zip package with the map's data as XML in
	/// one part and each node image in a part named after the node id and the image type. Freemind
	/// (.mm) and MindManager (.mmap) files are imported into a new map with no Url.
	/// </summary>
	public static class MapManager
	{
		private static readonly Uri DataPartUri = new Uri("/map.xml", UriKind.Relative);
		private static readonly List<string> tempFolders = new List<string>();
		private static Map currentMap;

		/// <summary>
		/// The map made or opened last.
		/// </summary>
		public static Map CurrentMap { get { return currentMap; } }

		/// <summary>
		/// A map that holds only the system nodes, its root named "New map".
		/// </summary>
		public static Map NewMap()
		{
			currentMap = CreateMap();
			return currentMap;
		}

		internal static Map CreateMap()
		{
			MapData data = new MapData();
			Map.NewNode(data, Map.MainId, "New map", Map.NoSpaceId, Map.EmptyNodeTypeId);
			Map.NewNode(data, Map.SpaceId, "Spaces", Map.SpaceId, Map.EmptyNodeTypeId);
			Map.NewNode(data, Map.NoSpaceId, "No space", Map.SpaceId, Map.EmptyNodeTypeId);
			Map.NewNode(data, Map.NodeTypeId, "Node types", Map.SpaceId, Map.EmptyNodeTypeId);
			Map.NewNode(data, Map.EmptyNodeTypeId, "No type", Map.NodeTypeId, Map.EmptyNodeTypeId);
			Map.NewNode(data, Map.LinkTypeId, "Link types", Map.SpaceId, Map.EmptyNodeTypeId);
			Map.NewNode(data, Map.EmptyLinkTypeId, "(empty)", Map.LinkTypeId, Map.EmptyNodeTypeId);
			Map.NewNode(data, Map.SystemSpaceId, "System", Map.SpaceId, Map.EmptyNodeTypeId);
			Map.NewNode(data, Map.BookmarkId, "Bookmark", Map.NodeTypeId, Map.EmptyNodeTypeId);
			Map.NewNode(data, Map.IconSpaceId, "Icons", Map.SpaceId, Map.EmptyNodeTypeId);
			return new Map(data);
		}

		/// <summary>
		/// Opens a .cayra file, or imports a .mm or .mmap file. A file of another kind gives
		/// NotSupportedException, malformed XML XmlException, and a file that is not a map of its
		/// kind ApplicationException.
		/// </summary>
		public static Map OpenMap(string url)
		{
			Map map;
			switch (Path.GetExtension(url).ToLowerInvariant())
			{
				case ".cayra":
					map = LoadMap(url);
					map.Url = url;
					break;
				case ".mm":
					map = MapImport.ImportFreemind(url);
					break;
				case ".mmap":
					map = MapImport.ImportMindManager(url);
					break;
				default:
					throw new NotSupportedException("Files of type " + Path.GetExtension(url) + " are not supported");
			}
			currentMap = map;
			return map;
		}

		private static Map LoadMap(string url)
		{
			Package package;
			try
			{
				package = Package.Open(url, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (FileFormatException)
			{
				throw new ApplicationException("The file is not a Cayra map");
			}
			using (package)
			{
				if (!package.PartExists(DataPartUri))
					throw new ApplicationException("The file holds no Cayra map");

				MapData data = new MapData();
				Map map = new Map(data);
				using (XmlReader reader = XmlReader.Create(package.GetPart(DataPartUri).GetStream()))
				{
					reader.MoveToContent();
					if (reader.LocalName != data.DataSetName)
						throw new ApplicationException("The file holds no Cayra map");
					data.ReadXml(reader, System.Data.XmlReadMode.IgnoreSchema);
				}

				foreach (NodesRow node in data.Nodes.Rows)
				{
					Uri part = ImagePartUri(node);
					if (node.HasImage && package.PartExists(part))
					{
						using (Stream image = package.GetPart(part).GetStream())
							map.SetNodeResource(node.Id, image, node.BodyType);
					}
					else map.RemoveNodeResource(node.Id);
				}
				return map;
			}
		}

		private static Uri ImagePartUri(NodesRow node)
		{
			return PackUriHelper.CreatePartUri(new Uri(Uri.EscapeDataString(node.Id + node.BodyType), UriKind.Relative));
		}

		public static void SaveMap(Map map)
		{
			using (Package package = Package.Open(map.Url, FileMode.Create))
			{
				PackagePart part = package.CreatePart(DataPartUri, "text/xml", CompressionOption.Normal);
				using (Stream stream = part.GetStream())
					map.Data.WriteXml(stream);

				foreach (NodesRow node in map.Data.Nodes.Rows)
				{
					Stream image = node.Resource;
					if (image == null)
						continue;
					part = package.CreatePart(ImagePartUri(node), "application/octet-stream", CompressionOption.Normal);
					using (Stream stream = part.GetStream())
						PackageUtils.CopyStream(image, stream);
				}
			}
			map.IsChanged = false;
		}

		public static void SaveMap(Map map, string fileName)
		{
			map.Url = fileName;
			SaveMap(map);
		}

		/// <summary>
		/// A new folder for a map's images, deleted by CleanUpTempFiles.
		/// </summary>
		internal static string CreateTempFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "Cayra-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			lock (tempFolders)
				tempFolders.Add(folder);
			return folder;
		}

		public static void CleanUpTempFiles()
		{
			lock (tempFolders)
			{
				foreach (string folder in tempFolders)
					if (Directory.Exists(folder))
						Directory.Delete(folder, true);
				tempFolders.Clear();
			}
		}
	}
}
