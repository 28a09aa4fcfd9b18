/*
 * Downloads Web Coverage Service (WCS) capabilities and coverage descriptions and reads them with
 * a parser chosen by protocol version. It also builds the request URIs and picks download formats,
 * MIME types, interpolations and usable coverages. GetServerCapabilities and
 * GetCoverageDescriptions fetch a document through WebDoc and pass its local file path to
 * ReadCapsFromFile or ReadCoveragesFromFile. Those open the file, detect its encoding, rewind, and
 * inspect the root element: an exception report becomes ServerErrorException, the expected root is
 * parsed by the version's IParseUtils, and anything else raises InvalidDataException. The class
 * keeps no mutable state, only readonly lookup tables.
 */
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WCS.XML;
using GeodeWPF.WebUtils;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows;
using System.Xml;

namespace GeodeWPF.WCS
{
    internal static class WCSUtils
    {
        /// <summary>
        /// Orders versions by fixed weights on Major and Minor only: 1.0 weighs 1, 2.0 weighs 2 and
        /// every other version 3, so an ascending sort puts 1.0 first. For [1.1.2, 2.0.1, 1.0.0]
        /// the weights are 3, 2, 1, giving [1.0.0, 2.0.1, 1.1.2]. Versions of equal weight may come
        /// out in any order, because List.Sort is not stable.
        /// </summary>
        private class VersionSupportPriorityComparer : IComparer<MMRVersion>
        {
            private static int GetPriorityWeight(MMRVersion ver)
            {
                if (ver.Major == 1 && ver.Minor == 0)
                    return 1;
                if (ver.Major == 2 && ver.Minor == 0)
                    return 2;
                return 3;
            }

            public int Compare(MMRVersion x, MMRVersion y)
            {
                var xWeight = WCSUtils.VersionSupportPriorityComparer.GetPriorityWeight(x);
                var yWeight = WCSUtils.VersionSupportPriorityComparer.GetPriorityWeight(y);
                return xWeight.CompareTo(yWeight);
            }
        }

        // in priority order...
        private static readonly string[] PriorityDownloadFormats = new[]
        {
            "image/geotiff",
            "image/tiff",
            "image/netcdf",
            "GeoTIFF",
        };

        /// <summary>
        /// Maps the bare format name "GeoTIFF" to its MIME form for GetMimeFormat. Lookups are
        /// case-sensitive, because the dictionary uses the default string comparer.
        /// </summary>
        private static readonly Dictionary<string, string> mimeTypeMap = new Dictionary<string, string> {
            { "GeoTIFF", "image/geotiff" },
        };

        // The subtype of coverage description that we know how to handle.  The names must all be in their lower case form.
        private static readonly string[] SupportedCoverageTypes = new[]
        {
            "gridcoverage",
            "rectifiedgridcoverage",
            "referenceablegridcoverage",
            "urn:ogc:def:method:wcs:1.1:2dsimplegrid",
            "urn:ogc:def:method:wcs:1.1:2dgridin2dcrs",
        };

        /// <summary>
        /// A null requiredVersion is allowed and makes the request offer every supported version.
        /// Only XmlException is rewrapped with the server URI. NotSupportedException,
        /// ServerErrorException and InvalidDataException from parsing pass through unchanged.
        /// Parsing finishes inside the using block, before the WebDoc is disposed.
        /// </summary>
        public static WCSServerCapabilities GetServerCapabilities(RemoteServerInfo server, MMRVersion requiredVersion, CancellationToken cancelToken)
        {
            GLog.LogInfo("Reading WCS capabilities from: {0}", server.URI);

            using (WebDoc doc = WebDoc.GetWebDoc(CreateCapabilitiesRequestUri(server.URI, requiredVersion), 
                    server.UserAgent, "text/html,application/xhtml+xml,application/xml",
                    server.Credentials, server.Proxy, server.Timeout, null, cancelToken))
            {
                try
                {
                    return ReadCapsFromFile(doc.Document.Path, cancelToken);
                }
                catch (XmlException ex)
                {
                    // The original exception is kept as the inner exception, so the parser's
                    // position details are not lost.
                    throw new XmlException("Invalid WCS capabilities document.\n" +
                        "This server (" + server.URI + ") may be experiencing temporary problems or may not be a WCS compliant server.\nDocument error:\n" + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// The caller's wcsVersion picks both the request parameter names and the parser. The
        /// version attribute of the returned document is never read on this path.
        /// </summary>
        public static ICollection<WCSCoverage> GetCoverageDescriptions(MMRVersion wcsVersion, RemoteServerInfo server, IEnumerable<string> covs, CancellationToken cancelToken)
        {
            GLog.LogInfo("Reading WCS coverage descriptions from: {0}", server.URI);

            using (WebDoc doc = WebDoc.GetWebDoc(CreateDescribeCoverageUri(server.URI, wcsVersion, covs),
                    server.UserAgent, "text/html,application/xhtml+xml,application/xml",
                    server.Credentials, server.Proxy, server.Timeout, null, cancelToken))
            {
                try
                {
                    return ReadCoveragesFromFile(wcsVersion, doc.Document.Path, cancelToken);
                }
                catch (XmlException ex)
                {
                    throw new XmlException("Invalid WCS coverage description document.\n" +
                        "This server (" + server.URI + ") may be experiencing temporary problems or may not be a WCS compliant server.\nDocument error:\n" + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Query parameters already in the server URI are kept, and only the WCS keys are
        /// overwritten. The name of the coverage list depends on the version: 2.x uses COVERAGEID,
        /// 1.0 uses COVERAGE, and every other version uses IDENTIFIERS. For example, 1.1.0 with
        /// ["a","b"] sends IDENTIFIERS=a,b. Empty covs yields an empty value.
        /// </summary>
        private static Uri CreateDescribeCoverageUri(string server, MMRVersion wcsVersion, IEnumerable<string> covs)
        {
            UriBuilder buildr = new UriBuilder(server);
            NameValueCollection pairs = HttpUtility.ParseQueryString(buildr.Query);
            pairs["SERVICE"] = "WCS";
            pairs["REQUEST"] = "DescribeCoverage";
            pairs["VERSION"] = wcsVersion.ToString();
            if (wcsVersion.Major >= 2)
            {
                pairs["COVERAGEID"] = string.Join(",", covs);
            }
            else if (wcsVersion.Major == 1 && wcsVersion.Minor == 0)
            {
                pairs["COVERAGE"] = string.Join(",", covs);
            }
            else
            {
                pairs["IDENTIFIERS"] = string.Join(",", covs);
            }
            buildr.Query = QueryFormatter.ToQueryString(pairs);
            return buildr.Uri;
        }

        private static Uri CreateCapabilitiesRequestUri(string server, MMRVersion requiredVer)
        {
            UriBuilder buildr = new UriBuilder(server);
            NameValueCollection pairs = HttpUtility.ParseQueryString(buildr.Query);
            pairs["SERVICE"] = "WCS";
            pairs["REQUEST"] = "GetCapabilities";
            // A required version is the only one offered. Otherwise every version reported by
            // XML.Utils is listed, sorted by the comparer above and joined with commas through
            // MMRVersion.ToString.
            var vers = (requiredVer != null) ? new List<MMRVersion>() { requiredVer } : XML.Utils.GetSupportedVersions().ToList();
            // sort by version preference: 1.0 first, then 2.0, then any other version
            vers.Sort(new VersionSupportPriorityComparer());

            // WATCH OUT - The WCS specification has a bug ... there should be a space after the comma, but that interferes with the ARC Map server URL
            pairs["ACCEPTVERSIONS"] = string.Join(",", vers);
            // send along an explicit version if we need to
            if (requiredVer != null)
            {
                // VERSION is added only when a specific version is demanded, on top of
                // ACCEPTVERSIONS.
                pairs["VERSION"] = requiredVer.ToString();
            }

            buildr.Query = QueryFormatter.ToQueryString(pairs);
            return buildr.Uri;
        }

        /// <summary>
        /// Checks the version first so the caller gets a clear NotSupportedException. Everything
        /// else, including the optional size and interpolation, goes unchanged to the
        /// version-specific parser.
        /// </summary>
        public static Uri CreateGetCoverageUri(Uri server, MMRVersion wcsVersion, WCSMapLayer layer, Rect bounds, string format, System.Drawing.Size? size = null, string interpolation = null)
        {
            if (!WCS.XML.Utils.IsSupportedVersion(wcsVersion))
            {
                throw new NotSupportedException(string.Format("WCS version {0} is not supported at this time.", wcsVersion));
            }

            return WCS.XML.Utils.Instance(wcsVersion).CreateGetCoverageUri(server, wcsVersion, layer, bounds, format, size, interpolation);
        }

        public static WCSServerCapabilities ReadCapsFromFile(string fname, CancellationToken cancelToken)
        {
            FileStream fstream = null;
            try
            {
                fstream = File.Open(fname, FileMode.Open, FileAccess.Read);
                // GetEncoding reads from the stream, which is why Position is reset to 0 before
                // the StreamReader starts, so the reader sees the document from its first byte.
                Encoding enc = XmlUtils.GetEncoding(fstream);
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, CloseInput = false };
                fstream.Position = 0;
                using (StreamReader strm = new StreamReader(fstream, enc))
                {
                    // From here the StreamReader disposes the FileStream when its using block
                    // ends. Nulling the local stops the finally block from disposing it again. If
                    // File.Open succeeds but a later step throws before this line, the finally
                    // block still closes the file.
                    fstream = null; // owned by StreamReader now
                    NamespaceMapXmlTextReader xreader = new NamespaceMapXmlTextReader(strm, settings);
                    // MoveToContent skips the prolog and leaves the reader on the root element,
                    // which GetMMRVersion requires.
                    xreader.MoveToContent();

                    // The version comes from the root element's version attribute. If the
                    // attribute is missing, InvalidDataException is thrown before any parser is
                    // chosen.
                    MMRVersion ver = GetMMRVersion(xreader);
       
                    if (!WCS.XML.Utils.IsSupportedVersion(ver))
                    {
                        throw new NotSupportedException(string.Format("WCS version {0} is not supported at this time.", ver));
                    }
                    GeodeWPF.WCS.XML.IParseUtils pUtil = GeodeWPF.WCS.XML.Utils.Instance(ver);
                    // The version-specific parser prepares the reader before any of the
                    // root-element checks below.
                    pUtil.PrepareReader(xreader, ver);

                    // Locate the root element to work out what kind of document we have
                    if (pUtil.IsExceptionReport(xreader))
                    {
                        throw new ServerErrorException(pUtil.ReadExceptionReport(xreader, "Server error"));
                    }
                    if (pUtil.IsCapabilitiesElement(xreader))
                    {
                        // Cancellation is checked once here, and the token is also handed to the
                        // parser for the longer read.
                        cancelToken.ThrowIfCancellationRequested();
                        return pUtil.ReadServerCapabilities(xreader, cancelToken);
                    }
                    throw new InvalidDataException("Expecting a 'Capabilities' element but received '" + xreader.Name + "'.");
                }
            }
            finally
            {
                fstream?.Dispose();
            }
        }

        /// <summary>
        /// Unlike ReadCapsFromFile, the caller's version is validated before the file is opened and
        /// is trusted as the document's version.
        /// </summary>
        public static ICollection<WCSCoverage> ReadCoveragesFromFile(MMRVersion wcsVersion, string fname, CancellationToken cancelToken)
        {
            if (!WCS.XML.Utils.IsSupportedVersion(wcsVersion))
            {
                throw new NotSupportedException(string.Format("WCS version {0} is not supported at this time.", wcsVersion));
            }

            FileStream fstream = null;
            try
            {
                fstream = File.Open(fname, FileMode.Open, FileAccess.Read);
                Encoding enc = XmlUtils.GetEncoding(fstream);
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, CloseInput = false };
                fstream.Position = 0;
                using (StreamReader strm = new StreamReader(fstream, enc))
                {
                    fstream = null; // owned by StreamReader now
                    NamespaceMapXmlTextReader xreader = new NamespaceMapXmlTextReader(strm, settings);
                    xreader.MoveToContent();

                    GeodeWPF.WCS.XML.IParseUtils pUtil = GeodeWPF.WCS.XML.Utils.Instance(wcsVersion);
                    pUtil.PrepareReader(xreader, wcsVersion);

                    // Locate the root element to work out what kind of document we have
                    if (pUtil.IsExceptionReport(xreader))
                    {
                        throw new ServerErrorException(pUtil.ReadExceptionReport(xreader, "Server error"));
                    }
                    if (pUtil.IsCoverageDescriptionsElement(xreader))
                    {
                        cancelToken.ThrowIfCancellationRequested();
                        return pUtil.ReadCoverageDescriptions(xreader, cancelToken);
                    }
                    throw new InvalidDataException("Expecting a 'CoverageDescriptions' element be received '" + xreader.Name + "'.");
                }
            }
            finally
            {
                fstream?.Dispose();
            }
        }

        /// <summary>
        /// Read the given stream and if it is an OWS exception report, return 
        /// the message embedded in it.
        /// </summary>
        /// <param name="stream">A stream to test for an XML service exception.</param>
        /// <param name="context">A string used to prefix any error report to give information about the geographic context of the error.</param>
        /// <returns>
        /// A string representation of the error or null if no error is found.
        /// </returns>
        public static string GetServiceException(Stream stream, string context)
        {
            // Returns null in every case except a readable exception report: null stream, no
            // version attribute, a different root element, or any exception, which the catch below
            // swallows.
            if (stream == null)
            {
                return null;
            }
            try
            {
                Encoding enc = XmlUtils.GetEncoding(stream);
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
                // The stream must be seekable. A stream that cannot seek throws here, and the
                // catch turns that into null.
                stream.Position = 0;
                // This StreamReader does not leave the stream open, so disposing it also closes
                // the caller's stream.
                using (StreamReader strm = new StreamReader(stream, enc))
                {
                    NamespaceMapXmlTextReader xreader = new NamespaceMapXmlTextReader(strm, settings);
                    xreader.MoveToContent();

                    // A root element without a version attribute is treated as "no exception
                    // report" rather than as an error.
                    if (!HasMMRVersion(xreader))
                    {
                        return null;
                    }
                    MMRVersion ver = GetMMRVersion(xreader);
                    if (!WCS.XML.Utils.IsSupportedVersion(ver))
                    {
                        GLog.LogWarning(string.Format("WCS version {0} is not supported at this time.", ver));
                        // An unsupported version does not abort this method. It logs a warning and
                        // falls back to the 1.0.0 parser.
                        ver = new MMRVersion(1, 0, 0);
                    }

                    GeodeWPF.WCS.XML.IParseUtils pUtil = GeodeWPF.WCS.XML.Utils.Instance(ver);
                    pUtil.PrepareReader(xreader, ver);

                    // Locate the root element to work out what kind of document we have
                    if (pUtil.IsExceptionReport(xreader))
                    {
                        return pUtil.ReadExceptionReport(xreader, context);
                    }
                    return null;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Opens the file read-only and closes it after the stream overload returns.
        /// </summary>
        public static string GetServiceException(string fpath, string context)
        {
            using (FileStream fs = File.Open(fpath, FileMode.Open, FileAccess.Read))
            {
                return GetServiceException(fs, context);
            }
        }

        //
        // Version implementation specific stuff
        //
        private static bool HasMMRVersion(System.Xml.XmlReader xreader)
        {
            // MoveToAttribute leaves the reader on the attribute when it is found. MoveToElement
            // puts it back on the element so that later checks see the root again.
            bool hasAtt = xreader.MoveToAttribute("version");
            if (hasAtt)
            {
                xreader.MoveToElement();
            }
            return hasAtt;
        }

        private static MMRVersion GetMMRVersion(System.Xml.XmlReader xreader)
        {
            // Works only while the reader is on an element node. Afterwards the reader is back on
            // that element, so parsing can continue from the root.
            if ((xreader.NodeType == XmlNodeType.Element) && xreader.MoveToAttribute("version"))
            {
                MMRVersion ver = new MMRVersion(xreader.Value);
                xreader.MoveToElement();
                return ver;
            }
            throw new InvalidDataException("Protocol version attribute was not found.");
        }

        /// <summary>
        /// Prefers the layer's native format when it is one of the priority formats. Otherwise it
        /// takes the earliest priority format the layer offers, or null if none match. With native
        /// "image/png" and outputs ["GeoTIFF","image/tiff"], the result is "image/tiff", because
        /// that entry comes before "GeoTIFF" in the table.
        /// </summary>
        public static string GetDownloadFormat(WCSMapLayer map)
        {
            if (PriorityDownloadFormats.Contains(map.NativeFormat))
            {
                return map.NativeFormat;
            }
            return Array.Find(PriorityDownloadFormats, (f) => map.OutputFormats.Contains(f));
        }

        public static string GetMimeFormat(string datafmt)
        {
            string mimeFormat;
            // Known names are translated, and anything else is returned as given. "GeoTIFF"
            // becomes "image/geotiff", while "image/tiff" is returned unchanged. A null datafmt
            // makes TryGetValue throw ArgumentNullException.
            if (mimeTypeMap.TryGetValue(datafmt, out mimeFormat))
            {
                return mimeFormat;
            }
            return datafmt;
        }

        private static readonly string[] PriorityDownloadInterpolations = new[]
        {
            "http://www.opengis.net/def/interpolation/OGC/1/linear",
            "http://www.opengis.net/def/interpolation/OGC/1/cubic",
            "http://www.opengis.net/def/interpolation/OGC/1/nearest-neighbor",
        };

        public static string GetDownloadInterpolation(WCSMapLayer map)
        { 
            // A null or empty interpolation list yields null, meaning the request carries no
            // interpolation choice.
            if ((map.SupportedInterpolations?.Count ?? 0) == 0)
            {
                return null;
            }
            for (int i = 0; i < PriorityDownloadInterpolations.Length; i++)
            {
                if (map.SupportedInterpolations.Contains(PriorityDownloadInterpolations[i]))
                {
                    return PriorityDownloadInterpolations[i];
                }
            }
            // When none of the preferred methods is offered, the server's first listed
            // interpolation is used. For a list of [nearest-neighbor, cubic], the loop returns
            // cubic, because cubic comes before nearest-neighbor in the priority table.
            return map.SupportedInterpolations.First();
        }

        // return true if the given coverage definition is one we can use
        public static bool IsSupportedCoverage(WCSCoverage coverage)
        {
            // A null subtype hierarchy skips this check entirely. Otherwise at least one entry,
            // lower-cased, must match SupportedCoverageTypes, which is why that table holds only
            // lower-case names.
            if (coverage.SubtypeHierarchy != null)
            { 
                if (!coverage.SubtypeHierarchy.Any((type) => SupportedCoverageTypes.Contains(type.ToLower())))
                {
                    GLog.LogWarning("Rejecting coverage " + coverage.ID + " because it does not have a supported sub type.");
                    return false;
                }
            }

            // If the coverage has a domain definition ...
            if (coverage.Domain != null)
            {
                // Only exactly two domain dimensions pass. Any other count is rejected with this
                // message.
                if (coverage.Domain.NumDimensions != 2)
                {
                    GLog.LogWarning("Rejecting coverage " + coverage.ID + " because it has more than two domain dimensions.");
                    return false;
                }
                // Each validation problem is logged on its own line before the coverage is
                // rejected. A null Domain skips both domain checks, so the coverage is accepted.
                if (coverage.Domain.ValidationProblems.Count > 0)
                {
                    GLog.LogWarning("Rejecting coverage " + coverage.ID + " because it has domain validation problems:");
                    foreach (var problem in coverage.Domain.ValidationProblems)
                    {
                        GLog.LogWarning("    " + problem);
                    }
                    return false;
                }
            }
            return true;
        }
    }
}
