/*
 * Implements the map-service contract for WCS elevation servers. It creates preview controllers
 * and server containers, turns a capabilities document into a property tree, strips protocol keys
 * from server URLs, and downloads DEM coverage. For a download, GetDownloadArea converts the
 * requested lat/lon box into the map's CRS. DownloadAllData then builds a GetCoverage URI, fetches
 * the response and returns the first non-XML part as a file-backed lattice. Image, vector and
 * legend downloads throw NotSupportedException. Capabilities are fetched through WCSUtils and
 * flattened by GetServerPropsFromCaps, which calls AddCoverageProps once for each data set.
 */
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WebUtils;
using GeodeWPF.WCS.XML;
using GeodeWPFInterop;
using GeodeWPFInterop.CoordLib;
using MapControl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GeodeWPF.WCS
{
    internal sealed class WCSMapService : IMapService
    {
        /// <summary>
        /// Query keys that ValidateAndFixServerURI removes from a server URL; every other query
        /// parameter is kept.
        /// </summary>
        private static readonly string[] WCSUrlRemoveParams = new string[] { "SERVICE", "REQUEST", "ACCEPTVERSIONS", "VERSION" };

        #region ServerCode

        /// <inheritdoc />
        /// <exception cref="ArgumentException"></exception>
        public MapPreviewController GetPreviewController(MapInfo map, IMapPreviewer previewer)
        {
            // Only WCS layers can be previewed; any other layer type raises ArgumentException
            // instead of producing a controller.
            WCSMapLayer l = map.Map as WCSMapLayer;
            if (l == null) {
                throw new ArgumentException("Map must be a WCSMapLayer", "map");
            }
            return new WCSPreviewController(l, previewer);
        }

        /// <inheritdoc />
        public MapContainer CreateServer(PersistentMapContainer pmc)
        {
            return new WCSMapServer(pmc);
        }
        #endregion

        /// <inheritdoc />
        public IList<ServerProperty> GetServerProperties(RemoteServerInfo rsi, IDictionary<string, object> parameters, 
            CancellationToken cancelToken)
        {
            // TryGetValue leaves v null when the key is absent, and the as cast also gives null
            // for any value that is not an MMRVersion, so in both cases a null version reaches
            // GetServerCapabilities.
            parameters.TryGetValue("WCSVersion", out object v);
            MMRVersion version = v as MMRVersion;
            WCSServerCapabilities caps = WCSUtils.GetServerCapabilities(rsi, version, cancelToken);
            // Checked again after the request, so a cancel that arrives during the capabilities
            // fetch stops the call before the property list is built.
            cancelToken.ThrowIfCancellationRequested();
            
            return GetServerPropsFromCaps(caps, cancelToken);
        }

        /// <inheritdoc />
        /// <exception cref="System.UriFormatException"></exception>
        public string ValidateAndFixServerURI(string uri)
        {
            Uri tmp;
            // Only absolute URIs pass; a relative text such as "wcs?map=a" fails TryCreate and
            // raises UriFormatException.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out tmp)) {
                throw new UriFormatException("Invalid URL for WCS Server");
            }
            var builder = new UriBuilder(tmp);

            var qsColl = HttpUtility.ParseQueryString(builder.Query);
            foreach (string p in WCSUrlRemoveParams) {
                qsColl.Remove(p);
            }
            builder.Query = WebUtils.QueryFormatter.ToQueryString(qsColl);

            return builder.Uri.ToString();
        }

        /// <inheritdoc />
        public IList<string> GetSupportedProtocolVersions()
        {
            // Add an empty value to for "automatic" detection
            var l = XML.Utils.GetSupportedVersions().Select(x => x.ToString()).ToList();
            // The null is inserted after the versions are converted to strings, so it stays null
            // rather than becoming a version text, and it is the first entry.
            l.Insert(0, null);
            return l;
        }

        /// <inheritdoc />
        public ISet<MapDataType> GetImpliedMapDataTypes()
        {
            // A WCS server is reported as serving only elevation data, so the set has the single
            // DEM entry.
            return new HashSet<MapDataType> { MapDataType.DEM };
        }
        #region DataDownload

        /// <inheritdoc />
        /// <exception cref="System.InvalidOperationException">The selected bounds are outside the bounds of the map.</exception>
        /// <exception cref="System.OperationCanceledException"/>
        public GeodeLattice DownloadDEM(MapInfo map, LatLonBounds downloadArea, System.Drawing.Size? downloadSize, CancellationToken cancelToken, 
            IProgress<Tuple<double, string>> progress)
        {
            // A no-op progress sink replaces null, so DownloadAllData can call Report without
            // checking.
            progress = progress ?? new NullProgress<Tuple<double, string>>();
            // Throws InvalidOperationException when the map's CRS is unknown; otherwise gives the
            // requested area in map CRS units.
            Rect bounds = GetDownloadArea(map.Map, downloadArea);

            // An empty rectangle from the transform is taken to mean the area does not overlap the
            // server's map.
            if (bounds.IsEmpty) {
                throw new InvalidOperationException("The selected bounds are outside the bounds of the selected map server.");
            }
            return DownloadAllData(map, bounds, downloadSize, progress, cancelToken);
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException"></exception>
        public System.Windows.Media.Imaging.BitmapSource DownloadFixedImage(MapInfo map, 
            CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException"></exception>
        public InteropCachedBitmap DownloadImage(MapInfo map, LatLonBounds downloadArea, System.Drawing.Size downloadSize, 
            CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException"></exception>
        public GeodeVectorDrawing DownloadVector(MapInfo map, LatLonBounds downloadArea, 
            CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
        {
            throw new NotSupportedException("This server does not provide vector data.");
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException"></exception>
        public System.Windows.Media.Imaging.BitmapSource DownloadLegendImage(MapInfo map, MapLegendInfo legend, 
            CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
        {
            throw new NotSupportedException("This server does not support legends.");
        }
        /// <exception cref="InvalidOperationException">The given map layer does not support the WCS protocol.</exception>
        /// <exception cref="System.OperationCanceledException"/>
        private static GeodeLattice DownloadAllData(MapInfo map, Rect bounds, System.Drawing.Size? downloadSize, IProgress<Tuple<double, string>> progress,
            CancellationToken cancelToken)
        {
            // Reported before the layer check, so even a failing call shows 0 % once.
            progress.Report(Tuple.Create(0.0, "Downloading data..."));
            WCSMapLayer l = map.Map as WCSMapLayer;
            if (l == null) {
                throw new InvalidOperationException("The given map layer does not support the WCS protocol.");
            }

            // The chosen format is used twice: in the GetCoverage request and, through
            // GetMimeFormat, as the file type of the returned lattice.
            string format = WCSUtils.GetDownloadFormat(l);
            string interp = WCSUtils.GetDownloadInterpolation(l);
            // A new server info is built from the layer's, with its URI replaced by the
            // GetCoverage request for these bounds, size, format and interpolation.
            RemoteServerInfo rsi = new RemoteServerInfo(l.RemoteServerInfo) {
                URI = WCSUtils.CreateGetCoverageUri(l.GetCoverageUrl, l.WCSVersion, l, bounds, format, downloadSize, interp).ToString()
            };

            GLog.LogInfo("Starting download: {0}", rsi.URI);
            var docprog = new WebDocProgressAdapter("Downloading data...", progress);
            // The using block disposes the whole response once a part has been returned or an
            // exception thrown.
            using (WebDoc doc = WebDoc.GetWebDoc(rsi, null, docprog, cancelToken)) {
                // Parts are checked in order. An XML part that carries a service exception stops
                // the loop with a WebException, while one without an error is skipped. The first
                // non-XML part becomes the result.
                foreach (WebDoc part in doc.GetMultipartResponseDocs()) {
                    // Check for XML (service-exceptions/multipart)
                    if (System.Net.Http.Headers.MediaTypeHeaderValue.Parse(part.ContentType).MediaType.ToLower().EndsWith("xml")) {
                        string error = WCSUtils.GetServiceException(part.Document.Path, "Server error downloading data");
                        if (!string.IsNullOrEmpty(error)) {
                            throw new System.Net.WebException(error);
                        }
                    } else {
                        return new GeodeLattice {
                            LatType = GeodeLattice.LatticeType.FROM_FILE,
                            DataFilePath = part.Document.Release(),
                            DataFileType = WCSUtils.GetMimeFormat(format)
                        };
                    }
                }
                // Reached when there were no parts, or when every part was XML without an error
                // message.
                throw new InvalidOperationException("Unable to extract data from server response of type '" + doc.ContentType + "'");
            }
        }

        private static Rect GetDownloadArea(MapContainer map, LatLonBounds downloadArea)
        {
            // Without a source CRS the lat/lon box cannot be transformed.
            if (map.CRS == null) {
                throw new InvalidOperationException("Map CRS is currently unknown.");
            }

            // X is longitude and Y is latitude. For West 10, South 40, East 12, North 41 the
            // rectangle is X 10, Y 40, width 2, height 1.
            var dlRect = new Rect(new Point(downloadArea.West, downloadArea.South), new Point(downloadArea.East, downloadArea.North));
            return CoordConverter.Create("EPSG:4326", map.CRS, true).Transform(dlRect);
        }
        #endregion


        #region Server Capabilities
        /// <summary>
        /// Cancellation is checked once, after the contact details and before the format and
        /// coverage entries.
        /// </summary>
        private static IList<ServerProperty> GetServerPropsFromCaps(WCSServerCapabilities caps, CancellationToken cancelToken)
        {
            List<ServerProperty> list = new List<ServerProperty>();
            list.AddProperty("Title", caps.Title);
            list.AddOptionalProperty("Description", caps.Abstract);
            list.AddListProperty("Keywords", caps.Keywords);
            list.AddOptionalProperty("WCS Version", caps.ProtocolVersion.ToString());
            list.AddOptionalProperty("Fees", caps.Fees);
            list.AddOptionalProperty("Access Restrictions", caps.AccessConstraints);
            list.AddContactProperties(caps.Contact);
            cancelToken.ThrowIfCancellationRequested();
            list.AddListProperty("Output Formats", caps.GlobalOutputFormats);
                      

            // Each data set adds one "Coverage" group under the server-level entries.
            foreach (var ds in caps.DataSets) {
                AddCoverageProps(list, ds as WCSCoverage);
            }

            return list;
        }

        private static void AddCoverageProps(ICollection<ServerProperty> props, WCSCoverage coverage)
        {
            ServerProperty sp = new ServerProperty("Coverage", coverage.Title);
            sp.Children.AddProperty("Internal ID", coverage.ID);
            if (coverage.SubtypeHierarchy != null) {
                // The array is cloned so that Reverse leaves the coverage's own hierarchy
                // untouched; {"b", "a"} is shown as "a/b".
                string[] hier = (string[])coverage.SubtypeHierarchy.Clone();
                Array.Reverse(hier);
                string subtype = string.Join("/", hier);
                sp.Children.AddProperty("Subtype", subtype);
            }
            // The bounding box entry appears only when the coverage has geographic bounds, while
            // the CRS list entry is always added.
            if (coverage.GeoBounds != null) {
                sp.Children.AddLatLonBoundsProperty("Bounding Box", coverage.GeoBounds);
            }
            sp.Children.AddListProperty("Supported CRS", coverage.DataSRS);
            props.Add(sp);
        }
        #endregion //Server Capabilities
    }
}
