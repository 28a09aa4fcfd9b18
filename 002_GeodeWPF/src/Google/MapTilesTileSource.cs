/*
 * Tile source that builds each tile URI from the current Map Tiles session, blocking until
 * MapTilesSessionManager returns one.
 */
using MapControl;
using System;

namespace GeodeWPF.Google
{
	internal class MapTilesTileSource : TileSource
	{
		private readonly MapTilesSessionManager sessionManager;

		public MapTilesTileSource(MapTilesSessionManager session)
		{
			sessionManager = session;
		}

		public override Uri GetUri(int x, int y, int zoomLevel)
		{
			return sessionManager.GetApiSessionAsync().Result.GetTileRequestUri(x, y, zoomLevel);
		}
	}
}
