using System.Collections.Generic;
using GeodeWPF.Model;
using GeodeWPF.Utils;

namespace GeodeWPF.Common
{
    /// <summary>
    /// A map chosen for a preview or a download, with the style and parameters chosen for it and
    /// what its previewer supplies: attribution, server info and a tile getter.
    /// </summary>
    public class MapInfo
    {
        public MapInfo(MapContainer map, string style, IDictionary<string, string> parameters,
            IAttributionProvider attributionProvider, IRemoteServerInfoProvider remoteServerInfoProvider,
            IGeodeTileGetter downloadTileGetter)
        {
            Map = map;
            Style = style;
            Parameters = parameters;
            AttributionProvider = attributionProvider;
            RemoteServerInfoProvider = remoteServerInfoProvider;
            DownloadTileGetter = downloadTileGetter;
        }

        public MapContainer Map { get; }

        public string Style { get; }

        public IDictionary<string, string> Parameters { get; }

        public IAttributionProvider AttributionProvider { get; }

        public IRemoteServerInfoProvider RemoteServerInfoProvider { get; }

        public IGeodeTileGetter DownloadTileGetter { get; }
    }
}
