/*
 * Serves OGC WMS layers: it builds WMS server containers, turns a capabilities document into a
 * nested tree of display properties, and downloads map images. For a large download,
 * GetDownloadTiles splits the requested pixel area into GetMap tiles, with the size chosen by
 * GetOptimalTileSize. Each tile gets its own request URI, CRS bounds and placement in the output
 * image. DownloadTiles then drains that queue, downloads and size-checks each bitmap, and passes
 * it on to a patch queue. The shared HandleException delegate turns undecodable responses into
 * ServerErrorException, preferring any WMS service exception message found in the response body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF.WMS
{
    /// <summary>
    /// Provides support for accessing OGC WMS maps.
    /// </summary>
    public class WMSMapService : TiledMapServiceBase
    {
        #region fields
        /// <summary>
        /// The maximum number of GetMap requests to process simultaneously by this service if accessing a remote map.
        /// </summary>
        private const int MAX_WAITING_IMAGES = 2;

        /// <summary>
        /// The default size of a download tile (in squared pixels)
        /// </summary>
        private const int DEFAULT_DOWNLOAD_TILE_SIZE = 1024;

        /// <summary>
        /// The maximum size of a single download tile (in bytes)
        /// There is no actual definition of a maximum image size for an OGC GetMap request.
        /// We chose 256 MB because the default maximum memory use (on a 32-bit OS) for an AppDomain is 800 MB, 
        /// and because we want to allow the possibly of downloading several tiles in parallel 
        /// while staying within the maximum memory allowed for an AppDomain.
        /// </summary>
        private const int MAX_DOWNLOAD_TILE_BYTES = 256 * 1024 * 1024;  // 256 MB

        /// <summary>
        /// The maximum tile side (in pixels) used when the maximum request size of a layer is unknown.
        /// </summary>
        private const int DEFAULT_MAX_REQUEST_SIDE = 8192;
        #endregion

        #region methods
        public override MapContainer CreateServer(PersistentMapContainer pmc)
        {
            return new WMSMapServer(pmc);
        }

        public override BitmapSource DownloadFixedImage(MapInfo map, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
        {
            // HandleException is passed along so that a response that cannot be decoded as an
            // image is reported as a server error rather than a raw decoding failure.
            return WMSUtils.DownloadFixedImage(map, cancelToken, progress, HandleException);
        }

		public override IList<ServerProperty> GetServerProperties(RemoteServerInfo rsi, IDictionary<string, object> parameters, CancellationToken cancelToken)
		{
			// Strict axis ordering is on unless the caller's parameters override it; the value
			// must be a boxed bool, or the cast throws InvalidCastException.
			bool strctAxOrdr = true;
			if (parameters.TryGetValue(WMS_STRICT_AXIS_ORDERING_PARAMETER, out object stAx))
			{
				strctAxOrdr = (bool)stAx;
			}

			WMSServerCapabilities caps = WMSUtils.GetServerCapabilities(rsi, strctAxOrdr, cancelToken);
			// Checked after the capabilities request so that a cancellation during the fetch stops
			// the work before any properties are built.
			cancelToken.ThrowIfCancellationRequested();
			return GetServerPropsFromCaps(caps, cancelToken);
		}

		public override MapPreviewController GetPreviewController(MapInfo map, IMapPreviewer previewer)
        {
            // Only WMS layers can be previewed; any other map type is rejected with
            // ArgumentException.
            if (!(map.Map is WMSMapLayer wmsLayer))
                throw new ArgumentException("Map must be a WMSMapLayer", "map");

			return new WMSPreviewController(wmsLayer, map.Style, map.Parameters, previewer);
        }

        public override string ValidateAndFixServerURI(string uri)
        {
            // Relative URIs are accepted here; WMSUtils.ValidateAndFixURI receives the Uri by ref
            // and may replace it, so the returned string reflects its changes.
            if (!Uri.TryCreate(uri, UriKind.RelativeOrAbsolute, out Uri wmsURI))
                throw new UriFormatException("Invalid URL");
            WMSUtils.ValidateAndFixURI(ref wmsURI);
            return wmsURI.ToString();
        }

        /// <inheritdoc/>
        public override IList<string> GetSupportedProtocolVersions() { return null; } // only one protocol supported

		#region tile downloading
        protected override ConcurrentQueue<DownloadTile> GetDownloadTiles(MapInfo map, LatLonBounds downloadArea, System.Drawing.Size downloadSize)
        {
            WMSMapLayer wmsLayer = map.Map as WMSMapLayer;
            if (wmsLayer == null)
                throw new ApplicationException("This service can download maps only from WMS map servers.");

            WMSMapServer wmsSrv = wmsLayer.GetServerContainer() as WMSMapServer;
            if (wmsSrv == null)
                throw new ApplicationException("Cannot find the map server for the given map layer.");
            
            // Every full tile uses this size; the remainders of the division below become narrower
            // or shorter edge tiles.
            System.Drawing.Size wmsTileSize = GetOptimalTileSize(wmsLayer.MaxImageRequestSize, downloadSize);
            ConcurrentQueue<DownloadTile> downloadTiles = new ConcurrentQueue<DownloadTile>();
            Uri mapUri = wmsSrv.GetMapUri;
            string protoVer = wmsSrv.ProtocolVersion;
            string outputFormat = wmsLayer.GetPreferredImageFormat();
            bool strictAxisOrdering = wmsSrv.UseStrictAxisOrdering;
            WMSGetMapLayerInfo[] layerInfos = new[] { new WMSGetMapLayerInfo(wmsLayer.Name, map.Style, map.Parameters) };

            // Converts the geographic download area (longitude as X, latitude as Y, EPSG:4326)
            // into the layer's CRS; tiles are then laid out linearly in CRS units over the
            // transformed rectangle.
            CoordConverter geoToCRS = CoordConverter.Create("EPSG:4326", wmsLayer.CRS, strict: true);
            Rect geoArea = new Rect(new System.Windows.Point(downloadArea.West, downloadArea.South),
                                    new System.Windows.Point(downloadArea.East, downloadArea.North));
            Rect fullCRSBoundsRect = geoToCRS.Transform(geoArea);
            // Fraction of the whole area covered by one full tile per axis. For example, a
            // 1024-pixel tile in a 2500-pixel-wide download gives 0.4096 of the CRS width.
            double scaleFactorX = (double)wmsTileSize.Width / downloadSize.Width;
            double scaleFactorY = (double)wmsTileSize.Height / downloadSize.Height;
            // the width and height of a single WMS tile in CRS units
            double CRSTileWidth = scaleFactorX * fullCRSBoundsRect.Width;
            double CRSTileHeight = scaleFactorY * fullCRSBoundsRect.Height;

            // Example: 2500x1500 with 1024x1024 tiles gives 2 columns with 452 pixels left over
            // and 1 row with 476 left over, so 2 full tiles, 1 right-edge tile, 2 edge tiles at
            // the image top and 1 corner tile, 6 in all.
            int numColTiles = downloadSize.Width / wmsTileSize.Width;       // number of tiles per row
            int leftOverWidth = downloadSize.Width - wmsTileSize.Width * numColTiles;
            int numRowTiles = downloadSize.Height / wmsTileSize.Height;     // number of tiles per column
            int leftOverHeight = downloadSize.Height - wmsTileSize.Height * numRowTiles;

            // add the full-sized tiles
            for (int x = 0; x < numColTiles; x++)
            {
                for (int y = 0; y < numRowTiles; y++)
                {
                    // Row y=0 is placed at the bottom of the output image, because pixel rows grow
                    // downward while CRS Y grows from Rect.Top (the smallest Y) upward. CropRect
                    // equals the requested pixel size, and DownloadTiles checks the returned
                    // bitmap against it.
                    WMSDownloadTile tile = new WMSDownloadTile() {
                        RSI = wmsSrv.RemoteServerInfo,
						ImagePos = new System.Drawing.Point(x * wmsTileSize.Width, downloadSize.Height - (y + 1) * wmsTileSize.Height), 
						CropRect = new Int32Rect(0, 0, wmsTileSize.Width, wmsTileSize.Height)
                    };
                    MapCRSBounds tileCRSBounds = new MapCRSBounds(wmsLayer.CRS, 
                            left: x * CRSTileWidth + fullCRSBoundsRect.Left,
                            right: (x + 1) * CRSTileWidth + fullCRSBoundsRect.Left,
                            bottom: y * CRSTileHeight + fullCRSBoundsRect.Top,
                            top: (y + 1) * CRSTileHeight + fullCRSBoundsRect.Top);
                    tile.URI = WMSUtils.GetMapUri(mapUri, protoVer, layerInfos, tileCRSBounds, outputFormat, wmsTileSize.Width, wmsTileSize.Height, true, strictAxisOrdering);
                    downloadTiles.Enqueue(tile);
                }
            }

            // add the right-side tiles
            if (leftOverWidth > 0)
            {
                // The right-edge strip starts where the last full column ends and runs to the CRS
                // right edge, so rounding in the per-tile width cannot leave a gap.
                double remainderLeftX = numColTiles * CRSTileWidth + fullCRSBoundsRect.Left;
                double rightX = fullCRSBoundsRect.Right;
                int imgPosLeftX = numColTiles * wmsTileSize.Width;
                System.Drawing.Size requestSize = new System.Drawing.Size(leftOverWidth, wmsTileSize.Height);
                for (int y = 0; y < numRowTiles; y++)
                {
                    WMSDownloadTile tile = new WMSDownloadTile() {
                        RSI = wmsSrv.RemoteServerInfo,
						ImagePos = new System.Drawing.Point(imgPosLeftX, downloadSize.Height - (y + 1) * wmsTileSize.Height), 
						CropRect = new Int32Rect(0, 0, requestSize.Width, requestSize.Height)
                    };
                    MapCRSBounds tileCRSBounds = new MapCRSBounds(wmsLayer.CRS, 
                            left: remainderLeftX,
                            right: rightX,
                            bottom: y * CRSTileHeight + fullCRSBoundsRect.Top,
                            top: (y + 1) * CRSTileHeight + fullCRSBoundsRect.Top);
                    tile.URI = WMSUtils.GetMapUri(mapUri, protoVer, layerInfos, tileCRSBounds, outputFormat, requestSize.Width, requestSize.Height, true, strictAxisOrdering);
                    downloadTiles.Enqueue(tile);
                }
            }

            // add the bottom-side tiles
            if (leftOverHeight > 0)
            {
                // The leftover rows cover the largest CRS Y values, which is the top of the image,
                // so these tiles are placed at image row 0.
                double topY = numRowTiles * CRSTileHeight + fullCRSBoundsRect.Top;
                double bottomY = fullCRSBoundsRect.Bottom;
                System.Drawing.Size requestSize = new System.Drawing.Size(wmsTileSize.Width, leftOverHeight);
                for (int x = 0; x < numColTiles; x++)
                {
                    WMSDownloadTile tile = new WMSDownloadTile() {
                        RSI = wmsSrv.RemoteServerInfo,
						ImagePos = new System.Drawing.Point(x * wmsTileSize.Width, 0), 
						CropRect = new Int32Rect(0, 0, requestSize.Width, requestSize.Height)
                    };
                    MapCRSBounds tileCRSBounds = new MapCRSBounds(wmsLayer.CRS, 
                            left: x * CRSTileWidth + fullCRSBoundsRect.Left, 
                            right: (x + 1) * CRSTileWidth + fullCRSBoundsRect.Left,
                            bottom: topY,
                            top: bottomY);
                    tile.URI = WMSUtils.GetMapUri(mapUri, protoVer, layerInfos, tileCRSBounds, outputFormat, requestSize.Width, requestSize.Height, true, strictAxisOrdering);
                    downloadTiles.Enqueue(tile);
                }
            }

            // add bottom right most tile
            if (leftOverWidth > 0 && leftOverHeight > 0)
            {
                // The corner tile covers the leftover width and height together: the top-right
                // corner of the output image and the maximum X and Y in CRS space.
                WMSDownloadTile tile = new WMSDownloadTile() {
                    RSI = wmsSrv.RemoteServerInfo,
					ImagePos = new System.Drawing.Point(numColTiles * wmsTileSize.Width, 0), 
					CropRect = new Int32Rect(0, 0, leftOverWidth, leftOverHeight)
                };
                MapCRSBounds tileCRSBounds = new MapCRSBounds(wmsLayer.CRS, 
                        left: numColTiles * CRSTileWidth + fullCRSBoundsRect.Left, 
                        right: fullCRSBoundsRect.Right,
                        bottom: numRowTiles * CRSTileHeight + fullCRSBoundsRect.Top, 
                        top: fullCRSBoundsRect.Bottom);
                tile.URI = WMSUtils.GetMapUri(mapUri, protoVer, layerInfos, tileCRSBounds, outputFormat, leftOverWidth, leftOverHeight, true, strictAxisOrdering);
                downloadTiles.Enqueue(tile);
            }

            // The queue holds at most (columns + 1) × (rows + 1) tiles, and fewer when the pixel
            // size divides evenly.
            return downloadTiles;
        }

        /// <inheritdoc/>
        protected override void DownloadTiles(ConcurrentQueue<DownloadTile> downloadQueue, 
                                              BlockingCollection<DownloadTile> patchQueue, 
                                              CancellationToken cancelToken,
                                              CancellationTokenSource errorCancellationSource, 
                                              IProgress<Tuple<object, double, TileProgressOperation>> progress,
                                              IGeodeTileGetter tileGetter)
        {
            try
            {
                // TryDequeue lets several callers drain the same queue concurrently, with each
                // tile handed to only one of them; the loop ends when the queue is empty.
                while (true)
                {
                    // get the next tile to download, and stop if there are no more
                    if (!downloadQueue.TryDequeue(out DownloadTile tile))
                        break;
                    WMSDownloadTile wmsTile = tile as WMSDownloadTile;
                    cancelToken.ThrowIfCancellationRequested();

                    // get the tile bitmap
                    GLog.LogInfo("Downloading map Tile: {0}", wmsTile.URI);
                    WebRequest request = wmsTile.URI.CreateWebRequest(wmsTile.RSI);
                    TileProgressAdapter tileProgress = new TileProgressAdapter(wmsTile, TileProgressOperation.DOWNLOAD, progress);
                    // The response is capped at MAX_DOWNLOAD_TILE_BYTES, and HandleException
                    // converts undecodable data into a ServerErrorException.
                    wmsTile.Bitmap = GeodeUtils.DownloadImage(request, MAX_DOWNLOAD_TILE_BYTES, tileProgress, cancelToken, HandleException);

                    // A server may return a different size than requested, for example when it
                    // clamps to its own limits. Such a bitmap would not fit its CropRect in the
                    // output image, so it is rejected.
                    if (wmsTile.Bitmap.PixelWidth != wmsTile.CropRect.Width || wmsTile.Bitmap.PixelHeight != wmsTile.CropRect.Height)
                        throw new ApplicationException("Invalid image returned by server: Image size is incorrect.");

                    // Passing the token lets a blocked Add on a bounded collection end when the
                    // download is cancelled.
                    patchQueue.Add(wmsTile, cancelToken);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                // Any failure other than cancellation trips the shared error source so that others
                // observing it stop too, and then the original exception is rethrown.
                errorCancellationSource.Cancel();
                throw;
            }
        }
		#endregion

		/// <summary>
		/// Processes a ServerProperty collection from the server capabilities, and adds optional properties as needed.
		/// </summary>
		private static IList<ServerProperty> GetServerPropsFromCaps(WMSServerCapabilities caps, CancellationToken cancelToken)
		{
			List<ServerProperty> props = new List<ServerProperty>();

			props.Add(new ServerProperty("Title", caps.Title));
			props.AddOptionalProperty("Description", caps.Abstract);
			props.AddListProperty("Keywords", caps.Keywords);
			// ProtocolVersion is converted with ToString before the optional-property helper sees
			// it.
			props.AddOptionalProperty("WMS Version", caps.ProtocolVersion.ToString());
			props.AddOptionalProperty("Fees", caps.Fees);
			props.AddOptionalProperty("Access Restrictions", caps.AccessConstraints);
			cancelToken.ThrowIfCancellationRequested();

			props.AddContactProperties(caps.Contact);
			// A zero in these capabilities fields means the value is unknown, so the property is
			// left out rather than shown as 0.
			if (caps.LayerLimit != 0) props.AddProperty("Layer Limit", caps.LayerLimit.ToString());
			if (caps.MaxWidth != 0) props.AddProperty("Max. Width", caps.MaxWidth.ToString());
			if (caps.MaxHeight != 0) props.AddProperty("Max. Height", caps.MaxHeight.ToString());
			cancelToken.ThrowIfCancellationRequested();

			props.AddListProperty("Output Formats", caps.GlobalOutputFormats);
			cancelToken.ThrowIfCancellationRequested();
			// Only the first data set, the root layer, is expanded here; its nested layers are
			// added recursively under it by AddLayerProps.
			if (caps.DataSets.Count > 0)
				AddLayerProps(props, caps.DataSets.First() as WMSLayerInfo, cancelToken);

			return props;
		}

		/// <summary>
		/// Processes an WMSLayer from the server capabilities, and adds optional properties as needed.
		/// </summary>
		private static void AddLayerProps(ICollection<ServerProperty> props, WMSLayerInfo layer, CancellationToken cancelToken)
		{
			// add layer properties here
			props.AddOptionalProperty("Description", layer.Abstract);
			props.Add(new ServerProperty("Queryable", layer.Queryable.ToString()));
			props.Add(new ServerProperty("Cascaded", layer.Cascaded.ToString()));
			props.Add(new ServerProperty("Opaque", layer.Opaque.ToString()));
			// The capabilities flag is negative (NoSubsets), so it is inverted to show whether
			// subsets are allowed.
			props.Add(new ServerProperty("Subsets", (!layer.NoSubsets).ToString()));
			cancelToken.ThrowIfCancellationRequested();

			// Fixed dimensions are shown only when both are non-zero; a single known side is not
			// listed.
			if (layer.FixedWidth != 0 && layer.FixedHeight != 0)
			{
				props.Add(new ServerProperty("Fixed Width", layer.FixedWidth.ToString()));
				props.Add(new ServerProperty("Fixed Height", layer.FixedHeight.ToString()));
			}
			cancelToken.ThrowIfCancellationRequested();

			props.AddLatLonBoundsProperty("Bounding Box", layer.GeoBounds);
			cancelToken.ThrowIfCancellationRequested();

			props.AddListProperty("Supported CRS", layer.DataSRS);
			cancelToken.ThrowIfCancellationRequested();

			// Each style becomes its own child node, built by GetStyleProperty; no styles means no
			// entries.
			foreach (MapStyleInfo style in layer.Styles)
			{
				props.Add(GetStyleProperty(style));
			}
			cancelToken.ThrowIfCancellationRequested();

			foreach (MapParameterInfo param in layer.Parameters)
			{
				props.Add(GetParametersProperty(param));
			}
			cancelToken.ThrowIfCancellationRequested();

			// add the sublayers as well
			foreach (WMSLayerInfo sublayer in layer.Layers)
			{
				// Each sublayer becomes a "Layer" node titled with its Title, and its own
				// properties are nested in Children by recursion. The property tree therefore has
				// the same depth as the capabilities layer tree.
				ServerProperty subProps = new ServerProperty("Layer", sublayer.Title);
				AddLayerProps(subProps.Children, sublayer, cancelToken);
				props.Add(subProps);
			}
			cancelToken.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// Processes a style from the server capabilities, and adds optional properties as needed.
		/// </summary>
		private static ServerProperty GetStyleProperty(MapStyleInfo style)
		{
			ServerProperty props = new ServerProperty("Style", style.Title);
			props.Children.AddOptionalProperty("Description", style.Description);
			// Reports only whether at least one legend exists, not the legends themselves.
			props.Children.Add(new ServerProperty("Legend Available", (style.Legends.Count > 0).ToString()));
			return props;
		}

		/// <summary>
		/// Processes a parameter from the server capabilities, and adds optional properties as needed.
		/// </summary>
		private static ServerProperty GetParametersProperty(MapParameterInfo mpi)
		{
			ServerProperty props = new ServerProperty("Parameter", mpi.Name);
			props.Children.AddOptionalProperty("Units", mpi.Units);
			props.Children.AddOptionalProperty("Unit Symbol", mpi.UnitSymbol);
			props.Children.AddOptionalProperty("Default", mpi.DefaultValue);
			props.Children.Add(new ServerProperty("Multivalue", mpi.MultiValueAllowed.ToString()));
			props.Children.Add(new ServerProperty("Use Nearest", mpi.WillUseNearest.ToString()));
			// Extent is added unconditionally, unlike the optional Units, Unit Symbol and Default
			// entries above.
			props.Children.Add(new ServerProperty("Extent", mpi.Extent));
			return props;
		}

        /// <summary>
        /// Returns the optimal tile size (in pixels) for the WMS request on a given download.
        /// </summary>
        /// <param name="maxReqSize">The maximum tile size or Size.Empty if unknown.</param>
        /// <param name="downloadSize">The requested size of the downloaded map area.</param>
        /// <returns>A tile size.</returns>
        private static System.Drawing.Size GetOptimalTileSize(System.Drawing.Size maxReqSize, System.Drawing.Size downloadSize)
        {
            // When no server limit is known, 8192 pixels per side is assumed. Otherwise the
            // smaller of the server's two maximum sides bounds both tile sides.
            int maxSide = maxReqSize.IsEmpty ? DEFAULT_MAX_REQUEST_SIDE : Math.Min(maxReqSize.Width, maxReqSize.Height);
            int smallestSide = Math.Min(DEFAULT_DOWNLOAD_TILE_SIZE, maxSide);
            int smallDownloadSide = Math.Min(downloadSize.Width, downloadSize.Height);
            // A narrow download would waste requests with square tiles. Instead, the short side is
            // taken whole and the other side is stretched to keep about smallestSide² pixels per
            // request, capped by maxSide and by the download's long side. Example: 4000x500 with
            // no limit gives 1024·1024/500 = 2097, so the tile is 2097x500.
            if (smallDownloadSide <= smallestSide)
            {
                int otherSide = Math.Min((smallestSide * smallestSide) / smallDownloadSide, maxSide);
                int longSide = Math.Max(downloadSize.Width, downloadSize.Height);
                if (otherSide > longSide)
                    otherSide = longSide;
                if(downloadSize.Width >= downloadSize.Height)
                    return new System.Drawing.Size(otherSide, smallDownloadSide);
                else
                    return new System.Drawing.Size(smallDownloadSide, otherSide);
            }
            else
                return new System.Drawing.Size(smallestSide, smallestSide);
        }

        /// <summary>
        /// Key looked up in the parameters given to GetServerProperties; its value must be a bool.
        /// </summary>
        public const string WMS_STRICT_AXIS_ORDERING_PARAMETER = "WMS_STRICT_AXIS_ORDER";
		private readonly Action<MemoryStream, Exception> HandleException = (ms, ex) => {
			// The stream is rewound so that the service-exception parser reads the response from
			// its first byte.
			ms.Position = 0;
			string serviceEx = WMSUtils.GetServiceException(ms, "Get map request failed");
			// If the parser returns something other than the fallback text, a WMS service
			// exception message was found and is surfaced directly. Otherwise the decoding error
			// message is reported. Both paths throw, so the delegate never returns normally.
			if (serviceEx != "Get map request failed") throw new ServerErrorException(serviceEx);
			throw new ServerErrorException("Invalid image data returned from server: " + ex.Message);
		};
		#endregion

		#region WMSDownloadTile
		/// <summary>
		/// Same as a <see cref="DownloadTile"/> but contains the tile's URI (needed to retrieve the image).
		/// </summary>
		private class WMSDownloadTile : DownloadTile
		{
			/// <summary>
			/// Set in GetDownloadTiles from WMSUtils.GetMapUri and read by DownloadTiles to create
			/// the web request for this tile.
			/// </summary>
			public Uri URI { get; set; }
		}
		#endregion
	}
}
