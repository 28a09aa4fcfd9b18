/*
 * Exercises the WMS client against a local TestServer with a 1.3.0 and a 1.1.1 capabilities
 * document. Expand serves a document on a given path and loads a WMSMapServer from it. The tests
 * check the layer tree, including what child layers inherit from an unnamed root, parsing of the
 * older format, the retry when the server answers with an unknown version, service exceptions, and
 * GetMap query building with its version-dependent axis order. Requests recorded by the server
 * show which parameters the client sent.
 */
using System;
using System.Linq;
using System.Threading;
using System.Web;
using GeodeWPF.Model;
using GeodeWPF.WMS;
using GeodeWPFInterop.CoordLib;
using Xunit;

namespace GeodeWPF.Tests
{
    public class WmsTests
    {
        public WmsTests()
        {
            CoordConverter.InitializeGCSAsync().Wait();
        }

        /// <summary>
        /// The root layer has no Name and carries the CRS list, the bounds and the default style.
        /// Its two children inherit those: roads adds scale limits, and rivers adds a blue style
        /// and a time dimension. MaxWidth and MaxHeight cap the image size.
        /// </summary>
        internal const string Caps130 = @"<?xml version='1.0' encoding='UTF-8'?>
<WMS_Capabilities version='1.3.0' xmlns='http://www.opengis.net/wms' xmlns:xlink='http://www.w3.org/1999/xlink'>
  <Service><Name>WMS</Name><Title>Test Maps</Title><Abstract>Maps for tests</Abstract>
    <KeywordList><Keyword>roads</Keyword><Keyword>rivers</Keyword></KeywordList>
    <ContactInformation><ContactPersonPrimary><ContactPerson>Ann</ContactPerson><ContactOrganization>Maps Ltd</ContactOrganization></ContactPersonPrimary></ContactInformation>
    <Fees>none</Fees><MaxWidth>2048</MaxWidth><MaxHeight>1024</MaxHeight></Service>
  <Capability>
    <Request><GetCapabilities><Format>text/xml</Format></GetCapabilities>
      <GetMap><Format>image/png</Format><Format>image/jpeg</Format>
        <DCPType><HTTP><Get><OnlineResource xlink:href='SERVER/wms?'/></Get></HTTP></DCPType></GetMap></Request>
    <Layer><Title>Root</Title><CRS>EPSG:4326</CRS><CRS>EPSG:3857</CRS>
      <EX_GeographicBoundingBox><westBoundLongitude>-10</westBoundLongitude><eastBoundLongitude>20</eastBoundLongitude><southBoundLatitude>40</southBoundLatitude><northBoundLatitude>60</northBoundLatitude></EX_GeographicBoundingBox>
      <BoundingBox CRS='EPSG:4326' minx='40' miny='-10' maxx='60' maxy='20'/>
      <Style><Name>default</Name><Title>Default</Title><LegendURL width='20' height='10'><Format>image/png</Format><OnlineResource xlink:href='SERVER/legend.png'/></LegendURL></Style>
      <Layer queryable='1'><Name>roads</Name><Title>Roads</Title><MinScaleDenominator>1000</MinScaleDenominator><MaxScaleDenominator>500000</MaxScaleDenominator></Layer>
      <Layer><Name>rivers</Name><Title>Rivers</Title><Style><Name>blue</Name><Title>Blue</Title></Style>
        <Dimension name='time' units='ISO8601' default='2020'>2019,2020</Dimension></Layer>
    </Layer>
  </Capability>
</WMS_Capabilities>";

        /// <summary>
        /// The older format has no namespace and uses SRS, LatLonBoundingBox and ScaleHint in place
        /// of the 1.3.0 elements.
        /// </summary>
        internal const string Caps111 = @"<?xml version='1.0'?>
<WMT_MS_Capabilities version='1.1.1'>
  <Service><Name>OGC:WMS</Name><Title>Old Maps</Title><KeywordList><Keyword>old</Keyword></KeywordList><Fees>none</Fees></Service>
  <Capability>
    <Request><GetMap><Format>image/gif</Format><DCPType><HTTP><Get><OnlineResource xmlns:xlink='http://www.w3.org/1999/xlink' xlink:href='SERVER/old?'/></Get></HTTP></DCPType></GetMap></Request>
    <Layer><Title>Root</Title><SRS>EPSG:4326</SRS><LatLonBoundingBox minx='0' miny='10' maxx='5' maxy='15'/>
      <Layer><Name>towns</Name><Title>Towns</Title><ScaleHint min='0.1' max='50'/></Layer>
    </Layer>
  </Capability>
</WMT_MS_Capabilities>";

        /// <summary>
        /// The path parameter lets one test server host documents on different paths. SERVER is
        /// replaced by the trimmed base URL, just as in the WFS tests.
        /// </summary>
        internal static WMSMapServer Expand(TestServer server, string path, string caps)
        {
            server.On("/" + path, "application/vnd.ogc.wms_xml", caps.Replace("SERVER", server.Url.TrimEnd('/')));
            var wms = new WMSMapServer("Test", new RemoteServerInfo(server.Url + path));
            wms.LoadChildren(CancellationToken.None);
            return wms;
        }

        [Fact]
        public void CapabilitiesBuildTheLayerTree()
        {
            using (var server = new TestServer())
            {
                WMSMapServer wms = Expand(server, "wms", Caps130);

                Assert.Equal("1.3.0", wms.ProtocolVersion);
                Assert.Equal(new[] { "image/png", "image/jpeg" }, wms.OutputFormats);
                // The GetMap URI is the Get href with its trailing "?" removed, so server.Url +
                // "wms" matches.
                Assert.Equal(server.Url + "wms", wms.GetMapUri.ToString());
                // MaxWidth 2048 and MaxHeight 1024 become the maximum request size.
                Assert.Equal(new System.Drawing.Size(2048, 1024), wms.MaxImageRequestSize);
                // Keywords are joined with a comma and a space.
                Assert.Equal("roads, rivers", wms.DescriptiveValues[MapContainer.KEYWORDS_KEY]);

                // the root has no name, so its layers are the server's children
                var roads = (WMSMapLayer)wms.Children[0];
                var rivers = (WMSMapLayer)wms.Children[1];
                Assert.Equal(new[] { "Roads", "Rivers" }, wms.Children.Select(c => c.Title));
                Assert.Equal("roads", roads.Name);
                Assert.True(roads.Queryable);
                Assert.Equal(1000, roads.MinScaleDenominator);
                // Roads has no bounding box of its own, so these are the root's geographic bounds:
                // west -10, east 20, north 60, south 40.
                Assert.Equal(new LatLonBounds(-10, 20, 60, 40), roads.GeoBounds);
                Assert.Equal(new[] { "default" }, roads.Styles.Select(s => s.Name));
                // Inherited styles come first and a layer's own styles after them.
                Assert.Equal(new[] { "default", "blue" }, rivers.Styles.Select(s => s.Name));
                // The time Dimension becomes the layer's only map parameter.
                Assert.Equal("time", rivers.MapParameters.Single().Name);
                // The 1.3.0 BoundingBox for EPSG:4326 lists latitude first (minx 40, miny -10).
                // Read back, MinX is longitude -10 and MaxY is latitude 60, so the axes were
                // swapped on reading.
                MapCRSBounds geo = roads.MapCoverage.GetCRSBounds("EPSG:4326");
                Assert.Equal(-10, geo.MinX);
                Assert.Equal(60, geo.MaxY);
                Assert.Contains("EPSG:3857", roads.MapCoverage.CRS);
                // the largest scale denominator gives the least zoom, the smallest the most
                Assert.Equal(10.13, roads.MinRecommendedZoomLevel, 2);
                Assert.Equal(19.09, roads.MaxRecommendedZoomLevel, 2);

                // a self-closing layer ends where it stands
                string nested = Caps130.Replace("<Layer><Name>rivers</Name>", "<Layer><Name>rivers</Name><Layer queryable='0'/>");
                var caps = WMSUtils.ReadCapsFromStream(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(nested)), true, CancellationToken.None);
                // DataSets.First() is the unnamed root, and Layers.Last() is rivers.
                WMSLayerInfo nestedRivers = ((WMSLayerInfo)caps.DataSets.First()).Layers.Last();
                Assert.Equal("Rivers", nestedRivers.Title);
                Assert.Equal(new[] { "default", "blue" }, nestedRivers.Styles.Select(s => s.Name));
                Assert.Null(nestedRivers.Layers.Single().Title);
            }
        }

        [Fact]
        public void OlderVersionIsReadWithItsOwnParser()
        {
            using (var server = new TestServer())
            {
                WMSMapServer wms = Expand(server, "old", Caps111);
                Assert.Equal("1.1.1", wms.ProtocolVersion);
                Assert.Equal(server.Url + "old", wms.GetMapUri.ToString());
                var towns = (WMSMapLayer)wms.Children.Single();
                Assert.Equal("towns", towns.Name);
                // The maximum ScaleHint of 50 is kept as given.
                Assert.Equal(50, towns.MaxScaleHint);
                // The LatLonBoundingBox minx 0, miny 10, maxx 5, maxy 15 becomes west 0, east 5,
                // north 15, south 10.
                Assert.Equal(new LatLonBounds(0, 5, 15, 10), towns.GeoBounds);
                // The first capabilities request names no version, and the parser is chosen from
                // the version the document reports.
                Assert.Null(server.Requests[0].QueryString["VERSION"]);
                Assert.Equal("GetCapabilities", server.Requests[0].QueryString["REQUEST"]);
            }
        }

        [Fact]
        public void UnknownVersionIsRetriedAs130()
        {
            using (var server = new TestServer())
            {
                // The handler returns the 1.3.0 document only when VERSION=1.3.0 is asked for. Any
                // other request gets the same document relabelled 2.0.0, which the client does not
                // accept.
                server.On("/wms", (req, resp) => TestServer.Write(resp, "text/xml",
                    (req.QueryString["VERSION"] == "1.3.0" ? Caps130 : Caps130.Replace("version='1.3.0'", "version='2.0.0'")).Replace("SERVER", server.Url.TrimEnd('/'))));
                var wms = new WMSMapServer("Test", new RemoteServerInfo(server.Url + "wms"));
                wms.LoadChildren(CancellationToken.None);
                // Exactly two requests: the first without a version, and a single retry that asks
                // for 1.3.0.
                Assert.Equal(2, server.Requests.Count);
                Assert.Equal("1.3.0", server.Requests[1].QueryString["VERSION"]);
                Assert.Equal(2, wms.Children.Count);
            }
        }

        [Fact]
        public void ServiceExceptionIsTheServersError()
        {
            using (var server = new TestServer())
            {
                server.On("/wms", "text/xml", "<?xml version='1.0'?><ServiceExceptionReport version='1.3.0' xmlns='http://www.opengis.net/ogc'><ServiceException code='InvalidRequest'>Layer not known</ServiceException></ServiceExceptionReport>");
                var wms = new WMSMapServer("Test", new RemoteServerInfo(server.Url + "wms"));
                // A ServiceExceptionReport raises exactly ApplicationException, carrying the
                // exception's text.
                var ex = Assert.Throws<ApplicationException>(() => wms.LoadChildren(CancellationToken.None));
                Assert.Contains("Layer not known", ex.Message);
            }
        }

        [Fact]
        public void GetMapUrlFollowsTheAxisOrderOfTheVersion()
        {
            // One layer with style "default"; the third argument is null here.
            var layers = new[] { new WMSGetMapLayerInfo("roads", "default", null) };
            // The bounds are minX -10, maxX 20, minY 40, maxY 60.
            var bounds = new MapCRSBounds("EPSG:4326", -10, 20, 40, 60);
            // The base URI already carries map=a, and that parameter must survive into the GetMap
            // query. The two flags are true here: transparency and the last flag, which controls
            // the axis swap.
            var v130 = HttpUtility.ParseQueryString(WMSUtils.GetMapUri(new Uri("http://127.0.0.1/wms?map=a"), "1.3.0", layers, bounds, "image/png", 256, 128, true, true).Query);
            Assert.Equal("EPSG:4326", v130["CRS"]);
            // With 1.3.0, EPSG:4326 and the last flag set, the BBOX is written latitude first:
            // miny,minx,maxy,maxx gives 40,-10,60,20.
            Assert.Equal("40,-10,60,20", v130["BBOX"]);
            Assert.Equal("roads", v130["LAYERS"]);
            Assert.Equal("default", v130["STYLES"]);
            Assert.Equal("image/png", v130["FORMAT"]);
            Assert.Equal("256", v130["WIDTH"]);
            Assert.Equal("128", v130["HEIGHT"]);
            // The flag is written with bool's own text, so it reads True with a capital letter.
            Assert.Equal("True", v130["TRANSPARENT"]);
            Assert.Equal("XML", v130["EXCEPTIONS"]);
            Assert.Equal("a", v130["map"]);

            // Version 1.1.1 names the system with SRS in place of CRS and writes the BBOX in x,y
            // order.
            var v111 = HttpUtility.ParseQueryString(WMSUtils.GetMapUri(new Uri("http://127.0.0.1/wms"), "1.1.1", layers, bounds, "image/png", 256, 128, false, true).Query);
            Assert.Equal("EPSG:4326", v111["SRS"]);
            Assert.Equal("-10,40,20,60", v111["BBOX"]);
            // This 1.1.1 request carries no EXCEPTIONS parameter.
            Assert.Null(v111["EXCEPTIONS"]);

            // With the last flag false, even 1.3.0 keeps the x,y order: -10,40,20,60.
            var lenient = HttpUtility.ParseQueryString(WMSUtils.GetMapUri(new Uri("http://127.0.0.1/wms"), "1.3.0", layers, bounds, "image/png", 256, 128, false, false).Query);
            Assert.Equal("-10,40,20,60", lenient["BBOX"]);
        }
    }
}
