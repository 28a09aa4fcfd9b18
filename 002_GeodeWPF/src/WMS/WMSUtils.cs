/*
 * Builds OGC Web Map Service request URIs and reads the capabilities documents that servers
 * return. GetServerCapabilities builds a GetCapabilities URI and downloads the response to a
 * temporary file with GetCapabilitiesDoc. It then parses that file through ReadCapsFromStream and
 * ParseCapabilities. If the server declares a version IsKnownWMSVersion rejects, it retries once
 * with DEFAULT_WMS_VERSION. GetMapUri turns layers and bounds into a GetMap query whose CRS key
 * and BBOX axis order depend on the protocol version, and DownloadFixedImage uses it to fetch a
 * single-layer image. Service exception reports are turned into readable messages by
 * GetServiceException.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Media.Imaging;
using System.Xml;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WebUtils;
using System;

namespace GeodeWPF.WMS
{
    internal static class WMSUtils
    {
        #region Constants

        /// <summary>
        /// Query-string keys of the WMS protocol. The requests set them, and ValidateAndFixURI
        /// removes every one of them from a URI.
        /// </summary>
        private const string SERVICE_PARAM = "SERVICE";
        private const string REQUEST_PARAM = "REQUEST";
        private const string VERSION_PARAM = "VERSION";
        private const string SRS_PARAM = "SRS";
        private const string CRS_PARAM = "CRS";
        private const string BBOX_PARAM = "BBOX";
        private const string LAYERS_PARAM = "LAYERS";
        private const string STYLES_PARAM = "STYLES";
        private const string FORMAT_PARAM = "FORMAT";
        private const string WIDTH_PARAM = "WIDTH";
        private const string HEIGHT_PARAM = "HEIGHT";
        private const string TRANSPARENT_PARAM = "TRANSPARENT";
        private const string EXCEPTIONS_FORMAT_PARAM = "EXCEPTIONS";

        private const string WMS_SERVICE_NAME = "WMS";
        private const string EXCEPTIONS_XML = "XML";

        private const string CAPABILITIES_COMMAND = "GetCapabilities";
        private const string GETMAP_COMMAND = "GetMap";

        /// <summary>
        /// Version sent on the second capabilities attempt, after the server's own unrequested
        /// version was not recognised.
        /// </summary>
        public static readonly MMRVersion DEFAULT_WMS_VERSION = new MMRVersion("1.3.0");

        #endregion Constants

        #region Capabilities Document Handling

        /// <summary>
        /// Any query parameters already present on the server address are kept, and SERVICE and
        /// REQUEST overwrite same-named ones. VERSION is only written when a version is passed, so
        /// with null any VERSION already in the address is left as it is.
        /// </summary>
        public static Uri CreateCapabilitiesUri(string server, MMRVersion version = null)
        {
            var uri = new UriBuilder(server);
            var parms = HttpUtility.ParseQueryString(uri.Query);
            parms[SERVICE_PARAM] = WMS_SERVICE_NAME;
            parms[REQUEST_PARAM] = CAPABILITIES_COMMAND;
            if (version != null) { parms[VERSION_PARAM] = version.ToString(); }
            uri.Query = QueryFormatter.ToQueryString(parms);
            return uri.Uri;
        }

        /// <summary>
        /// Public entry point: the first attempt sends no VERSION, letting the server answer with
        /// its own preferred version.
        /// </summary>
        public static WMSServerCapabilities GetServerCapabilities(RemoteServerInfo server,
            bool useStrictAxisOrdering,
            CancellationToken cancelToken)
        {
            return GetServerCapabilities(server, useStrictAxisOrdering, null, cancelToken);
        }

        /// <summary>
        /// A null version means the first attempt, and a non-null one the retry. The retry is the
        /// only way the recursion at the end of this method is reached twice, so there are at most
        /// two downloads.
        /// </summary>
        private static WMSServerCapabilities GetServerCapabilities(RemoteServerInfo server,
            bool useStrictAxisOrdering,
            MMRVersion version,
            CancellationToken cancelToken)
        {
            var uri = CreateCapabilitiesUri(server.URI, version);
            GLog.LogInfo("Reading WMS capabilities from: {0}", uri);
            cancelToken.ThrowIfCancellationRequested();
            // The downloaded document lives in a temporary file, which this TempFile wraps so it
            // is tied to this using block.
            using (var tempFile = new TempFile(
                GetCapabilitiesDoc(uri, server.UserAgent, server.Credentials, server.Proxy,
                    server.Timeout, cancelToken)))
            {
                using (var stream = File.Open(tempFile.Path, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        return ReadCapsFromStream(stream, useStrictAxisOrdering, cancelToken);
                    }
                    catch (NotSupportedException e)
                    {
                        // An unknown version is retried only on the first attempt and only when
                        // GetWMSVersion tagged the exception. Any other NotSupportedException, or
                        // a failure on the retry, propagates.
                        if (version != null || !e.Data.Contains("WMSVersion"))
                            throw;

                        // we've not already tried with another version, so try again
                    }
                    catch (XmlException ex)
                    {
                        // Malformed XML is reported as NotSupportedException, but without the
                        // WMSVersion tag, so the check above never turns it into a retry.
                        throw new NotSupportedException("Invalid WMS capabilities response document." +
                                                        $"This server ({server.URI}) may be experiencing temporary problems " +
                                                        "or may not be a WMS compliant server.\n" +
                                                        $"Document error:\n{ex.Message}");
                    }
                }
            }

            // Reached only after an untagged-version failure on the first attempt. The file and
            // stream for that attempt have already been closed by leaving the using blocks.
            return GetServerCapabilities(server, useStrictAxisOrdering, DEFAULT_WMS_VERSION, cancelToken);
        }

        /// <summary>
        /// Also callable directly on any seekable stream, since it rewinds the stream itself with
        /// Position.
        /// </summary>
        internal static WMSServerCapabilities ReadCapsFromStream(Stream stream,
            bool useStrictAxisOrdering,
            CancellationToken cancelToken)
        {
            // The encoding is detected from the raw bytes first. The stream is then reset to 0, so
            // the StreamReader starts at the first byte wherever detection left it.
            var enc = XmlUtils.GetEncoding(stream);
            var xrSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore
            };
            stream.Position = 0;
            using (var reader = new StreamReader(stream, enc))
            {
                var xreader = XmlReader.Create(reader, xrSettings);
                xreader.MoveToContent();

                // A root element named ServiceExceptionReport means the server answered with an
                // error instead of capabilities. The stream is rewound so the whole report can be
                // loaded again as a DOM for its messages.
                if (IsServiceExceptionReport(xreader.Name))
                {
                    stream.Position = 0;
                    throw new ApplicationException(
                        GetServiceException(stream, "Server error while providing WMS capabilities document."));
                }

                // An unrecognised version number is thrown as a NotSupportedException tagged with
                // Data["WMSVersion"], which GetServerCapabilities retries with another version.
                cancelToken.ThrowIfCancellationRequested();
                return ParseCapabilities(stream, xreader, useStrictAxisOrdering, cancelToken);
            }
        }

        /// <summary>
        /// Compares the local element name exactly. A prefixed name such as
        /// ogc:ServiceExceptionReport would not match.
        /// </summary>
        private static bool IsServiceExceptionReport(string ename)
        {
            return ename == "ServiceExceptionReport";
        }

        private static Exception MakeInvalidWMSCapabilitiesDocumentException()
        {
            return new ApplicationException("The server returned an invalid WMS capabilities document.");
        }

        /// <summary>
        /// Walks the top-level elements with the shared reader, handing Service, Request and Layer
        /// elements to the version-specific parser. The version comes from the root element's
        /// attributes, so the reader must still be positioned on the root when this method is
        /// called.
        /// </summary>
        private static WMSServerCapabilities ParseCapabilities(Stream stream,
            XmlReader xreader,
            bool strictAxisOrdering,
            CancellationToken cancelToken)
        {
            WMSServerCapabilities caps = new WMSServerCapabilities();
            caps.ProtocolVersion = GetWMSVersion(xreader, cancelToken);
            cancelToken.ThrowIfCancellationRequested();
            var parser = XML.Utils.Instance(caps.ProtocolVersion);

            // Moves off the root element to its first child content node before the loop starts.
            xreader.Read();
            xreader.MoveToContent();

            var exitLoop = false;
            bool fSawServiceNode = false;
            // The loop stops early once a Service element, at least one output format and at least
            // one layer have all been seen. Otherwise it stops when the document ends. Later
            // sibling elements are then never read.
            while ((!fSawServiceNode || caps.GlobalOutputFormats.Count == 0 || caps.DataSets.Count == 0) &&
                   !exitLoop)
            {
                cancelToken.ThrowIfCancellationRequested();
                try
                {
                    switch (xreader.Name)
                    {
                        case "Service":
                            parser.AddServiceInfo(caps, xreader);
                            fSawServiceNode = true;
                            break;
                        // Capability is only a wrapper: stepping inside it lets its Request and
                        // Layer children be visited by the same switch.
                        case "Capability":
                            xreader.Read();
                            xreader.MoveToContent();
                            break;
                        case "Request":
                            var formats =
                                parser.ReadRequestData(xreader);
                            caps.GlobalOutputFormats.AddRange(formats.Item1);
                            caps.GetMapHRef = formats.Item2;
                            break;
                        // The layer object is added before it is filled, so it is already counted
                        // in DataSets if ReadLayer throws part-way through.
                        case "Layer":
                            var layerInfo = new WMSLayerInfo();
                            caps.DataSets.Add(layerInfo);
                            parser.ReadLayer(layerInfo, xreader, strictAxisOrdering,
                                cancelToken);
                            break;
                        default:
                            xreader.Skip();
                            break;
                    }

                    xreader.MoveToContent();
                    // Advances past whitespace, comments and end tags to the next element. A
                    // failed Read means end of document and ends the outer loop.
                    while (xreader.NodeType != XmlNodeType.Element)
                    {
                        if (!xreader.Read())
                        {
                            exitLoop = true;
                            break;
                        }

                        cancelToken.ThrowIfCancellationRequested();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown at once so the partial-result handling below never
                    // swallows it.
                    throw;
                }
                catch (Exception ex)
                {
                    // Other errors are tolerated only when all three required parts were already
                    // read and the single dataset holds at least one layer. The partial result is
                    // then returned with the error stored in caps.Exception instead of thrown.
                    if (fSawServiceNode && caps.GlobalOutputFormats.Count > 0 && caps.DataSets.Count > 0)
                    {
                        // If we have something to display from our info, use what we've got...
                        if ((caps.DataSets.Single() as WMSLayerInfo)?.Layers.Count > 0)
                        {
                            //  ...and save the error message
                            stream.Position = 6;
                            // Looks for an XML declaration after the first six bytes, that is,
                            // past the one at the very start of the file. A match is treated as an
                            // embedded service exception document whose messages become the stored
                            // error. Otherwise the original exception is kept.
                            if (stream.ScanForPattern(Encoding.UTF8.GetBytes("<?xml ")))
                            {
                                var msg = GetServiceException(stream,
                                    "Server error while providing WMS capabilities document.");
                                caps.Exception = new ApplicationException(msg);
                            }
                            else
                            {
                                caps.Exception = ex;
                            }

                            break;
                        }
                    }

                    throw;
                }
            }

            // The document is rejected only when none of the three parts was seen. Any one of them
            // alone is enough to return caps.
            if (!fSawServiceNode && caps.GlobalOutputFormats.Count == 0 &&
                caps.DataSets.Count == 0)
            {
                caps.Exception = MakeInvalidWMSCapabilitiesDocumentException();
                throw caps.Exception;
            }

            return caps;
        }

        /// <summary>
        /// Reads the attributes of the element the reader is on, which is the root here. If several
        /// are named version, the last one wins.
        /// </summary>
        private static MMRVersion GetWMSVersion(XmlReader xreader, CancellationToken cancelToken)
        {
            MMRVersion wmsVersion = null;
            while (xreader.MoveToNextAttribute())
            {
                if (xreader.Name == "version")
                {
                    wmsVersion = new MMRVersion(xreader.Value);
                }

                cancelToken.ThrowIfCancellationRequested();
            }

            if (wmsVersion == null)
            {
                throw MakeInvalidWMSCapabilitiesDocumentException();
            }

            // An unrecognised version is thrown with the version string in Data["WMSVersion"],
            // which is what GetServerCapabilities checks before retrying.
            if (!IsKnownWMSVersion(wmsVersion))
            {
                throw new NotSupportedException("Unable to negotiate a supported WMS version " +
                                                "with the server.")
                {
                    Data = { { "WMSVersion", wmsVersion.ToString() } }
                };
            }

            return wmsVersion;
        }

        /// <summary>
        /// Returns the path of a temporary file holding the raw response body. The caller is
        /// responsible for that file.
        /// </summary>
        private static string GetCapabilitiesDoc(Uri uri,
            string userAgent,
            ICredentials credentials,
            IWebProxy proxy,
            TimeSpan timeout,
            CancellationToken cancelToken)
        {
            var request = WebRequest.Create(uri);
            var httpRequest = request as HttpWebRequest;
            // Header settings apply only when the request is an HttpWebRequest. Credentials and
            // proxy are set for any WebRequest type.
            if (httpRequest != null)
            {
                if (string.IsNullOrEmpty(userAgent))
                    httpRequest.UserAgent = "IXTADORGeode/1.0";
                else
                    httpRequest.UserAgent = userAgent;
                httpRequest.Accept = "text/html,application/xhtml+xml,application/xml";
                httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                httpRequest.AllowAutoRedirect = true;
            }

            request.Credentials = credentials;
            if (proxy != null) request.Proxy = proxy;
            var task = Task.Factory.FromAsync<WebResponse>(
                request.BeginGetResponse, request.EndGetResponse, null);

            try
            {
                // Waits for the response for at most the timeout while also watching the token. A
                // false return means the timeout passed first.
                if (!task.Wait((int) timeout.TotalMilliseconds, cancelToken))
                {
                    // Aborting ends the request, so a late response does not hold its connection.
                    request.Abort();
                    throw new TimeoutException("Timed out waiting for a response.");
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation the pending request is aborted too before the
                // OperationCanceledException propagates.
                request.Abort();
                throw;
            }
            catch (AggregateException ae)
            {
                // A single inner exception, such as a WebException from EndGetResponse, is thrown
                // unwrapped so callers see the real network error. Several are left wrapped.
                if (ae.InnerExceptions.Count == 1)
                    throw ae.InnerExceptions[0];

                throw;
            }

            if (task.Result == null)
                throw new TimeoutException("Server gave no response.");

            using (task.Result)
            {
                using (var stream = task.Result.GetResponseStream())
                {
                    if (stream == null)
                        throw new TimeoutException("Server response was empty.");

                    using (var document = new TempFile())
                    {
                        using (var fileStream = File.Create(document.Path))
                        {
                            // Copies in 1 KB chunks and checks for cancellation after each chunk
                            // written.
                            var buffer = new byte[1024];
                            int bytesRead;
                            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                fileStream.Write(buffer, 0, bytesRead);
                                cancelToken.ThrowIfCancellationRequested();
                            }

                            // Release is called before the path is returned, and the caller wraps
                            // that path in its own TempFile.
                            document.Release();
                            return document.Path;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Joins layer names in list order with commas, e.g. layers a and b give "a,b". STYLES is
        /// built the same way, so the two lists line up position by position.
        /// </summary>
        private static string GetLayerNames(IList<WMSGetMapLayerInfo> layers)
        {
            return string.Join(",", layers.Select((l) => l.LayerName));
        }

        private static string GetStyleNames(IList<WMSGetMapLayerInfo> layers)
        {
            return string.Join(",", layers.Select((l) => l.StyleName));
        }

        /// <summary>
        /// WMS 1.0 to 1.2 name the reference system SRS, so 1.1.1 gives "SRS". 1.3.0 and any other
        /// version give "CRS".
        /// </summary>
        private static string GetCRSParamName(MMRVersion version)
        {
            return version.Major == 1 && version.Minor < 3
                ? SRS_PARAM : CRS_PARAM;
        }

        /// <summary>
        /// Produces minX,minY,maxX,maxY, except when axes must be swapped. With MinX=-10, MinY=50,
        /// MaxX=2, MaxY=60 the plain form is "-10,50,2,60". The swapped form is "50,-10,60,2". The
        /// invariant culture keeps the decimal separator a dot regardless of the machine's locale.
        /// </summary>
        private static string GetBoundingBoxString(MMRVersion version, MapCRSBounds bounds,
            bool useStrictAxisOrder)
        {
            // Versions below 1.1, and any request without strict axis ordering, always use x,y
            // order.
            if ((version.Major == 1 && version.Minor < 1) || !useStrictAxisOrder)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                    bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
            }

            if (version.Major == 1 && version.Minor == 1 && IsEPSGCode(bounds.CRS, 4326))
            {
                // Not in the spec for V1.1, but this is what is required by a
                // number of real-world WMS 1.1.x implementations.
                return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                    bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
            }

            if (!useStrictAxisOrder || !CRSIsLatLonAxisOrder(bounds.CRS))
            {
                return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                    bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
            }

            // axes are in Lat,Lon order.
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                bounds.MinY, bounds.MinX, bounds.MaxY, bounds.MaxX);
        }

        /// <summary>
        /// Only EPSG code 4326, in either the EPSG: or the URN form, is treated as latitude-first
        /// here.
        /// </summary>
        public static bool CRSIsLatLonAxisOrder(string CRS)
        {
            return IsEPSGCode(CRS, 4326);
        }

        public static bool IsEPSGCode(string CRS, int code)
        {
            // split the CRS components, there are 3 styles we need to support:
            // EPSG:32001
            // CRS:84
            // urn:ogc:def:crs:EPSG::5719
            if (CRS.StartsWith("EPSG:") || CRS.Contains(":EPSG:"))
            {
                // The code is the text after the last colon: "EPSG:32001" gives 32001 and
                // "urn:ogc:def:crs:EPSG::5719" gives 5719. "CRS:84" fails the prefix test above
                // and returns false.
                var split = CRS.Split(':');
                if (int.TryParse(split[split.Length - 1], out int epsgCode))
                    return epsgCode == code;
            }

            return false;
        }

        /// <summary>
        /// Existing query parameters on the GetMap address are kept, and the standard WMS keys
        /// overwrite same-named ones.
        /// </summary>
        public static Uri GetMapUri(Uri server, string version, IList<WMSGetMapLayerInfo> layers,
            MapCRSBounds bounds, string outputFormat, int width, int height, bool transparent,
            bool useStrictAxisOrdering)
        {
            var mmrVersion = new MMRVersion(version);
            var uri = new UriBuilder(server);
            var parms = HttpUtility.ParseQueryString(uri.Query);
            parms[SERVICE_PARAM] = WMS_SERVICE_NAME;
            parms[REQUEST_PARAM] = GETMAP_COMMAND;
            parms[VERSION_PARAM] = version;
            parms[GetCRSParamName(mmrVersion)] = bounds.CRS;
            parms[BBOX_PARAM] = GetBoundingBoxString(mmrVersion, bounds, useStrictAxisOrdering);
            parms[LAYERS_PARAM] =  GetLayerNames(layers);
            parms[STYLES_PARAM] = GetStyleNames(layers);
            parms[FORMAT_PARAM] = outputFormat;
            parms[WIDTH_PARAM] = width.ToString();
            parms[HEIGHT_PARAM] = height.ToString();
            
            // A TRANSPARENT value already in the server address is left alone. Otherwise
            // bool.ToString writes "True" or "False".
            if (string.IsNullOrWhiteSpace(parms[TRANSPARENT_PARAM]))
            {
                parms[TRANSPARENT_PARAM] = transparent.ToString();
            }

            var ver = new MMRVersion(version);
            // EXCEPTIONS=XML is sent only for version 1.3 and above. For 1.3.0 this gives "XML".
            if (ver.Major > 1 || (ver.Major == 1 && ver.Minor >= 3))
            {
                parms[EXCEPTIONS_FORMAT_PARAM] = EXCEPTIONS_XML;
            }

            // stupid QGIS bug.
            if (parms[STYLES_PARAM] == null) parms[STYLES_PARAM] = "";

            uri.Query = QueryFormatter.ToQueryString(parms);
            return new Uri(uri.Uri.ToString());
        }

        #endregion Capabilities Document Handling

        #region XML helpers

        /// <summary>
        /// Reads the version attribute of the document root. A null document, an empty document and
        /// a missing attribute each throw a different argument exception.
        /// </summary>
        public static MMRVersion GetWMSVersion(XmlDocument doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (doc.DocumentElement == null) throw new ArgumentException("Document is empty.");

            var att = doc.DocumentElement.Attributes["version"];
            if (att == null) throw new ArgumentException("Document has no WMS version number. Possibly not from a WMS server.");
            return new MMRVersion(att.Value);
        }

        /// <summary>
        /// Accepts 1.0.x, 1.1.x, 1.2.x and exactly 1.3.0. For example 1.3.1 and 2.0.0 both return
        /// false.
        /// </summary>
        public static bool IsKnownWMSVersion(MMRVersion version)
        {
            return version.Major == 1 && (version.Minor < 3 || (version.Minor == 3 && version.Rev == 0));
        }

        public static XmlNamespaceManager GetWMSNamespaceManager(XmlDocument doc, MMRVersion ver)
        {
            var mgr = new XmlNamespaceManager(doc.NameTable);
            mgr.AddNamespace(string.Empty, "http://www.opengis.net/wms");
            // From 1.3 on, exception elements are in the OGC namespace. For older versions the wms
            // and ogc prefixes map to the empty namespace, so the same XPath
            // "ogc:ServiceException" still matches un-namespaced elements.
            if (ver.Major > 1 || ver.Minor >= 3)
            {
                mgr.AddNamespace("wms", "http://www.opengis.net/wms");
                mgr.AddNamespace("ogc", "http://www.opengis.net/ogc");
            }
            else
            {
                mgr.AddNamespace("wms", string.Empty);
                mgr.AddNamespace("ogc", string.Empty);
            }
            mgr.AddNamespace("xlink", "http://www.w3.org/1999/xlink");
            mgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            return mgr;
        }

        /// <summary>
        /// Loads the stream from its current position and appends the text of every
        /// ServiceException to context. For two errors the result is context, a newline, "The
        /// server reported the following errors:", then each message on its own line. If the
        /// document cannot be loaded or holds no such elements, context alone is returned.
        /// </summary>
        public static string GetServiceException(Stream stream, string context)
        {
            // A null resolver stops the DOM loader from fetching external DTDs or entities
            // referenced by the server's document.
            var xmlDoc = new XmlDocument { XmlResolver = null };
            try
            {
                xmlDoc.Load(stream);
            }
            catch (Exception)
            {
                return context;
            }

            // A document without a version attribute makes GetWMSVersion throw here, and that
            // exception is not caught in this method.
            var version = GetWMSVersion(xmlDoc);
            var mgr = GetWMSNamespaceManager(xmlDoc, version);
            var errors = xmlDoc.DocumentElement.SelectNodes("ogc:ServiceException", mgr);
            if (errors.Count == 0) return context;

            var message = new StringBuilder(context + "\nThe server reported the following error");
            if (errors.Count > 1) message.Append("s");
            message.Append(":");
            foreach (XmlNode e in errors)
            {
                message.Append(e.InnerText);
                if (!e.InnerText.EndsWith("\n")) message.Append("\n");
            }

            return message.ToString();
        }

        /// <summary>
        /// Rewrites the URI in place with every WMS request key removed and all other query
        /// parameters kept.
        /// </summary>
        public static void ValidateAndFixURI(ref Uri uri)
        {
            var logUri = new UriBuilder(uri);
            var qs = HttpUtility.ParseQueryString(logUri.Query);

            qs.Remove(SERVICE_PARAM);
            qs.Remove(REQUEST_PARAM);
            qs.Remove(VERSION_PARAM);
            qs.Remove(SRS_PARAM);
            qs.Remove(CRS_PARAM);
            qs.Remove(BBOX_PARAM);
            qs.Remove(LAYERS_PARAM);
            qs.Remove(STYLES_PARAM);
            qs.Remove(FORMAT_PARAM);
            qs.Remove(WIDTH_PARAM);
            qs.Remove(HEIGHT_PARAM);
            qs.Remove(TRANSPARENT_PARAM);
            qs.Remove(EXCEPTIONS_FORMAT_PARAM);

            logUri.Query = QueryFormatter.ToQueryString(qs);
            uri = logUri.Uri;
        }

        #endregion XML helpers

        /// <summary>
        /// Fetches one fixed-size image of a single WMS layer covering that layer's whole coverage,
        /// always requested as transparent. The map must wrap a WMSMapLayer whose server container
        /// is a WMSMapServer, otherwise an ArgumentException is thrown.
        /// </summary>
        public static BitmapSource DownloadFixedImage(MapInfo map, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress, Action<MemoryStream,Exception> exceptionHandler = null)
        {
            var wms = map.Map as WMSMapLayer;
            if (wms == null)
                throw new ArgumentException("Map is not a valid WMS layer.");

            var server = wms.GetServerContainer() as WMSMapServer;
            if (server == null)
                throw new ArgumentException("Cannot find server for WMS layer.");

            WMSGetMapLayerInfo[] layers = new WMSGetMapLayerInfo[] { new WMSGetMapLayerInfo(wms.Name, map.Style, map.Parameters) };
            var outputFormat = GeodeUtils.GetPreferredImageFormat(wms);

            var uri = GetMapUri(server.GetMapUri, server.ProtocolVersion,
                layers,
                wms.MapCoverage.GetCRSBounds(wms.CRS),
                outputFormat,
                wms.FixedSize.Width, wms.FixedSize.Height, true,
                server.UseStrictAxisOrdering);
            cancelToken.ThrowIfCancellationRequested();
            var adapter = new WebDocProgressAdapter("Downloading data", progress);
            // The request is built from the server's RemoteServerInfo, so it uses the same
            // connection settings as the capabilities download. Progress is reported through the
            // adapter under the "Downloading data" label.
            return GeodeUtils.DownloadImage(GeodeUtils.CreateWebRequest(uri, server.RemoteServerInfo, null), 0, adapter, cancelToken, exceptionHandler);
        }
    }
}
