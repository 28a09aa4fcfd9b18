/*
 * Adapts a pair of coordinate systems to the MapControl MapTransform contract with one fixed
 * affine mapping rather than projecting each point. The constructor passes viewRect once through a
 * CoordConverter built for viewCRS to mapCRS, then derives a translate-and-scale matrix and its
 * inverse from the returned rectangle. Both Transform overloads only apply those matrices, and the
 * same rectangle supplies the latitude and longitude bounds.
 */
using System;
using MapControl;
using System.Windows;
using System.Windows.Media;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF.Utils
{
  // MapControl.MapTransform wrapper for MMR CoordConverter
  public class CoordConverterMapTransform : MapTransform
  {
    private string mapCRS, viewCRS;
    private Point minpoint, maxpoint;
    private Matrix toCRSMatrix, toViewMatrix;

    public CoordConverterMapTransform(string mapCRS, string viewCRS, Rect viewRect)
    {
      this.mapCRS  = mapCRS;
      this.viewCRS = viewCRS;

      var rect = CoordConverter.Create(viewCRS, mapCRS, false).Transform(viewRect);      
      
      // The center of the returned rectangle becomes the view origin; its X axis is read as
      // longitude and its Y axis as latitude.
      var laton = (rect.Left + rect.Right) / 2;
      var latoff = (rect.Top + rect.Bottom) / 2;
      // A single factor serves both axes and is taken from widths only. Example: a rectangle 20
      // units wide over a viewRect 400 wide gives scale 20, so a point 2 right of and 1 below the
      // center maps to (40, 20).
      var scale = viewRect.Width / rect.Width;

      toViewMatrix = Matrix.Identity;
      toViewMatrix.Translate(-laton, -latoff); // shift x, y coordinates to map center
      toViewMatrix.Scale(scale, scale);        // Scale  x, y coordinates to view coordinates

      // Matrix is a struct, so this copy is inverted without changing toViewMatrix.
      toCRSMatrix = toViewMatrix;
      toCRSMatrix.Invert();

      minpoint = new Point(rect.Left, rect.Top);
      maxpoint = new Point(rect.Right, rect.Bottom);
    }

    public override double MaxLatitude { get { return maxpoint.Y; } }

    public override double MaxLongitude { get { return maxpoint.X; } }

    public override double MinLatitude { get { return minpoint.Y; } }

    public override double MinLongitude { get { return minpoint.X; } }

    public override double RelativeScale(Location location) { return 1.0d; }

    public override Point Transform(Location location) {
      return toViewMatrix.Transform(new Point(location.Longitude, location.Latitude));
    }

    public override Location Transform(Point point) {
      var m = toCRSMatrix.Transform(point);
      return new Location(m.Y, m.X);
    }

    /// <summary>
    /// Only the two CRS names take part, compared case-insensitively; the viewRect and the matrices
    /// are ignored.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj == null || GetType() != obj.GetType())
        return false;

      var T = obj as CoordConverterMapTransform;
      return (T.mapCRS.Equals(mapCRS, StringComparison.InvariantCultureIgnoreCase) && T.viewCRS.Equals(viewCRS, StringComparison.InvariantCultureIgnoreCase));
    }

    public override int GetHashCode() {
      // Case is ignored here too, so transforms that are equal share a hash code.
      return StringComparer.InvariantCultureIgnoreCase.GetHashCode(mapCRS)*37 + StringComparer.InvariantCultureIgnoreCase.GetHashCode(viewCRS);
    }

    public override string ToString()
    {
      return string.Format("CoordConverterTransform[ mapCRS={0} viewCRS={1} ]", mapCRS, viewCRS);
    }
  }
}
