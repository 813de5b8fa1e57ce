/*
 * Gives the force layout a fixed node charge of 10 and a link stiffness drawn fresh on each call,
 * from 5 up to but not including 15.
 */
using System.Windows;

namespace Welralix.Cayra.Layout
{
    public class SecondaryGraphDescriptor : GraphDescriptorBase
    {
        #region GraphDescriptorBase Members
        public override double GetNodeCharge()
        {
            return 10;
        }

        public override double GetLinkStiffness()
        {
            return random.NextDouble() * 10 + 5;
        }
        #endregion
    }
}
