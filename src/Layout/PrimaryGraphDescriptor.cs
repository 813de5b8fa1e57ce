/*
 * Supplies fixed force-layout constants by override: node charge 1000, node mass 100, link
 * stiffness 1.
 */
using System.Windows;
namespace Welralix.Cayra.Layout
{
	public class PrimaryGraphDescriptor : GraphDescriptorBase
	{
		public override double GetNodeCharge() { return 1000.0; }
		public override double GetNodeMass() { return 100.0; }
		public override double GetLinkStiffness() { return 1.0; }
	}
}
