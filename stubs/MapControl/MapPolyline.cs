// Stand-in for the map-control library's MapPolyline: a shape through locations of its map,
// redrawn when they change.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MapControl
{
    public class MapPolyline : Shape
    {
        private IEnumerable<Location> locations;

        public bool IsClosed { get; set; }

        public IEnumerable<Location> Locations
        {
            get { return locations; }
            set
            {
                if (locations is INotifyCollectionChanged old)
                {
                    old.CollectionChanged -= OnLocationsChanged;
                }
                locations = value;
                if (locations is INotifyCollectionChanged observed)
                {
                    observed.CollectionChanged += OnLocationsChanged;
                }
                InvalidateVisual();
            }
        }

        private void OnLocationsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// This stub draws only when its direct Parent is a MapBase, and it does not redraw when
        /// the map's viewport moves. In the library the shape follows its map's viewport changes.
        /// </summary>
        protected override Geometry DefiningGeometry
        {
            get
            {
                var geometry = new StreamGeometry();
                if (Parent is MapBase map && locations != null && locations.Any())
                {
                    using (StreamGeometryContext context = geometry.Open())
                    {
                        List<Point> points = locations.Select(map.LocationToViewportPoint).ToList();
                        context.BeginFigure(points[0], true, IsClosed);
                        context.PolyLineTo(points.Skip(1).ToList(), true, false);
                    }
                }
                return geometry;
            }
        }
    }
}
