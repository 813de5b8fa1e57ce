using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Welralix.Cayra.Model;

namespace Welralix.Cayra.Controls
{
	/// <summary>
	/// A link drawn on the diagram: a panel whose children are the line, the arrow head and the
	/// type text, so a hit on any of them finds the Link as its Parent. Linked to two node cards
	/// it runs from centre to centre and follows their Margin; without cards it is the link
	/// selector's drag line between From and To.
	/// </summary>
	public class Link : Canvas
	{
		public static readonly DependencyProperty FromThicknessProperty = DependencyProperty.Register(
			"FromThickness", typeof(Thickness), typeof(Link), new PropertyMetadata(new Thickness(), OnEndMoved));

		public static readonly DependencyProperty ToThicknessProperty = DependencyProperty.Register(
			"ToThickness", typeof(Thickness), typeof(Link), new PropertyMetadata(new Thickness(), OnEndMoved));

		private const double ArrowLength = 12;
		private const double ArrowWidth = 5;

		private readonly Line line = new Line();
		private readonly Polygon arrow = new Polygon();
		private readonly TextBlock label = new TextBlock();
		private readonly FrameworkElement fromElement;
		private readonly FrameworkElement toElement;
		private Point from;
		private Point to;
		private Color color = Colors.Black;
		private string text;
		private MapData.LinksRow data;

		/// <summary>
		/// Colours of the source and target cards; the line runs from one to the other. Left
		/// unset, the line takes Color.
		/// </summary>
		public Color fromColor;
		public Color toColor;

		public Link()
		{
			line.StrokeThickness = 2;
			label.FontSize = 10;
			Children.Add(line);
			Children.Add(arrow);
			Children.Add(label);
		}

		public Link(FrameworkElement fromElement, FrameworkElement toElement, MapData.NodesRow fromNode, MapData.NodesRow toNode) : this()
		{
			this.fromElement = fromElement;
			this.toElement = toElement;
			fromColor = Model.Styles.Style.ConvertColor(fromNode.NodeStyle.FillColor);
			toColor = Model.Styles.Style.ConvertColor(toNode.NodeStyle.FillColor);
			fromElement.SizeChanged += Element_SizeChanged;
			toElement.SizeChanged += Element_SizeChanged;
		}

		public MapData.LinksRow Data
		{
			get { return data; }
			set { data = value; }
		}

		public Point From
		{
			get { return from; }
			set { from = value; DrawArrow(); }
		}

		public Point To
		{
			get { return to; }
			set { to = value; DrawArrow(); }
		}

		public Color Color
		{
			get { return color; }
			set { color = value; DrawArrow(); }
		}

		/// <summary>
		/// The drawn type name; null or empty shows none.
		/// </summary>
		public string Text
		{
			get { return text; }
			set
			{
				text = value;
				label.Text = value ?? string.Empty;
			}
		}

		private static void OnEndMoved(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((Link) d).FollowElements();
		}

		private void Element_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			FollowElements();
		}

		/// <summary>
		/// Puts the ends on the centres of the cards, read from their Margin and size.
		/// </summary>
		private void FollowElements()
		{
			if (fromElement == null || toElement == null)
				return;
			Thickness fromMargin = (Thickness) GetValue(FromThicknessProperty);
			Thickness toMargin = (Thickness) GetValue(ToThicknessProperty);
			from = new Point(fromMargin.Left + fromElement.ActualWidth / 2, fromMargin.Top + fromElement.ActualHeight / 2);
			to = new Point(toMargin.Left + toElement.ActualWidth / 2, toMargin.Top + toElement.ActualHeight / 2);
			DrawArrow();
		}

		/// <summary>
		/// Draws the line, the arrow head at the edge of the target card (at To for the drag line)
		/// and the type text at the middle.
		/// </summary>
		public void DrawArrow()
		{
			bool gradient = fromColor != default(Color) || toColor != default(Color);
			line.X1 = from.X;
			line.Y1 = from.Y;
			line.X2 = to.X;
			line.Y2 = to.Y;
			if (gradient)
			{
				LinearGradientBrush brush = new LinearGradientBrush(fromColor, toColor, from, to);
				brush.MappingMode = BrushMappingMode.Absolute;
				line.Stroke = brush;
			}
			else line.Stroke = new SolidColorBrush(color);
			arrow.Fill = new SolidColorBrush(gradient ? toColor : color);

			Canvas.SetLeft(label, (from.X + to.X) / 2);
			Canvas.SetTop(label, (from.Y + to.Y) / 2);

			arrow.Points.Clear();
			Vector back = from - to;
			if (back.Length < 1)
				return;
			back.Normalize();
			Point tip = to;
			if (toElement != null)
			{
				// Where the line leaves the target card's bounds.
				double tx = back.X == 0 ? double.MaxValue : toElement.ActualWidth / 2 / Math.Abs(back.X);
				double ty = back.Y == 0 ? double.MaxValue : toElement.ActualHeight / 2 / Math.Abs(back.Y);
				tip = to + back * Math.Min(tx, ty);
			}
			Point baseCentre = tip + back * ArrowLength;
			Vector side = new Vector(-back.Y, back.X) * ArrowWidth;
			arrow.Points.Add(tip);
			arrow.Points.Add(baseCentre + side);
			arrow.Points.Add(baseCentre - side);
		}
	}
}
