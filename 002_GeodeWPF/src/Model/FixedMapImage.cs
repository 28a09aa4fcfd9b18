/*
 * Pairs a bitmap with the latitude/longitude bounds it covers.
 */
using System.Windows.Media.Imaging;

namespace GeodeWPF.Model
{
  public class FixedMapImage
  {
    public BitmapSource Image { get; set; }

    public LatLonBounds Bounds { get; set; }
  }
}
