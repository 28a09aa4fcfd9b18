/*
 * Exercises the WFS client against a local TestServer. Expand serves the capabilities template
 * with its VERSION and SERVER placeholders filled in, builds a WFSMapServer on the /wfs path and
 * loads its children. The tests then check the parsed service and layer, the GetFeature query for
 * two protocol versions, the download and import of a GML response into preview points, and how an
 * exception report surfaces. Each test owns its server in a using block, and server.Requests lets
 * a test inspect the query strings the client sent.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Web;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WFS;
using GeodeWPFInterop.CoordLib;
using GeodeWPFInterop.IO;
using Xunit;

namespace GeodeWPF.Tests
{
    public class WfsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the coordinate systems are initialised
        /// before each test body runs; Wait blocks until that finishes.
        /// </summary>
        public WfsTests()
        {
            CoordConverter.InitializeGCSAsync().Wait();
        }

        /// <summary>
        /// Capabilities template with two feature types. Roads offers EPSG:3857 and EPSG:4326. Odd
        /// offers only EPSG:999, and the tests expect it to be left out of the layer list. WGS84
        /// corners are given as longitude then latitude, so roads spans longitude -10..20 and
        /// latitude 40..60.
        /// </summary>
        private const string Caps = @"<?xml version='1.0' encoding='UTF-8'?>
<wfs:WFS_Capabilities version='VERSION' xmlns:wfs='http://www.opengis.net/wfs' xmlns:ows='http://www.opengis.net/ows' xmlns:xlink='http://www.w3.org/1999/xlink'>
  <ows:ServiceIdentification><ows:Title>Features</ows:Title><ows:Abstract>Test features</ows:Abstract>
    <ows:Keywords><ows:Keyword>roads</ows:Keyword></ows:Keywords><ows:Fees>none</ows:Fees></ows:ServiceIdentification>
  <ows:OperationsMetadata>
    <ows:Operation name='GetCapabilities'><ows:DCP><ows:HTTP><ows:Get xlink:href='SERVER/caps?'/></ows:HTTP></ows:DCP></ows:Operation>
    <ows:Operation name='GetFeature'><ows:DCP><ows:HTTP><ows:Get xlink:href='SERVER/features?'/></ows:HTTP></ows:DCP>
      <ows:Parameter name='outputFormat'><ows:Value>text/xml; subtype=gml/3.1.1</ows:Value></ows:Parameter></ows:Operation>
  </ows:OperationsMetadata>
  <wfs:FeatureTypeList>
    <wfs:FeatureType><wfs:Name>t:roads</wfs:Name><wfs:Title>Roads</wfs:Title><wfs:DefaultSRS>EPSG:3857</wfs:DefaultSRS><wfs:OtherSRS>EPSG:4326</wfs:OtherSRS>
      <ows:WGS84BoundingBox><ows:LowerCorner>-10 40</ows:LowerCorner><ows:UpperCorner>20 60</ows:UpperCorner></ows:WGS84BoundingBox></wfs:FeatureType>
    <wfs:FeatureType><wfs:Name>t:odd</wfs:Name><wfs:Title>Odd</wfs:Title><wfs:DefaultSRS>EPSG:999</wfs:DefaultSRS>
      <ows:WGS84BoundingBox><ows:LowerCorner>0 0</ows:LowerCorner><ows:UpperCorner>1 1</ows:UpperCorner></ows:WGS84BoundingBox></wfs:FeatureType>
  </wfs:FeatureTypeList>
</wfs:WFS_Capabilities>";

        /// <summary>
        /// One point in EPSG:3857 metres; the import test expects it to convert to latitude 50,
        /// longitude 10.
        /// </summary>
        private const string Gml = @"<wfs:FeatureCollection xmlns:wfs='http://www.opengis.net/wfs' xmlns:gml='http://www.opengis.net/gml' xmlns:t='urn:t'>
  <gml:featureMember><t:roads><t:geom><gml:Point><gml:pos>1113194.91 6446275.84</gml:pos></gml:Point></t:geom></t:roads></gml:featureMember>
</wfs:FeatureCollection>";

        /// <summary>
        /// TrimEnd keeps the filled-in hrefs from getting a double slash, because server.Url ends
        /// with one, as the server.Url + "wfs" concatenation shows. LoadChildren runs
        /// synchronously, so the returned server already holds its layers.
        /// </summary>
        private static WFSMapServer Expand(TestServer server, string version)
        {
            server.On("/wfs", "text/xml", Caps.Replace("VERSION", version).Replace("SERVER", server.Url.TrimEnd('/')));
            var wfs = new WFSMapServer("Features", new RemoteServerInfo(server.Url + "wfs"));
            wfs.LoadChildren(CancellationToken.None);
            return wfs;
        }

        [Fact]
        public void CapabilitiesListTheSupportedFeatureTypes()
        {
            using (var server = new TestServer())
            {
                WFSMapServer wfs = Expand(server, "1.1.0");
                Assert.Equal("1.1.0", wfs.ProtocolVersion);
                // The GetFeature URI comes from the Get href of the GetFeature operation, not from
                // the capabilities URL.
                Assert.Equal(server.Url + "features?", wfs.GetFeatureURI.ToString());
                Assert.Equal("Features", wfs.DescriptiveValues[MapContainer.ONLINE_TITLE_KEY]);
                // Single also proves that the feature type offering only EPSG:999 was dropped.
                var roads = (WFSMapLayer)wfs.Children.Single();
                Assert.Equal("Roads", roads.Title);
                Assert.Equal("t:roads", roads.ID);
                // geographic WGS 84 is preferred among the offered systems
                Assert.Equal("EPSG:4326", roads.CRS);
                // LatLonBounds takes west, east, north, south: the WGS84 box (-10 40)-(20 60)
                // gives (-10, 20, 60, 40).
                Assert.Equal(new LatLonBounds(-10, 20, 60, 40), roads.GeoBounds);
                // The first request is the capabilities request, and it must name the service.
                Assert.Equal("WFS", server.Requests[0].QueryString["SERVICE"]);
            }
        }

        [Fact]
        public void GetFeatureUrlDependsOnTheVersion()
        {
            using (var server = new TestServer())
            {
                var roads = (WFSMapLayer)Expand(server, "2.0.0").Children.Single();
                // The area runs from west 0 to east 10 and from north 50 to south 45. The bounds
                // are EPSG:3857 with minX 0, maxX 1000, minY 2000 and maxY 3000.
                var area = new LatLonBounds(0, 10, 50, 45);
                var bounds = new MapCRSBounds("EPSG:3857", 0, 1000, 2000, 3000);
                // For 2.0.0 the BBOX is built from the CRS bounds in minX,minY,maxX,maxY order
                // with the CRS name appended, giving 0,2000,1000,3000,EPSG:3857.
                var v20 = HttpUtility.ParseQueryString(WFSUtils.CreateGetFeatureUri(roads.GetFeatureURI, new MMRVersion("2.0.0"), roads, area, bounds).Query);
                Assert.Equal("t:roads", v20["TYPENAME"]);
                Assert.Equal("0,2000,1000,3000,EPSG:3857", v20["BBOX"]);
                Assert.Equal("EPSG:3857", v20["SRSNAME"]);
                Assert.Equal("GetFeature", v20["REQUEST"]);
                var v11 = HttpUtility.ParseQueryString(WFSUtils.CreateGetFeatureUri(roads.GetFeatureURI, new MMRVersion("1.1.0"), roads, area, bounds).Query);
                // For 1.1.0 the BBOX comes from the geographic area as west,south,east,north, with
                // no CRS suffix.
                Assert.Equal("0,45,10,50", v11["BBOX"]);
                Assert.Equal("1.1.0", v11["VERSION"]);
            }
        }

        [Fact]
        public void FeaturesOfAnAreaAreImportedAsPreviewShapes()
        {
            using (var server = new TestServer())
            {
                var roads = (WFSMapLayer)Expand(server, "1.1.0").Children.Single();
                server.On("/features", "text/xml; subtype=gml/3.1.1", Gml);
                // the GetFeature request and download of WFSMapService.DownloadVectorData
                Uri request = WFSUtils.CreateGetFeatureUri(roads.GetFeatureURI, roads.WFSVersion, roads, new LatLonBounds(0, 10, 50, 45),
                    new MapCRSBounds("EPSG:4326", 0, 10, 45, 50));
                // GetWebDoc downloads the response into a document backed by a file path. The
                // using block disposes it after the checks.
                using (var doc = WebUtils.WebDoc.GetWebDoc(new RemoteServerInfo(request.ToString()), null, null, CancellationToken.None))
                {
                    // A GML answer must not be mistaken for an OWS exception report.
                    Assert.False(WFSUtils.IsExceptionReportFile(doc.Document.Path));
                    Assert.Equal("t:roads", server.Requests.Last().QueryString["TYPENAME"]);

                    // the preview's importer turns the GML into map shapes in the view's CRS (lines
                    // go through WFSPreviewController itself, which needs PresentationFramework)
                    Type importerType = typeof(WFSMapLayer).Assembly.GetType("GeodeWPF.WFS.WFSPreviewController+WFSPreviewImporter");
                    // The "+" in the type name selects the importer nested in
                    // WFSPreviewController, which is reached through reflection. It is built with
                    // a converter between EPSG:3857 and EPSG:4326, so the point in metres comes
                    // out as latitude and longitude.
                    var importer = (IObjectImporter)Activator.CreateInstance(importerType, CoordConverter.Create("EPSG:3857", "EPSG:4326", true));
                    FormatReader.ImportFromFile(importer, doc.Document.Path, "application/gml", null, CancellationToken.None);
                    // Points is also read by reflection, and Single asserts that the GML held
                    // exactly one point.
                    var point = ((IEnumerable)importerType.GetProperty("Points").GetValue(importer)).Cast<FixedMapPoint>().Single();
                    // The checks compare to six decimal places, which absorbs the rounding in the
                    // GML coordinates.
                    Assert.Equal(50, point.Location.Latitude, 6);
                    Assert.Equal(10, point.Location.Longitude, 6);
                }
            }
        }

        [Fact]
        public void ExceptionReportIsAServerError()
        {
            using (var server = new TestServer())
            {
                // The capabilities URL answers with an OWS exception report instead of
                // capabilities.
                server.On("/wfs", "text/xml", "<?xml version='1.0'?><ows:ExceptionReport version='1.1.0' xmlns:ows='http://www.opengis.net/ows'><ows:Exception exceptionCode='InvalidParameterValue'><ows:ExceptionText>Unknown type</ows:ExceptionText></ows:Exception></ows:ExceptionReport>");
                var wfs = new WFSMapServer("Features", new RemoteServerInfo(server.Url + "wfs"));
                // Assert.Throws matches the exact type, so the report must raise
                // ServerErrorException and not a subclass. The exception text from the report is
                // carried into the message.
                var ex = Assert.Throws<ServerErrorException>(() => wfs.LoadChildren(CancellationToken.None));
                Assert.Contains("Unknown type", ex.Message);
                // A failed load leaves the server with no children.
                Assert.Empty(wfs.Children);
            }
        }
    }
}
