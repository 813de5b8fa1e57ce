using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Welralix.Cayra.Model.Parameters
{
	/// <summary>
	/// Types of node parameters. String and PT_STRING ask for a Text parameter that the program
	/// keeps for itself (layout, scroll offset, positions): it starts hidden from the node's card.
	/// </summary>
	public enum ParamType { Text, Int, Bool, Date, Double, ItemLink, String, PT_STRING }

	public interface IParam
	{
		string Name { get; }
		ParamType Type { get; }
		/// <summary>
		/// The typed value: string, int, bool, DateTime or double; an ItemLink holds a node id.
		/// </summary>
		object Value { get; }
		string StringValue { get; }
		bool Visible { get; set; }
		/// <summary>
		/// Text that does not parse as the parameter's type leaves the value unchanged.
		/// </summary>
		void ChangeValue(string text);
	}

	/// <summary>
	/// Base of the parameter classes: equal by name and type.
	/// </summary>
	public abstract class Param : IParam
	{
		private string name;
		private object value;
		private bool visible = true;

		protected Param(string name, object value)
		{
			this.name = name;
			this.value = value;
		}

		public string Name
		{
			get { return name; }
			internal set { name = value; }
		}

		public abstract ParamType Type { get; }

		public object Value { get { return value; } }

		public string StringValue { get { return Convert.ToString(value); } }

		public bool Visible
		{
			get { return visible; }
			set { visible = value; }
		}

		public void ChangeValue(string text)
		{
			ChangeValue(text, CultureInfo.CurrentCulture);
		}

		internal void ChangeValue(string text, IFormatProvider culture)
		{
			object parsed;
			if (text != null && TryParse(text, culture, out parsed))
				value = parsed;
		}

		protected abstract bool TryParse(string text, IFormatProvider culture, out object result);

		internal Param Clone()
		{
			return (Param) MemberwiseClone();
		}

		public override bool Equals(object obj)
		{
			IParam other = obj as IParam;
			return other != null && other.Name == Name && other.Type == Type;
		}

		public override int GetHashCode()
		{
			return (Name ?? string.Empty).GetHashCode() ^ Type.GetHashCode();
		}
	}

	public class TextParam : Param
	{
		public TextParam(string name) : base(name, string.Empty) { }
		public override ParamType Type { get { return ParamType.Text; } }
		protected override bool TryParse(string text, IFormatProvider culture, out object result)
		{
			result = text;
			return true;
		}
	}

	/// <summary>
	/// Holds the id of another node as text.
	/// </summary>
	public class ItemLinkParam : TextParam
	{
		public ItemLinkParam(string name) : base(name) { }
		public override ParamType Type { get { return ParamType.ItemLink; } }
	}

	public class IntParam : Param
	{
		public IntParam(string name) : base(name, 0) { }
		public override ParamType Type { get { return ParamType.Int; } }
		protected override bool TryParse(string text, IFormatProvider culture, out object result)
		{
			int number;
			bool ok = int.TryParse(text, NumberStyles.Integer, culture, out number);
			result = number;
			return ok;
		}
	}

	public class DoubleParam : Param
	{
		public DoubleParam(string name) : base(name, 0.0) { }
		public override ParamType Type { get { return ParamType.Double; } }
		protected override bool TryParse(string text, IFormatProvider culture, out object result)
		{
			double number;
			bool ok = double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture, out number);
			result = number;
			return ok;
		}
	}

	public class BooleanParam : Param
	{
		public BooleanParam(string name) : base(name, false) { }
		public override ParamType Type { get { return ParamType.Bool; } }
		protected override bool TryParse(string text, IFormatProvider culture, out object result)
		{
			bool flag;
			bool ok = bool.TryParse(text, out flag);
			result = flag;
			return ok;
		}
	}

	public class DateParam : Param
	{
		public DateParam(string name) : base(name, DateTime.Today) { }
		public override ParamType Type { get { return ParamType.Date; } }
		protected override bool TryParse(string text, IFormatProvider culture, out object result)
		{
			DateTime date;
			bool ok = DateTime.TryParse(text, culture, DateTimeStyles.None, out date);
			result = date;
			return ok;
		}
	}

	/// <summary>
	/// A node's parameters, unique by name. The Nodes row stores the list as the XML text that
	/// ToString gives and Parse reads.
	/// </summary>
	public class ParametersList : IEnumerable<IParam>
	{
		private readonly List<IParam> items = new List<IParam>();

		public int Count { get { return items.Count; } }

		public bool Contains(IParam param)
		{
			return items.Contains(param);
		}

		/// <summary>
		/// Adds a copy of the parameter, so one parameter can go into several lists; a name
		/// already in the list is not added again.
		/// </summary>
		public void Add(IParam param)
		{
			if (GetParamByName(param.Name) == null)
				items.Add(((Param) param).Clone());
		}

		public void Remove(IParam param)
		{
			items.Remove(param);
		}

		public bool RemoveParameter(IParam param)
		{
			return items.Remove(param);
		}

		public IParam GetParamByName(string name)
		{
			foreach (IParam param in items)
				if (param.Name == name)
					return param;
			return null;
		}

		/// <summary>
		/// Creates and adds a parameter; null when the name is taken.
		/// </summary>
		public IParam AddParameter(string name, ParamType type)
		{
			if (GetParamByName(name) != null)
				return null;
			IParam param = CreateParameter(name, type);
			items.Add(param);
			return param;
		}

		public static IParam CreateParameter(string name, ParamType type)
		{
			switch (type)
			{
				case ParamType.Int: return new IntParam(name);
				case ParamType.Bool: return new BooleanParam(name);
				case ParamType.Date: return new DateParam(name);
				case ParamType.Double: return new DoubleParam(name);
				case ParamType.ItemLink: return new ItemLinkParam(name);
				case ParamType.Text: return new TextParam(name);
				default:
					TextParam hidden = new TextParam(name);
					hidden.Visible = false;
					return hidden;
			}
		}

		public void ChangeParamName(IParam param, string name)
		{
			if (param != null)
				((Param) param).Name = name;
		}

		public ParametersList Clone()
		{
			ParametersList clone = new ParametersList();
			foreach (IParam param in items)
				clone.items.Add(((Param) param).Clone());
			return clone;
		}

		/// <summary>
		/// Keeps only the parameters that the other list also has (same name and type).
		/// </summary>
		public void Merge(ParametersList other)
		{
			items.RemoveAll(param => !other.Contains(param));
		}

		/// <summary>
		/// The stored form; values are written in the invariant culture.
		/// </summary>
		public override string ToString()
		{
			XElement root = new XElement("Parameters");
			foreach (IParam param in items)
				root.Add(new XElement("Param",
					new XAttribute("Name", param.Name),
					new XAttribute("Type", param.Type),
					new XAttribute("Visible", param.Visible),
					Convert.ToString(param.Value, CultureInfo.InvariantCulture)));
			return root.ToString(SaveOptions.DisableFormatting);
		}

		public static ParametersList Parse(string text)
		{
			ParametersList list = new ParametersList();
			if (string.IsNullOrEmpty(text))
				return list;
			foreach (XElement element in XElement.Parse(text).Elements("Param"))
			{
				Param param = (Param) CreateParameter((string) element.Attribute("Name"),
					(ParamType) Enum.Parse(typeof(ParamType), (string) element.Attribute("Type")));
				param.ChangeValue(element.Value, CultureInfo.InvariantCulture);
				param.Visible = (bool) element.Attribute("Visible");
				list.items.Add(param);
			}
			return list;
		}

		public IEnumerator<IParam> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}
}
