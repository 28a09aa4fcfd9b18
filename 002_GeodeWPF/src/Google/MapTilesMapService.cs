/*
 * Service entry for Google Map Tiles: it creates MapTilesMapServer containers and returns preview
 * controllers only for those containers, throwing ArgumentException for any other map.
 */
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.OSM;
using System;
using System.Runtime.Caching;

namespace GeodeWPF.Google
{
	internal class MapTilesMapService : OSMMapService
	{
		public override MapContainer CreateServer(PersistentMapContainer pmc)
		{
			return new MapTilesMapServer(pmc);
		}

		public override MapPreviewController GetPreviewController(MapInfo map, IMapPreviewer previewer)
		{
			if (map.Map is MapTilesMapServer server)
			{
				return new MapTilesPreviewController(server, previewer);
			}

			throw new ArgumentException("map");
		}
	}
}
