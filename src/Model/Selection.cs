using System;
using System.Collections;
using System.Collections.Generic;

namespace Welralix.Cayra.Model
{
	/// <summary>
	/// An ordered set of node ids. Its text form (ids joined by ';') travels on the clipboard and
	/// in bookmarks.
	/// </summary>
	public class Selection : IEnumerable<string>
	{
		private const char Separator = ';';
		private readonly List<string> ids = new List<string>();

		public Selection()
		{
		}

		public Selection(string[] ids)
		{
			foreach (string id in ids)
				Add(id);
		}

		public int Count { get { return ids.Count; } }

		public string this[int index] { get { return ids[index]; } }

		/// <summary>
		/// The id added last; null when the selection is empty.
		/// </summary>
		public string Last { get { return ids.Count == 0 ? null : ids[ids.Count - 1]; } }

		public void Add(string id)
		{
			if (!ids.Contains(id))
				ids.Add(id);
		}

		public void Add(Selection selection)
		{
			foreach (string id in selection)
				Add(id);
		}

		public bool Contains(string id)
		{
			return ids.Contains(id);
		}

		/// <summary>
		/// True when every id of the given selection is in this one.
		/// </summary>
		public bool Contains(Selection selection)
		{
			foreach (string id in selection)
				if (!ids.Contains(id))
					return false;
			return true;
		}

		public void Remove(Selection selection)
		{
			foreach (string id in selection)
				ids.Remove(id);
		}

		public override string ToString()
		{
			return string.Join(Separator.ToString(), ids.ToArray());
		}

		/// <summary>
		/// Reads the text form; null or empty text gives an empty selection.
		/// </summary>
		public static Selection FromString(string text)
		{
			if (string.IsNullOrEmpty(text))
				return new Selection();
			return new Selection(text.Split(new char[] { Separator }, StringSplitOptions.RemoveEmptyEntries));
		}

		public override bool Equals(object obj)
		{
			Selection other = obj as Selection;
			return other != null && other.ToString() == ToString();
		}

		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

		public IEnumerator<string> GetEnumerator()
		{
			return ids.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ids.GetEnumerator();
		}
	}
}
