/*
 * Shows a live preview of a MapTilesMapServer. DoActivate builds a file-backed tile cache for the
 * map and a tile loader that reports loading state through DataStatus. It also builds one
 * MapTilesSessionManager, shared by the tile source, both attribution providers and the optional
 * remote-server-info provider. A URL containing '{' switches tiles to an OSMTileSource, and the
 * session manager then gets no base URL. DoDeactivate detaches the loader events, deactivates both
 * attribution providers and clears what activation set on the previewer.
 */
using GeodeWPF.Common;
using GeodeWPF.Licensing;
using GeodeWPF.OSM;
using GeodeWPF.Utils;
using MapControl;
using System;
using System.IO;
using System.Runtime.Caching;

namespace GeodeWPF.Google
{
	internal class MapTilesPreviewController : MapPreviewController
	{
		private readonly MapTilesMapServer map;

		private GeodeTileLoader tileLoader;

		public MapTilesPreviewController(MapTilesMapServer map, IMapPreviewer previewer)
			: base(previewer, map?.CRS)
		{
			this.map = map ?? throw new ArgumentNullException("map");

			// PersistentUid must be non-empty because DoActivate names the map's cache folder
			// after it.
			if (string.IsNullOrEmpty(map.PersistentUid))
			{
				throw new ArgumentException("The supplied map container must have non empty PersistentUid");
			}
		}

		protected override void DoActivate()
		{
			// The key uses only zoom, y and m; sourceName is unused, since each map already has
			// its own cache folder.
			string FormatCacheKey(string sourceName, int m, int y, int zoom)
			{
				return Obfuscation.ObfuscateFileNameString($"{zoom}/{y}/{m}");
			}

			var cacheFolder = Path.Combine(GeodeTileLoader.DefaultCacheFolder, Obfuscation.ObfuscateFileNameString(map.PersistentUid));
			var cache = new FileCache(FileCacheManagers.Basic, cacheFolder, null, false, GeodeTileLoader.DefaultCacheExpiration)
			{
				MaxCacheSize = GeodeTileLoader.RecommendedMaxFileCacheSize
			};
			tileLoader = new GeodeTileLoader(MapSourceDiagnostics.Get(map.PathName), cache, FormatCacheKey)
			{
				HttpCredentials = map.RemoteServerInfo.Credentials,
				HttpProxy = map.RemoteServerInfo.Proxy,
				HttpUserAgent = map.RemoteServerInfo.UserAgent,
				FilterLessThanBestZoomLevelFetches = true,
				FollowUpFromSourceWhenCached = false
			};

			tileLoader.StartingLoadTiles += TileLoader_StartingLoadTiles;
			tileLoader.FinishedLoadTiles += TileLoader_FinishedLoadTiles;
			tileLoader.TileLoadError += TileLoader_TileLoadError;

			var sessionRequest = new MapTilesSessionRequest
			{
				Language = map.Language,
				MapType = map.MapType,
				Region = map.Region,
				LayerTypes = map.LayerTypes,
			};

			// The tile cache also serves as the session cache passed to the session manager.
			var sessionFileCache = cache;
			var uri = map.RemoteServerInfo?.URI;
			// A URL containing '{' selects OSMTileSource with that URL, and the session manager is
			// then created with a null base URL.
			var isOsm = uri != null && uri.Contains("{");

			ILicensingProvider licenser = null;
			try
			{
				// Licensing is optional: without a parent app, or when fetching the provider
				// throws, the session manager gets null and activation continues.
				if (ParentApp.Default.HasParent)
				{
					licenser = ParentApp.Default.GetLicensingProvider();
				}
			}
			catch (Exception e)
			{
				GLog.LogWarning("Failed to establish licensing provider for Google map tiles. Attempting to continue. {0}", e);
			}

			var sessionManager = new MapTilesSessionManager(isOsm ? null : uri, map.ApiKey, sessionRequest, sessionFileCache, licenser);

			TileSource gTileSource = isOsm ? (TileSource)new OSMTileSource(map.PathName, map.RemoteServerInfo.URI, map.ServerIds) : (TileSource)new MapTilesTileSource(sessionManager);

			var layer = new TileLayer(tileLoader)
			{
				DownloadAllScales = true,
				MaxParallelDownloads = MapTilesMapServer.MAX_PARALLEL_DOWNLOADS,
				SourceName = map.PathName,
				TileSource = gTileSource,
				MaxZoomLevel = MapTilesMapServer.MAX_ZOOM_LEVEL,
				MinZoomLevel = MapTilesMapServer.MIN_ZOOM_LEVEL
			};

			Previewer.AddTileLayer(layer);

			// Viewport and selection each get their own provider, tracking different extents
			// through the same session manager.
			Previewer.ViewportAttributionProvider = new MapTilesAttributionProvider(sessionManager, Previewer.ViewportExtentsProvider);
			Previewer.SelectionAttributionProvider = new MapTilesAttributionProvider(sessionManager, Previewer.SelectionExtentsProvider);

			// Installed only when there is no URL or no API key.
			if (map.RemoteServerInfo?.URI == null || string.IsNullOrEmpty(map.ApiKey))
			{
				Previewer.RemoteServerInfoProvider = new MapTilesRemoteServerInfoProvider(sessionManager);
			}

			// Downloads use the same tile source and source name as the preview layer.
			Previewer.DownloadTileGetter = tileLoader.CreateTileGetter(gTileSource, layer.SourceName);
		}

		private void TileLoader_TileLoadError(object sender, Utils.EventArgs<Exception> e)
		{
			// A load error ends the downloading state before the error is reported.
			DataStatus = PreviewDataStatus.READY;
			OnPreviewError(e.Item);
		}

		private void TileLoader_FinishedLoadTiles(object sender, EventArgs e)
		{
			DataStatus = PreviewDataStatus.READY;
		}

		private void TileLoader_StartingLoadTiles(object sender, Utils.EventArgs<int> e)
		{
			DataStatus = PreviewDataStatus.DOWNLOADING;
		}

		protected override void DoDeactivate()
		{
			if (tileLoader != null)
			{
				tileLoader.StartingLoadTiles -= TileLoader_StartingLoadTiles;
				tileLoader.FinishedLoadTiles -= TileLoader_FinishedLoadTiles;
				tileLoader.TileLoadError -= TileLoader_TileLoadError;
			}

			((MapTilesAttributionProvider)Previewer.ViewportAttributionProvider).Deactivate();
			((MapTilesAttributionProvider)Previewer.SelectionAttributionProvider).Deactivate();

			Previewer.ViewportAttributionProvider = null;
			Previewer.SelectionAttributionProvider = null;

			Previewer.RemoteServerInfoProvider = null;

			Previewer.DownloadTileGetter = null;
		}
	}
}
