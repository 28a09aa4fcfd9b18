/*
 * Previews a WMS layer as a tile layer that is added to the previewer on each activation. The base
 * controller is given the layer's CRS. Each activation builds a new loader with the server's
 * credentials, proxy and user agent, and a tile source for the chosen style and dimension values.
 * The loader's events then drive the preview's data status and its error reports.
 */
using System;
using System.Collections.Generic;
using GeodeWPF.Common;
using MapControl;

namespace GeodeWPF.WMS
{
    /// <summary>
    /// Shows a WMS layer as GetMap tiles in its own CRS, with the chosen style and dimensions.
    /// </summary>
    class WMSPreviewController : MapPreviewController
    {
        private readonly WMSMapLayer map;
        private readonly string style;
        private readonly IDictionary<string, string> parameters;

        public WMSPreviewController(WMSMapLayer map, string style, IDictionary<string, string> parameters, IMapPreviewer previewer)
            : base(previewer, map.CRS)
        {
            // Only the layer is checked for null; style and parameters are stored as given.
            this.map = map ?? throw new ArgumentNullException(nameof(map));
            this.style = style;
            this.parameters = parameters;
        }

        protected override void DoActivate()
        {
            var loader = new GeodeTileLoader
            {
                HttpCredentials = map.RemoteServerInfo.Credentials,
                HttpProxy = map.RemoteServerInfo.Proxy,
                HttpUserAgent = map.RemoteServerInfo.UserAgent
            };
            // Each batch of tiles sets the status to DOWNLOADING when it starts and READY when it
            // finishes.
            loader.StartingLoadTiles += (s, e) => { DataStatus = PreviewDataStatus.DOWNLOADING; };
            loader.FinishedLoadTiles += (s, e) => { DataStatus = PreviewDataStatus.READY; };
            loader.TileLoadError += (s, e) => { OnPreviewError(e.Item); };

            var tileSource = new WMSTileSource(map, style, parameters);
            Previewer.AddTileLayer(new TileLayer(loader)
            {
                DownloadAllScales = map.DownloadAllScalesRecommended,
                MaxParallelDownloads = map.MaxDownloadTasks,
                SourceName = tileSource.TileSourceName,
                TileSource = tileSource
            });
        }

        protected override void DoDeactivate()
        {
        }
    }
}
