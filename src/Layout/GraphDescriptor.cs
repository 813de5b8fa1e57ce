using System.Windows;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;

namespace Welralix.Cayra.Layout
{

	/// <summary>
	/// Fixed keeps nodes where they are; ForceDirected lets the layout move them.
	/// </summary>
	public enum LayoutTypes
	{
		Fixed,
		ForceDirected
	}

	/// <summary>
	/// Provides spring forces between connected nodes, charges and fields for the Diagram.
	/// <see cref="ForceDirectedLayout"/>
	/// </summary>
	public interface IGraphDescriptor
	{
		/// <summary>
		/// Nodes linked from this node; these are the links that act as springs.
		/// </summary>
		NodesRow[] GetOutgoingLinks(NodesRow node);
		double GetNodeCharge();
		double GetNodeMass();
		bool IsFixedNode(NodesRow node);
		double GetLinkStiffness();
		double GetLinkLength();
		Point GetElectricField(Point node, FrameworkElement container);
		Point GetGravityField(Point node, FrameworkElement container);
	}
}
