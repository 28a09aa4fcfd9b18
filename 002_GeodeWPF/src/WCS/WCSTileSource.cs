/*
 * Draws the extent of a WCS layer as tinted tiles rather than fetching imagery from the server.
 * The constructor transforms the layer's coverage bounds into the view CRS once. Each tile request
 * then compares its own tile rectangle with that result. A tile outside the coverage gets the
 * shared transparent tile, one wholly inside gets the shared tinted tile, and a tile on the edge
 * gets a newly rendered partial rectangle; all of them expire after one day. GetUri returns null,
 * and tile images are produced by GetBitmap instead.
 */
using GeodeWPF.Common;
using GeodeWPF.Model;
using MapControl;
using GeodeWPF.Utils;
using GeodeWPFInterop.CoordLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;

namespace GeodeWPF.WCS
{
    /// <summary>Tile source for displaying a WCS source with MapControl.</summary>
    public class WCSTileSource : CRSMapTileSource, IGeodeTileGetter
    {
        private readonly WCSMapLayer layer;
        private readonly WCSMapServer server;
        /// <summary>
        /// The layer's coverage in view CRS units, against which every tile is tested.
        /// </summary>
        private readonly Rect mapRect;

        /// <summary>
        /// An alpha of 55 out of 255 keeps the tint mostly see-through over the base map.
        /// </summary>
        private static readonly Color CoverageColor = Color.FromArgb(55, 12, 44, 249);
        /// <summary>
        /// 1-bit indexed with a single palette entry: the zero bytes set every pixel to index 0,
        /// which is transparent. Each row is 256 / 8 = 32 bytes, 8192 bytes in total.
        /// </summary>
        private static readonly BitmapSource EmptyMapTile = (BitmapSource)BitmapSource.Create(
            256, 256, 96.0, 96.0, PixelFormats.Indexed1, new BitmapPalette(new List<Color>() { Colors.Transparent }), 
            new byte[256 * 256 / 8], 256 / 8).GetAsFrozen();
        /// <summary>
        /// Same layout as the empty tile, with every pixel in the coverage colour; used when a tile
        /// lies wholly inside the map. Both are frozen, since the tile loader's threads and the UI
        /// thread share them.
        /// </summary>
        private static readonly BitmapSource FilledTile = (BitmapSource)BitmapSource.Create(
            256, 256, 96.0, 96.0, PixelFormats.Indexed1, new BitmapPalette(new List<Color>() { CoverageColor }), 
            new byte[256 * 256 / 8], 256 / 8).GetAsFrozen();

        /// <summary>Create a new WCSTileSource, preparing tiles in the given CRS.</summary>
        public WCSTileSource(WCSMapLayer map, string viewCRS) : base(viewCRS)
        {
            this.layer = map;
            this.server = map.GetServer() as WCSMapServer;

            var cc = CoordConverter.Create(layer.CRS, viewCRS);
            // The coverage bounds are read in the layer's own CRS and then transformed, so mapRect
            // and the tile rectangles share the same units.
            this.mapRect = cc.Transform(layer.MapCoverage.GetCRSBounds(layer.CRS).ToRect());
        }
        /// <summary>Gets the name displayed by MapControl</summary>
        public string TileSourceName
        {
            get
            {
                return layer.PathName;
            }
        }
        #region TileSource
        public override Uri GetUri(int x, int y, int zoomLevel)
        {
            // No URL is offered for a tile; its images come from GetBitmap.
            return null;
        }
        public BitmapSource GetBitmap(int x, int y, int zoom, out DateTime cacheExp)
        {
            var tileRect = GetTileCRSBounds(x, y, zoom).ToRect();
            if (!mapRect.IntersectsWith(tileRect)) {
                cacheExp = System.DateTime.Now + TimeSpan.FromDays(1);
                return EmptyMapTile;
            }
            var intr = Rect.Intersect(tileRect, mapRect);
            cacheExp = System.DateTime.Now + TimeSpan.FromDays(1);

            // Exact equality means the tile lies wholly inside the coverage. A tile with any edge
            // outside falls through to partial rendering.
            if (intr == tileRect) {
                return FilledTile;
            }

            // For a tile 1000 units wide whose overlap is 250 wide and starts 750 units from its
            // left edge, width is 64 px and offsetX is 192 px.
            double width = intr.Width / tileRect.Width * 256.0;
            double height = intr.Height / tileRect.Height * 256.0;
            double offsetX = Math.Abs(tileRect.Left - intr.Left) / tileRect.Width * 256.0;
            // Rect.Bottom is the larger y. With y growing northward that is the tile's upper edge,
            // so this offset is measured down from the top of the image.
            double offsetY = Math.Abs(tileRect.Bottom - intr.Bottom) / tileRect.Height * 256.0;
            return CreateCoverageImage(offsetX, offsetY, width, height);
        }

        static BitmapSource CreateCoverageImage(double offsetX, double offsetY, double width, double height)
        {
            var brush = new SolidColorBrush(CoverageColor);

            var vis = new DrawingVisual();
            using (DrawingContext ctx = vis.RenderOpen()) {
                // The tinted rectangle is drawn over this transparent backdrop, so the rest of the
                // tile stays clear.
                ctx.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 256, 256));
                ctx.DrawRectangle(brush, null, new Rect(offsetX, offsetY, width, height));
            }

            var bitmap = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Default);
            bitmap.Render(vis);
            // Frozen so the bitmap can be used on a thread other than the one that rendered it.
            bitmap.Freeze();
            return bitmap;
        }

        #endregion //TileSource
        #region IGeodeTileGetter
        public bool TileInBounds(int x, int y, int zoom)
        {
            // The same overlap test as GetBitmap, without any rendering.
            var tileRect = GetTileCRSBounds(x, y, zoom).ToRect();
            return mapRect.IntersectsWith(tileRect);
        }
        public Exception GetServerError(Stream serverResponse)
        {
            // The empty default means a response with no service exception gives no message, and
            // null is returned for it.
            string error = WCSUtils.GetServiceException(serverResponse, string.Empty);
            if (string.IsNullOrEmpty(error)) {
                return null;
            } else {
                return new ServerErrorException(error);
            }
        }
        #endregion //IGeodeTileGetter
    }
}
