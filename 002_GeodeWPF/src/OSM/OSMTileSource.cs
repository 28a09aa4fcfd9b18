using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using MapControl;
using GeodeWPF.Utils;

namespace GeodeWPF.OSM
{
    /// <summary>
    /// TileSource class for OSM tile serving. Allows the specification of server node IDs in the URI.
    /// </summary>
    internal class OSMTileSource : TileSource, IGeodeTileGetter
    {
        private string uriFormat;
        private IList<string> serverIds;

        public OSMTileSource(string name, string uriFormat, IEnumerable<string> ids)
        {
            TileSourceName = name;
            this.uriFormat = uriFormat;
            this.serverIds = new List<string>(ids);
        }

        public string TileSourceName { get; private set; }

        /// <summary>
        /// The server is picked from x + y before y is flipped, so a tile always maps to the same
        /// server.
        /// </summary>
        public override Uri GetUri(int x, int y, int zoomLevel)
        {
            // Round robin is good enough load balancing
            // Use the x and y coordinates to generate the value
            var serverIdIdx = (x + y) % serverIds.Count;
            var serverId = serverIds[serverIdIdx];

            if (YAxisBottomUp)
            {
                // For a bottom-up y axis, row y becomes 2^zoom - 1 - y. At zoom 2, row 0 becomes
                // 3.
                y = (1 << zoomLevel) - 1 - y;
            }

            return OSMUtils.GetTileUri(uriFormat, serverId, zoomLevel, x, y);
        }

        /// <summary>
        /// Always returns null, so callers fall back to a download.
        /// </summary>
        public BitmapSource GetBitmap(int x, int y, int zoom, out DateTime cacheExp)
        {
            cacheExp = DateTime.MinValue;
            return null;
        }

        public bool TileInBounds(int x, int y, int zoom)
        {
            return true;
        }

        public Exception GetServerError(Stream serverResponse)
        {
            return null;
        }

        public bool YAxisBottomUp { get; set; }
    }
}
