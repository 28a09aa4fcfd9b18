using System.Globalization;
using System.IO;

namespace GeodeWPFInterop
{
    /// <summary>
    /// The lattice read from a raw data file of doubles and written as a grid, in managed code.
    /// </summary>
    public partial class InteropTrUniformLattice
    {
        private readonly int sizeI;
        private readonly int sizeJ;

        /// <param name="datafile">raw doubles, sizeI by sizeJ, scanned as ScanOrigin and ScanOrder say</param>
        public InteropTrUniformLattice(int sizeI, int sizeJ, string datafile)
        {
            this.sizeI = sizeI;
            this.sizeJ = sizeJ;
            this.datafile = datafile;
        }

        public uint Flags { get; set; }

        /// <summary>GeodeLattice.ScanOrigin: bit 4 starts i at its far end, bit 2 starts j at its far end.</summary>
        public int ScanOrigin { get; set; }

        /// <summary>GeodeLattice.ScanOrder: ORD_YXZ, ORD_YZX and ORD_ZYX run j fastest, the others i.</summary>
        public int ScanOrder { get; set; }

        public double ComponentMin { get; set; }

        public double ComponentMax { get; set; }

        public double OriginI { get; set; }

        public double OriginJ { get; set; }

        public double VoxelSizeI { get; set; }

        public double VoxelSizeJ { get; set; }

        /// <summary>When false the grid is placed in index space: origin 0, cells of 1.</summary>
        public bool OriginAndSizeKnown { get; set; }

        /// <summary>
        /// Writes a DSAA ASCII grid: "DSAA", the column and row counts, the x,
        /// y and value ranges, then the values a row at a time from the lowest y up, each row from
        /// the lowest x.
        /// </summary>
        public void ExportToGrid(string filename)
        {
            var values = new double[sizeI, sizeJ];
            bool jFastest = ScanOrder == 1 || ScanOrder == 4 || ScanOrder == 5;
            using (var reader = new BinaryReader(File.OpenRead(datafile)))
            {
                for (int n = 0; n < sizeI * sizeJ; n++)
                {
                    int i = jFastest ? n / sizeJ : n % sizeI;
                    int j = jFastest ? n % sizeJ : n / sizeI;
                    values[(ScanOrigin & 4) != 0 ? sizeI - 1 - i : i, (ScanOrigin & 2) != 0 ? sizeJ - 1 - j : j] = reader.ReadDouble();
                }
            }
            double x0 = OriginAndSizeKnown ? OriginI : 0;
            double y0 = OriginAndSizeKnown ? OriginJ : 0;
            double dx = OriginAndSizeKnown ? VoxelSizeI : 1;
            double dy = OriginAndSizeKnown ? VoxelSizeJ : 1;
            CultureInfo c = CultureInfo.InvariantCulture;
            using (var writer = new StreamWriter(filename))
            {
                writer.WriteLine("DSAA");
                writer.WriteLine(string.Format(c, "{0} {1}", sizeI, sizeJ));
                writer.WriteLine(string.Format(c, "{0:R} {1:R}", x0, x0 + dx * (sizeI - 1)));
                writer.WriteLine(string.Format(c, "{0:R} {1:R}", y0, y0 + dy * (sizeJ - 1)));
                writer.WriteLine(string.Format(c, "{0:R} {1:R}", ComponentMin, ComponentMax));
                for (int j = 0; j < sizeJ; j++)
                {
                    var row = new string[sizeI];
                    for (int i = 0; i < sizeI; i++)
                    {
                        row[i] = values[i, j].ToString("R", c);
                    }
                    writer.WriteLine(string.Join(" ", row));
                }
            }
        }

        /// <summary>Releases the loader's state; the data file stays.</summary>
        private void DisposeManaged()
        {
            datafile = null;
        }

        private void DisposeUnmanaged()
        {
            datafile = null;
        }
    }
}
