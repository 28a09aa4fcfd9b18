/*
 * Covers the map model. It tests the container tree (adding, moving, removing, deep cloning and
 * refusing foreign children), the XML round trip of persistent containers, and coverage bounds
 * projected into a map CRS. It also tests the preferred CRS choice, lat/lon bounds, attribution
 * markup and the AES helpers. The constructor waits for the coordinate library's geographic CRS
 * data to load, and xUnit runs it before every test, so the data is ready before any conversion.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop.CoordLib;
using Xunit;

namespace GeodeWPF.Tests
{
    public class ModelTests
    {
        public ModelTests()
        {
            CoordConverter.InitializeGCSAsync().Wait();
        }

        [Fact]
        public void ContainerTreeAddsMovesRemovesAndClones()
        {
            var root = new LocalMapCategory("Root");
            var a = new LocalMapCategory("A");
            var b = new LocalMapCategory("B");
            root.AddChild(a);
            root.AddChild(b);
            b.AddChild(new LocalMapCategory("B1") { IsFavorite = true });
            // PathName joins titles from the root down with '/'.
            Assert.Equal("Root/B/B1", b.Children[0].PathName);

            // Inserting a child that is already present at index 0 moves it there instead of
            // duplicating it, which leaves B before A.
            root.InsertChild(0, b);
            Assert.Equal(new[] { "B", "A" }, root.Children.Select(c => c.Title));

            // The clone has no parent, its children point back at their cloned parents, and flags
            // such as IsFavorite are copied.
            var clone = (LocalMapCategory)root.DeepClone();
            Assert.Null(clone.Parent);
            MapContainer clonedB1 = clone.Children[0].Children[0];
            Assert.Same(clone.Children[0], clonedB1.Parent);
            Assert.True(clonedB1.IsFavorite);

            // adding a child that is already there moves it last
            root.AddChild(b);
            Assert.Equal(new[] { "A", "B" }, root.Children.Select(c => c.Title));

            root.RemoveChild(a);
            Assert.Null(a.Parent);
            Assert.Single(root.Children);
            // Removing A from the original leaves the clone's two children in place, so the clone
            // does not share the child list.
            Assert.Equal(2, clone.Children.Count);
        }

        [Fact]
        public void ChildOfAnotherContainerOrForeignChildIsRefused()
        {
            var root = new LocalMapCategory("Root");
            var other = new LocalMapCategory("Other");
            var child = new LocalMapCategory("Child");
            other.AddChild(child);
            Assert.Throws<InvalidOperationException>(() => root.AddChild(child));
            Assert.Throws<InvalidOperationException>(() => root.RemoveChild(child));
            // A title of only white space is refused.
            Assert.Throws<ArgumentException>(() => new LocalMapCategory(" "));
        }

        [Fact]
        public void PersistentContainerRoundTripsThroughXml()
        {
            var pmc = new PersistentMapContainer { Title = "Servers", ContainerType = MapContainerType.CATEGORY, IsFavorite = true };
            pmc.Children.Add(new PersistentMapContainer { Title = "OSM", ContainerType = MapContainerType.SERVER, Protocol = "OSM" });
            // A string value and an int value survive serialization and are read back as their
            // types.
            pmc.Children[0].AddParameterValue("url", "http://127.0.0.1/{z}/{x}/{y}.png");
            pmc.Children[0].AddParameterValue("maxzoom", 17);

            var serializer = new XmlSerializer(typeof(PersistentMapContainer));
            var text = new StringWriter();
            serializer.Serialize(text, pmc);
            var back = (PersistentMapContainer)serializer.Deserialize(new StringReader(text.ToString()));

            Assert.Equal("Servers", back.Title);
            Assert.True(back.IsFavorite);
            Assert.Equal("OSM", back.Children[0].Protocol);
            Assert.Equal(17, back.Children[0].GetParameterValue<int>("maxzoom"));
            Assert.Equal("http://127.0.0.1/{z}/{x}/{y}.png", back.Children[0].GetParameterValue<string>("url"));
        }

        [Fact]
        public void CoverageBoundsAreProjectedIntoTheMapCrs()
        {
            // The arguments are west, east, north, south, as the parsed bounds below show. The box
            // 0..10 E, 40..50 N projects to Web Mercator x = 6378137 * (10° in radians) =
            // 1113194.908, and y runs from 4865942.280 at 40° N to 6446275.841 at 50° N.
            var coverage = new MapCoverageInfo(new LatLonBounds(0, 10, 50, 40), new[] { "EPSG:3857" }, new MapCRSBounds[0]);
            MapCRSBounds bounds = coverage.GetCRSBounds("EPSG:3857");
            Assert.Equal(0, bounds.MinX, 3);
            Assert.Equal(1113194.908, bounds.MaxX, 3);
            Assert.Equal(4865942.280, bounds.MinY, 3);
            Assert.Equal(6446275.841, bounds.MaxY, 3);
            // A second call returns the same instance, so the projected bounds are cached per CRS.
            Assert.Same(bounds, coverage.GetCRSBounds("EPSG:3857"));
            Assert.Equal(new[] { "EPSG:3857" }, coverage.CRS);
        }

        [Fact]
        public void PreferredCrsIsNativeThenLatLonThenAnySupported()
        {
            // The native CRS is returned even though it is not in the supported list.
            Assert.Equal("EPSG:32633", CRSUtils.GetPreferredCRS(new[] { "EPSG:4326" }, "EPSG:32633"));
            // The unknown native code EPSG:999 is passed over for the lat/lon entry, returned in
            // the list's own spelling.
            Assert.Equal("urn:ogc:def:crs:EPSG::4326", CRSUtils.GetPreferredCRS(new[] { "EPSG:3857", "urn:ogc:def:crs:EPSG::4326" }, "EPSG:999"));
            Assert.Equal("EPSG:3857", CRSUtils.GetPreferredCRS(new[] { "EPSG:999", "EPSG:3857" }));
            // Null when nothing in the list is usable.
            Assert.Null(CRSUtils.GetPreferredCRS(new[] { "EPSG:999" }));
        }

        [Fact]
        public void LatLonBoundsValidateIntersectAndParse()
        {
            // A west edge greater than the east edge is read as crossing the antimeridian: west
            // 170 becomes 170 - 360 = -190.
            var b = new LatLonBounds(170, -170, 10, -10);
            Assert.Equal(-190, b.West);
            // North 5 equal to south 5 is refused.
            Assert.Throws<ArgumentException>(() => new LatLonBounds(0, 10, 5, 5));
            Assert.Null(new LatLonBounds(0, 10, 10, 0).Intersection(new LatLonBounds(20, 30, 10, 0)));
            // 0..10 by 0..10 overlapped with 5..15 by 5..15 gives 5..10 in both directions.
            Assert.Equal(new LatLonBounds(5, 10, 10, 5), new LatLonBounds(0, 10, 10, 0).Intersection(new LatLonBounds(5, 15, 15, 5)));
            // neighbouring tiles share an edge but no area
            Assert.Null(new LatLonBounds(0, 10, 10, 0).Intersection(new LatLonBounds(10, 20, 10, 0)));
            Assert.True(LatLonBounds.TryParse(System.Globalization.CultureInfo.InvariantCulture, "W:1.5 E:2 S:-3 N:4", out LatLonBounds parsed));
            Assert.Equal(new LatLonBounds(1.5, 2, 4, -3), parsed);
            // South 5 above north 4 makes parsing return false rather than throw.
            Assert.False(LatLonBounds.TryParse(System.Globalization.CultureInfo.InvariantCulture, "W:1 E:2 S:5 N:4", out _));
        }

        [Fact]
        public void AttributionTextShowsTheLinkTextAndNavigatesToItsUri()
        {
            var items = AttributionText.Parse("© {http://127.0.0.1/osm,OSM} contributors, {Imagery}");
            // A braced part becomes a link item. {uri,text} shows the text and navigates to the
            // uri, while a brace with no comma uses its content as both.
            Assert.Equal(new[] { "© ", "OSM", " contributors, ", "Imagery" }, items.Select(i => i.Text));
            Assert.Equal(new[] { null, "http://127.0.0.1/osm", null, "Imagery" }, items.Select(i => i.NavigationUri));
        }

        [Fact]
        public void EncryptionRoundTripsAndRejectsBadKeys()
        {
            byte[] key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            byte[] iv = Enumerable.Range(0, 16).Select(i => (byte)(i * 3)).ToArray();
            byte[] plain = Encoding.UTF8.GetBytes("licence bundle text");
            byte[] secret = Encryption.AesEncrypt(plain, key, iv);
            // 19 plain bytes come out as 32, which is two 16-byte AES blocks.
            Assert.Equal(32, secret.Length);
            Assert.Equal(plain, Encryption.AesDecrypt(secret, key, iv));
            // 10 bytes is not an AES key size (16, 24 or 32), so ArgumentException is thrown.
            Assert.Throws<ArgumentException>(() => Encryption.AesEncrypt(plain, new byte[10], iv));
        }
    }
}
