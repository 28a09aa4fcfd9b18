using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WCS.XML_2_0_1;
using GeodeWPF.WebUtils;

using GeodeWPFInterop.CoordLib;
using System.Web;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace GeodeWPF.WCS.XML
{
    partial class XmlParseUtils_2_0_1 : IParseUtils
    {
        //specifies the dimensions for which a scaling factors is required.
        public const String SUBSET_PARAM = "SUBSET";

        //specifies the target size of the output coverage after scaling has been applied
        public const String SCALESIZE_PARAM = "SCALESIZE";

        //sets default interpolation. 'interpolationsSupported' in capabilities will provide a list of valid inputs
        public const String GLOBAL_INTERPOLATION_PARAM = "INTERPOLATION";

        #region Basic data type parsing

        // There are NO collections (as such) in any of these data structs. This is something that the serialization framework is getting stuck on.
        // for example, all elements might be declared as inner type string[][] or double[]
        // I've researched a bit, and while the serialization support in this API is a bit limited, there are ways around this issue.
        // What is required is about 600 more lines of attributions specifying realized versions of the generic classes in the Xml data structs. There's no safe way around this.
        // BUT, there are utilities to help to make sure we snap up every type and don't miss anything. XSD.exe from the WinDev kit could be used, or this browsing utility: https://xsd2code.codeplex.com/
        // For now, we'll just manually convert the few things we need to convert. Assuming the servers actually use them.
        // For example, we're likely missing the surface base element in this partial implementation - only implementing grid coverages. 

        #endregion

        #region Interface implementation

        public bool IsExceptionReport(XmlReader xreader)
        {
            // Checks only the local name, so an ExceptionReport in any namespace or prefix is
            // recognised; the reader must already sit on the start element.
            return (xreader.NodeType == XmlNodeType.Element && xreader.LocalName == "ExceptionReport");
        }

        /// <summary>
        /// Builds one message, the context first, then one line per reported exception. With no
        /// exceptions the result is the context alone, with no trailing colon.
        /// </summary>
        public String ReadExceptionReport(XmlReader xreader, string context)
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(ExceptionReport));
            var mydata = (ExceptionReport)mySerializer.Deserialize(xreader);

            StringBuilder exceptionMessage = new StringBuilder(context);
            // The colon is only added when at least one exception follows it.
            if (mydata.Exception.Length != 0)
                exceptionMessage.Append(":");
            foreach (var exception in mydata.Exception)
            {
                exceptionMessage.Append(Environment.NewLine);
                if (exception.ExceptionText != null)
                {
                    // Several ExceptionText entries are joined on separate lines, so they stay
                    // inside the parenthesised code and locator prefix.
                    string text = string.Join(Environment.NewLine, exception.ExceptionText);
                    exceptionMessage.Append("(" + exception.exceptionCode + " at " + exception.locator + ") " + text);
                }
                else
                    exceptionMessage.Append(exception.exceptionCode + " at " + exception.locator);
            }
            return exceptionMessage.ToString();
        }

        public bool IsCapabilitiesElement(XmlReader xreader)
        {
            return (xreader.NodeType == XmlNodeType.Element && xreader.LocalName == "Capabilities");
        }

        /// <summary>
        /// The reader must be positioned on the Capabilities element; anything else throws before
        /// deserializing. Cancellation is checked once before the coverage summaries and again
        /// after each one.
        /// </summary>
        public WCSServerCapabilities ReadServerCapabilities(XmlReader xreader, CancellationToken cancelToken)
        {
            if (!IsCapabilitiesElement(xreader))
            {
                throw new ArgumentException("Reader must be positioned on the Capabilities element.", "xreader");
            }
            // The serializer consumes the whole Capabilities element, so the reader ends up past
            // it.
            XmlSerializer mySerializer = new XmlSerializer(typeof(GeodeWPF.WCS.XML_2_0_1.CapabilitiesType));
            var mydata = (GeodeWPF.WCS.XML_2_0_1.CapabilitiesType)mySerializer.Deserialize(xreader);

            // Scaling is true only when the profile list holds the exact scaling extension URI; a
            // different spelling or version of that URI leaves it false.
            WCSServerCapabilities svrCaps = new WCSServerCapabilities()
            {
                Title = (mydata.ServiceIdentification.Title?.Select(s => s.Value)).StringsToLines(),
                Abstract = (mydata.ServiceIdentification.Abstract?.Select(s => s.Value)).StringsToLines(),
                ProtocolVersion = new GeodeWPF.Model.MMRVersion(mydata.version),
                Scaling = mydata.ServiceIdentification.Profile.Contains("http://www.opengis.net/spec/WCS_service-extension_scaling/1.0/conf/scaling"),
            };

            if (mydata.ServiceIdentification.Keywords != null)
                svrCaps.Keywords.AddRange(mydata.ServiceIdentification.Keywords?.SelectMany(kw => kw.Keyword.Select(w => w.Value)));

            if (mydata.ServiceMetadata?.formatSupported != null)
                svrCaps.GlobalOutputFormats.AddRange(mydata.ServiceMetadata?.formatSupported);
            // Supported CRSs and interpolations come from untyped extension elements matched by
            // local name, so namespace prefixes make no difference. Their text is trimmed because
            // servers may put whitespace around the URIs.
            if (mydata.ServiceMetadata?.Extension?.Any != null)
            {
                var elements = mydata.ServiceMetadata.Extension.Any;
                svrCaps.GlobalSRS = elements.Where(element => element.LocalName == "crsSupported").Select(element => element.InnerText.Trim()).ToList();
                svrCaps.SupportedInterpolation = elements.Where(element => element.LocalName == "interpolationSupported").Select(element => element.InnerText.Trim()).ToList();
            }

            if (mydata.ServiceProvider != null)
            {
                svrCaps.Contact = GetContactInfo(mydata.ServiceProvider);
            }

            svrCaps.Fees = mydata.ServiceIdentification?.Fees;
            svrCaps.AccessConstraints = (mydata.ServiceIdentification?.AccessConstraints).StringsToLines();

            // Operation names are matched without regard to case, so "GetCoverage" and
            // "getcoverage" both count; only the first match is used.
            var describeOp = mydata.OperationsMetadata?.Operation?.Where(o => o.name.Equals("describecoverage", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            if (describeOp != null)
                svrCaps.DescribeCoverageUrl = GetEncodedUrl(ItemsChoiceType22.Get, describeOp);

            var coverageOp = mydata.OperationsMetadata?.Operation?.Where(o => o.name.Equals("getcoverage", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            if (coverageOp != null)
                svrCaps.GetCoverageUrl = GetEncodedUrl(ItemsChoiceType22.Get, coverageOp);

            // Checked before the summary loop, since the loop is the part that grows with the
            // number of coverages.
            cancelToken.ThrowIfCancellationRequested();

            // Parse the coverage summaries to give us a listing of what's available from this source.
            if (mydata.Contents?.CoverageSummary != null)
            {
                foreach (var coverageSummary in mydata.Contents.CoverageSummary)
                {
                    var coverage = CreateCoverage(coverageSummary);
                    // Null results are skipped, so one coverage that cannot be used does not fail
                    // the whole document.
                    if (coverage != null)
                        svrCaps.DataSets.Add(coverage);

                    cancelToken.ThrowIfCancellationRequested();
                }
            }
            else
            {
                // A document with no Contents or no CoverageSummary is treated as not being WCS at
                // all, not as a server with no data.
                throw new ArgumentException("This does not appear to be a valid WCS capabilities document.  Perhaps this is not a WCS server.");
            }

            return svrCaps;
        }

        public bool IsCoverageDescriptionsElement(XmlReader xreader)
        {
            return (xreader.NodeType == XmlNodeType.Element && xreader.LocalName == "CoverageDescriptions");
        }

        /// <summary>
        /// Descriptions that CreateCoverage turns down, such as one with an unsupported SRS or no
        /// grid domain, are left out, so the list can be shorter than the input or empty.
        /// </summary>
        public ICollection<WCSCoverage> ReadCoverageDescriptions(XmlReader xreader, CancellationToken cancelToken)
        {
            if (!IsCoverageDescriptionsElement(xreader))
            {
                throw new ArgumentException("Reader must be positioned on the CoverageDescriptions element.", "xreader");
            }

            XmlSerializer mySerializer = new XmlSerializer(typeof(GeodeWPF.WCS.XML_2_0_1.CoverageDescriptionsType1));
            var mydata = (GeodeWPF.WCS.XML_2_0_1.CoverageDescriptionsType1)mySerializer.Deserialize(xreader);

            List<WCSCoverage> covList = new List<WCSCoverage>();
            foreach (var rawDesc in mydata.CoverageDescription)
            {
                var coverage = CreateCoverage(rawDesc);
                if (coverage != null)
                    covList.Add(coverage);
            }


            return covList;
        }

        /// <summary>
        /// Keeps any query parameters already on the server URI and overwrites the ones it sets.
        /// Coverage.CrsAxisLabels needs at least two entries; when size is given, Domain.AxisLabels
        /// does too.
        /// </summary>
        public Uri CreateGetCoverageUri(Uri server, MMRVersion wcsVersion, WCSMapLayer layer, Rect bounds, string format, System.Drawing.Size? size, string interpolation)
        {
            var uriBuilder = new UriBuilder(server);

            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            query["SERVICE"] = "WCS";
            query["REQUEST"] = "GetCoverage";
            query["VERSION"] = wcsVersion.ToString();
            query["COVERAGEID"] = layer.Identifier;
            query["FORMAT"] = format;

            // X and Y sub-setting to the current map view
            double left = Math.Min(bounds.Left, bounds.Right);
            // Min and max put the subset bounds in ascending order whichever way the Rect edges
            // point.
            double right = Math.Max(bounds.Left, bounds.Right);
            double bottom = Math.Min(bounds.Top, bounds.Bottom);
            double top = Math.Max(bounds.Top, bounds.Bottom);

            // Index 0 is taken as the X axis and index 1 as Y, which holds only if CrsAxisLabels
            // is already in CRS order (see GetCrsAxes). Invariant culture keeps the decimal point
            // as "." under any locale.
            query[SUBSET_PARAM] = string.Format(CultureInfo.InvariantCulture, "{0},{1}({2},{3})", layer.Coverage.CrsAxisLabels[0], layer.CRS, left, right);
            // Add, not the indexer, is used for the second SUBSET, because assigning by key would
            // replace the X subset; the query then holds two SUBSET values.
            query.Add(SUBSET_PARAM, string.Format(CultureInfo.InvariantCulture, "{0},{1}({2},{3})", layer.Coverage.CrsAxisLabels[1], layer.CRS, bottom, top));

            // Each axis label gets the OGC axis URI prefix through placeholder {4}, for example
            // the form prefix + label + "(512)" for a width of 512.
            if (size.HasValue)
                query[SCALESIZE_PARAM] = string.Format(CultureInfo.InvariantCulture, "{4}{0}({1}),{4}{2}({3})", layer.Coverage.Domain.AxisLabels[0], size.Value.Width, layer.Coverage.Domain.AxisLabels[1], size.Value.Height, "http://www.opengis.net/def/axis/OGC/1/");

            if (interpolation != null)
                query[GLOBAL_INTERPOLATION_PARAM] = interpolation;

            // The query is rebuilt with QueryFormatter rather than the collection's own ToString,
            // so repeated keys such as SUBSET come out in its format.
            uriBuilder.Query = QueryFormatter.ToQueryString(query);
            return uriBuilder.Uri;
        }

        #endregion
        // pease don't delete
        public void PrepareReader(NamespaceMapXmlTextReader reader, MMRVersion version)
        {
        }



    }
}
