using System;
using System.Collections.Generic;

namespace GeodeWPF.Google
{
  /// <summary>
  /// The parameters of a createSession request; the defaults are MapTilesConstants'.
  /// </summary>
  [Serializable]
  internal class MapTilesSessionRequest
  {
    public string MapType { get; set; } = MapTilesConstants.DEFAULT_MAP_TYPE;
    public string Language { get; set; } = MapTilesConstants.DEFAULT_LANGUAGE;
    public string Region { get; set; } = MapTilesConstants.DEFAULT_REGION;
    public IList<string> LayerTypes { get; set; }
  }

  /// <summary>
  /// A session the server created: its token, its expiry in Unix seconds and its tile size.
  /// </summary>
  [Serializable]
  internal class MapTilesSessionResponse
  {
    public string SessionToken { get; set; }
    public string Expiry { get; set; }
    public int TileWidth { get; set; }
    public int TileHeight { get; set; }
  }

  /// <summary>
  /// An area of a viewport and the highest zoom level with imagery there.
  /// </summary>
  class MapTilesMaxZoomRect
  {
    public int MaxZoom { get; set; }
    public double South { get; set; }
    public double East { get; set; }
    public double North { get; set; }
    public double West { get; set; }
  }
}
