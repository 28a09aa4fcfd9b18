// Stand-in for the map-control library's MapBase: a panel showing a Web Mercator viewport of
// 256-pixel tiles, with a centre and a zoom level that the behaviours move.
using System;
using System.Windows;
using System.Windows.Controls;

namespace MapControl
{
    public class MapBase : Panel
    {
        public const double TileSize = 256;

        public Location Center { get; private set; } = new Location(0, 0);

        public double ZoomLevel { get; private set; } = 1;

        public double TargetZoomLevel => ZoomLevel;

        /// <summary>Raised when the centre or the zoom level changes.</summary>
        public event EventHandler ViewportChanged;

        /// <summary>The location's position in world pixels at the current zoom level.</summary>
        public Point LocationToWorld(Location location)
        {
            double size = TileSize * Math.Pow(2, ZoomLevel);
            double lat = location.Latitude * Math.PI / 180;
            return new Point((location.Longitude + 180) / 360 * size,
                (1 - Math.Log(Math.Tan(lat) + 1 / Math.Cos(lat)) / Math.PI) / 2 * size);
        }

        public Location WorldToLocation(Point world)
        {
            double size = TileSize * Math.Pow(2, ZoomLevel);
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
