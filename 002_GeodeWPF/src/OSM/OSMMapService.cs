using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Cache;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;

namespace GeodeWPF.OSM
{
  /// <summary>
  /// Tile service for XYZ and OSM style servers, whose URI may list several server IDs that share
  /// the load.
  /// </summary>
  public class OSMMapService : TiledMapServiceBase
  {
    private const int OSM_DOWNLOAD_TILESIZE = 256;

    public override MapContainer CreateServer(PersistentMapContainer pmc)
    {
      // Any protocol string other than "OSM" is treated as plain XYZ.
      RemoteProtocol protocol = RemoteProtocol.XYZ;
      if (pmc.Protocol == "OSM")
        protocol = RemoteProtocol.OSM;
      return (MapContainer) new OSMMapServer(pmc, protocol);
    }

    public override MapPreviewController GetPreviewController(
      MapInfo map,
      IMapPreviewer previewer)
    {
      OSMMapServer map1 = map.Map as OSMMapServer;
      if (map1 == null)
        throw new ArgumentException("Map must be an OSMMapServer", "map");
      return (MapPreviewController) new OSMPreviewController(map1, previewer);
    }

    public override IList<ServerProperty> GetServerProperties(
      RemoteServerInfo rsi,
      IDictionary<string, object> parameters,
      CancellationToken cancelToken)
    {
      // Each listed server ID is probed separately, so one bad mirror fails the whole check.
      ICollection<string> serverIdsFromUri = OSMUtils.GetServerIdsFromUri(rsi.URI);
      foreach (string s in (IEnumerable<string>) serverIdsFromUri)
      {
        cancelToken.ThrowIfCancellationRequested();
        try
        {
          // Fetches one fixed tile at zoom 7 as a probe; only success or failure matters, and the
          // image is discarded.
          OSMUtils.GetTileImage(rsi, s, 7, 63, 42, (IProgress<Tuple<double, long>>) null, cancelToken);
        }
        catch (Exception ex)
        {
          // Wraps the failure so the message names the server ID that failed.
          throw new ApplicationException(string.Format("Tile Server \"{0}\" did not return a valid tile:\n{1}", (object) s, (object) ex.GetChainedMessage()), ex);
        }
      }
      return (IList<ServerProperty>) new List<ServerProperty>(1)
      {
        new ServerProperty("Tile Servers", serverIdsFromUri.Count.ToString())
      };
    }

    public override string ValidateAndFixServerURI(string uri)
    {
      string uri1 = OSMUtils.UnhexifyUri(uri);
      // Called only to make sure the URI can be expanded into a tile URI; it throws on a malformed
      // template. The result is not used.
      OSMUtils.GetTileUri(uri1, OSMUtils.GetServerIdsFromUri(uri1).First<string>(), 1, 1, 1);
      return uri1;
    }

    public override IList<string> GetSupportedProtocolVersions() => (IList<string>) null;

    protected override ConcurrentQueue<DownloadTile> GetDownloadTiles(
      MapInfo map,
      LatLonBounds downloadArea,
      System.Drawing.Size downloadSize)
    {
      // Picks the zoom where the area's width in tile pixels best matches the requested width.
      // Example: 1024 px over 90 degrees gives log2(1024*360/(90*256)) = log2(16) = 4.
      int zoom = (int) Math.Round(Math.Log(downloadSize.Width * 360.0 / ((downloadArea.East - downloadArea.West) * 256.0), 2.0));
      System.Windows.Point tilePos1 = OSMUtils.WorldToTilePos(downloadArea.West, downloadArea.North, zoom);
      System.Windows.Point tilePos2 = OSMUtils.WorldToTilePos(downloadArea.East, downloadArea.South, zoom);
      // The pixel offsets inside the corner tiles become the crop edges of the first and last tile
      // in each row and column.
      int num1 = (int) Math.Round((tilePos1.X - Math.Floor(tilePos1.X)) * 256.0);
      int num2 = (int) Math.Round((tilePos1.Y - Math.Floor(tilePos1.Y)) * 256.0);
      int num3 = (int) Math.Round((tilePos2.X - Math.Floor(tilePos2.X)) * 256.0);
      int num4 = (int) Math.Round((tilePos2.Y - Math.Floor(tilePos2.Y)) * 256.0);
      int num5 = (int) Math.Floor(tilePos1.X);
      int num6 = (int) Math.Floor(tilePos2.X);
      int num7 = (int) Math.Floor(tilePos1.Y);
      int num8 = (int) Math.Floor(tilePos2.Y);
      // A start offset of 256 means the edge lies exactly on the next tile, so start one tile
      // later with no crop.
      if (num1 == 256)
      {
        ++num5;
        num1 = 0;
      }
      // An end offset of 0 means the edge lies exactly on a tile boundary, so finish at the
      // previous tile and keep all of it.
      if (num3 == 0)
      {
        --num6;
        num3 = 256;
      }
      if (num2 == 256)
      {
        ++num7;
        num2 = 0;
      }
      if (num4 == 0)
      {
        --num8;
        num4 = 256;
      }
      // Visible width and height of the first column and first row, used to place the later tiles.
      int num9 = 256 - num1;
      int num10 = 256 - num2;
      int num11 = 1 << zoom;
      // The area crosses the antimeridian, so the end column is pushed past the world width and
      // wrapped back at line 127.
      if (num6 < num5)
        num6 += num11;
      RemoteServerInfo rsi = map.RemoteServerInfoProvider?.RemoteServerInfo ?? map.Map.RemoteServerInfo;
      // Server IDs are handed out in turn. This fails on an empty list, because Next indexes
      // position 0.
      OSMMapService.ServerIDCycle serverIdCycle = new OSMMapService.ServerIDCycle((map.Map as IServerIdsProvider)?.ServerIds ?? new List<string>());
      ConcurrentQueue<DownloadTile> downloadTiles = new ConcurrentQueue<DownloadTile>();
      for (int x = num5; x <= num6; ++x)
      {
        for (int y = num7; y <= num8; ++y)
        {
          OSMMapService.OSMDownloadTile osmDownloadTile = new OSMMapService.OSMDownloadTile();
          osmDownloadTile.RSI = rsi;
          osmDownloadTile.ServerID = serverIdCycle.Next();
          osmDownloadTile.Zoom = zoom;
          osmDownloadTile.X = x >= num11 ? x - num11 : x;
          osmDownloadTile.Y = y;
          osmDownloadTile.ServerY = (map.Map as OSMMapServer)?.YAxisIsBottomUp == true ? num11 - 1 - y : y;
          OSMMapService.OSMDownloadTile tile = osmDownloadTile;
          // Only the first column and row are cropped at the start; the last ones are cropped at
          // the end, and a single column or row at both.
          int xOffset = x == num5 ? num1 : 0;
          int yOffset = y == num7 ? num2 : 0;
          int width = (x == num6 ? num3 : 256) - xOffset;
          int height = (y == num8 ? num4 : 256) - yOffset;
          tile.CropRect = new Int32Rect(xOffset, yOffset, width, height);
          // Tiles after the first are placed after the first tile's cropped width and height; the
          // first tile sits at 0.
          tile.ImagePos = new System.Drawing.Point(Math.Max((x - num5 - 1) * 256 + num9, 0), Math.Max((y - num7 - 1) * 256 + num10, 0));
          downloadTiles.Enqueue((DownloadTile) tile);
        }
      }
      return downloadTiles;
    }

    protected override void DownloadTiles(
      ConcurrentQueue<DownloadTile> downloadQueue,
      BlockingCollection<DownloadTile> patchQueue,
      CancellationToken cancelToken,
      CancellationTokenSource errorCancellationSource,
      IProgress<Tuple<object, double, TileProgressOperation>> progress,
      IGeodeTileGetter tileGetter)
    {
      try
      {
        DownloadTile downloadTile;
        while (downloadQueue.TryDequeue(out downloadTile))
        {
          OSMMapService.OSMDownloadTile tile = (OSMMapService.OSMDownloadTile) downloadTile;
          cancelToken.ThrowIfCancellationRequested();
          GLog.LogInfo("Downloading map tile: {0}", (object) tile);
          TileProgressAdapter progress1 = new TileProgressAdapter((object) tile, TileProgressOperation.DOWNLOAD, progress);
          DateTime cacheExp;
          // A bitmap from the tile getter is used first, and the server is asked only when it
          // returns null.
          tile.Bitmap = (tileGetter != null ? tileGetter.GetBitmap(tile.X, tile.Y, tile.Zoom, out cacheExp) : (System.Windows.Media.Imaging.BitmapSource) null) ?? OSMUtils.GetTileImage(tile.RSI, tile.ServerID, tile.Zoom, tile.X, tile.ServerY, (IProgress<Tuple<double, long>>) progress1, cancelToken, cachePolicy: ((RequestCachePolicy) null));
          // The crop rectangles assume 256 px tiles, so any other size is rejected.
          if (tile.Bitmap.PixelWidth != 256 /*0x0100*/ || tile.Bitmap.PixelHeight != 256 /*0x0100*/)
            throw new ApplicationException("Invalid image returned by cache or server: Image size is incorrect.");
          patchQueue.Add((DownloadTile) tile, cancelToken);
        }
      }
      catch (OperationCanceledException ex)
      {
        throw;
      }
      catch (Exception ex)
      {
        // Any failure other than a cancel stops the other download workers through the shared
        // source.
        errorCancellationSource.Cancel();
        throw;
      }
    }

    /// <summary>
    /// One tile to fetch, plus where its cropped part goes in the stitched image.
    /// </summary>
    private class OSMDownloadTile : DownloadTile
    {
      public string ServerID { get; set; }

      public int Zoom { get; set; }

      public int X { get; set; }

      public int Y { get; set; }

      /// <summary>The row as the server counts it: Y, or Y from the bottom on a bottom-up server.</summary>
      public int ServerY { get; set; }

      public override string ToString()
      {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder("OSMDownloadTile {");
        stringBuilder.Append(this.RSI.URI ?? "").Append(", ");
        stringBuilder.Append(string.Format("CropRect: {0}, ImagePos: {1}", (object) this.CropRect, (object) this.ImagePos));
        stringBuilder.Append(string.Format(", ServerId: {0}, Zoom: {1}, TileX: {2}, TileY: {3}", (object) this.ServerID, (object) this.Zoom, (object) this.X, (object) this.Y));
        stringBuilder.Append("}");
        return stringBuilder.ToString();
      }
    }

    /// <summary>
    /// Hands out server IDs round robin and wraps after the last one.
    /// </summary>
    private class ServerIDCycle
    {
      private List<string> serverIds;
      private int cur;

      public ServerIDCycle(ICollection<string> sids) => this.serverIds = new List<string>((IEnumerable<string>) sids);

      public string Next()
      {
        string serverId = this.serverIds[this.cur++];
        if (this.cur >= this.serverIds.Count)
          this.cur = 0;
        return serverId;
      }
    }
  }
}
