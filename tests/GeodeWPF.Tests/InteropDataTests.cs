/*
 * Exercises the interop data layer. It covers cached bitmaps (storing and fetching regions with
 * clipping, the backing file, PNG export, temp-file cleanup, conversion to an intensity file),
 * lattice export to a text grid, and GML import through a visitor. Each test instance gets its own
 * random temp directory, created in the constructor and deleted recursively in Dispose, which
 * xUnit calls after each test. SmallBitmap builds the 3x2 bitmap whose known pixel values most
 * assertions check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GeodeWPFInterop;
using GeodeWPFInterop.IO;
using Xunit;

namespace GeodeWPF.Tests
{
    public class InteropDataTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public InteropDataTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>A 3x2 bitmap whose pixel (x, y) has blue x*10, green y*10, red 30 and alpha 255.</summary>
        private static InteropCachedBitmap SmallBitmap()
        {
            var bitmap = new InteropCachedBitmap(3, 2);
            var pixels = new byte[3 * 2 * 4];
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 3; x++)
                {
                    // Byte offset of pixel (x, y) in a tightly packed row-major buffer; for
                    // example, (2, 1) gives (1*3+2)*4 = 20.
                    int i = (y * 3 + x) * 4;
                    pixels[i] = (byte)(x * 10);
                    pixels[i + 1] = (byte)(y * 10);
                    pixels[i + 2] = 30;
                    pixels[i + 3] = 255;
                }
            // A row holds 3 pixels of 4 bytes each, so the stride passed is 12.
            bitmap.StoreRegion(pixels, 12, 0, 0, 3, 2);
            return bitmap;
        }

        [Fact]
        public void RegionStoredIsFetchedBackAndTheFileIsABitmap()
        {
            using (var bitmap = SmallBitmap())
            {
                // Writes two pixels into row 1 starting at x = 1, with a stride of 8 bytes for a
                // 2-pixel row.
                bitmap.StoreRegion(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 8, 1, 1, 2, 1);
                var region = new byte[2 * 2 * 4];
                // Fetches the 2x2 block at x = 1..2, y = 0..1. Row 0 still holds pixels (1,0) and
                // (2,0) with blue 10 and 20, and row 1 holds the eight bytes just stored.
                bitmap.FetchRegion(region, 8, 1, 0, 2, 2);
                Assert.Equal(new byte[] { 10, 0, 30, 255, 20, 0, 30, 255, 1, 2, 3, 4, 5, 6, 7, 8 }, region);
                using (var read = new System.Drawing.Bitmap(bitmap.FilePath))
                {
                    Assert.Equal(3, read.Width);
                    // Color.FromArgb takes alpha, red, green, blue. So (255, 30, 0, 10) is pixel
                    // (1, 0) with blue 10, green 0 and red 30, which shows the file keeps the
                    // stored channel order.
                    Assert.Equal(System.Drawing.Color.FromArgb(255, 30, 0, 10), read.GetPixel(1, 0));
                }
            }
        }

        [Fact]
        public void RegionsAreClippedToTheImage()
        {
            using (var bitmap = SmallBitmap())
            {
                var before = new byte[3 * 2 * 4];
                bitmap.FetchRegion(before, 12, 0, 0, 3, 2);
                // a 2x2 region across the right and bottom edges, then regions wholly outside
                var region = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
                // At (2,1) a 2x2 region covers pixels (2..3, 1..2), and only (2,1) lies inside the
                // 3x2 image. The next two regions start at x = 3 and y = 2, wholly outside.
                bitmap.StoreRegion(region, 8, 2, 1, 2, 2);
                bitmap.StoreRegion(region, 8, 3, 0, 2, 2);
                bitmap.StoreRegion(region, 8, 0, 2, 2, 2);
                var after = new byte[3 * 2 * 4];
                bitmap.FetchRegion(after, 12, 0, 0, 3, 2);
                // only pixel (2, 1) lies inside: it takes the region's first pixel
                Array.Copy(region, 0, before, (1 * 3 + 2) * 4, 4);
                Assert.Equal(before, after);
            }
        }

        [Fact]
        public void PngExportHoldsThePixels()
        {
            string png = Path.Combine(dir, "a.png");
            using (var bitmap = SmallBitmap())
            {
                bitmap.ExportToPng(png);
            }
            using (var read = new System.Drawing.Bitmap(png))
            {
                Assert.Equal(2, read.Height);
                // Pixel (2, 1) has blue 20, green 10 and red 30, which FromArgb lists as (255, 30,
                // 10, 20).
                Assert.Equal(System.Drawing.Color.FromArgb(255, 30, 10, 20), read.GetPixel(2, 1));
            }
        }

        [Fact]
        public void TempFileIsDeletedUnlessKept()
        {
            var bitmap = SmallBitmap();
            bitmap.Dispose();
            // Dispose deletes the backing file unless KeepTempFile is set, and FilePath can still
            // be read after disposal.
            Assert.False(File.Exists(bitmap.FilePath));
            var kept = SmallBitmap();
            kept.KeepTempFile = true;
            kept.Dispose();
            Assert.True(File.Exists(kept.FilePath));
            // Removed by hand because Dispose left it in place.
            File.Delete(kept.FilePath);
        }

        [Fact]
        public void IntensityGivesMinMaxAndARowMajorFile()
        {
            string path = Path.Combine(dir, "z.bin");
            var reported = new List<double>();
            Tuple<double, double> minMax;
            using (var bitmap = SmallBitmap())
            {
                // Each reported progress value goes into the list, and the last one must be 1.0.
                minMax = bitmap.ConvertToIntensity(path, CancellationToken.None, reported.Add);
                // A token that is already cancelled makes the conversion throw
                // OperationCanceledException, and a null progress callback is accepted.
                Assert.Throws<OperationCanceledException>(() => bitmap.ConvertToIntensity(path + ".2", new CancellationToken(true), null));
            }
            // Intensity matches the mean of blue, green and red: pixel (0,0) gives (0+0+30)/3 = 10
            // and pixel (2,1) gives (20+10+30)/3 = 20, the minimum and maximum.
            Assert.Equal(10, minMax.Item1);
            Assert.Equal(20, minMax.Item2, 9);
            Assert.Equal(1.0, reported.Last());
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // Six doubles, one per pixel, row 0 first, x fastest.
                var values = Enumerable.Range(0, 6).Select(_ => reader.ReadDouble()).ToArray();
                Assert.Equal(new[] { 10, 40 / 3.0, 50 / 3.0, 40 / 3.0, 50 / 3.0, 20 }, values);
            }
        }

        [Fact]
        public void LatticeExportsAGridFromTheBottomRowUp()
        {
            string data = Path.Combine(dir, "lattice.bin");
            using (var writer = new BinaryWriter(File.Create(data)))
            {
                // top row first (ORG_010), x fastest (ORD_XYZ)
                foreach (double v in new double[] { 1, 2, 3, 4, 5, 6 })
                    writer.Write(v);
            }
            string grd = Path.Combine(dir, "out.grd");
            var lattice = new InteropTrUniformLattice(3, 2, data)
            {
                ScanOrigin = 2,
                ScanOrder = 0,
                ComponentMin = 1,
                ComponentMax = 6,
                OriginI = 500,
                OriginJ = 1000,
                VoxelSizeI = 10,
                VoxelSizeJ = 20,
                OriginAndSizeKnown = true
            };
            lattice.ExportToGrid(grd);
            lattice.Dispose();
            // The header gives columns and rows, then x from 500 to 500 + (3-1)*10 = 520, y from
            // 1000 to 1000 + (2-1)*20 = 1020, then the component min and max. The rows follow
            // bottom first, so the stored second row (4 5 6) comes before the first (1 2 3).
            Assert.Equal(new[] { "DSAA", "3 2", "500 520", "1000 1020", "1 6", "4 5 6", "1 2 3" }, File.ReadAllLines(grd));
        }

        /// <summary>
        /// Records each imported item as a line of text. OnImportObject dispatches through Accept
        /// to the matching Visit overload.
        /// </summary>
        private class Importer : IObjectImporter, IImportObjVisitor
        {
            public readonly List<string> Seen = new List<string>();

            public void OnImportError(string errorMsg) => Seen.Add("error " + errorMsg);
            public void OnImportObject(ImportObj obj) => obj.Accept(this);
            public void Visit(ImportPoint point) => Seen.Add($"point {point.X} {point.Y}");
            public void Visit(ImportPolyline polyline) => Seen.Add("line " + string.Join(" ", polyline.Points.Select(p => $"{p.X},{p.Y}")));
            public void Visit(ImportPolygon polygon) => Seen.Add("polygon " + string.Join(" ", polygon.Points.Select(p => $"{p.X},{p.Y}")));
        }

        [Fact]
        public void GmlPointLineAndPolygonAreImported()
        {
            string gml = Path.Combine(dir, "a.gml");
            File.WriteAllText(gml, @"<wfs:FeatureCollection xmlns:wfs='http://www.opengis.net/wfs' xmlns:gml='http://www.opengis.net/gml' xmlns:x='urn:x'>
  <gml:featureMember><x:a><x:geom><gml:Point><gml:coordinates>1.5,2</gml:coordinates></gml:Point></x:geom></x:a></gml:featureMember>
  <gml:featureMember><x:a><x:geom><gml:LineString><gml:posList>0 0 1 1 2 0</gml:posList></gml:LineString></x:geom></x:a></gml:featureMember>
  <gml:featureMember><x:a><x:geom><gml:Polygon><gml:exterior><gml:LinearRing><gml:posList srsDimension='3'>0 0 9 4 0 9 4 4 9 0 0 9</gml:posList></gml:LinearRing></gml:exterior>
    <gml:interior><gml:LinearRing><gml:posList>1 1 2 1 2 2 1 1</gml:posList></gml:LinearRing></gml:interior></gml:Polygon></x:geom></x:a></gml:featureMember>
  <gml:featureMember><x:a><x:geom><gml:Point><gml:pos>a b</gml:pos></gml:Point></x:geom></x:a></gml:featureMember>
</wfs:FeatureCollection>");
            var importer = new Importer();
            var progress = new List<double>();
            // SyncProgress reports on the calling thread, unlike Progress<T>, which posts to a
            // captured context or the thread pool, so the list is complete when ImportFromFile
            // returns.
            FormatReader.ImportFromFile(importer, gml, "application/gml", new SyncProgress(t => progress.Add(t.Item1)), CancellationToken.None);
            // Four entries: the three geometries plus one error for the point whose pos is "a b".
            Assert.Equal(4, importer.Seen.Count);
            Assert.Equal("point 1.5 2", importer.Seen[0]);
            Assert.Equal("line 0,0 1,1 2,0", importer.Seen[1]);
            // Only the exterior ring appears, as x,y pairs with the third value of each
            // srsDimension 3 tuple dropped, and the interior ring adds nothing.
            Assert.Equal("polygon 0,0 4,0 4,4 0,0", importer.Seen[2]);
            Assert.StartsWith("error Cannot read the Point on line 6", importer.Seen[3]);
            Assert.Equal(1.0, progress.Last());
        }

        [Fact]
        public void BrokenGmlOrAnotherFormatIsReportedAsAnError()
        {
            string gml = Path.Combine(dir, "broken.gml");
            File.WriteAllText(gml, "<gml:Point xmlns:gml='http://www.opengis.net/gml'><gml:coordinates>1,2");
            var importer = new Importer();
            // Truncated XML and a mime type with no reader both arrive through OnImportError
            // rather than as exceptions, and null progress is accepted.
            FormatReader.ImportFromFile(importer, gml, "application/gml", null, CancellationToken.None);
            FormatReader.ImportFromFile(importer, gml, "text/csv", null, CancellationToken.None);
            Assert.Equal(2, importer.Seen.Count);
            Assert.All(importer.Seen, s => Assert.StartsWith("error ", s));
            Assert.Contains("text/csv", importer.Seen[1]);
        }

        private class SyncProgress : IProgress<Tuple<double, string>>
        {
            private readonly Action<Tuple<double, string>> report;
            public SyncProgress(Action<Tuple<double, string>> report) { this.report = report; }
            public void Report(Tuple<double, string> value) => report(value);
        }
    }
}
