/*
 * Checks CoordConverter against known coordinates: points and rectangles between geographic, Web
 * Mercator and UTM systems, the CRS code spellings it accepts, the identity converter, and the
 * refusal of unknown codes. Rectangles are checked both in strict and in lenient mode.
 */
using System;
using System.Windows;
using GeodeWPFInterop.CoordLib;
using Xunit;

namespace GeodeWPF.Tests
{
    public class CoordConverterTests
    {
        public CoordConverterTests()
        {
            // xUnit creates a new instance for each test, so this wait runs before every test.
            CoordConverter.InitializeGCSAsync().Wait();
        }

        [Fact]
        public void GeographicToWebMercatorAndBack()
        {
            var toMercator = CoordConverter.Create("EPSG:4326", "EPSG:3857", false);
            // x is the longitude and y the latitude. Spherical Web Mercator with R = 6378137 m
            // gives x = 6378137 × 10 × π/180 ≈ 1113194.91 and y = R·ln tan(45° + 25°) ≈
            // 6446275.84.
            Point p = toMercator.Transform(new Point(10, 50));
            Assert.Equal(1113194.91, p.X, 2);
            Assert.Equal(6446275.84, p.Y, 2);

            // 85.0511287798066° is the latitude where the square Web Mercator world ends, so the
            // rectangle maps to ±π × 6378137 ≈ ±20037508.34 m.
            Rect world = toMercator.Transform(new Rect(-180, -85.0511287798066, 360, 85.0511287798066 * 2));
            Assert.Equal(-20037508.34, world.Left, 2);
            Assert.Equal(20037508.34, world.Bottom, 2);

            // EPSG:900913 is accepted as another code for Web Mercator. The origin stays at (0,
            // 0), so the Rect comes back ending at 10°E, 50°N.
            Rect back = CoordConverter.Create("EPSG:900913", "EPSG:4326").Transform(new Rect(new Point(0, 0), p));
            Assert.Equal(10, back.Right, 9);
            Assert.Equal(50, back.Bottom, 9);
        }

        [Fact]
        public void UtmZoneBoundsACurvedArea()
        {
            var toUtm = CoordConverter.Create("EPSG:4326", "EPSG:32633", true);
            // EPSG:32633 is UTM zone 33 north, whose central meridian is 15°E. At the equator on
            // that meridian, the false easting 500000 and a northing of 0 come out exactly.
            Point p = toUtm.Transform(new Point(15, 0));
            Assert.Equal(500000, p.X, 3);
            Assert.Equal(0, p.Y, 3);

            // The widest point of the area lies on its southern edge, between the corners.
            Rect r = toUtm.Transform(new Rect(14, 40, 2, 10));
            Point southEast = toUtm.Transform(new Point(16, 40));
            Assert.Equal(southEast.X, r.Right, 3);
            // Parallels bow poleward away from the central meridian, so the area's lowest northing
            // lies at 15°E on its southern edge, and Top must reach down to it.
            Assert.True(r.Top < toUtm.Transform(new Point(15, 40)).Y + 1e-6);
            // Zone 33 south uses a false northing of 10000000, so the equator maps to that value.
            Assert.Equal(10000000, CoordConverter.Create("EPSG:4326", "EPSG:32733").Transform(new Point(15, 0)).Y, 3);
        }

        [Fact]
        public void UrnAndHttpSpellingsAreTheSameSystem()
        {
            Assert.True(CoordConverter.IsSupportedCRS("urn:ogc:def:crs:EPSG::3857"));
            Assert.True(CoordConverter.IsSupportedCRS("http://www.opengis.net/gml/srs/epsg.xml#4326"));
            // The lower-case crs:84 is accepted as well.
            Assert.True(CoordConverter.IsSupportedCRS("crs:84"));
            Point p = CoordConverter.Create("urn:ogc:def:crs:EPSG::4326", "http://www.opengis.net/def/crs/EPSG/0/3857").Transform(new Point(10, 50));
            Assert.Equal(1113194.91, p.X, 2);
        }

        [Fact]
        public void IdentityPassesValuesThrough()
        {
            var r = new Rect(1, 2, 3, 4);
            Assert.Equal(r, CoordConverter.Identity.Transform(r));
            Assert.Equal(new Point(5, 6), CoordConverter.Identity.Transform(new Point(5, 6)));
            // EPSG:4326 and CRS:84 give identical values, so no axis swap is applied between them.
            Assert.Equal(r, CoordConverter.Create("EPSG:4326", "CRS:84").Transform(r));
        }

        [Fact]
        public void UnsupportedCodeIsRefused()
        {
            Assert.False(CoordConverter.IsSupportedCRS("EPSG:999999"));
            Assert.Throws<ArgumentException>(() => CoordConverter.Create("EPSG:4326", "EPSG:999999", false));
        }

        [Fact]
        public void StrictRectFailsWhereAPointFails()
        {
            // The area reaches 90°N, where Web Mercator has no finite y. In strict mode the whole
            // Rect comes out empty, while the lenient result still starts at 10°W, which is
            // −1113194.91 m.
            var area = new Rect(-10, 80, 20, 10);
            Assert.True(CoordConverter.Create("EPSG:4326", "EPSG:3857", true).Transform(area).IsEmpty);
            Rect lenient = CoordConverter.Create("EPSG:4326", "EPSG:3857", false).Transform(area);
            Assert.False(lenient.IsEmpty);
            Assert.Equal(-1113194.91, lenient.Left, 2);
        }
    }
}
