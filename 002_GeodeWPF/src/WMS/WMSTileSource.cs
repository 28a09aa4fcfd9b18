using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF.WMS
{
	/// <summary>
	/// Provides a <see cref="CRSMapTileSource"/> for a WMS map layer.
	/// </summary>
	public class WMSTileSource : CRSMapTileSource, IGeodeTileGetter
    {
		private readonly WMSMapLayer layer;
		private readonly WMSMapServer server;
		/// <summary>
		/// This always holds exactly one entry, the layer being shown, because GetMapUri takes a
		/// list of layers.
		/// </summary>
		private readonly IList<WMSGetMapLayerInfo> layerInfos = new WMSGetMapLayerInfo[1];
		private readonly string outputFormat;

        public WMSTileSource(WMSMapLayer map) : this(map, null, null) { }

        public WMSTileSource(WMSMapLayer map, string style, IDictionary<string, string> parameters) : base(map.CRS)
        {
            this.layer = map;
            // This is null if the layer's container is not a WMSMapServer, and GetUri then fails
            // on first use.
            this.server = map.GetServerContainer() as WMSMapServer;
			this.layerInfos[0] = new WMSGetMapLayerInfo(layer.Name, style, parameters);
			this.outputFormat = layer.GetPreferredImageFormat();
		}

		/// <summary>
		/// The name of this tile source (server path and layer name).
		/// </summary>
		public string TileSourceName
		{
			get { return String.Join("/", layer.ServerPathName, layerInfos[0].LayerName ?? String.Empty); }
		}

		/// <summary>
		/// Returns the Uri for the given tile coordinate
		/// </summary>
		public override Uri GetUri(int x, int y, int zoomLevel)
		{
			var mapCRSBounds = GetTileCRSBounds(x, y, zoomLevel);
			// Map tiles are always requested at 256x256 pixels, whatever the tile's CRS extent.
			return WMSUtils.GetMapUri(server.GetMapUri, server.ProtocolVersion, layerInfos, 
				mapCRSBounds, outputFormat, 256, 256, true, server.UseStrictAxisOrdering);
		}

		/// <inheritdoc/>
		public bool TileInBounds(int x, int y, int zoomLevel)
		{
			MapCRSBounds tileCRSBounds = GetTileCRSBounds(x, y, zoomLevel);
			MapCRSBounds layerCRSBounds = layer.MapCoverage.GetCRSBounds(layer.CRS);
			Rect tileRect = tileCRSBounds.ToRect();
			// A tile is in bounds when its CRS rectangle overlaps the layer coverage projected
			// into the layer CRS. Edge tiles that only partly overlap still count.
			return layerCRSBounds.ToRect().IntersectsWith(tileRect);
		}

		/// <summary>
		/// Downloads the tile's GetMap image; it is not kept in a cache.
		/// </summary>
		public BitmapSource GetBitmap(int x, int y, int zoomLevel, out DateTime cacheExp)
		{
			cacheExp = DateTime.Now;
			return GeodeUtils.DownloadImage(GetUri(x, y, zoomLevel).CreateWebRequest(server.RemoteServerInfo), 0, null, CancellationToken.None, null);
		}

		public Exception GetServerError(Stream serverResponse)
		{
			// With String.Empty as the default, an empty result means the response held no service
			// exception, so null is returned.
			string msg = WMSUtils.GetServiceException(serverResponse, String.Empty);
			if (String.IsNullOrEmpty(msg)) return null;

			return new ApplicationException(msg);
		}
    }
}
