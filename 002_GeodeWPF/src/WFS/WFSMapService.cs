/*
 * Serves as the WFS implementation of IMapService: it creates server containers and preview
 * controllers, reports server properties from capabilities, normalizes server URLs and downloads
 * vector data. Legend, DEM and image requests throw NotSupportedException, so vector output is the
 * only data path. A vector download converts the requested lat/lon box into the layer's CRS,
 * returns a cached drawing for that layer and area when present, and otherwise builds a GetFeature
 * request, downloads the response and wraps it as GML unless the server sent an exception report.
 * Capabilities retrieval, request building and caching are delegated to WFSUtils.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Collections.Specialized;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Media.Imaging;
using GeodeWPF.Utils;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.WebUtils;
using GeodeWPFInterop;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF.WFS
{
    /// <summary>
    /// Implementation of IMapService for WFS.
    /// </summary>
    /// <remarks>This class gets discovered and instantiated by the MapServiceFactory on first use.</remarks>
    internal sealed class WFSMapService : IMapService
    {
        /// <inheritdoc />
        public MapPreviewController GetPreviewController(MapInfo map, IMapPreviewer previewer)
        {
            // Previews need a WFSMapLayer because the controller is built from the layer itself.
            if (!(map.Map is WFSMapLayer layer))
            {
                throw new ArgumentException("Map must be a WFSMapLayer", "map");
            }
            return new WFSPreviewController(layer, previewer);
        }

        /// <inheritdoc />
        public MapContainer CreateServer(PersistentMapContainer pmc)
        {
            // Restores a server, with its saved child layers, from persisted data.
            return new WFSMapServer(pmc);
        }

        /// <inheritdoc />
        public BitmapSource DownloadLegendImage(MapInfo map, MapLegendInfo legend, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
        {
            throw new NotSupportedException("This server does not support legends.");
        }

        /// <inheritdoc />
        public GeodeLattice DownloadDEM(MapInfo map, LatLonBounds downloadArea, System.Drawing.Size? downloadSize, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
        {
            throw new NotSupportedException("This server does not provide DEM/Grid data.");
        }

        /// <inheritdoc />
        public BitmapSource DownloadFixedImage(MapInfo map, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
        {
            throw new NotSupportedException("This server does not provide image data.");
        }

        /// <inheritdoc />
        public InteropCachedBitmap DownloadImage(MapInfo map, LatLonBounds downloadArea, System.Drawing.Size downloadSize, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
        {
            throw new NotSupportedException("This server does not provide image data.");
        }

        /// <inheritdoc />
        public GeodeVectorDrawing DownloadVector(MapInfo map, LatLonBounds downloadArea, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
        {
            // A null progress is swapped for a no-op reporter so later Report calls need no null
            // checks.
            progress = progress ?? new NullProgress<Tuple<double, string>>();
            // Conversion throws when the CRS is unknown; an empty converted rectangle stops the
            // download before any request is made.
            var bounds = GetDownloadArea(map.Map, downloadArea);
            if (bounds.ToRect().IsEmpty)
            {
                throw new InvalidOperationException("The selected bounds are outside the bounds of the selected feature.");
            }

            if (map.Map is WFSMapLayer layer)
            {
                // The cache key uses the layer and the lat/lon area, not the converted bounds; a
                // hit reports full progress (1.0) and skips the network.
                var cacheKey = WFSUtils.GetDataCacheID(layer, downloadArea);
                if (WFSUtils.DataCache.Get(cacheKey) is GeodeVectorDrawing cachedVector)
                {
                    progress.Report(Tuple.Create(1.0, string.Empty));
                    return cachedVector;
                }
            }
            return DownloadVectorData(map, downloadArea, bounds, progress, cancelToken);
        }

        /// <summary>
        /// Builds a rectangle from the south-west to the north-east corner and reprojects it from
        /// EPSG:4326 into the map's CRS. Example: West -10, South 40, East 5, North 50 gives a
        /// rectangle at (-10, 40) that is 15 wide and 10 high before conversion.
        /// </summary>
        private static MapCRSBounds GetDownloadArea(MapContainer map, LatLonBounds downloadArea)
        {
            // WFS uses a bounding box for download. Convert it to a rectangle.
            if (map.CRS == null)
            {
                throw new InvalidOperationException("Map CRS is unknown");
            }
            var initRect = new Rect(new Point(downloadArea.West, downloadArea.South), new Point(downloadArea.East, downloadArea.North));
            var converter = CoordConverter.Create("EPSG:4326", map.CRS, true);
            return new MapCRSBounds(map.CRS, converter.Transform(initRect));
        }

        // This is made public so that the preview control can use it
        public static GeodeVectorDrawing DownloadVectorData(MapInfo map, LatLonBounds geoBounds, MapCRSBounds bounds, IProgress<Tuple<double, string>> progress, CancellationToken cancelToken)
        {
            // Needs both boxes: geoBounds and bounds are both given to the GetFeature URI, and
            // bounds becomes the drawing's extent.
            progress.Report(Tuple.Create(0.0, string.Empty));

            if (!(map.Map is WFSMapLayer layer))
            {
                throw new InvalidOperationException("The given map layer does not support the WFS protocol.");
            }
            // A new RemoteServerInfo carries the request URI, so the layer's own server info is
            // left unchanged.
            var newInfo = new RemoteServerInfo(layer.RemoteServerInfo)
            {
                URI = WFSUtils.CreateGetFeatureUri(layer.GetFeatureURI, layer.WFSVersion, layer, geoBounds, bounds).ToString()
            };
            GLog.LogInfo("Starting download: {0}", newInfo.URI);

            var webProgress = new WebDocProgressAdapter("Downloading data...", progress);
            // doc is disposed when the block ends; its document is handed to the drawing through
            // Release() before that.
            using (var doc = WebDoc.GetWebDoc(newInfo, null, webProgress, cancelToken))
            {
                // A server can answer with an exception report instead of data; its text is read
                // from the downloaded file and raised as ServerErrorException.
                if (WFSUtils.IsExceptionReportFile(doc.Document.Path))
                {
                    // Load the server response
                    throw new ServerErrorException(WFSUtils.ReadExceptionReportFromFile(doc.Document.Path, "Server error", cancelToken));
                }
                return new GeodeVectorDrawing(bounds, doc.Document.Release(), "application/gml");
            }
        }

        /// <inheritdoc />
        public IList<ServerProperty> GetServerProperties(RemoteServerInfo rsi, IDictionary<string, object> parameters, CancellationToken cancelToken)
        {
            // TryGetValue leaves value null when the key is absent, and the as cast gives null for
            // any non-MMRVersion value; either way the server chooses the version.
            parameters.TryGetValue("WFSVersion", out object value);
            MMRVersion version = value as MMRVersion; // This value may be null
            WFSServiceCapabilities caps = WFSUtils.GetServerCapabilities(rsi, version, cancelToken);
            cancelToken.ThrowIfCancellationRequested();
            return GetServerPropsFromCaps(caps, cancelToken);
        }

        /// <summary>
        /// Properties are added in display order: service details, contact, shared output formats,
        /// then one node per data set.
        /// </summary>
        private static IList<ServerProperty> GetServerPropsFromCaps(WFSServiceCapabilities caps, CancellationToken cancelToken)
        {
            var props = new List<ServerProperty>();
            // Service info
            props.AddProperty("Title", caps.Title);
            props.AddOptionalProperty("Description", caps.Abstract);
            props.AddListProperty("Keywords", caps.Keywords);
            props.AddOptionalProperty("WFS Version", caps.ProtocolVersion.ToString());
            props.AddOptionalProperty("Fees", caps.Fees);
            props.AddOptionalProperty("Access Restrictions", caps.AccessConstraints);

            // Contact info
            props.AddContactProperties(caps.Contact);
            cancelToken.ThrowIfCancellationRequested();

            // Global/Shared formats
            props.AddListProperty("Output Formats", caps.GlobalOutputFormats);

            // Data sets
            foreach (var info in caps.DataSets)
            {
                // Each data set is treated as a WFSFeature.
                AddFeatureProps(props, info as WFSFeature);
            }

            return props;
        }

        /// <summary>
        /// Groups a feature's ID, bounds and CRS list under one node titled with the feature's
        /// title; the bounding box is added only when bounds exist.
        /// </summary>
        private static void AddFeatureProps(ICollection<ServerProperty> props, WFSFeature feature)
        {
            var fNode = new ServerProperty("feature", feature.Title);
            fNode.Children.AddProperty("Internal ID", feature.ID);
            if (feature.GeoBounds != null)
            {
                fNode.Children.AddLatLonBoundsProperty("Bounding Box", feature.GeoBounds);
            }
            fNode.Children.AddListProperty("Supported CRS", feature.DataSRS);
            props.Add(fNode);
        }

        /// <inheritdoc />
        public string ValidateAndFixServerURI(string uri)
        {
            // Relative or malformed input is rejected rather than guessed at.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri uriInfo))
            {
                throw new UriFormatException("Invalid URL for WFS Server");
            }

            var builder = new UriBuilder(uriInfo);
            // Removes request-specific parameters so the stored URL names only the service
            // endpoint; e.g. a query of SERVICE=WFS&REQUEST=GetCapabilities&map=x keeps only
            // map=x.
            NameValueCollection query = HttpUtility.ParseQueryString(builder.Query);
            foreach (string param in WCSUrlRemoveParams)
            {
                query.Remove(param);
            }
            builder.Query = QueryFormatter.ToQueryString(query);
            return builder.Uri.ToString();
        }

        /// <inheritdoc />
        public IList<string> GetSupportedProtocolVersions()
        {
            // Index 0 holds null, meaning the server picks the version, so callers must handle a
            // null entry.
            IList<string> strVersions = WFSUtils.GetSupportedVersions().Select(x => x.ToString()).ToList();
            // Insert a string representing "let the server tell us the version"
            strVersions.Insert(0, null);
            return strVersions;
        }

        /// <inheritdoc />
        public ISet<MapDataType> GetImpliedMapDataTypes()
        {
            // WFS is always vector data
            return new HashSet<MapDataType> { MapDataType.VECTOR };
        }

        /// <summary>
        /// Query parameter names stripped by ValidateAndFixServerURI, since requests add their own
        /// values for them.
        /// </summary>
        private static readonly string[] WCSUrlRemoveParams = { "SERVICE", "REQUEST", "VERSION" };
    }
}
