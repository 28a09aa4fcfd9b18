/*
 * Holds a MapCRSBounds, a data file path and a MIME type string, all set once in the constructor.
 */
namespace GeodeWPF.Model
{
  public class GeodeVectorDrawing
  {
    public GeodeVectorDrawing(MapCRSBounds bounds, string fpath, string ftype)
    {
      this.Bounds = bounds;
      this.DataFilePath = fpath;
      this.MIMEType = ftype;
    }

    public MapCRSBounds Bounds { get; }

    public string DataFilePath { get; }

    public string MIMEType { get; }
  }
}
