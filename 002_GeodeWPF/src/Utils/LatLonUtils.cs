/*
 * Small helpers for latitude and longitude: converting degrees to radians and joining two bounding
 * boxes.
 */
using System;
using GeodeWPF.Model;

namespace GeodeWPF.Utils
{
    public static class LatLonUtils
    {
        public static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }

        /// <summary>The bounds around both; either may be null.</summary>
        public static LatLonBounds Union(LatLonBounds a, LatLonBounds b)
        {
            if (a == null || b == null)
            {
                // Returns the non-null one as is, or null when both are null.
                return a ?? b;
            }
            return new LatLonBounds(Math.Min(a.West, b.West), Math.Max(a.East, b.East), Math.Max(a.North, b.North), Math.Min(a.South, b.South));
        }
    }
}
