/*
 * Holds a shared random source and the Euclidean length of a point treated as a vector, so (3, 4)
 * gives 5.
 */
using System;
using System.Windows;
using Welralix.Cayra.Model;

namespace Welralix.Cayra.Layout
{
    public static class LayoutUtils
    {
        public static System.Random Random = new System.Random();

        public static double DistanceLength(Point point)
        {
            return Math.Sqrt(point.X * point.X + point.Y * point.Y);
        }
    }

}
