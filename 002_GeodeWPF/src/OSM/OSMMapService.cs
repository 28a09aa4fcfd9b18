/*
 * Provides a tiled map service for OSM and XYZ tile servers. It creates server containers, checks
 * a server by fetching a sample tile from each server ID, and validates URI templates. For area
 * downloads, GetDownloadTiles picks a zoom level and builds a queue of the tiles covering the
 * area, recording for each tile the server ID, the server row, a crop within the 256-pixel tile
 * and the position of the cropped piece in the output image. DownloadTiles then drains that queue,
 * gets each bitmap from the tile getter or the server, and hands it to the patch queue.
 */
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
  public class OSMMapService : TiledMapServiceBase
  {
    private const int OSM_DOWNLOAD_TILESIZE = 256;

    public override MapContainer CreateServer(PersistentMapContainer pmc)
    {
      // Any protocol name other than exactly "OSM" is treated as XYZ.
      RemoteProtocol protocol = RemoteProtocol.XYZ;
      if (pmc.Protocol == "OSM")
        protocol = RemoteProtocol.OSM;
      return new OSMMapServer(pmc, protocol);
    }

    public override MapPreviewController GetPreviewController(
      MapInfo map,
      IMapPreviewer previewer)
    {
      OSMMapServer server = map.Map as OSMMapServer;
      if (server == null)
        throw new ArgumentException("Map must be an OSMMapServer", "map");
      return new OSMPreviewController(server, previewer);
    }

    public override IList<ServerProperty> GetServerProperties(
      RemoteServerInfo rsi,
      IDictionary<string, object> parameters,
      CancellationToken cancelToken)
    {
      // A URI with no server ID placeholder yields one empty ID, so one tile is still fetched.
      ICollection<string> serverIdsFromUri = OSMUtils.GetServerIdsFromUri(rsi.URI);
      foreach (string s in serverIdsFromUri)
      {
        cancelToken.ThrowIfCancellationRequested();
        try
        {
          // A fixed tile is fetched only to show that the server returns an image; the bitmap is
          // discarded.
          OSMUtils.GetTileImage(rsi, s, 7, 63, 42, null, cancelToken);
        }
        catch (Exception ex)
        {
          // An OperationCanceledException raised inside GetTileImage is also caught here and
          // rewrapped as an ApplicationException.
          throw new ApplicationException(string.Format("Tile Server \"{0}\" did not return a valid tile:\n{1}", s, ex.GetChainedMessage()), ex);
        }
      }
      return new List<ServerProperty>(1)
      {
        new ServerProperty("Tile Servers", serverIdsFromUri.Count.ToString())
      };
    }

    public override string ValidateAndFixServerURI(string uri)
    {
      string unhexifiedUri = OSMUtils.UnhexifyUri(uri);
      // Building a tile URI for the first server ID acts as the check: it throws on a malformed ID
      // list or on text that isn't a valid absolute Uri. The built URI itself is discarded.
      OSMUtils.GetTileUri(unhexifiedUri, OSMUtils.GetServerIdsFromUri(unhexifiedUri).First(), 1, 1, 1);
      return unhexifiedUri;
    }

    public override IList<string> GetSupportedProtocolVersions() => null;

    protected override ConcurrentQueue<DownloadTile> GetDownloadTiles(
      MapInfo map,
      LatLonBounds downloadArea,
      System.Drawing.Size downloadSize)
    {
      // Chooses the zoom at which the area's width in tiles matches the requested pixel width,
      // rounded to the nearest level; 1024 px over 90° gives 1024*360/(90*256)=16, so log2 gives
      // zoom 4.
      int zoom = (int) Math.Round(Math.Log(downloadSize.Width * 360.0 / ((downloadArea.East - downloadArea.West) * OSM_DOWNLOAD_TILESIZE), 2.0));
      // The positions are fractional: the integer part is the tile index and the fraction is the
      // position inside that tile.
      System.Windows.Point northWestPos = OSMUtils.WorldToTilePos(downloadArea.West, downloadArea.North, zoom);
      System.Windows.Point southEastPos = OSMUtils.WorldToTilePos(downloadArea.East, downloadArea.South, zoom);
      // Fractions become pixel offsets within a tile; X 5.25 gives tile 5 with offset 64. Rounding
      // can produce exactly 256 or 0, which is handled below.
      int startOffsetX = (int) Math.Round((northWestPos.X - Math.Floor(northWestPos.X)) * OSM_DOWNLOAD_TILESIZE);
      int startOffsetY = (int) Math.Round((northWestPos.Y - Math.Floor(northWestPos.Y)) * OSM_DOWNLOAD_TILESIZE);
      int endOffsetX = (int) Math.Round((southEastPos.X - Math.Floor(southEastPos.X)) * OSM_DOWNLOAD_TILESIZE);
      int endOffsetY = (int) Math.Round((southEastPos.Y - Math.Floor(southEastPos.Y)) * OSM_DOWNLOAD_TILESIZE);
      int firstTileX = (int) Math.Floor(northWestPos.X);
      int lastTileX = (int) Math.Floor(southEastPos.X);
      int firstTileY = (int) Math.Floor(northWestPos.Y);
      int lastTileY = (int) Math.Floor(southEastPos.Y);
      // A start offset of a whole tile means the edge lies exactly on the next tile, so start one
      // tile later with no crop.
      if (startOffsetX == OSM_DOWNLOAD_TILESIZE)
      {
        ++firstTileX;
        startOffsetX = 0;
      }
      // An end offset of 0 means the edge falls on a tile boundary, so the last tile would add
      // nothing; the range steps back one tile and takes that tile whole.
      if (endOffsetX == 0)
      {
        --lastTileX;
        endOffsetX = OSM_DOWNLOAD_TILESIZE;
      }
      if (startOffsetY == OSM_DOWNLOAD_TILESIZE)
      {
        ++firstTileY;
        startOffsetY = 0;
      }
      if (endOffsetY == 0)
      {
        --lastTileY;
        endOffsetY = OSM_DOWNLOAD_TILESIZE;
      }
      // These are the cropped sizes of the first column and row, which set where later tiles are
      // placed.
      int firstColumnWidth = OSM_DOWNLOAD_TILESIZE - startOffsetX;
      int firstRowHeight = OSM_DOWNLOAD_TILESIZE - startOffsetY;
      int tilesPerSide = 1 << zoom;
      // The area crosses the antimeridian, so the end column is pushed past the world width and
      // wrapped back when each tile's X is set.
      if (lastTileX < firstTileX)
        lastTileX += tilesPerSide;
      // A per-map server info provider takes precedence over the map's own server info.
      RemoteServerInfo rsi = map.RemoteServerInfoProvider?.RemoteServerInfo ?? map.Map.RemoteServerInfo;
      // IDs rotate per tile in the loop order below, with x as the outer loop and y as the inner
      // loop.
      ServerIDCycle serverIdCycle = new ServerIDCycle((map.Map as IServerIdsProvider)?.ServerIds ?? new List<string>());
      ConcurrentQueue<DownloadTile> downloadTiles = new ConcurrentQueue<DownloadTile>();
      for (int x = firstTileX; x <= lastTileX; ++x)
      {
        for (int y = firstTileY; y <= lastTileY; ++y)
        {
          OSMDownloadTile tile = new OSMDownloadTile();
          tile.RSI = rsi;
          tile.ServerID = serverIdCycle.Next();
          tile.Zoom = zoom;
          tile.X = x >= tilesPerSide ? x - tilesPerSide : x;
          tile.Y = y;
          // Y stays top-down for placing the tile, and only the row sent to the server is flipped;
          // at zoom 3, row 2 becomes 8-1-2=5.
          tile.ServerY = (map.Map as OSMMapServer)?.YAxisIsBottomUp == true ? tilesPerSide - 1 - y : y;
          // Only the first column and row are cropped at the start; the last ones are cropped at
          // the end, and a single column or row at both.
          int xOffset = x == firstTileX ? startOffsetX : 0;
          int yOffset = y == firstTileY ? startOffsetY : 0;
          int width = (x == lastTileX ? endOffsetX : OSM_DOWNLOAD_TILESIZE) - xOffset;
          int height = (y == lastTileY ? endOffsetY : OSM_DOWNLOAD_TILESIZE) - yOffset;
          tile.CropRect = new Int32Rect(xOffset, yOffset, width, height);
          // With a first-column width of 192, the columns start at 0, 192, 448 and so on; the Max
          // keeps the first column at 0 instead of -64.
          tile.ImagePos = new System.Drawing.Point(Math.Max((x - firstTileX - 1) * OSM_DOWNLOAD_TILESIZE + firstColumnWidth, 0), Math.Max((y - firstTileY - 1) * OSM_DOWNLOAD_TILESIZE + firstRowHeight, 0));
          downloadTiles.Enqueue(tile);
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
        // The loop ends when the queue is empty, and TryDequeue gives each tile to only one caller
        // even if several callers drain the same queue.
        while (downloadQueue.TryDequeue(out downloadTile))
        {
          OSMDownloadTile tile = (OSMDownloadTile) downloadTile;
          cancelToken.ThrowIfCancellationRequested();
          GLog.LogInfo("Downloading map tile: {0}", tile);
          TileProgressAdapter tileProgress = new TileProgressAdapter(tile, TileProgressOperation.DOWNLOAD, progress);
          DateTime cacheExp;
          // The tile getter is asked first, using X and Y rather than ServerY; a null result, or
          // no getter at all, falls back to a server download.
          tile.Bitmap = (tileGetter != null ? tileGetter.GetBitmap(tile.X, tile.Y, tile.Zoom, out cacheExp) : null) ?? OSMUtils.GetTileImage(tile.RSI, tile.ServerID, tile.Zoom, tile.X, tile.ServerY, tileProgress, cancelToken);
          // The crop and placement arithmetic assumes every tile is exactly 256×256.
          if (tile.Bitmap.PixelWidth != OSM_DOWNLOAD_TILESIZE || tile.Bitmap.PixelHeight != OSM_DOWNLOAD_TILESIZE)
            throw new ApplicationException("Invalid image returned by cache or server: Image size is incorrect.");
          patchQueue.Add(tile, cancelToken);
        }
      }
      catch (OperationCanceledException)
      {
        // Cancellation is rethrown without tripping the shared error source.
        throw;
      }
      catch (Exception)
      {
        // Any other failure cancels errorCancellationSource, so anything watching its token can
        // stop, and then the failure is rethrown.
        errorCancellationSource.Cancel();
        throw;
      }
    }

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
        stringBuilder.Append(string.Format("CropRect: {0}, ImagePos: {1}", this.CropRect, this.ImagePos));
        stringBuilder.Append(string.Format(", ServerId: {0}, Zoom: {1}, TileX: {2}, TileY: {3}", this.ServerID, this.Zoom, this.X, this.Y));
        stringBuilder.Append("}");
        return stringBuilder.ToString();
      }
    }

    private class ServerIDCycle
    {
      private List<string> serverIds;
      private int cur;

      public ServerIDCycle(ICollection<string> sids) => this.serverIds = new List<string>(sids);

      /// <summary>
      /// Returns the IDs in list order and wraps around; for [a, b], successive calls give a, b, a,
      /// b.
      /// </summary>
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
