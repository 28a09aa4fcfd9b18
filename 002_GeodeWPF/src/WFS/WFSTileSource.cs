/*
 * Supplies locally generated tiles that show where a WFS layer's bounds fall on the map, instead
 * of fetching images. The layer's geographic bounds are projected into the view CRS once in the
 * constructor, and each requested tile rectangle is tested against them. A tile that overlaps gets
 * a transparent 256-pixel image with the overlapping part filled with CoverageColor, and every
 * other tile gets one shared frozen empty image. GetServerError turns an XML exception report in a
 * server response into an exception.
 */
using MapControl;
using GeodeWPF.OGC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using GeodeWPF.Common;
using GeodeWPF.Utils;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF.WFS
{
    public class WFSTileSource : CRSMapTileSource, IGeodeTileGetter
    {
        private static readonly Color CoverageColor = Color.FromArgb(0x37, 0x0C, 0x2C, 0xF9);

		private readonly WFSMapLayer layer;
		private readonly WFSMapServer server;
		private readonly Rect mapRect;
        
		public WFSTileSource(WFSMapLayer map, string viewCRS)
			: base(viewCRS)
		{
			layer = map;
            server = map.GetServer() as WFSMapServer;

            var mapCoords = CoordConverter.Create(
                "EPSG:4326", viewCRS, false);
            // Projected once, and GetBitmap and TileInBounds compare each tile's view-CRS
            // rectangle against it.
            mapRect = mapCoords.Transform(layer.GeoBounds.ToRect());
        }

        public string TileSourceName
        {
            get { return layer.PathName; }
        }
        
        public override Uri GetUri(int x, int y, int zoomLevel)
        {
            // No tile URI; images are produced by GetBitmap instead.
            return null;
        }
  
        public BitmapSource GetBitmap(int x, int y, int zoom, out DateTime cacheExp)
        {
            cacheExp = DateTime.Now;
            var tileRect = this.GetTileCRSBounds(x, y, zoom).ToRect();
            if (!mapRect.IntersectsWith(tileRect)) {
                // tile is outside our map area.  Send back an empty tile.
                return EmptyMapTile;
            }
            // The overlap is scaled into 256-pixel tile space: with a tile spanning 0..100 in x
            // and the layer 50..150, the fill starts at 128 px and is 128 px wide.
            var suppRect = Rect.Intersect(tileRect, mapRect);
            var suppWidth = (suppRect.Width / tileRect.Width) * 256.0;
            var suppHeight = (suppRect.Height / tileRect.Height) * 256.0;
            var suppLeft = (Math.Abs(tileRect.Left - suppRect.Left) / tileRect.Width) * 256.0;
            // Rect.Bottom is the larger y, which this treats as the image's top edge, so the
            // vertical offset is measured down from the tile's upper boundary.
            var suppTop = (Math.Abs(tileRect.Bottom - suppRect.Bottom) / tileRect.Height) * 256.0;
            return CreateCoverageImage(suppLeft, suppTop, suppWidth, suppHeight);
        }
        
        /// <summary>
        /// Create the mini-map image that shows what portion of the map a given tile covers.
        /// </summary>
        private static BitmapSource CreateCoverageImage(
            double offsetX, double offsetY, double width, double height)
        {
            const double TileWidth = 256;
            var brush = new SolidColorBrush(CoverageColor);
            var drawingVisual = new DrawingVisual();
            using (var c = drawingVisual.RenderOpen()) {
                c.DrawRectangle(Brushes.Transparent, null, new Rect(
                    0, 0, TileWidth, TileWidth
                ));
                c.DrawRectangle(brush, null, new Rect(
                    offsetX, offsetY, width, height
                ));
            }
            var img = new RenderTargetBitmap(
                (int)TileWidth, (int)TileWidth, 96, 96, PixelFormats.Default
            );
            img.Render(drawingVisual);
            // Frozen so that threads other than the one that rendered it can use the bitmap.
            img.Freeze();
            return img;
        }

		/// <summary>
        /// Test if the map layer's bounds overlap the given tile's bounds.
        /// </summary>
		public bool TileInBounds(int x, int y, int zoom)
		{
            var tileRect = this.GetTileCRSBounds(x, y, zoom).ToRect();
            return mapRect.IntersectsWith(tileRect);
		}
 
        public Exception GetServerError(Stream serverResponse)
        {
            // Detecting the encoding reads from the stream, so the stream is rewound before
            // parsing and must be seekable.
            var encoding = GeodeWPF.Utils.XmlUtils.GetEncoding(serverResponse);
            serverResponse.Position = 0;
            using (StreamReader sr = new StreamReader(serverResponse, encoding)) {
                var xrSettings = new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Ignore, CloseInput = false
                };
                var err = ProtocolCommon.ReadExceptionReport(XmlReader.Create(sr, xrSettings),
                                                             "Error getting preview image");
                // Null when the response holds no exception report text.
                return String.IsNullOrEmpty(err) ? (Exception)null :
                    new ServerErrorException(err);
            }
        }

        /// <summary>
        /// An empty (transparent) 256 x 256 map tile, frozen so that any thread may use it.
        /// </summary>
        private static readonly BitmapSource EmptyMapTile = (BitmapSource)BitmapSource.Create(
            256, 256, 96, 96, PixelFormats.Indexed1,
            new BitmapPalette(new List<Color>{Colors.Transparent}), new byte[8*1024], 32
        ).GetAsFrozen();
    }
}
