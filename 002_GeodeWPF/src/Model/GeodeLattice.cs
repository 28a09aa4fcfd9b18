using System;

namespace GeodeWPF.Model
{
  /// <summary>
  /// Defines the scalar/vector/tensor
  /// data values being computed and where they are located within a space.
  /// </summary>
  public class GeodeLattice
  {
    /// <summary>Defines how ordinates fill logical space.</summary>
    public enum ScanOrder
    {
      /// <summary>X, Y, Z</summary>
      ORD_XYZ,
      /// <summary>Y, X, Z</summary>
      ORD_YXZ,
      /// <summary>Z, X, Y</summary>
      ORD_ZXY,
      /// <summary>X, Z, Y</summary>
      ORD_XZY,
      /// <summary>Y, Z, X</summary>
      ORD_YZX,
      /// <summary>Z, Y, X</summary>
      ORD_ZYX,
    }

    /// <summary>
    /// Starting corner of the scan, written as one digit for each axis.
    /// </summary>
    public enum ScanOrigin
    {
      ORG_000,
      ORG_001,
      ORG_010,
      ORG_011,
      ORG_100,
      ORG_101,
      ORG_110,
      ORG_111,
    }

    public enum LatticeType
    {
      UNIFORM = 0,
      FROM_FILE = 1,
    }

    /// <summary>
    /// Element type of the stored values.
    /// </summary>
    public enum DataType
    {
      PT_INT8,
      PT_UINT8,
      PT_INT16,
      PT_UINT16,
      PT_INT32,
      PT_UINT32,
      PT_INT64,
      PT_FLOAT,
      PT_DOUBLE,
    }

    /// <summary>Defines how the ordinates are filled (X, Y, Z,....) </summary>
    public ScanOrder Order;

    /// <summary>Where scanning begins - (0,0,0), (0,1,0), etc </summary>
    public ScanOrigin Origin = ScanOrigin.ORG_010;

    /// <summary>UNIFORM or FROM_FILE (FROM_FILE needs data file to be specified) </summary>
    public LatticeType LatType;

    /// <summary>PT_DOUBLE, PT_FLOAT, PT_INT8, PT_UINT8, etc </summary>
    public DataType DatType = DataType.PT_DOUBLE;

    /// <summary>
    /// Origin of the lattice in physical space (Position of the ordinate defined by origin)
    /// </summary>
    public double[] LLOrigin = new double[3];

    /// <summary>Size of the index space of the array 256 x 256 x 256 </summary>
    public int[] Size = new int[3];

    /// <summary>Number of vector/tensor components at each ordinate.</summary>
    public int NumComponents = 2;

    /// <summary>Size of the voxel in physical space </summary>
    public double[] VoxelSize = new double[3];

    /// <summary> minimum value of the data </summary>
    public double MinZ = Double.NaN;

    /// <summary> maximum value of the data </summary>
    public double MaxZ = Double.NaN;

    /// <summary>a value that is not to be considered (ie NODATA value) </summary>
    public double BlankValue = Double.NaN;

    /// <summary>
    /// Bit flags passed through without being read here.
    /// </summary>
    public uint Flags;

    public MapCRSBounds CRSBounds;

    public string DataFilePath;

    public string DataFileType;
  }
}
