// Stand-in for the map-control library's MapBase: a panel showing a viewport of 256-pixel tiles,
// with a centre and a zoom level that the behaviours move. Its projection is its MapTransform, or
// Web Mercator over latitude and longitude when none is set.
using System;
using System.Windows;
using System.Windows.Controls;

namespace MapControl
{
    public class MapBase : Panel
    {
        public const double TileSize = 256;

        private MapTransform mapTransform;

        public Location Center { get; private set; } = new Location(0, 0);

        public double ZoomLevel { get; private set; } = 1;

        public double TargetZoomLevel => ZoomLevel;

        /// <summary>Raised when the centre or the zoom level changes.</summary>
        public event EventHandler ViewportChanged;

        /// <summary>
        /// The map's projection: its Points lie in a 360-unit square, x and y from -180 to 180
        /// across the world, north up, laid over the tiles of every zoom level. The view keeps its
        /// centre pixel when it changes.
        /// </summary>
        public MapTransform MapTransform
        {
            get { return mapTransform; }
            set
            {
                Point center = LocationToWorld(Center);
                mapTransform = value;
                SetViewport(WorldToLocation(center), ZoomLevel);
            }
        }

        /// <summary>The location's position in world pixels at the current zoom level.</summary>
        public Point LocationToWorld(Location location)
        {
            double size = TileSize * Math.Pow(2, ZoomLevel);
            if (mapTransform != null)
            {
                Point point = mapTransform.Transform(location);
                return new Point((point.X + 180) / 360 * size, (180 - point.Y) / 360 * size);
            }
            double lat = location.Latitude * Math.PI / 180;
            return new Point((location.Longitude + 180) / 360 * size,
                (1 - Math.Log(Math.Tan(lat) + 1 / Math.Cos(lat)) / Math.PI) / 2 * size);
        }

        public Location WorldToLocation(Point world)
        {
            double size = TileSize * Math.Pow(2, ZoomLevel);
            if (mapTransform != null)
            {
                return mapTransform.Transform(new Point(world.X / size * 360 - 180, 180 - world.Y / size * 360));
            }
            double n = Math.PI - 2 * Math.PI * world.Y / size;
            return new Location(180 / Math.PI * Math.Atan(Math.Sinh(n)), world.X / size * 360 - 180);
        }

        public Point LocationToViewportPoint(Location location)
        {
            return (Point)(LocationToWorld(location) - LocationToWorld(Center) + new Point(ActualWidth / 2, ActualHeight / 2));
        }

        public Location ViewportPointToLocation(Point point)
        {
            return WorldToLocation((Point)(LocationToWorld(Center) + (point - new Point(ActualWidth / 2, ActualHeight / 2))));
        }

        public void TranslateMap(Point translation)
        {
            SetViewport(WorldToLocation((Point)(LocationToWorld(Center) - (Vector)translation)), ZoomLevel);
        }

        /// <summary>Zooms about origin, which keeps its location.</summary>
        public void ZoomMap(Point origin, double zoomLevel)
        {
            Location fixedPoint = ViewportPointToLocation(origin);
            ZoomLevel = Math.Max(0, Math.Min(22, zoomLevel));
            Vector offset = origin - new Point(ActualWidth / 2, ActualHeight / 2);
            SetViewport(WorldToLocation((Point)(LocationToWorld(fixedPoint) - offset)), ZoomLevel);
        }

        public void ZoomToBounds(Location southWest, Location northEast)
        {
            var center = new Location((southWest.Latitude + northEast.Latitude) / 2, (southWest.Longitude + northEast.Longitude) / 2);
            ZoomLevel = 0;
            Vector span = LocationToWorld(southWest) - LocationToWorld(northEast);
            double fit = Math.Min(Math.Max(ActualWidth, 1) / Math.Max(Math.Abs(span.X), 1e-9),
                Math.Max(ActualHeight, 1) / Math.Max(Math.Abs(span.Y), 1e-9));
            SetViewport(center, Math.Max(0, Math.Min(22, Math.Log(fit, 2))));
        }

        private void SetViewport(Location center, double zoomLevel)
        {
            Center = center;
            ZoomLevel = zoomLevel;
            InvalidateArrange();
            ViewportChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(availableSize);
            }
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                child.Arrange(new Rect(finalSize));
                child.InvalidateVisual();
            }
            return finalSize;
        }
    }
}
