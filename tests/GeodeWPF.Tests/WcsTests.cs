/*
 * Exercises the WCS client for protocol versions 1.0.0, 1.1.1 and 2.0.1 with canned capabilities
 * and coverage description documents served by a TestServer. Expand routes one path to either
 * document based on the REQUEST query value, then loads the server's children. The version tests
 * check each layer's identifier, CRS, bounds and grid resolution, and for 1.0.0 and 2.0.1 the
 * GetCoverage query built for it. Further tests read a multipart coverage answer and turn an OWS
 * exception report into an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows;
using GeodeWPF.Model;
using GeodeWPF.WCS;
using GeodeWPF.WebUtils;
using GeodeWPFInterop.CoordLib;
using Xunit;

namespace GeodeWPF.Tests
{
    public class WcsTests
    {
        public WcsTests()
        {
            // xUnit builds a new instance for every test, so this wait finishes before each test's
            // CRS checks run.
            CoordConverter.InitializeGCSAsync().Wait();
        }

        /// <summary>
        /// SERVER in the hrefs is replaced by Expand with the test server's base URL, so the
        /// DescribeCoverage request comes back to the same server.
        /// </summary>
        private const string Caps100 = @"<?xml version='1.0'?>
<WCS_Capabilities version='1.0.0' xmlns='http://www.opengis.net/wcs' xmlns:gml='http://www.opengis.net/gml' xmlns:xlink='http://www.w3.org/1999/xlink'>
  <Service><name>WCS</name><label>Test Coverages</label><description>Elevation models</description><keywords><keyword>elevation</keyword></keywords></Service>
  <Capability><Request>
    <DescribeCoverage><DCPType><HTTP><Get><OnlineResource xlink:href='SERVER/wcs?'/></Get></HTTP></DCPType></DescribeCoverage>
    <GetCoverage><DCPType><HTTP><Get><OnlineResource xlink:href='SERVER/wcs?'/></Get></HTTP></DCPType></GetCoverage>
  </Request></Capability>
  <ContentMetadata><CoverageOfferingBrief><name>dem</name><label>Elevation</label>
    <lonLatEnvelope srsName='urn:ogc:def:crs:OGC:1.3:CRS84'><gml:pos>5 45</gml:pos><gml:pos>6 46</gml:pos></lonLatEnvelope></CoverageOfferingBrief></ContentMetadata>
</WCS_Capabilities>";

        /// <summary>
        /// The grid starts at (5, 46) and steps 0.01 per column in x and −0.02 per row in y, so it
        /// runs north-up from the top-left corner.
        /// </summary>
        private const string Describe100 = @"<?xml version='1.0'?>
<CoverageDescription version='1.0.0' xmlns='http://www.opengis.net/wcs' xmlns:gml='http://www.opengis.net/gml'>
  <CoverageOffering><name>dem</name><label>Elevation</label>
    <lonLatEnvelope srsName='urn:ogc:def:crs:OGC:1.3:CRS84'><gml:pos>5 45</gml:pos><gml:pos>6 46</gml:pos></lonLatEnvelope>
    <domainSet><spatialDomain>
      <gml:Envelope srsName='EPSG:4326'><gml:pos>5 45</gml:pos><gml:pos>6 46</gml:pos></gml:Envelope>
      <gml:RectifiedGrid dimension='2'><gml:limits><gml:GridEnvelope><gml:low>0 0</gml:low><gml:high>100 50</gml:high></gml:GridEnvelope></gml:limits>
        <gml:axisName>x</gml:axisName><gml:axisName>y</gml:axisName><gml:origin><gml:pos>5 46</gml:pos></gml:origin>
        <gml:offsetVector>0.01 0</gml:offsetVector><gml:offsetVector>0 -0.02</gml:offsetVector></gml:RectifiedGrid>
    </spatialDomain></domainSet>
    <supportedCRSs><requestResponseCRSs>EPSG:4326</requestResponseCRSs></supportedCRSs>
    <supportedFormats nativeFormat='GeoTIFF'><formats>GeoTIFF</formats></supportedFormats>
    <supportedInterpolations><interpolationMethod>nearest neighbor</interpolationMethod></supportedInterpolations>
  </CoverageOffering>
</CoverageDescription>";

        /// <summary>
        /// The plain variant later removes the ServiceMetadata element by matching its exact text
        /// here, so editing that element changes what the later check covers.
        /// </summary>
        private const string Caps201 = @"<?xml version='1.0'?>
<wcs:Capabilities version='2.0.1' xmlns:wcs='http://www.opengis.net/wcs/2.0' xmlns:ows='http://www.opengis.net/ows/2.0' xmlns:xlink='http://www.w3.org/1999/xlink'>
  <ows:ServiceIdentification><ows:Title>Grids</ows:Title><ows:Keywords><ows:Keyword>dem</ows:Keyword></ows:Keywords>
    <ows:ServiceType>OGC WCS</ows:ServiceType><ows:ServiceTypeVersion>2.0.1</ows:ServiceTypeVersion>
    <ows:Profile>http://www.opengis.net/spec/WCS_service-extension_scaling/1.0/conf/scaling</ows:Profile></ows:ServiceIdentification>
  <ows:OperationsMetadata>
    <ows:Operation name='DescribeCoverage'><ows:DCP><ows:HTTP><ows:Get xlink:href='SERVER/wcs2?'/></ows:HTTP></ows:DCP></ows:Operation>
    <ows:Operation name='GetCoverage'><ows:DCP><ows:HTTP><ows:Get xlink:href='SERVER/wcs2?'/></ows:HTTP></ows:DCP></ows:Operation>
  </ows:OperationsMetadata>
  <wcs:ServiceMetadata><wcs:formatSupported>image/tiff</wcs:formatSupported></wcs:ServiceMetadata>
  <wcs:Contents><wcs:CoverageSummary><wcs:CoverageId>dem</wcs:CoverageId><wcs:CoverageSubtype>RectifiedGridCoverage</wcs:CoverageSubtype>
    <ows:WGS84BoundingBox><ows:LowerCorner>5 45</ows:LowerCorner><ows:UpperCorner>6 46</ows:UpperCorner></ows:WGS84BoundingBox></wcs:CoverageSummary></wcs:Contents>
</wcs:Capabilities>";

        /// <summary>
        /// The grid is consistent in EPSG:3857 metres. Its 1000 columns of 100 m run from 500000 to
        /// 600000. Its 500 rows of 200 m run down from 5700000 to 5600000. Both ranges match the
        /// envelope.
        /// </summary>
        private const string Describe201 = @"<?xml version='1.0'?>
<wcs:CoverageDescriptions xmlns:wcs='http://www.opengis.net/wcs/2.0' xmlns:gml='http://www.opengis.net/gml/3.2' xmlns:gmlcov='http://www.opengis.net/gmlcov/1.0' xmlns:swe='http://www.opengis.net/swe/2.0'>
  <wcs:CoverageDescription gml:id='dem'>
    <gml:boundedBy><gml:Envelope srsName='http://www.opengis.net/def/crs/EPSG/0/3857' axisLabels='E N' srsDimension='2'>
      <gml:lowerCorner>500000 5600000</gml:lowerCorner><gml:upperCorner>600000 5700000</gml:upperCorner></gml:Envelope></gml:boundedBy>
    <wcs:CoverageId>dem</wcs:CoverageId>
    <gml:domainSet><gml:RectifiedGrid gml:id='grid' dimension='2'>
      <gml:limits><gml:GridEnvelope><gml:low>0 0</gml:low><gml:high>999 499</gml:high></gml:GridEnvelope></gml:limits>
      <gml:axisLabels>i j</gml:axisLabels>
      <gml:origin><gml:Point gml:id='o' srsName='http://www.opengis.net/def/crs/EPSG/0/3857'><gml:pos>500000 5700000</gml:pos></gml:Point></gml:origin>
      <gml:offsetVector srsName='http://www.opengis.net/def/crs/EPSG/0/3857'>100 0</gml:offsetVector>
      <gml:offsetVector srsName='http://www.opengis.net/def/crs/EPSG/0/3857'>0 -200</gml:offsetVector>
    </gml:RectifiedGrid></gml:domainSet>
    <gmlcov:rangeType><swe:DataRecord><swe:field name='height'><swe:Quantity><swe:description>Height</swe:description>
      <swe:nilValues><swe:NilValues><swe:nilValue reason='none'>-9999</swe:nilValue></swe:NilValues></swe:nilValues><swe:uom code='m'/></swe:Quantity></swe:field></swe:DataRecord></gmlcov:rangeType>
    <wcs:ServiceParameters><wcs:CoverageSubtype>RectifiedGridCoverage</wcs:CoverageSubtype><wcs:nativeFormat>image/tiff</wcs:nativeFormat></wcs:ServiceParameters>
  </wcs:CoverageDescription>
</wcs:CoverageDescriptions>";

        private static WCSMapServer Expand(TestServer server, string path, string caps, string describe)
        {
            // A GetCapabilities request gets the capabilities document; every other request on
            // this path, such as DescribeCoverage, gets the description.
            server.On("/" + path, (req, resp) => TestServer.Write(resp, "text/xml",
                (req.QueryString["REQUEST"] == "GetCapabilities" ? caps : describe).Replace("SERVER", server.Url.TrimEnd('/'))));
            var wcs = new WCSMapServer("Grids", new RemoteServerInfo(server.Url + path));
            // LoadChildren makes the capabilities request first and the description request
            // second, which is why the tests read Requests[0] and Requests[1] in that order.
            wcs.LoadChildren(CancellationToken.None);
            return wcs;
        }

        [Fact]
        public void Version100CoveragesAreDescribed()
        {
            using (var server = new TestServer())
            {
                WCSMapServer wcs = Expand(server, "wcs", Caps100, Describe100);
                Assert.Equal("1.0.0", wcs.ProtocolVersion);
                var dem = (WCSMapLayer)wcs.Children.Single();
                Assert.Equal("dem", dem.Identifier);
                Assert.Equal("EPSG:4326", dem.CRS);
                // The envelope spans longitudes 5 to 6 and latitudes 45 to 46, and these are the
                // expected layer bounds.
                Assert.Equal(new LatLonBounds(5, 6, 46, 45), dem.GeoBounds);
                // The X resolution is the first offset vector's 0.01, compared to 9 decimal places
                // because it is a parsed double.
                Assert.Equal(0.01, dem.FixedResolution.Value.X, 9);
                Assert.Equal("GetCapabilities", server.Requests[0].QueryString["REQUEST"]);
                // The capabilities request lists acceptable versions instead of fixing one, and
                // ProtocolVersion reports the version the answer declares.
                Assert.NotNull(server.Requests[0].QueryString["ACCEPTVERSIONS"]);
                // Version 1.0.0 names the coverage with COVERAGE; version 2.0.1 uses COVERAGEID
                // instead.
                Assert.Equal("dem", server.Requests[1].QueryString["COVERAGE"]);

                var query = HttpUtility.ParseQueryString(WCSUtils.CreateGetCoverageUri(dem.GetCoverageUrl, new MMRVersion("1.0.0"), dem, new Rect(new Point(5, 45), new Point(5.5, 45.5)), "GeoTIFF", new System.Drawing.Size(50, 25)).Query);
                Assert.Equal("dem", query["COVERAGE"]);
                // For 1.0.0 the Rect from (5, 45) to (5.5, 45.5) becomes BBOX minx,miny,maxx,maxy
                // in the layer CRS.
                Assert.Equal("5,45,5.5,45.5", query["BBOX"]);
                Assert.Equal("EPSG:4326", query["CRS"]);
                // WIDTH comes from the 50 × 25 output size.
                Assert.Equal("50", query["WIDTH"]);
                Assert.Equal("GeoTIFF", query["FORMAT"]);
                // The native format GeoTIFF is chosen for download and maps to the MIME type
                // "image/geotiff".
                Assert.Equal("image/geotiff", WCSUtils.GetMimeFormat(WCSUtils.GetDownloadFormat(dem)));
            }
        }

        [Fact]
        public void Version201CoveragesAreDescribed()
        {
            using (var server = new TestServer())
            {
                WCSMapServer wcs = Expand(server, "wcs2", Caps201, Describe201);
                Assert.Equal("2.0.1", wcs.ProtocolVersion);
                var dem = (WCSMapLayer)wcs.Children.Single();
                Assert.Equal("dem", dem.Identifier);
                Assert.Equal("dem", server.Requests[1].QueryString["COVERAGEID"]);
                // The description's CRS is given in URL form, yet CoordConverter accepts it.
                // GeoBounds still equals the degree box of the capabilities document, even though
                // the description is in metres.
                Assert.True(CoordConverter.IsSupportedCRS(dem.CRS));
                Assert.Equal(new LatLonBounds(5, 6, 46, 45), dem.GeoBounds);

                var query = HttpUtility.ParseQueryString(WCSUtils.CreateGetCoverageUri(dem.GetCoverageUrl, new MMRVersion("2.0.1"), dem, new Rect(new Point(500000, 5600000), new Point(550000, 5650000)), "image/tiff", new System.Drawing.Size(500, 250)).Query);
                Assert.Equal("dem", query["COVERAGEID"]);
                Assert.Equal("image/tiff", query["FORMAT"]);
                // Version 2.0.1 gives the area as repeated SUBSET parameters, one per axis; one of
                // them carries the 500000 easting.
                Assert.Contains(query.GetValues("SUBSET"), s => s.Contains("500000"));
                // the description's bounds run from the smaller northing to the larger
                using (var reader = System.Xml.XmlReader.Create(new StringReader(Describe201)))
                {
                    reader.MoveToContent();
                    // MoveToContent moves past the XML declaration to the root element before the
                    // reader is handed over; Instance selects the reader for version 2.0.1.
                    WCSCoverage described = GeodeWPF.WCS.XML.Utils.Instance(new MMRVersion("2.0.1")).ReadCoverageDescriptions(reader, CancellationToken.None).Single();
                    Assert.Equal(5600000, described.CRSBounds.Single().MinY);
                }

                // capabilities without service metadata, and a grid without axis labels, are read
                // too
                WCSMapServer plain = Expand(server, "plain", Caps201.Replace("/wcs2?", "/plain?").Replace("<wcs:ServiceMetadata><wcs:formatSupported>image/tiff</wcs:formatSupported></wcs:ServiceMetadata>", ""),
                    Describe201.Replace("<gml:axisLabels>i j</gml:axisLabels>", ""));
                // The first Replace points the capabilities' operation hrefs at "/plain?", so the
                // DescribeCoverage request reaches the plain handler rather than the "/wcs2" one.
                Assert.Equal("dem", ((WCSMapLayer)plain.Children.Single()).Identifier);
            }
        }

        /// <summary>
        /// Two coverages are offered, and the format list sits under the GetCoverage operation's
        /// format parameter instead of in service metadata.
        /// </summary>
        private const string Caps11 = @"<?xml version='1.0'?>
<Capabilities version='1.1.1' xmlns='http://www.opengis.net/wcs/1.1.1' xmlns:ows='http://www.opengis.net/ows/1.1' xmlns:xlink='http://www.w3.org/1999/xlink'>
  <ows:ServiceIdentification><ows:Title>Grids</ows:Title></ows:ServiceIdentification>
  <ows:OperationsMetadata>
    <ows:Operation name='DescribeCoverage'><ows:DCP><ows:HTTP><ows:Get xlink:href='SERVER/wcs11?'/></ows:HTTP></ows:DCP></ows:Operation>
    <ows:Operation name='GetCoverage'><ows:DCP><ows:HTTP><ows:Get xlink:href='SERVER/wcs11?'/></ows:HTTP></ows:DCP>
      <ows:Parameter name='format'><ows:AllowedValues><ows:Value>image/tiff</ows:Value></ows:AllowedValues></ows:Parameter></ows:Operation>
  </ows:OperationsMetadata>
  <Contents>
    <CoverageSummary><ows:WGS84BoundingBox><ows:LowerCorner>5 45</ows:LowerCorner><ows:UpperCorner>6 46</ows:UpperCorner></ows:WGS84BoundingBox><Identifier>dem</Identifier></CoverageSummary>
    <CoverageSummary><ows:WGS84BoundingBox><ows:LowerCorner>5 45</ows:LowerCorner><ows:UpperCorner>6 46</ows:UpperCorner></ows:WGS84BoundingBox><Identifier>bare</Identifier></CoverageSummary>
  </Contents>
</Capabilities>";

        /// <summary>
        /// "bare" gives its bounding box in EPSG:4326 with latitude first (45 5), while "dem" uses
        /// longitude-first OGC:2:84; both share the same grid origin and offsets.
        /// </summary>
        private const string Describe11 = @"<?xml version='1.0'?>
<CoverageDescriptions xmlns='http://www.opengis.net/wcs/1.1.1' xmlns:ows='http://www.opengis.net/ows/1.1'>
  <CoverageDescription><Identifier>dem</Identifier>
    <Domain><SpatialDomain>
      <ows:BoundingBox crs='urn:ogc:def:crs:OGC:2:84'><ows:LowerCorner>5 45</ows:LowerCorner><ows:UpperCorner>6 46</ows:UpperCorner></ows:BoundingBox>
      <ows:WGS84BoundingBox><ows:LowerCorner>5 45</ows:LowerCorner><ows:UpperCorner>6 46</ows:UpperCorner></ows:WGS84BoundingBox>
      <GridCRS><GridBaseCRS>urn:ogc:def:crs:OGC:2:84</GridBaseCRS><GridType>urn:ogc:def:method:WCS:1.1:2dSimpleGrid</GridType><GridOrigin>5 46</GridOrigin><GridOffsets>0.01 -0.02</GridOffsets></GridCRS>
    </SpatialDomain></Domain>
    <SupportedFormat>image/tiff</SupportedFormat>
  </CoverageDescription>
  <CoverageDescription><Identifier>bare</Identifier>
    <Domain><SpatialDomain>
      <ows:BoundingBox crs='urn:ogc:def:crs:EPSG::4326'><ows:LowerCorner>45 5</ows:LowerCorner><ows:UpperCorner>46 6</ows:UpperCorner></ows:BoundingBox>
      <ows:WGS84BoundingBox><ows:LowerCorner>5 45</ows:LowerCorner><ows:UpperCorner>6 46</ows:UpperCorner></ows:WGS84BoundingBox>
      <GridCRS><GridBaseCRS>urn:ogc:def:crs:OGC:2:84</GridBaseCRS><GridType>urn:ogc:def:method:WCS:1.1:2dSimpleGrid</GridType><GridOrigin>5 46</GridOrigin><GridOffsets>0.01 -0.02</GridOffsets></GridCRS>
    </SpatialDomain></Domain>
    <SupportedFormat>image/tiff</SupportedFormat>
  </CoverageDescription>
</CoverageDescriptions>";

        [Fact]
        public void Version11CoveragesAreDescribed()
        {
            using (var server = new TestServer())
            {
                WCSMapServer wcs = Expand(server, "wcs11", Caps11, Describe11);
                Assert.Equal("1.1.1", wcs.ProtocolVersion);
                // a north-up grid steps down in y, and its resolution is still positive
                var dem = (WCSMapLayer)wcs.Children.Single(c => ((WCSMapLayer)c).Identifier == "dem");
                Assert.Equal(0.01, dem.FixedResolution.Value.X, 9);
                // The −0.02 y offset of the north-up grid yields a resolution of 0.02.
                Assert.Equal(0.02, dem.FixedResolution.Value.Y, 9);
                // a grid with no limits leaves the other coverages readable
                Assert.Contains(wcs.Children, c => ((WCSMapLayer)c).Identifier == "bare");
            }
        }

        [Fact]
        public void MultipartCoverageAnswerGivesTheDataPart()
        {
            using (var server = new TestServer())
            {
                // The answer has two parts split by the boundary "wcs": a GML document first, then
                // the image bytes, which include a NUL character.
                server.On("/cov", "multipart/related; boundary=wcs",
                    "--wcs\r\nContent-Type: text/xml\r\n\r\n<gml:FeatureCollection xmlns:gml='http://www.opengis.net/gml'/>\r\n--wcs\r\nContent-Type: image/tiff\r\n\r\nII*\0data\r\n--wcs--\r\n");
                // Null is passed for the accept type and the progress callback, and GetWebDoc
                // returns once the download is complete.
                using (WebDoc doc = WebDoc.GetWebDoc(new RemoteServerInfo(server.Url + "cov"), null, null, CancellationToken.None))
                {
                    var parts = doc.GetMultipartResponseDocs();
                    // For a part that is not an exception report, such as this GML collection,
                    // GetServiceException returns null.
                    Assert.Null(WCSUtils.GetServiceException(parts[0].Document.Path, "Server error downloading data"));
                    Assert.Equal("image/tiff", parts[1].ContentType);
                    // The payload, NUL included, is written to the part's file unchanged.
                    Assert.Equal("II*\0data", File.ReadAllText(parts[1].Document.Path));
                }
            }
        }

        [Fact]
        public void ExceptionReportIsTheServersError()
        {
            using (var server = new TestServer())
            {
                // The report answers every request to "/wcs", so it is the capabilities request
                // that fails.
                server.On("/wcs", "text/xml", "<?xml version='1.0'?><ows:ExceptionReport version='2.0.1' xmlns:ows='http://www.opengis.net/ows/2.0'><ows:Exception exceptionCode='NoSuchCoverage' locator='dem'><ows:ExceptionText>No such coverage</ows:ExceptionText></ows:Exception></ows:ExceptionReport>");
                var wcs = new WCSMapServer("Grids", new RemoteServerInfo(server.Url + "wcs"));
                // The exception type is left open; only the message has to carry the server's
                // ExceptionText.
                var ex = Assert.ThrowsAny<Exception>(() => wcs.LoadChildren(CancellationToken.None));
                Assert.Contains("No such coverage", ex.Message);
            }
        }
    }
}
