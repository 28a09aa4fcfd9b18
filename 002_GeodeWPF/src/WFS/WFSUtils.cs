/*
 * Static helpers for WFS servers: they build GetCapabilities and GetFeature request URIs and read
 * capabilities documents and exception reports from files or streams. Each XML read moves to the
 * root element, asks the reader for the document's version, and hands the reader to that version's
 * handler from protocolVersions; a version that is not listed throws NotSupportedException. The
 * class also keeps one process-wide in-memory cache of downloaded feature data, keyed by server
 * URI, layer ID and area.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Cache;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Threading;
using System.Text;
using System.Web;
using System.Xml;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.OGC;
using GeodeWPF.Utils;
using GeodeWPF.WebUtils;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF.WFS {
    public static class WFSUtils {

        /// <summary>
        /// Get a WFS services's capabilities via a GetCapabilities request.
        /// </summary>
        public static WFSServiceCapabilities GetServerCapabilities(
            RemoteServerInfo server, MMRVersion protocolVersion, CancellationToken cancelToken
        ) {
            GLog.LogInfo("Reading WFS capabilities from: {0}", server.URI);
            var caps = CreateCapabilitiesRequestUri(server.URI, protocolVersion);
            // A copy of the server info with its URI replaced by the request URI, so the caller's
            // object keeps its own URI.
            var newInfo = new RemoteServerInfo(server);
            newInfo.URI = caps.ToString();
            using (var doc = WebDoc.GetWebDoc(
                newInfo, "text/html,application/xhtml+xml,application/xml", null, cancelToken
            )) {
                try {
                    return ReadCapsFromFile(doc.Document.Path, cancelToken);
                } catch (XmlException xe) {
                    // Rewrapped with the server URI and a hint, with the original exception kept
                    // as InnerException.
                    throw new XmlException(
                        "Invalid WFS capabilities document.\n" +
                        "This server (" + server.URI + ") may be experiencing temporary problems or may not be a WFS server.\n" +
                        "Document error:\n" + xe.Message, xe);
                }
            }
        }

        /// <summary>
        /// Create the URI for asking a server for its capabilities.
        /// </summary>
        public static Uri CreateCapabilitiesRequestUri(string serverUri, MMRVersion protocolVersion) {
            var uriBuilder = new UriBuilder(serverUri);
            // Existing query parameters are kept, and SERVICE, REQUEST and VERSION overwrite any
            // same-named ones; VERSION is left out when no version is given.
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            query["SERVICE"] = "WFS";
            query["REQUEST"] = "GetCapabilities";
            if (protocolVersion != null) {
                query["VERSION"] = protocolVersion.ToString();
            }
            uriBuilder.Query = QueryFormatter.ToQueryString(query);
            return uriBuilder.Uri;
        }

		/// <summary>
		/// Given a path to a WFS capabilities file, read the capabilities.
		/// </summary>
        public static WFSServiceCapabilities ReadCapsFromFile(
            string fpath, CancellationToken cancelToken
        ) {
            using (var fs = File.Open(fpath, System.IO.FileMode.Open, FileAccess.Read)) {
                var encoding = GeodeWPF.Utils.XmlUtils.GetEncoding(fs);
                // Detecting the encoding reads from the file, so the position is reset before
                // parsing.
                fs.Position = 0;
                return ReadCapsFromStream(fs, encoding, cancelToken);
            }
        }

		/// <summary>
		/// Given a stream that is expected to contain a WFS capabilities document, read the
        /// capabilities.
		/// </summary>
        /// <exception cref="InvalidDataException">
        /// If the given document is not a WFS capabilities document.
        /// </exception>
        public static WFSServiceCapabilities ReadCapsFromStream(
            Stream s, Encoding encoding, CancellationToken cancelToken
        ) {
            StreamReader sr = null;
            try {
                sr = new StreamReader(s, encoding);
                // s is cleared once the StreamReader wraps it, and sr once the XmlReader exists,
                // so the finally block disposes sr only if setup failed before the XmlReader was
                // created.
                s = null;
                var xrSettings = new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Ignore,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true,
                    IgnoreWhitespace = true,
                    CloseInput = false
                };
                using (var xr = XmlReader.Create(sr, xrSettings)) {
                    sr = null;
                    xr.MoveToContent();
                    var p = GetProtocolVersionHandler(xr.GetMMRVersion());
                    // A server exception report becomes a ServerErrorException rather than a
                    // format error.
                    if (p.IsExceptionReport(xr)) {
                        throw new ServerErrorException(p.ReadExceptionReport(
                            xr, "Server error"
                        ));
                    }
                    if (!p.IsCapabilitiesDocument(xr)) {
                        throw new InvalidDataException(
                            "The given document is not a WFS capabilities document."
                        );
                    }
                    cancelToken.ThrowIfCancellationRequested();
                    return p.ReadServerCapabilities(xr, cancelToken);
                }
            } finally {
                sr?.Dispose();
            }
        }

        /// <summary>
        /// Test if the given version of WFS is supported in this version of GEODE.
        /// </summary>
        public static bool IsSupportedVersion(MMRVersion version) {
            // Exact key lookup using MMRVersion's equality.
            return protocolVersions.ContainsKey(version);
        }

        /// <summary>
        /// Get the WFS versions supported by this version of GEODE.
        /// </summary>
        public static ICollection<MMRVersion> GetSupportedVersions() {
            // Returns the dictionary's own key collection, not a copy.
            return protocolVersions.Keys;
        }

        /// <summary>
        /// One handler for each supported version: 1.0.0, 1.1.0 and 2.0.0.
        /// </summary>
        private static readonly IDictionary<MMRVersion, IProtocolUtils> protocolVersions =
            new Dictionary<MMRVersion,IProtocolUtils> {
            { new MMRVersion(1, 0, 0), new ProtocolUtils_1_0_x() },
            { new MMRVersion(1, 1, 0), new ProtocolUtils_1_1_x() },
            { new MMRVersion(2, 0, 0), new ProtocolUtils_2_0_x() }
        };

        private static IProtocolUtils GetProtocolVersionHandler(MMRVersion version) {
            IProtocolUtils h;
            if (!protocolVersions.TryGetValue(version, out h)) {
                throw new NotSupportedException(string.Format(
                    "WFS version {0} is not supported at this time.", version
                ));
            }
            return h;
        }

        public static bool IsSupportedFeature(WFSFeature feature) {
            // A feature without geographic bounds is unsupported; otherwise at least one of its
            // data SRS values must be a CRS the converter supports, so an empty list gives false.
            if (feature.GeoBounds == null) { return false; }
            return feature.DataSRS.Any(
                crs => CoordConverter.IsSupportedCRS(crs));
        }

        public static Uri CreateGetFeatureUri(
            Uri serverUri, MMRVersion protocolVer, WFSMapLayer mapLayer, LatLonBounds geoBounds, MapCRSBounds bounds
        ) {
            // The GetFeature URI format comes from the version handler, and an unsupported version
            // throws.
            return GetProtocolVersionHandler(protocolVer).CreateGetFeatureUri(
                serverUri, protocolVer, mapLayer, geoBounds, bounds
            );
        }

        /// <summary>
        /// Shallow test to see if the given file is an OGC exception report.
        /// </summary>
        public static bool IsExceptionReportFile(string fpath) {
            // Any failure, such as a missing file, non-XML content or an unsupported version,
            // gives false instead of an exception, and only the root element is examined.
            try {
                using (var fs = File.Open(fpath, System.IO.FileMode.Open, FileAccess.Read)) {
                    var encoding = GeodeWPF.Utils.XmlUtils.GetEncoding(fs);
                    fs.Position = 0;
                    using (var s = new StreamReader(fs, encoding)) {
                        var xrSettings = new XmlReaderSettings {
                            DtdProcessing = DtdProcessing.Ignore,
                            IgnoreComments = true,
                            IgnoreProcessingInstructions = true,
                            IgnoreWhitespace = true,
                            CloseInput = false
                        };
                        using (var xr = XmlReader.Create(s, xrSettings)) {
                            xr.MoveToContent();
                            return GetProtocolVersionHandler(xr.GetMMRVersion()).IsExceptionReport(xr);
                        }
                    }
                }
            } catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Read an exception report from a file.
        /// </summary>
        public static string ReadExceptionReportFromFile(
            string fpath, string context, CancellationToken cancelToken
        ) {
            using (var fs = File.Open(fpath, System.IO.FileMode.Open, FileAccess.Read)) {
                var encoding = GeodeWPF.Utils.XmlUtils.GetEncoding(fs);
                fs.Position = 0;
                return ReadExceptionReportFromStream(fs, encoding, context, cancelToken);
            }
        }

        /// <summary>
        /// Read an exception report from a stream.
        /// </summary>
        public static string ReadExceptionReportFromStream(
            Stream s, Encoding encoding, string context, CancellationToken cancelToken
        ) {
            StreamReader sr = null;
            try {
                sr = new StreamReader(s, encoding);
                s = null;
                var xrSettings = new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Ignore,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true,
                    IgnoreWhitespace = true,
                    CloseInput = false
                };
                using (var xr = XmlReader.Create(sr, xrSettings)) {
                    sr = null;
                    xr.MoveToContent();
                    var protocolVer = xr.GetMMRVersion();
                    var h = GetProtocolVersionHandler(protocolVer);
                    // Cancellation is checked after the handler is chosen; a document that parses
                    // but is not an exception report gives null.
                    cancelToken.ThrowIfCancellationRequested();
                    if (h.IsExceptionReport(xr)) {
                        return h.ReadExceptionReport(xr, context);
                    }
                    return null;
                }
            } finally {
                sr?.Dispose();
            }
        }

        public static ObjectCache DataCache {
            // The cache is created on first use and shared by the whole process.
            get { return dataCache.Value; }
        }
        private static readonly Lazy<ObjectCache> dataCache = new Lazy<ObjectCache>(
            () => { return new MemoryCache("WFSDataCache"); }
        );

        public static string GetDataCacheID(WFSMapLayer map, LatLonBounds area)
        {
            // The key joins server URI, layer ID and the area's string form with '|', so the same
            // area on the same layer of the same server maps to one entry.
            var sb = new StringBuilder(map.RemoteServerInfo.URI);
            sb.Append("|").Append(map.ID).Append("|").Append(area);
            return sb.ToString();
        }
    }
}
