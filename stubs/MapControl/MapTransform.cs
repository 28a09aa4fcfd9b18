// Stand-in for the map-control library's MapTransform: the projection a map can be given.
using System.Windows;

namespace MapControl
{
    public abstract class MapTransform
    {
        public abstract double MaxLatitude { get; }

        public abstract double MaxLongitude { get; }

        public abstract double MinLatitude { get; }

        public abstract double MinLongitude { get; }

        public abstract double RelativeScale(Location location);

        public abstract Point Transform(Location location);

        public abstract Location Transform(Point point);
    }
}
