using System.Collections.Generic;

namespace GeodeWPF.Google
{
  /// <summary>
  /// Result of a viewport query: attribution text plus optional maximum-zoom rectangles.
  /// </summary>
  class MapTilesViewport
  {
    public string Copyright { get; set; }
    public List<MapTilesMaxZoomRect> MaxZoomRects { get; set; }
  }
}
