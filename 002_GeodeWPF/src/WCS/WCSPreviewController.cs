/*
 * Shows a WCS layer in the previewer as a Web Mercator coverage overlay. On activation it builds a
 * tile loader from the layer's credentials, proxy and user agent, and maps the loader's events
 * onto the preview's data status and error reporting. It then adds the default tile layer,
 * followed by a WCSTileSource layer.
 */
using MapControl;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using System;

namespace GeodeWPF.WCS
{
    class WCSPreviewController : MapPreviewController
    {
        readonly WCSMapLayer map;

        /// <summary>
        /// The EPSG:3857 given to the base must match the CRS later passed to WCSTileSource, or the
        /// coverage tiles would be laid out in a different projection.
        /// </summary>
        public WCSPreviewController(WCSMapLayer map, IMapPreviewer previewer) :
            base(previewer, "EPSG:3857")
        {
            if (map == null)
                throw new ArgumentNullException("map");
            this.map = map;
        }

        protected override void DoActivate()
        {
            var loader = new GeodeTileLoader {
                HttpCredentials = map.RemoteServerInfo.Credentials,
                HttpProxy = map.RemoteServerInfo.Proxy,
                HttpUserAgent = map.RemoteServerInfo.UserAgent
            };
            loader.StartingLoadTiles += (s, e) => { DataStatus = PreviewDataStatus.DOWNLOADING; };
            loader.FinishedLoadTiles += (s, e) => { DataStatus = PreviewDataStatus.READY; };
            loader.TileLoadError += (s, e) => { OnPreviewError(e.Item); };

            var tileSrc = new WCSTileSource(map, "EPSG:3857");

            // Tiles are fetched one at a time, and only for the current scale.
            var tileLayer = new TileLayer(loader) { DownloadAllScales = false, MaxParallelDownloads = 1, SourceName = tileSrc.TileSourceName, TileSource = tileSrc };
            
            Previewer.AddTileLayer(TileLayer.Default);
            Previewer.AddTileLayer(tileLayer);
        }

        /// <summary>
        /// Activation keeps no state in this class, so there is nothing to release here.
        /// </summary>
        protected override void DoDeactivate()
        {
        }
    }
}
