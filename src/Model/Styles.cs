using System;
using System.Collections.Generic;
using System.IO;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Model.Styles
{
	/// <summary>
	/// A node's colours as text in the form "#AARRGGBB".
	/// </summary>
	public class Style
	{
		private static readonly Random random = new Random();
		private string fillColor;
		private string textColor;

		public Style(string fillColor, string textColor)
		{
			this.fillColor = fillColor;
			this.textColor = textColor;
		}

		public string FillColor
		{
			get { return fillColor; }
			set { fillColor = value; }
		}

		public string TextColor
		{
			get { return textColor; }
			set { textColor = value; }
		}

		public Style Clone()
		{
			return new Style(fillColor, textColor);
		}

		/// <summary>
		/// Empty or unreadable text gives black.
		/// </summary>
		public static System.Windows.Media.Color ConvertColor(string color)
		{
			try
			{
				if (!string.IsNullOrEmpty(color))
					return (System.Windows.Media.Color) System.Windows.Media.ColorConverter.ConvertFromString(color);
			}
			catch (Exception) { }
			return System.Windows.Media.Colors.Black;
		}

		/// <summary>
		/// An opaque random colour as text.
		/// </summary>
		public static string GetRandomColor()
		{
			lock (random)
				return string.Format("#FF{0:X2}{1:X2}{2:X2}", random.Next(256), random.Next(256), random.Next(256));
		}
	}

	/// <summary>
	/// An icon is a node in the $ICON space; its image is the node's resource.
	/// </summary>
	public class Icon
	{
		private readonly string nodeId;
		private readonly string name;
		private readonly byte[] image;

		public Icon(NodesRow node)
		{
			nodeId = node.Id;
			name = node.Name;
			if (node.BodyPath != null && File.Exists(node.BodyPath))
				image = File.ReadAllBytes(node.BodyPath);
		}

		public string NodeId { get { return nodeId; } }
		public string Name { get { return name; } }
		public byte[] Image { get { return image; } }

		public override bool Equals(object obj)
		{
			Icon other = obj as Icon;
			return other != null && other.nodeId == nodeId;
		}

		public override int GetHashCode()
		{
			return nodeId.GetHashCode();
		}
	}

	/// <summary>
	/// A node in the $ICON space whose children are its icons.
	/// </summary>
	public class IconGroup
	{
		private readonly string name;
		private readonly List<Icon> icons = new List<Icon>();

		public IconGroup(NodesRow group)
		{
			name = group.Name;
			foreach (NodesRow child in group.Children())
				if (child.Space == Map.IconSpaceId)
					icons.Add(new Icon(child));
		}

		public string Name { get { return name; } }
		public List<Icon> Icons { get { return icons; } }
	}

	/// <summary>
	/// The icon groups of a map, read from its $ICON space.
	/// </summary>
	public class IconSet
	{
		private readonly List<IconGroup> groups = new List<IconGroup>();

		public IconSet(MapData data)
		{
			foreach (NodesRow node in data.Nodes.Rows)
			{
				if (node.Space != Map.IconSpaceId)
					continue;
				IconGroup group = new IconGroup(node);
				if (group.Icons.Count > 0)
					groups.Add(group);
			}
		}

		public List<IconGroup> Groups { get { return groups; } }
	}
}
