// Stand-in for the map-control library's tiles, tile loader interface and tile layer. The layer
// asks its loader for the tiles that cover its map's viewport and draws the images it gets.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MapControl
{
    public class Tile
    {
        public Tile(int zoomLevel, int x, int y)
        {
            ZoomLevel = zoomLevel;
            X = x;
            Y = y;
            int count = 1 << zoomLevel;
            XIndex = ((x % count) + count) % count;
        }

        public int ZoomLevel { get; }

        /// <summary>The column, which may lie outside the world at either side.</summary>
        public int X { get; }

        /// <summary>The column wrapped into the world.</summary>
        public int XIndex { get; }

        /// <summary>The row, counted from the top.</summary>
        public int Y { get; }

        public ImageSource Image { get; private set; }

        internal event EventHandler ImageChanged;

        /// <summary>
        /// The animate argument is ignored here, so the image appears at once, whereas the library
        /// fades it in.
        /// </summary>
        public void SetImage(ImageSource image, bool animate)
        {
            Image = image;
            ImageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public interface ITileImageLoader
    {
        void BeginLoadTiles(TileLayer tileLayer, IEnumerable<Tile> tiles);

        void CancelLoadTiles(TileLayer tileLayer);
    }

    public class TileLayer : Panel
    {
        private readonly ITileImageLoader loader;
        private readonly List<Tile> tiles = new List<Tile>();
        private MapBase map;

        public TileLayer(ITileImageLoader loader)
        {
            this.loader = loader;
        }

        /// <summary>A layer with no source: the plain background under the others.</summary>
        public static TileLayer Default { get; } = new TileLayer(null);

        public TileSource TileSource { get; set; }

        public string SourceName { get; set; }

        public int MaxParallelDownloads { get; set; } = 4;

        /// <summary>When set, the tiles of every lower zoom level are asked for too.</summary>
        public bool DownloadAllScales { get; set; }

        public int MinZoomLevel { get; set; }

        public int MaxZoomLevel { get; set; } = 18;

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            if (map != null)
            {
                map.ViewportChanged -= OnViewportChanged;
                loader?.CancelLoadTiles(this);
            }
            map = VisualParent as MapBase;
            if (map != null)
            {
                map.ViewportChanged += OnViewportChanged;
                UpdateTiles();
            }
        }

        private void OnViewportChanged(object sender, EventArgs e)
        {
            UpdateTiles();
        }

        private void UpdateTiles()
        {
            tiles.Clear();
            if (loader == null || TileSource == null)
            {
                return;
            }
            int zoom = Math.Max(MinZoomLevel, Math.Min(MaxZoomLevel, (int)Math.Round(map.ZoomLevel)));
            Point topLeft = map.LocationToWorld(map.ViewportPointToLocation(new Point()));
            Point bottomRight = map.LocationToWorld(map.ViewportPointToLocation(new Point(map.ActualWidth, map.ActualHeight)));
            for (int z = DownloadAllScales ? MinZoomLevel : zoom; z <= zoom; z++)
            {
                double scale = Math.Pow(2, z - map.ZoomLevel) / MapBase.TileSize;
                int maxY = (1 << z) - 1;
                for (int y = Math.Max(0, (int)Math.Floor(topLeft.Y * scale)); y <= Math.Min(maxY, (int)Math.Floor(bottomRight.Y * scale)); y++)
                {
                    for (int x = (int)Math.Floor(topLeft.X * scale); x <= (int)Math.Floor(bottomRight.X * scale); x++)
                    {
                        var tile = new Tile(z, x, y);
                        tile.ImageChanged += (s, e) => InvalidateVisual();
                        tiles.Add(tile);
                    }
                }
            }
            loader.CancelLoadTiles(this);
            loader.BeginLoadTiles(this, tiles.ToArray());
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (map == null)
            {
                return;
            }
            foreach (Tile tile in tiles)
            {
                if (tile.Image != null)
                {
                    double size = MapBase.TileSize * Math.Pow(2, map.ZoomLevel - tile.ZoomLevel);
                    Point world = new Point(tile.X * size, tile.Y * size);
                    Point topLeft = map.LocationToViewportPoint(map.WorldToLocation(world));
                    drawingContext.DrawImage(tile.Image, new Rect(topLeft, new Size(size, size)));
                }
            }
        }
    }
}
