using GeodeWPF.Utils;
using GeodeWPF.Model;
using GeodeWPF.WebUtils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using GeodeWPF.WCS.XML_1_0_0;

namespace GeodeWPF.WCS.XML
{
    // WCS 1.0.0 Legacy XML format
    // A lot of information from pages 47 - 57 of WCS v1.0.0 standard OpenGIS 03-065r6.pdf
    internal class XmlParseUtils_1_0_0 : IParseUtils
    {
        public bool IsExceptionReport(XmlReader xreader)
        {
            return xreader.NodeType == XmlNodeType.Element && xreader.LocalName == "ExceptionReport";
        }


        // 8.4.1 The exception report document (page 57)
        // The structure for the exception report document is defined by the following XML Schema, named 
        // ows/1.1.0/owsExceptionReport.xsd. The XML Schema imports the OWS Common exceptions schema
        // (exceptions.xsd) from the subdirectory common. 
        public string ReadExceptionReport(XmlReader xreader, string context)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ExceptionReport));
            ExceptionReport report = (ExceptionReport)serializer.Deserialize(xreader);

            var sb = new StringBuilder(context);
            // The colon is added only when at least one exception follows, so an empty report
            // returns just the context.
            if (report.Exception.Length != 0) sb.Append(":");
            foreach (ExceptionType ex in report.Exception)
            {
                sb.Append(Environment.NewLine);
                if (ex.ExceptionText != null)
                {
                    // One exception may carry several text lines, and each is placed on its own
                    // line.
                    var txt = string.Join(Environment.NewLine, ex.ExceptionText);
                    sb.Append("(" + ex.exceptionCode + " at " + ex.locator + ") " + txt);
                }
                else
                    sb.Append(ex.exceptionCode + " at " + ex.locator);

            }
            return sb.ToString();
        }

        public bool IsCapabilitiesElement(XmlReader xreader)
        {
            return xreader.NodeType == XmlNodeType.Element && xreader.LocalName == "WCS_Capabilities";
        }


        // 9.4 References to schemas (page 73 of OpenGIS 03-065r6.pdf)
        // To allow independent schema validation of all parts contained in a Capabilities XML document, the 
        // WCS_Capabilities element contains seven xsi:schemaLocation attributes. Each schemaLocation attribute 
        // points to one of each OWS Common Capabilities schema documents (*.xsd) containing operations 
        // metadata used in this document, one per OWS Common Capabilities defined XML namespace described 
        // in Specification subclause 17.2.2. The Implementation Specification is extended for this purpose, by
        // defining a XML Schema named ows/1.1.0/owsOperationsMetadata.xsd, which imports all the other listed
        // schemas.
        public WCSServerCapabilities ReadServerCapabilities(XmlReader xreader, CancellationToken cancelToken)
        {
            // Deserialize expects the reader to be on the root element, so it is checked first to
            // give a clear error.
            if (!IsCapabilitiesElement(xreader)) throw new ArgumentException("Reader must be positioned on the WCS_Capabilities element.");

            XmlSerializer serializer = new XmlSerializer(typeof(WCS_CapabilitiesType));
            WCS_CapabilitiesType rawCapabilities = (WCS_CapabilitiesType)serializer.Deserialize(xreader);

            var caps = new WCSServerCapabilities
            {
                Title = rawCapabilities.Service.label,
                Abstract = rawCapabilities.Service.description1,
                ProtocolVersion = new MMRVersion(rawCapabilities.version),
                Scaling = true,
            };

            if (rawCapabilities.Service.keywords != null)
                caps.Keywords.AddRange(rawCapabilities.Service.keywords.SelectMany(kw => kw.keyword)); 

            // The first DescribeCoverage DCP that has an HTTP GET binding is used. If there is
            // none, the URL stays null.
            DCPTypeType gc = Array.Find(rawCapabilities.Capability.Request.DescribeCoverage, x => x.HTTP.Any(y => y is DCPTypeTypeGet));
            DCPTypeTypeGet gc_get = gc?.HTTP.First(x => x is DCPTypeTypeGet) as DCPTypeTypeGet;
            caps.DescribeCoverageUrl = gc_get?.OnlineResource.href;

            // GetCoverage URL, chosen the same way: first GET binding, or null.
            DCPTypeType gm = Array.Find(rawCapabilities.Capability.Request.GetCoverage, x => x.HTTP.Any(y => y is DCPTypeTypeGet));
            DCPTypeTypeGet gm_get = gm?.HTTP.First(x => x is DCPTypeTypeGet) as DCPTypeTypeGet;
            caps.GetCoverageUrl = gm_get?.OnlineResource.href;

            // Entries that fail to parse come back as null and are skipped, so one bad coverage
            // does not stop the rest. Cancellation is checked after each entry.
            foreach (var rawCoverage in rawCapabilities.ContentMetadata.CoverageOfferingBrief)
            {
                var info = CreateCoverage(rawCoverage);
                if (info != null)
                    caps.DataSets.Add(info);
                cancelToken.ThrowIfCancellationRequested();
            }

            return caps;
        }


        private static WCSCoverage CreateCoverage(CoverageOfferingBriefType briefCoverage)
        {
            if (briefCoverage == null) return null;

            try
            {
                var entry = new WCSCoverage
                {
                    ID = briefCoverage.name1,
                    Title = briefCoverage.label,
                    Abstract = briefCoverage.description1,
                };
                if (briefCoverage.keywords != null)
                    entry.Keywords.AddRange(briefCoverage.keywords.SelectMany(x => x.keyword));

                if (briefCoverage.lonLatEnvelope != null)
                {
                    // Each pos holds whitespace-separated numbers with longitude first and
                    // latitude second; fewer than two pos entries or two numbers throws, and the
                    // catch below turns that into a skipped coverage.
                    double[] c0 = ParseNumericList(briefCoverage.lonLatEnvelope.pos[0].Text);
                    double[] c1 = ParseNumericList(briefCoverage.lonLatEnvelope.pos[1].Text);
                    // The two corners may arrive in either order, so Min/Max normalise them; the
                    // argument order is west, east, north, south. Example: corners "10 50" and "-5
                    // 40" give west -5, east 10, north 50, south 40.
                    entry.GeoBounds = new LatLonBounds(Math.Min(c0[0], c1[0]), Math.Max(c0[0], c1[0]), Math.Max(c0[1], c1[1]), Math.Min(c0[1], c1[1]));
                }

                return entry;
            }
            catch (Exception ex)
            {
                GLog.LogError("Error parsing brief coverage: {0}", ex);
                return null;
            }
        }

        public bool IsCoverageDescriptionsElement(XmlReader xreader)
        {
            return xreader.NodeType == XmlNodeType.Element && xreader.LocalName == "CoverageDescription";
        }

        // 11.3.2 DescribeCoverage response (page 49)
        // A DescribeCoverage operation response returns a CoverageDescriptions XML document. This 
        // response shall include either the specified coverage content subsection or an exception 
        // report. 
        // Regardless of the input parameter names and identifiers specified in the DescribeCoverage 
        // request, all coverage identifiers repeated in this response shall match the values of 
        // wcs:CoverageOfferingBrief/name. For example, when such a identifier is partly or wholly in 
        // uppercase in the DescribeCoverage request, that same identifier shall not be in lowercase 
        // in this response. 
        // A request to this operation may identify one or more coverages, using the coverage parameter.
        // Response:
        // CoverageDescription element – In response to a DescribeCoverage operation request, a 
        // CoverageDescriptions XML document shall be returned including this element, which contains 
        // zero or more CoverageOffering elements.
        public ICollection<WCSCoverage> ReadCoverageDescriptions(XmlReader xreader, CancellationToken cancelToken)
        {
            if (!IsCoverageDescriptionsElement(xreader)) throw new ArgumentException("Reader must be positioned on the CoverageDescriptions element.", nameof(xreader));

            XmlSerializer serializer = new XmlSerializer(typeof(CoverageDescription));

            var coverages = new List<WCSCoverage>();
            CoverageDescription rawDescription = (CoverageDescription)serializer.Deserialize(xreader);
            // Unlike capabilities reading, this loop does not check for cancellation; cancelToken
            // is unused.
            foreach (var rawCoverage in rawDescription.CoverageOffering)
            {
                var info = CreateCoverage(rawCoverage);
                if (info != null)
                    coverages.Add(info);
            }

            return coverages;
        }

        private static WCSCoverage CreateCoverage(CoverageOfferingType rawCoverage)
        {
            if (rawCoverage == null) return null;

            try
            {
                var coverage = new WCSCoverage
                {
                    ID = rawCoverage.name1,
                    Title = rawCoverage.label,
                    Abstract = rawCoverage.description1,
                    Domain = GetDomainDescription(rawCoverage.domainSet)
                };

                if (rawCoverage.lonLatEnvelope != null)
                {
                    double[] c0 = ParseNumericList(rawCoverage.lonLatEnvelope.pos[0].Text);
                    double[] c1 = ParseNumericList(rawCoverage.lonLatEnvelope.pos[1].Text);
                    // Same corner normalisation as the brief coverage: west, east, north, south,
                    // whatever order the corners come in.
                    coverage.GeoBounds = new LatLonBounds(Math.Min(c0[0], c1[0]), Math.Max(c0[0], c1[0]), Math.Max(c0[1], c1[1]), Math.Min(c0[1], c1[1]));
                }

                // This is the CRS in which the 'gridOrigin', 'gridOffsets' (or 'gridFunction') for each 
                // 'gridCoverage' are expressed ... and it appears there may be different CRS bounds
                // as some datasets mix categorical and gridded data or use different resolutions at 
                // different levels.
                coverage.CRSBounds = GetCRSBounds(rawCoverage.domainSet.spatialDomain);

                // Duplicate CRS names are removed. The null fallback here never applies because
                // Select never returns null; a missing supportedCRSs throws instead and the
                // coverage is dropped.
                coverage.DataSRS = rawCoverage.supportedCRSs.Items.Select(x => x.Text).Distinct().ToList() ?? new List<string>();
                coverage.DataOutputFormats = rawCoverage.supportedFormats?.formats.Select(x => x.Text).ToList() ?? new List<string>();
                coverage.NativeFormat = rawCoverage.supportedFormats?.nativeFormat;
                coverage.SupportedInterpolation = rawCoverage.supportedInterpolations?.interpolationMethod?.Select(x => x.ToString()).ToList() ?? new List<string>();

                // Must run after GeoBounds and Domain are set. If there is no lonLatEnvelope,
                // GeoBounds keeps its default value and the result follows from that.
                coverage.LatLonResolution = CalcLatLonResolution(coverage.GeoBounds, coverage.Domain);
                return coverage;
            }
            catch (Exception ex)
            {
                GLog.LogError("Error parsing coverage description: {0}", ex);
                return null;
            }
        }

        private static DomainDescription GetDomainDescription(DomainSetType rawDomain)
        {
            
            // Note: Since WCS data may have multiple coverages inside a single layer at different resolutions
            // We are currently not handling 'gridCoverage'.

            if (rawDomain.spatialDomain?.grids?.Count() != 1) return null;  // no 'spatialDomain' or not exactly 1 'spatialDomain/grid'

            // The dimension attribute is compared as text, so it must be exactly "2". The
            // exception is caught in CreateCoverage, which then drops the whole coverage.
            if (rawDomain.spatialDomain.grids[0].dimension != "2")
                throw new FormatException("Domain description spatial grid does not have exactly 2 dimensions.");

            var grid = rawDomain.spatialDomain.grids[0];

            var domain = new DomainDescription
            {
                NumDimensions = 2,
                AxisLabels = grid.axisName,
                LowLimits = ParseNumericList(grid.limits.GridEnvelope.low),
                HighLimits = ParseNumericList(grid.limits.GridEnvelope.high),
            };

            // Only a rectified grid carries offset vectors; for a plain grid OffsetVectors is left
            // unset.
            if ((grid as RectifiedGridType) is RectifiedGridType rggrid)
            {
                domain.OffsetVectors = rggrid.offsetVector.Select(x => ParseNumericList(x.Text)).ToArray();
            }

            return domain;
        }

        private static ICollection<MapCRSBounds> GetCRSBounds(SpatialDomainType domain)
        {
            var crsBoundsList = new List<MapCRSBounds>();
            foreach (var crs in domain.envelopes)
            {
                double[] spos = ParseNumericList(crs.pos[0].Text);  // e.g. { southing, westing }
                double[] epos = ParseNumericList(crs.pos[1].Text);  // e.g. { northing, easting }

                // Each envelope is stored with its own srsName, and the corners are normalised per
                // axis so their order does not matter. Axis 0 and axis 1 keep the order the
                // envelope gives them.
                crsBoundsList.Add(new MapCRSBounds(crs.srsName, Math.Min(spos[0], epos[0]), Math.Max(spos[0], epos[0]),
                    Math.Min(spos[1], epos[1]), Math.Max(spos[1], epos[1])));
            }
            return crsBoundsList;
        }

        private static Vector? CalcLatLonResolution(LatLonBounds bounds, DomainDescription domain)
        {
            if (domain == null) return null;

            double lonDist = bounds.East - bounds.West;
            double latDist = bounds.North - bounds.South;

            double lonDist_px = domain.HighLimits[0] - domain.LowLimits[0];
            double latDist_px = domain.HighLimits[1] - domain.LowLimits[1];

            // Degrees per grid step on each axis. Example: 20 degrees of longitude across grid
            // limits 0..400 give 0.05. The limits are differences of grid indices, not cell
            // counts, so equal low and high limits divide by zero.
            return new Vector(lonDist / lonDist_px, latDist / latDist_px);
        }

        private static double[] ParseNumericList(string text)
        {
            // Split() with no arguments splits on any whitespace but keeps empty entries, so
            // doubled or leading spaces give "" and double.Parse throws.
            string[] parts = text.Split();  // split by whitespace
            double[] list = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                list[i] = double.Parse(parts[i], CultureInfo.InvariantCulture);
            return list;
        }


        public Uri CreateGetCoverageUri(Uri server, MMRVersion wcsVersion, WCSMapLayer layer, Rect bounds,
            string format, System.Drawing.Size? size, string interpolation)
        {
            // Existing query parameters on the server address are kept; any with the same names
            // are overwritten below.
            var uriBuilder = new UriBuilder(server);

            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            query["SERVICE"] = "WCS";
            query["REQUEST"] = "GetCoverage";
            query["VERSION"] = wcsVersion.ToString();

            query["COVERAGE"] = layer.Identifier;
            // The BBOX order is Left, Top, Right, Bottom of the Rect. With the Rect's Y axis
            // pointing down, Top is the smaller Y value, so this reads minx, miny, maxx, maxy.
            query["BBOX"] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
            query["CRS"] = layer.CRS;
            // WIDTH and HEIGHT are only sent when a size is given; otherwise the server picks the
            // output size.
            if (size.HasValue)
            {
                query["WIDTH"] = size.Value.Width.ToString(CultureInfo.InvariantCulture);
                query["HEIGHT"] = size.Value.Height.ToString(CultureInfo.InvariantCulture);
            }
            query["FORMAT"] = format;
            if (interpolation != null)
                query["INTERPOLATION"] = interpolation;
            query["STORE"] = "false";

            // This is a plain assignment, and the string QueryFormatter returns has no leading
            // '?'.
            uriBuilder.Query = QueryFormatter.ToQueryString(query);

            return uriBuilder.Uri;
        }

        public void PrepareReader(NamespaceMapXmlTextReader reader, MMRVersion version)
        {
            // WCS v1.0.0 uses OWS v1.1.0
            reader.UriMap.Add("http://www.opengis.net/ows", "http://www.opengis.net/ows/1.1");
        }
    }
}
