/*
 * Lets a map previewer show the tiles of an OSM-style server in Web Mercator. Activation builds
 * one tile loader from the server's connection settings and ties its start, finish and error
 * events to the preview's data status. It then adds a tile layer whose source, zoom limits and
 * download limits come from the server. The same loader and source also make the previewer's
 * download tile getter, which deactivation clears.
 */
using System;
using GeodeWPF.Common;
using MapControl;

namespace GeodeWPF.OSM
{
    /// <summary>
    /// Shows an OSM or XYZ server's tiles in Web Mercator, and hands its tile getter to downloads
    /// so they reuse the tiles already loaded.
    /// </summary>
    internal class OSMPreviewController : MapPreviewController
    {
        /// <summary>
        /// The server whose settings are read on each activation; the constructor rejects null.
        /// </summary>
        private readonly OSMMapServer map;

        public OSMPreviewController(OSMMapServer map, IMapPreviewer previewer)
            : base(previewer, "EPSG:3857")
        {
            this.map = map ?? throw new ArgumentNullException(nameof(map));
        }

        protected override void DoActivate()
        {
            var loader = new GeodeTileLoader
            {
                HttpCredentials = map.RemoteServerInfo.Credentials,
                HttpProxy = map.RemoteServerInfo.Proxy,
                HttpUserAgent = map.RemoteServerInfo.UserAgent
            };
            loader.StartingLoadTiles += (s, e) => { DataStatus = PreviewDataStatus.DOWNLOADING; };
            loader.FinishedLoadTiles += (s, e) => { DataStatus = PreviewDataStatus.READY; };
            loader.TileLoadError += (s, e) =>
            {
                // Status goes back to READY before the error is reported, so a failed load does
                // not leave the preview marked as DOWNLOADING.
                DataStatus = PreviewDataStatus.READY;
                OnPreviewError(e.Item);
            };

            var tileSource = new OSMTileSource(map.PathName, map.RemoteServerInfo.URI, map.ServerIds)
            {
                YAxisBottomUp = map.YAxisIsBottomUp
            };
            Previewer.AddTileLayer(new TileLayer(loader)
            {
                DownloadAllScales = map.DownloadAllScalesRecommended,
                MaxParallelDownloads = map.MaxParallelConnections,
                MinZoomLevel = (int)map.MinRecommendedZoomLevel,
                MaxZoomLevel = (int)map.MaxRecommendedZoomLevel,
                SourceName = map.PathName,
                TileSource = tileSource
            });
            Previewer.DownloadTileGetter = loader.CreateTileGetter(tileSource, map.PathName);
        }

        protected override void DoDeactivate()
        {
            // Only the getter is cleared here; the tile layer added on activation is not removed
            // in this method.
            Previewer.DownloadTileGetter = null;
        }
    }
}
