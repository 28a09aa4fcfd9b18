// Stand-in for the map-control library's tile sources: a URI template with {x}, {y} and {z}.
using System;

namespace MapControl
{
    public class TileSource
    {
        public TileSource()
        {
        }

        public TileSource(string uriFormat)
        {
            UriFormat = uriFormat;
        }

        public string UriFormat { get; } = "";

        /// <summary>Null when the source has no template.</summary>
        public virtual Uri GetUri(int x, int y, int zoomLevel)
        {
            return string.IsNullOrEmpty(UriFormat) ? null : new Uri(UriFormat
                .Replace("{x}", x.ToString()).Replace("{y}", y.ToString()).Replace("{z}", zoomLevel.ToString()));
        }
    }

    public class ImageTileSource : TileSource
    {
    }
}
