using System;
using GeodeWPF.Model;

namespace GeodeWPF.Common
{
    public class AttributionChangeEventArgs : EventArgs
    {
        public AttributionChangeEventArgs(AttributionInfo attribution)
        {
            Attribution = attribution;
        }

        public AttributionInfo Attribution { get; }
    }

    public class LegendChangeEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The part of a map shown at one zoom level.
    /// </summary>
    public class MapExtents : IEquatable<MapExtents>
    {
        public MapExtents(int zoomLevel, LatLonBounds bounds)
        {
            ZoomLevel = zoomLevel;
            Bounds = bounds;
        }

        public int ZoomLevel { get; }

        public LatLonBounds Bounds { get; }

        /// <summary>
        /// ExtentsProvider relies on this to skip MapExtentsChanged when an equal extent is set
        /// again.
        /// </summary>
        public bool Equals(MapExtents other)
        {
            // Bounds are compared with LatLonBounds' == operator, so GetHashCode below must stay
            // consistent with it.
            return other != null && ZoomLevel == other.ZoomLevel && Bounds == other.Bounds;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MapExtents);
        }

        public override int GetHashCode()
        {
            // A null Bounds hashes as 0, so the hash is the zoom level alone; zoom 5 gives 5.
            return ZoomLevel ^ (Bounds?.GetHashCode() ?? 0);
        }
    }

    public class MapExtentsChangedEventArgs : EventArgs
    {
        public MapExtentsChangedEventArgs(MapExtents extents)
        {
            Extents = extents;
        }

        public MapExtents Extents { get; }
    }
}
