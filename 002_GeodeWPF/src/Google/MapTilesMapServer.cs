/*
 * Map server container for Google Map Tiles, built from persisted parameters: map type, API key,
 * language, region, an optional URL and optional comma-separated layer types. The constructor
 * reads them, filling in defaults for language and region, and GetPersistentParameters writes them
 * back so the container can be recreated. Its children can neither be changed nor loaded, and its
 * zoom range and geographic bounds are fixed.
 */
using GeodeWPF.Model;
using GeodeWPF.OSM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GeodeWPF.Google
{
	[Serializable]
	internal class MapTilesMapServer : MapContainer, IServerIdsProvider
	{
		private readonly RemoteServerInfo remoteServerInfo;
	 
		public const int MIN_ZOOM_LEVEL = 0;

		public const int MAX_ZOOM_LEVEL = 22;

		public const int MAX_PARALLEL_DOWNLOADS = 5;

		public const string API_KEY_PARAM_NAME = "apiKey";

		public const string MAP_TYPE_PARAM_NAME = "mapType";

		public const string LANGUAGE_PARAM_NAME = "language";

		public const string REGION_PARAM_NAME = "region";

		public const string LAYER_TYPES_PARAM_NAME = "layerTypes";

		public const string DEFAULT_REGION = "US";

		public const string DEFAULT_LANGUAGE = "en-US";

		private const string DEFAULT_SERVER_ID = "";

		// LayerTypes is optional and contains a list of strings separated by commas

		public MapTilesMapServer(PersistentMapContainer pmc)
			: base(pmc)
		{
			remoteServerInfo = new RemoteServerInfo();
			// MapType must appear exactly once, since Single throws if it is missing or repeated;
			// the SingleOrDefault lookups below throw only on duplicates.
			MapType = pmc.Parameters.Single(param => param.Name == MAP_TYPE_PARAM_NAME).Value;
			ApiKey = pmc.Parameters.SingleOrDefault(param => param.Name == API_KEY_PARAM_NAME)?.Value;
			Language = pmc.Parameters.SingleOrDefault(param => param.Name == LANGUAGE_PARAM_NAME)?.Value ?? DEFAULT_LANGUAGE;
			Region = pmc.Parameters.SingleOrDefault(param => param.Name == REGION_PARAM_NAME)?.Value ?? DEFAULT_REGION;
			remoteServerInfo.URI = pmc.Parameters.SingleOrDefault(param => param.Name == "url")?.Value;

			var layerTypesParam = pmc.Parameters.SingleOrDefault(param => param.Name == LAYER_TYPES_PARAM_NAME);
			// "a, b" becomes ["a", "b"]; empty entries such as the middle of "a,,b" stay as empty
			// strings, and a missing parameter gives an empty list.
			LayerTypes = layerTypesParam?.Value.Split(',').Select(v => v.Trim()).ToList() ?? new List<string>();

			// Without a URL a single empty server id is used; otherwise the ids come from the URL.
			ServerIds = remoteServerInfo.URI == null
				? new List<string> { DEFAULT_SERVER_ID }
				: OSMUtils.GetServerIdsFromUri(remoteServerInfo.URI);
		}

		protected override ICollection<PersistentMapParam> GetPersistentParameters()
		{
			// Language and Region are written with their defaults filled in, so a reload gives the
			// same values even when the source parameters lacked them.
			var ret = new List<PersistentMapParam>
			{
				new PersistentMapParam(API_KEY_PARAM_NAME, ApiKey),
				new PersistentMapParam(MAP_TYPE_PARAM_NAME, MapType),
				new PersistentMapParam(LANGUAGE_PARAM_NAME, Language),
				new PersistentMapParam(REGION_PARAM_NAME, Region),
				new PersistentMapParam("__uid", PersistentUid)
			};

			if (remoteServerInfo.URI != null)
			{
				ret.Add(new PersistentMapParam("url", remoteServerInfo.URI));
			}

			// Layer types are written only when present, joined with plain commas, which the
			// constructor splits and trims again.
			if (LayerTypes != null && LayerTypes.Count > 0)
			{
				ret.Add( new PersistentMapParam(LAYER_TYPES_PARAM_NAME, string.Join(",", LayerTypes)));
			}

			return ret;
		}

		protected override void UpdateFromData(PersistentMapContainer pmc)
		{
			// not applicable
		}

		public override double MinRecommendedZoomLevel => MIN_ZOOM_LEVEL;

		public override double MaxRecommendedZoomLevel => MAX_ZOOM_LEVEL;

		public override MapContainerType ContainerType => MapContainerType.SERVER;

		public override MapDataType DataType => MapDataType.IMAGE;

		public override RemoteServerInfo RemoteServerInfo => remoteServerInfo;

		public override RemoteProtocol Protocol => RemoteProtocol.GoogleMapTiles;

		/// <summary>
		/// Coverage reuses the OSM bounds.
		/// </summary>
		public override LatLonBounds GeoBounds => OSMMapServer.OSM_Coverage.Bounds;

		public override bool CanModifyChildren => false;

		public string ApiKey { get; }

		public string Language { get; }

		public string Region { get; }

		public string MapType { get; }

		public IList<string> LayerTypes { get; }

		public ICollection<string> ServerIds { get; }

		public override int MaxDownloadSize => 4096;

		protected override void ValidateChildForAdd(MapContainer child)
		{
			// Children are fixed; every attempt to add one throws.
			throw new InvalidOperationException("Unable to modify children of this container through the public interface.");
		}

		public override bool CanLoadChildren => false;
	}
}
