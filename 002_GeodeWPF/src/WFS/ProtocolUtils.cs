/*
 * Parses WFS server XML responses and builds GetFeature request URIs. ProtocolCommon walks a
 * capabilities document with forward-only XmlReader calls. ReadServerCapabilities hands each
 * top-level section to its own subtree reader, and the section readers fill one shared
 * WFSServiceCapabilities with the title, keywords, GetFeature URL, global output formats and SRS,
 * and feature types with bounds. Exception reports are flattened into one message string. The
 * three versioned IProtocolUtils classes share all parsing through ProtocolCommon and differ only
 * in how they lay out GetFeature query parameters. Each reader method expects the reader to
 * already be on its element, and disposing a subtree reader leaves the parent on that element's
 * end tag, which callers step past.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Web;
using System.Threading;
using System.Diagnostics;

using GeodeWPF.Utils;
using GeodeWPF.Model;
using GeodeWPF.WebUtils;

namespace GeodeWPF.WFS {
   public static class ProtocolCommon {

      /// <summary>
      /// Only the local name of the current node is checked, so any namespace prefix is ignored.
      /// The assert flags callers that have not yet moved to an element, while release builds just
      /// return false.
      /// </summary>
      public static bool IsExceptionReport(XmlReader xreader) {
         Debug.Assert(xreader.NodeType == XmlNodeType.Element);
         return xreader.NodeType == XmlNodeType.Element && xreader.LocalName == "ExceptionReport";
      }

      /// <summary>
      /// Returns the context text, a colon, and one line per Exception element. For example,
      /// context 'GetFeature' with one exception gives 'GetFeature:' followed by a newline and
      /// '(code) text'. The bare context is returned when the report holds no Exception element,
      /// and null is returned when the reader is not on an ExceptionReport.
      /// </summary>
      public static string ReadExceptionReport(XmlReader xreader, string context) {
         if (!IsExceptionReport(xreader)) {
            Debug.Fail($"Node is not an exception report");
            return null;
         }

         var msgBuilder = new System.Text.StringBuilder(context);
         msgBuilder.Append(':');
         bool foundException = false;
         // The subtree reader keeps the scan inside the report, so Read returning false means the
         // report has ended, not the whole document.
         using (var subtree = xreader.ReadSubtree()) {
            subtree.MoveToContent();
            while (subtree.Read()) {
               if (subtree.NodeType == XmlNodeType.Element) {
                  if (subtree.LocalName == "Exception") {
                     foundException = true;
                     // A nested subtree limits ReadException to one Exception element. Disposing
                     // it leaves the outer reader on that element's end tag, so the next Read
                     // continues with the following sibling.
                     using (var esubtree = subtree.ReadSubtree()) {
                        esubtree.MoveToContent();
                        var excMsg = ReadException(esubtree);
                        // Blank messages are dropped, but foundException stays true. A report
                        // whose exceptions all format as blank therefore yields the context plus a
                        // bare colon.
                        if (!string.IsNullOrWhiteSpace(excMsg)) {
                           msgBuilder.Append(Environment.NewLine).Append(excMsg);
                        }
                     }
                  }
               }
            }
         }

         return foundException ? msgBuilder.ToString() : context;
      }

      /// <summary>
      /// Collects the exceptionCode and locator attributes and every ExceptionText under the
      /// Exception element, then formats them together.
      /// </summary>
      private static string ReadException(XmlReader xreader) {
         Debug.Assert(xreader.NodeType != XmlNodeType.Element || xreader.LocalName == "Exception");

         if (xreader.NodeType == XmlNodeType.Element && xreader.LocalName != "Exception") {
            Debug.Fail("Unexpected element");
            return null;
         }

         string code = xreader.GetAttribute("exceptionCode");
         string locator = xreader.GetAttribute("locator");
         List<string> msgs = new List<string>();
         // ReadElementContentAsString already moves past the text element's end tag, so the loop
         // restarts without calling Read. Calling Read there too would skip a following
         // ExceptionText sibling.
         while (true) {
            if (xreader.NodeType == XmlNodeType.Element) {
               if (xreader.LocalName == "ExceptionText") {
                  msgs.Add(xreader.ReadElementContentAsString());
                  continue;
               }
            }

            if (!xreader.Read()) {
               break;
            }
         }

         return FormatExceptionMessage(code, locator, msgs);
      }

      /// <summary>
      /// With texts, the result is '(code at locator) text', with several texts joined by newlines.
      /// For example, code InvalidParameterValue, locator typename and text 'Unknown type' give
      /// '(InvalidParameterValue at typename) Unknown type'. Without texts, only 'code at locator'
      /// is returned. A blank locator drops the ' at ' part, and a null code appends nothing.
      /// </summary>
      private static string FormatExceptionMessage(string code, string locator, IList<string> msgs) {
         System.Text.StringBuilder sb = new System.Text.StringBuilder();
         if (msgs.Count > 0) {
            var msg = string.Join(Environment.NewLine, msgs);
            sb.Append('(').Append(code);
            if (!string.IsNullOrWhiteSpace(locator)) {
               sb.Append(" at ").Append(locator);
            }
            sb.Append(") ").Append(msg);
         } else {
            sb.Append(code);
            if (!string.IsNullOrWhiteSpace(locator)) {
               sb.Append(" at ").Append(locator);
            }
         }
         return sb.ToString();
      }

      public static bool IsCapabilitiesDocument(XmlReader xreader) {
         Debug.Assert(xreader.NodeType == XmlNodeType.Element);
         return xreader.NodeType == System.Xml.XmlNodeType.Element && xreader.LocalName == "WFS_Capabilities";
      }

      /// <summary>
      /// Fills the title, abstract, keywords, fees and access constraints from the
      /// ServiceIdentification section, trimming each text value. The reader is expected to be a
      /// subtree over that section, so Read returning false ends the loop.
      /// </summary>
      public static void UpdateServiceIdentification(
         XmlReader xreader,
         MapServerInfo msi,
         CancellationToken cancelToken
      ) {
         xreader.MoveToFirstChildElementOf("ServiceIdentification");
         // Element branches advance the reader themselves, through ReadElementContentAsString,
         // Skip, or the subtree followed by Read. Read is therefore only called on non-element
         // nodes; calling it after those branches as well would skip the next sibling.
         while (true) {
            if (xreader.NodeType == XmlNodeType.Element) {
               switch (xreader.LocalName) {
                  case "Title": {
                     msi.Title = xreader.ReadElementContentAsString().Trim();
                     break;
                  }
                  case "Abstract": {
                     msi.Abstract = xreader.ReadElementContentAsString().Trim();
                     break;
                  }
                  case "Keywords": {
                     using (var subtree = xreader.ReadSubtree()) {
                        msi.Keywords.AddRange(ReadKeywordsList(subtree));
                     }
                     // Disposing the subtree leaves the reader on the Keywords end tag, and this
                     // Read steps past it; keywords from several Keywords elements all accumulate.
                     xreader.Read();
                     break;
                  }
                  case "Fees": {
                     msi.Fees = xreader.ReadElementContentAsString().Trim();
                     break;
                  }
                  case "AccessConstraints": {
                     msi.AccessConstraints = xreader.ReadElementContentAsString().Trim();
                     break;
                  }
                  default: {
                     xreader.Skip();
                     break;
                  }
               }
            } else if (!xreader.Read()) {
               break;
            }
            // Cancellation is checked once per loop pass, so a cancelled token throws
            // OperationCanceledException part way through the section.
            cancelToken.ThrowIfCancellationRequested();
         }
      }

      /// <summary>
      /// Trims each Keyword value and drops the ones left empty.
      /// </summary>
      private static ICollection<string> ReadKeywordsList(XmlReader xr) {
         return ReadNodeValues(xr, "Keyword")
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
      }

      public static void UpdateServiceProvider(
         XmlReader xreader,
         MapServerInfo msi,
         CancellationToken cancelToken
      ) {
         xreader.MoveToFirstChildElementOf("ServiceProvider");
      }

      /// <summary>
      /// Requires the reader to be on the OperationsMetadata element after leading non-content
      /// nodes are skipped, and throws InvalidOperationException otherwise. Only the GetFeature
      /// operation is used: its HTTP GET URL becomes GetFeatureURL, and its outputFormat and
      /// srsName values are appended to the global lists.
      /// </summary>
      public static void UpdateOperationsData(
         XmlReader xreader,
         WFSServiceCapabilities sc,
         CancellationToken cancelToken
      ) {
         xreader.MoveToContent();

         if (xreader.NodeType != XmlNodeType.Element) {
            throw new InvalidOperationException("XML reader is not positioned on an XML element.");
         }
         if (xreader.LocalName != "OperationsMetadata") {
            throw new InvalidOperationException($"XML reader is positioned on element '{xreader.LocalName}' but required an element 'OperationsMetadata'");
         }

         while (xreader.Read()) {
            if (xreader.NodeType == XmlNodeType.Element) {
               // Every element gets a subtree reader. Disposing it, including through the continue
               // below, moves the outer reader to that element's end tag, so the descendants of a
               // non-Operation element are never visited by this loop.
               using (var subtree = xreader.ReadSubtree()) {
                  subtree.MoveToContent();
                  if (subtree.LocalName != "Operation") {
                     continue;
                  }

                  // The name is compared after trimming and lowercasing, so 'GetFeature' and '
                  // getFeature ' both match.
                  var opName = subtree.GetAttribute("name").Trim().ToLowerInvariant();
                  if (opName == "getfeature") {
                     var opInfo = ReadOperationInfo(subtree);
                     sc.GetFeatureURL = opInfo.HttpGetUrl;
                     // GetParameterValues returns null for a parameter the operation does not
                     // declare, and the empty array keeps null out of AddRange.
                     sc.GlobalOutputFormats.AddRange(opInfo.GetParameterValues("outputFormat") ?? new string[0]);
                     sc.GlobalSRS.AddRange(opInfo.GetParameterValues("srsName") ?? new string[0]);
                  }
               }
            }
            cancelToken.ThrowIfCancellationRequested();
         }
      }

      /// <summary>
      /// Gathers one operation's HTTP GET URL and its named parameter value lists while
      /// ReadOperationInfo walks the Operation element.
      /// </summary>
      private class WFSOperationInfo {
         private IDictionary<string, ICollection<string>> paramDict = new Dictionary<string, ICollection<string>>();

         public string HttpGetUrl { get; set; }

         public ICollection<string> GetParameterValues(string paramName) {
            ICollection<string> vals = null;
            if (paramDict.TryGetValue(paramName, out vals)) {
               return vals;
            }
            return null;
         }

         /// <summary>
         /// Values for a repeated parameter name are merged into one list. The first add copies the
         /// values into a new List, so later merges never change the caller's collection.
         /// </summary>
         public void AddParameterValues(string paramName, ICollection<string> values) {
            ICollection<string> vals = null;
            if (paramDict.TryGetValue(paramName, out vals)) {
               vals.AddRange(values);

            } else {
               paramDict.Add(paramName, new List<string>(values));
            }
         }
      }

      /// <summary>
      /// Walks the Operation subtree. Each DCP supplies the GET URL, with a later DCP replacing an
      /// earlier one, and each Parameter adds its Value children under its name attribute.
      /// </summary>
      private static WFSOperationInfo ReadOperationInfo(XmlReader xreader) {
         WFSOperationInfo opInfo = new WFSOperationInfo();

         while (xreader.Read()) {
            xreader.MoveToContent();
            if (xreader.NodeType == XmlNodeType.Element) {
               // Each child gets its own subtree so that the DCP and Parameter readers stay inside
               // that element. Disposing it moves this reader to the child's end tag before the
               // next Read.
               using (var subtree = xreader.ReadSubtree()) {
                  subtree.MoveToContent();
                  switch (subtree.LocalName) {
                     case "DCP": {
                        var httpInfo = ReadHTTPUrls(subtree);
                        opInfo.HttpGetUrl = httpInfo?.Get;
                        break;
                     }
                     case "Parameter": {
                        var paramName = subtree.GetAttribute("name");
                        opInfo.AddParameterValues(paramName, ReadNodeValues(subtree, "Value"));
                        break;
                     }
                  }
               }
            }
         }

         return opInfo;
      }

      private class HttpUrlInfo {
         public string Get { get; set; }
         public string Post { get; set; }
      }

      /// <summary>
      /// Records the xlink href of Get and Post elements only while inside an HTTP element. The
      /// inHttp flag opens on the HTTP start tag and closes on its end tag, and a later Get or Post
      /// overwrites an earlier one. An object is always returned, with null properties when nothing
      /// matched.
      /// </summary>
      private static HttpUrlInfo ReadHTTPUrls(XmlReader xreader) {
         HttpUrlInfo urlInfo = new HttpUrlInfo();
         bool inHttp = false;
         while (xreader.Read()) {
            xreader.MoveToContent();
            if (xreader.NodeType == XmlNodeType.Element) {
               if (inHttp && xreader.LocalName == "Get") {
                  urlInfo.Get = xreader.GetAttribute("href", "http://www.w3.org/1999/xlink");
               } else if (inHttp && xreader.LocalName == "Post") {
                  urlInfo.Post = xreader.GetAttribute("href", "http://www.w3.org/1999/xlink");
               } else if (xreader.LocalName == "HTTP") {
                  inHttp = true;
               }
            } else if (xreader.NodeType == XmlNodeType.EndElement) {
               if (inHttp && xreader.LocalName == "HTTP") {
                  inHttp = false;
               }
            }
         }
         return urlInfo;
      }

      /// <summary>
      /// Collects the trimmed text of each child element with the given local name and skips other
      /// elements together with their descendants. The loop ends only when Read returns false, so
      /// callers pass a subtree reader to keep it from running on through the rest of the document.
      /// </summary>
      public static ICollection<string> ReadNodeValues(XmlReader xreader, string elementName) {
         var list = new List<string>();
         xreader.MoveToFirstChildElement();
         while (true) {
            if (xreader.NodeType == XmlNodeType.Element) {
               if (xreader.LocalName == elementName) {
                  list.Add(xreader.ReadElementContentAsString().Trim());
               } else {
                  xreader.Skip();
               }
            } else if (!xreader.Read()) {
               break;
            }
         }
         return list;
      }

      /// <summary>
      /// Throws ArgumentException unless the reader is on the WFS_Capabilities element. The version
      /// attribute becomes ProtocolVersion. Each known top-level section is then handed to its
      /// reader over a subtree, and unknown sections are skipped.
      /// </summary>
      public static WFSServiceCapabilities ReadServerCapabilities(XmlReader xreader, CancellationToken cancelToken) {
         if (!IsCapabilitiesDocument(xreader)) {
            throw new ArgumentException("Reader must be positioned on the capabilities element");
         }
         var caps = new WFSServiceCapabilities {
            ProtocolVersion = new MMRVersion(xreader.GetAttribute("version"))
         };
         using (var subtree = xreader.ReadSubtree()) {
            subtree.MoveToFirstChildElementOf("WFS_Capabilities");

            while (true) {
               if (subtree.NodeType == XmlNodeType.Element) {
                  switch (subtree.LocalName) {
                     case "ServiceIdentification": {
                        // A separate subtree confines each section reader, whose own loop ends
                        // when Read returns false, to its section. Disposing it leaves subtree on
                        // the section's end tag, which the following Read steps past.
                        using (var subtree2 = subtree.ReadSubtree()) {
                           UpdateServiceIdentification(subtree2, caps, cancelToken);
                        }
                        subtree.Read();
                        break;
                     }
                     case "ServiceProvider": {
                        using (var subtree2 = subtree.ReadSubtree()) {
                           UpdateServiceProvider(subtree2, caps, cancelToken);
                        }
                        subtree.Read();
                        break;
                     }
                     case "OperationsMetadata": {
                        using (var subtree2 = subtree.ReadSubtree()) {
                           UpdateOperationsData(subtree2, caps, cancelToken);
                        }
                        subtree.Read();
                        break;
                     }
                     case "FeatureTypeList": {
                        using (var subtree2 = subtree.ReadSubtree()) {
                           UpdateFeatureTypeList(subtree2, caps, cancelToken);
                        }
                        subtree.Read();
                        break;
                     }
                     default: {
                        subtree.Skip();
                        break;
                     }
                  }
               } else if (!subtree.Read()) {
                  break;
               }
               cancelToken.ThrowIfCancellationRequested();
            }
         }
         return caps;
      }

      /// <summary>
      /// Adds one WFSFeature to caps.DataSets for each FeatureType element. Other elements are
      /// passed over because disposing their subtree moves the reader to their end tag.
      /// </summary>
      private static void UpdateFeatureTypeList(XmlReader xr, WFSServiceCapabilities caps, CancellationToken cancelToken) {
         xr.MoveToContent();
         while (xr.Read()) {
            if (xr.NodeType == XmlNodeType.Element) {
               using (var subtree = xr.ReadSubtree()) {
                  subtree.MoveToContent();
                  if (subtree.LocalName == "FeatureType") {
                     caps.DataSets.Add(ReadWFSFeature(subtree));
                  }
               }
            }
            cancelToken.ThrowIfCancellationRequested();
         }
      }

      /// <summary>
      /// Fills a new WFSFeature from one FeatureType element. The name goes to ID untrimmed, and
      /// every default or other entry, whether spelled SRS or CRS, is appended to DataSRS in
      /// document order.
      /// </summary>
      private static WFSFeature ReadWFSFeature(XmlReader xreader) {
         var feature = new WFSFeature();

         xreader.MoveToFirstChildElementOf("FeatureType");
         while (true) {
            if (xreader.NodeType == XmlNodeType.Element) {
               switch (xreader.LocalName) {
                  case "Name": {
                     feature.ID = xreader.ReadElementContentAsString();
                     break;
                  }
                  case "Title": {
                     feature.Title = xreader.ReadElementContentAsString();
                     break;
                  }
                  case "DefaultSRS":
                  case "DefaultCRS":
                  case "OtherSRS":
                  case "OtherCRS": {
                     feature.DataSRS.Add(xreader.ReadElementContentAsString());
                     break;
                  }
                  // Format values are appended, and the Read after the subtree is disposed steps
                  // past the OutputFormats end tag.
                  case "OutputFormats": {
                     using (var subtree = xreader.ReadSubtree()) {
                        feature.DataOutputFormats.AddRange(ProtocolCommon.ReadNodeValues(subtree, "Format"));
                     }
                     xreader.Read();
                     break;
                  }
                  // Each box is merged through LatLonUtils.Union with the bounds the feature
                  // already holds. ReadBoundingBox returns null for an incomplete or rejected box.
                  case "WGS84BoundingBox": {
                     using (var subtree = xreader.ReadSubtree()) {
                        var geoBounds = ReadBoundingBox(subtree);
                        feature.GeoBounds = LatLonUtils.Union(feature.GeoBounds, geoBounds);
                     }
                     xreader.Read();
                     break;
                  }
                  // Skip already advances to the next sibling, so continue restarts the loop
                  // directly.
                  default: {
                     xreader.Skip();
                     continue;
                  }
               }
            } else if (!xreader.Read()) {
               break;
            }
         }

         return feature;
      }

      /// <summary>
      /// LowerCorner gives west and then south, and UpperCorner gives east and then north. For
      /// example, '-10.5 35' and '5 60' yield west -10.5, south 35, east 5 and north 60. Null is
      /// returned when a corner is missing, which leaves a NaN, or when LatLonBounds.AreValid
      /// rejects the values. A malformed corner throws FormatException from GetCoords.
      /// </summary>
      public static LatLonBounds ReadBoundingBox(XmlReader xreader) {
         var west = double.NaN;
         var north = double.NaN;
         var east = double.NaN;
         var south = double.NaN;

         xreader.MoveToFirstChildElementOf("WGS84BoundingBox");
         while (true) {
            if (xreader.NodeType == XmlNodeType.Element) {
               if (xreader.LocalName == "LowerCorner") {
                  var vals = GetCoords(xreader.ReadElementContentAsString());
                  west = vals[0];
                  south = vals[1];
               } else if (xreader.LocalName == "UpperCorner") {
                  var vals = GetCoords(xreader.ReadElementContentAsString());
                  east = vals[0];
                  north = vals[1];
               } else {
                  xreader.Skip();
               }
            } else if (!xreader.Read()) {
               break;
            }
         }

         if (!double.IsNaN(west) &&
             !double.IsNaN(east) &&
             !double.IsNaN(south) &&
             !double.IsNaN(north) &&
             LatLonBounds.AreValid(west, east, north, south)) {
            return new LatLonBounds(west, east, north, south);
         }

         return null;
      }

      /// <summary>
      /// Null separators split on any whitespace, and RemoveEmptyEntries absorbs runs of spaces or
      /// line breaks. Exactly two tokens must remain, so '1 2 3' or '1' throws FormatException. The
      /// invariant culture makes '35.5' parse the same on every locale, and exponents such as '1e3'
      /// are accepted.
      /// </summary>
      private static double[] GetCoords(string str) {
         var toks = str.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
         if (toks.Length != 2) {
            throw new FormatException($"Expecting two coordinate values separated by whitespace but got '{str}'");
         }

         var vals = new double[2];
         if (!double.TryParse(toks[0], NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out vals[0])) {
            throw new FormatException($"Expecting coordinate value but got '{toks[0]}'");
         }
         if (!double.TryParse(toks[1], NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out vals[1])) {
            throw new FormatException($"Expecting coordinate value but got '{toks[1]}'");
         }

         return vals;
      }
   }

   /// <summary>
   /// Builds WFS 1.0 GetFeature URIs with the projected bounds as MinX,MinY,MaxX,MaxY, for example
   /// '100000,200000,150000,250000', and no SRSNAME parameter. All parsing is delegated to
   /// ProtocolCommon.
   /// </summary>
   class ProtocolUtils_1_0_x : IProtocolUtils {

      public bool IsExceptionReport(XmlReader xreader) {
         return ProtocolCommon.IsExceptionReport(xreader);
      }

      public string ReadExceptionReport(XmlReader xreader, string context) {
         return ProtocolCommon.ReadExceptionReport(xreader, context);
      }

      public bool IsCapabilitiesDocument(XmlReader xreader) {
         return ProtocolCommon.IsCapabilitiesDocument(xreader);
      }

      public WFSServiceCapabilities ReadServerCapabilities(XmlReader xreader, CancellationToken cancelToken) {
         return ProtocolCommon.ReadServerCapabilities(xreader, cancelToken);
      }

      public Uri CreateGetFeatureUri(Uri serverUri, MMRVersion ver, WFSMapLayer mapLayer, LatLonBounds geoBounds, MapCRSBounds bounds) {
         // The server URI's existing query is parsed and kept. Each assignment replaces any value
         // already present under that key before the query is rebuilt.
         var ub = new UriBuilder(serverUri);
         var nvcQuery = HttpUtility.ParseQueryString(ub.Query);
         nvcQuery["SERVICE"] = "WFS";
         nvcQuery["REQUEST"] = "GetFeature";
         nvcQuery["VERSION"] = ver.ToString();
         nvcQuery["typename"] = mapLayer.ID;
         // The invariant culture keeps the decimal separator a dot, so commas only separate the
         // four values.
         nvcQuery["BBOX"] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
         ub.Query = nvcQuery.ToQueryString();
         return ub.Uri;
      }
   }

   /// <summary>
   /// Builds WFS 1.1 GetFeature URIs. The BBOX uses the geographic bounds in west,south,east,north
   /// order, for example '-10.5,35,5,60', while SRSNAME carries the CRS of the projected bounds.
   /// </summary>
   class ProtocolUtils_1_1_x : IProtocolUtils {

      public bool IsExceptionReport(XmlReader xreader) {
         return ProtocolCommon.IsExceptionReport(xreader);
      }

      public string ReadExceptionReport(XmlReader xreader, string context) {
         return ProtocolCommon.ReadExceptionReport(xreader, context);
      }

      public bool IsCapabilitiesDocument(XmlReader xreader) {
         return ProtocolCommon.IsCapabilitiesDocument(xreader);
      }

      public WFSServiceCapabilities ReadServerCapabilities(XmlReader xreader, CancellationToken cancelToken) {
         return ProtocolCommon.ReadServerCapabilities(xreader, cancelToken);
      }

      public Uri CreateGetFeatureUri(Uri serverUri, MMRVersion ver, WFSMapLayer mapLayer, LatLonBounds geoBounds, MapCRSBounds bounds) {
         var ub = new UriBuilder(serverUri);
         var nvcQuery = HttpUtility.ParseQueryString(ub.Query);
         nvcQuery["SERVICE"] = "WFS";
         nvcQuery["REQUEST"] = "GetFeature";
         nvcQuery["VERSION"] = ver.ToString();
         nvcQuery["TYPENAME"] = mapLayer.ID;
         nvcQuery["BBOX"] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", geoBounds.West, geoBounds.South, geoBounds.East, geoBounds.North);
         nvcQuery["SRSNAME"] = bounds.CRS;
         ub.Query = nvcQuery.ToQueryString();
         return ub.Uri;
      }
   }

   /// <summary>
   /// Builds WFS 2.0 GetFeature URIs. The BBOX holds the projected MinX,MinY,MaxX,MaxY with the CRS
   /// appended as a fifth value, for example '100000,200000,150000,250000,EPSG:3857', and SRSNAME
   /// repeats that CRS.
   /// </summary>
   class ProtocolUtils_2_0_x : IProtocolUtils {

      public bool IsExceptionReport(XmlReader xreader) {
         return ProtocolCommon.IsExceptionReport(xreader);
      }

      public string ReadExceptionReport(XmlReader xreader, string context) {
         return ProtocolCommon.ReadExceptionReport(xreader, context);
      }

      public bool IsCapabilitiesDocument(XmlReader xreader) {
         return ProtocolCommon.IsCapabilitiesDocument(xreader);
      }

      public WFSServiceCapabilities ReadServerCapabilities(XmlReader xreader, CancellationToken cancelToken) {
         return ProtocolCommon.ReadServerCapabilities(xreader, cancelToken);
      }

      public Uri CreateGetFeatureUri(Uri serverUri, MMRVersion ver, WFSMapLayer mapLayer, LatLonBounds geoBounds, MapCRSBounds bounds) {
         var ub = new UriBuilder(serverUri);
         var nvcQuery = HttpUtility.ParseQueryString(ub.Query);
         nvcQuery["SERVICE"] = "WFS";
         nvcQuery["REQUEST"] = "GetFeature";
         nvcQuery["VERSION"] = ver.ToString();
         nvcQuery["TYPENAME"] = mapLayer.ID;
         nvcQuery["BBOX"] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}", bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY, bounds.CRS);
         nvcQuery["SRSNAME"] = bounds.CRS;
         ub.Query = nvcQuery.ToQueryString();
         return ub.Uri;
      }
   }

}
