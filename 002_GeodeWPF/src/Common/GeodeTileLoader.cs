/*
 * Loads map tile images for a tile layer on background tasks, drawing on an ObjectCache, HTTP
 * downloads, local files or an IGeodeTileGetter. BeginLoadTiles splits the requested tiles and
 * hands them to GetTiles, which serves cache hits directly and queues the rest as PendingTiles,
 * one per distinct x index, y and zoom. Up to the layer's download limit of LoadPendingTiles
 * workers drain that shared queue through FetchTileFromSource and set images on the UI thread via
 * the dispatcher. Downloads are cached as bitmaps or raw bytes, with expiry from HTTP headers, and
 * the shared taskCount decides when start and finish events fire.
 */
using GeodeWPF.Utils;
using MapControl;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Caching;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GeodeWPF.Common
{
    /// <summary>
    /// Loads map tile images asynchronously.
    /// </summary>
    public class GeodeTileLoader : ITileImageLoader
    {
        public const string DefaultCacheName = "TileCache";

        /// <summary>
        /// Default cache folder for tile bitmap images, located in the local application data folder
        /// </summary>
        public static readonly string DefaultCacheFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Example Maps Inc",
            "Geode",
            "cache");

        /// <summary>
        /// Recommended maximum size of the file cache: 512MB
        /// </summary>
        public static readonly long RecommendedMaxFileCacheSize = 512 * 1024 * 1024;

        /// <summary>
        /// Maximum expiration time of cached tile images
        /// </summary>
        public static TimeSpan DefaultCacheExpiration = TimeSpan.FromDays(7);

        /// <summary>
        /// Default ObjectCache for caching tile images
        /// </summary>
        public static readonly ObjectCache DefaultObjectCache = MemoryCache.Default;

        /// <summary>
        /// Optional counters; every use goes through a null-conditional call, so a null value just
        /// turns diagnostics off.
        /// </summary>
        private readonly MapSourceDiagnostics mapSourceDiagnostics;
        /// <summary>
        /// Shared by GetTiles, which fills it, and the LoadPendingTiles workers, which drain it;
        /// CancelLoadTiles empties it. Each entry is one source request whose image goes to every
        /// tile it holds.
        /// </summary>
        private readonly ConcurrentQueue<PendingTiles> pendingTilesQueue = new ConcurrentQueue<PendingTiles>();
        /// <summary>
        /// A null key means the tile is neither looked up in nor stored to the cache; callers check
        /// for null or empty before using it.
        /// </summary>
        private readonly FormatCacheKeyDelegate formatCacheKey;
        /// <summary>
        /// Number of LoadPendingTiles workers counted as running. Workers change it with
        /// Interlocked, and GetTiles reads it to size new workers and to decide whether to raise
        /// StartingLoadTiles.
        /// </summary>
        private int taskCount;
        /// <summary>
        /// Shared default for cacheOnlyTiles when no zoom filtering happens; it is only enumerated,
        /// never added to, because every call shares this one instance.
        /// </summary>
        private static readonly List<Tile> EmptyTileList = new List<Tile>();

        /// <summary>
        /// Receives the source name, x index, y and zoom; returning null disables caching for that
        /// tile.
        /// </summary>
        public delegate string FormatCacheKeyDelegate(string sourceName, int xIndex, int y, int zoom);

        /// <summary>
        /// Constructor for the GeodeTileLoader
        /// </summary>
        /// <param name="diagnostics">Diagnostics event handler</param>
        /// <param name="cache">Cache to use or DefaultObjectCache if not provided</param>
        public GeodeTileLoader(MapSourceDiagnostics diagnostics = null, ObjectCache cache = null, FormatCacheKeyDelegate formatCacheKey = null)
        {
            mapSourceDiagnostics = diagnostics;
            // MemoryCache.Default when no cache is given; this replaces the value set by the Cache
            // field initializer.
            Cache = cache ?? DefaultObjectCache;
            // The default produces keys of the form source/zoom/x/y.
            this.formatCacheKey = formatCacheKey ?? DefaultFormatCacheKey;
        }

        /// <summary>
        /// When true, tiles below the highest zoom level in a request are served from the cache
        /// only and never fetched from the source.
        /// </summary>
        public bool FilterLessThanBestZoomLevelFetches { get; set; }
        /// <summary>
        /// When true, a cached tile is shown at once and still fetched from the source, so the
        /// fresh image later replaces the cached one.
        /// </summary>
        public bool FollowUpFromSourceWhenCached { get; set; }
        /// <summary>
        /// Applied only when the request created for a tile URI is an HttpWebRequest.
        /// </summary>
        public string HttpUserAgent { get; set; }
        /// <summary>
        /// Assigned to every web request, including when null.
        /// </summary>
        public ICredentials HttpCredentials { get; set; }
        /// <summary>
        /// Only set on the request when non-null, so the request otherwise keeps its own default
        /// proxy.
        /// </summary>
        public IWebProxy HttpProxy { get; set; }
        /// <summary>
        /// Setting this to null makes GetTiles skip all cache handling and makes
        /// DefaultFormatCacheKey return null.
        /// </summary>
        public ObjectCache Cache = DefaultObjectCache;

        /// <summary>
        /// The argument is the number of workers just started; raised on the dispatcher only when
        /// no worker was counted as running.
        /// </summary>
        public event EventHandler<EventArgs<int>> StartingLoadTiles;
        /// <summary>
        /// Raised on the dispatcher when the running worker count drops to zero or below.
        /// </summary>
        public event EventHandler FinishedLoadTiles;
        /// <summary>
        /// Raised on the dispatcher once for each queued entry whose source fetch threw.
        /// </summary>
        public event EventHandler<EventArgs<Exception>> TileLoadError;

        protected virtual void OnStartingLoadTiles(EventArgs<int> e)
        {
            StartingLoadTiles?.Invoke(this, e);
        }

        protected virtual void OnFinishedLoadTiles()
        {
            FinishedLoadTiles?.Invoke(this, System.EventArgs.Empty);
        }

        protected virtual void OnTileLoadError(EventArgs<Exception> e)
        {
            TileLoadError?.Invoke(this, e);
        }

        /// <summary>
        /// Start asynchronous loading of tiles for the specified TileLayer
        /// </summary>
        /// <param name="tileLayer">TileLayer that own the tiles</param>
        /// <param name="tiles">Collection of tiles to load</param>
        public void BeginLoadTiles(TileLayer tileLayer, IEnumerable<Tile> tiles)
        {
            // The copy lets the tiles be sorted and split without enumerating the caller's
            // sequence again.
            var fetchSourceTiles = tiles.ToList();
            var cacheOnlyTiles = EmptyTileList;

            if (this.FilterLessThanBestZoomLevelFetches && fetchSourceTiles.Any())
            {
                // Ascending zoom order puts the highest requested zoom at the end of the list.
                fetchSourceTiles.Sort((Tile a, Tile b) => a.ZoomLevel - b.ZoomLevel);

                // Example: zoom levels 3, 3, 4, 5, 5 give a best zoom of 5 at index 3, so the
                // first three tiles become cache-only and the last two are fetched. If all tiles
                // share one zoom, the index is 0 and nothing is split.
                int bestZoomIndex = fetchSourceTiles.FindIndex(t => t.ZoomLevel == fetchSourceTiles.Last().ZoomLevel);
                if (bestZoomIndex > 0)
                {
                    var bestZoomFetch = fetchSourceTiles.GetRange(bestZoomIndex, fetchSourceTiles.Count - bestZoomIndex);
                    cacheOnlyTiles = fetchSourceTiles.GetRange(0, bestZoomIndex);
                    fetchSourceTiles = bestZoomFetch;
                }
            }

            // An empty request starts no task and raises no events.
            if (fetchSourceTiles.Any() || cacheOnlyTiles.Any())
            {
                // These layer values are read here on the calling thread, so the background task
                // works from copies and never touches the layer, which belongs to its dispatcher's
                // thread.
                var dispatcher = tileLayer.Dispatcher;
                var tileSource = tileLayer.TileSource;
                var sourceName = tileLayer.SourceName;
                var maxDownloads = tileLayer.MaxParallelDownloads;
                Task.Factory.StartNew(() => GetTiles(fetchSourceTiles, cacheOnlyTiles, dispatcher, tileSource, sourceName, maxDownloads));
            }
        }

        /// <summary>
        /// Cancel asynchronous tile image loading
        /// </summary>
        /// <param name="tileLayer">TileLayer that owns the tiles to be canceled</param>
        public void CancelLoadTiles(TileLayer tileLayer)
        {
            // Drains every queued entry, each counting as one cancel even when it groups several
            // tiles. Running workers finish the entry they already hold, then find the queue empty
            // and stop.
            while (pendingTilesQueue.TryDequeue(out PendingTiles _))
            {
                mapSourceDiagnostics?.IncrementCanceledCount(1);
                continue;
            }
        }

        /// <summary>
        /// Example: source name "roads", x 5, y 7, zoom 3 gives "roads/3/5/7"; with no cache or a
        /// blank source name the result is null.
        /// </summary>
        private string DefaultFormatCacheKey(string sourceName, int x, int y, int z)
        {
            if (Cache == null || string.IsNullOrWhiteSpace(sourceName))
            {
                return null;
            }

            // (sourceName)/(z)/(x)/(y)
            return string.Format("{0}/{1}/{2}/{3}", sourceName, z, x, y);
        }

        /// <summary>
        /// Runs on a background task. The cached path needs a cache, a source name, a tile source
        /// that is not an ImageTileSource and a URI format that does not start with "file:".
        /// </summary>
        private void GetTiles(List<Tile> fetchSourceTiles, List<Tile> cacheOnlyTiles, Dispatcher dispatcher, TileSource tileSource, string sourceName, int maxDownloads)
        {
            // Image tile sources and local file sources are not cached
            if (Cache != null && !string.IsNullOrWhiteSpace(sourceName) && !(tileSource is ImageTileSource) && tileSource.UriFormat?.StartsWith("file:") != true)
            {
                // Tiles below the best zoom level are only taken from the cache
                foreach (var tile in cacheOnlyTiles)
                {
                    // A cache-only tile with no cache hit keeps its current image and is never
                    // queued.
                    var cacheOnlyImage = TryFetchTileFromCache(sourceName, tile.XIndex, tile.Y, tile.ZoomLevel).Item1;
                    if (cacheOnlyImage != null)
                    {
                        UpdateTileImage(dispatcher, tile, cacheOnlyImage);
                    }
                }

                var sourceTiles = new List<PendingTiles>(fetchSourceTiles.Count);
                foreach (var tile in fetchSourceTiles)
                {
                    var cacheImage = TryFetchTileFromCache(sourceName, tile.XIndex, tile.Y, tile.ZoomLevel).Item1;
                    if (cacheImage != null)
                    {
                        UpdateTileImage(dispatcher, tile, cacheImage);
                    }

                    // Try to pull images from the tile source
                    if (cacheImage == null || FollowUpFromSourceWhenCached)
                    {
                        // Tiles with the same XIndex, Y and ZoomLevel, differing only in X, share
                        // one PendingTiles, so the source is asked once and the image goes to all
                        // of them.
                        var existingPendingTiles = sourceTiles.FirstOrDefault(pt => pt.Tiles.First().XIndex == tile.XIndex && pt.Tiles.First().Y == tile.Y && pt.Tiles.First().ZoomLevel == tile.ZoomLevel);
                        if (existingPendingTiles != null)
                        {
                            existingPendingTiles.Tiles.Add(tile);
                        }
                        else
                        {
                            // A cached image found here is kept as the fallback if the source
                            // fetch later throws.
                            sourceTiles.Add(new PendingTiles(tile, cacheImage));
                        }
                    }
                }

                // Enqueue tiles
                foreach (var tile in sourceTiles)
                {
                    pendingTilesQueue.Enqueue(tile);
                }
            }
            else
            {
                // No cache, or no sourceName was given, so don't do anything about caching
                foreach (var tile in fetchSourceTiles)
                {
                    // Without caching, every fetch tile gets its own entry and cache-only tiles
                    // are dropped.
                    pendingTilesQueue.Enqueue(new PendingTiles(tile));
                }
            }
            
            // Example: 10 queued entries, 4 allowed downloads and 1 running worker give 3 new
            // workers; 2 entries with 4 running give a negative number, and no worker starts.
            int newTaskCount = Math.Min(pendingTilesQueue.Count, maxDownloads) - taskCount;
            if (taskCount <= 0 && pendingTilesQueue.Count > 0)
            {
                // Invoke is synchronous, so this task waits until the start handlers have run on
                // the UI thread.
                dispatcher.Invoke(() => OnStartingLoadTiles(new EventArgs<int>(newTaskCount)));
            }
            while (newTaskCount-- > 0)
            {
                // The count is raised before the worker starts so it is matched by that worker's
                // decrement in LoadPendingTiles.
                Interlocked.Increment(ref taskCount);
                Task.Factory.StartNew(() => LoadPendingTiles(dispatcher, tileSource, sourceName));
            }
        }

        /// <summary>
        /// Sets the image at once when already on the UI thread and otherwise queues the call
        /// asynchronously on the dispatcher.
        /// </summary>
        private static void UpdateTileImage(Dispatcher dispatcher, Tile tile, ImageSource image)
        {
            // Asynchronously update the Tile.Image property on the UI thread
            if (dispatcher.CheckAccess())
            {
                tile.SetImage(image, true);
            }
            else
            {
                dispatcher.BeginInvoke((Action<Tile, ImageSource>)((t, i) => t.SetImage(i, true)), tile, image);
            }
        }

        /// <summary>
        /// Same as UpdateTileImage for a group; the tiles are copied to an array so the queued
        /// delegate gets its own fixed set.
        /// </summary>
        private static void UpdateTilesImage(Dispatcher dispatcher, IEnumerable<Tile> tiles, ImageSource image)
        {
            // Asynchronously update the Tile.Image property on the UI thread
            if (dispatcher.CheckAccess())
            {
                foreach (var t in tiles)
                {
                    t.SetImage(image, true);
                }
            }
            else
            {
                dispatcher.BeginInvoke((Action<Tile[], ImageSource>)((ts, i) =>
                {
                    foreach (var t in ts)
                    {
                        t.SetImage(i, true);
                    }
                }), tiles.ToArray(), image);
            }
        }

        /// <summary>
        /// One source request: the first tile supplies the coordinates, and CachedImage is the
        /// fallback when the fetch fails.
        /// </summary>
        private class PendingTiles
        {
            public readonly List<Tile> Tiles;
            public readonly ImageSource CachedImage;
            public PendingTiles(Tile tile, ImageSource cachedImage = null)
            {
                this.Tiles = new List<Tile> { tile };
                this.CachedImage = cachedImage;
            }
        }

        /// <summary>
        /// Worker loop that takes queue entries until none remain; the image from one fetch goes to
        /// every tile of the entry.
        /// </summary>
        private void LoadPendingTiles(Dispatcher dispatcher, TileSource tileSource, string sourceName)
        {
            while (pendingTilesQueue.TryDequeue(out PendingTiles pendingTiles))
            {
                ImageSource img;
                Uri uri = null;
                try
                {
                    // Only the first tile's coordinates are used because all tiles in the entry
                    // share XIndex, Y and zoom.
                    var t = pendingTiles.Tiles.First();
                    (img, uri, _) = FetchTileFromSource(tileSource, sourceName, t.XIndex, t.X, t.Y, t.ZoomLevel);
                }
                catch (Exception e)
                {
                    GLog.LogError("Exception processing tile image for {0}\n{1}", uri?.ToString() ?? "TileSource.GetBitmap()", e);
                    // The error event is raised asynchronously, so the worker carries on without
                    // waiting for handlers.
                    dispatcher.BeginInvoke((Action)(() => OnTileLoadError(new EventArgs<Exception>(e))));
                    // Use any cached image
                    img = pendingTiles.CachedImage;
                }

                // Update tile image, assume available regardless of cache availability
                UpdateTilesImage(dispatcher, pendingTiles.Tiles, img);
            }
            // The worker that brings the count to zero or below raises FinishedLoadTiles.
            if (Interlocked.Decrement(ref taskCount) <= 0)
            {
                dispatcher.BeginInvoke((Action)OnFinishedLoadTiles);
            }
            // Tiles queued after the loop ended but before the decrement above started no worker,
            // since this one still counted as running, so this worker takes them.
            if (!pendingTilesQueue.IsEmpty)
            {
                // The count is raised again before the recursive call so that call's own decrement
                // keeps it balanced; every such pass adds a stack frame.
                Interlocked.Increment(ref taskCount);
                LoadPendingTiles(dispatcher, tileSource, sourceName);
            }
        }

        /// <summary>
        /// All expiry arithmetic goes through this so stored and computed times use the same clock
        /// as the cache.
        /// </summary>
        private DateTime GetNowForCacheType()
        {
            // MemoryCache works with local time, other caches with UTC
            if(Cache is MemoryCache)
            {
                return DateTime.Now;
            }
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the cached image or null, plus an expiry that defaults to ten minutes from now
        /// when the image carries none.
        /// </summary>
        private (BitmapSource img, DateTime exp) TryFetchTileFromCache(string sourceName, int xIndex, int y, int z)
        {
            var cacheKey = this.formatCacheKey(sourceName, xIndex, y, z);

            // A null key or null cache skips the lookup, which then behaves as a miss.
            var cacheObject = cacheKey == null ? null : Cache?.Get(cacheKey);
            var cacheBitmap = default(BitmapSource);
            var cacheExp = GetNowForCacheType().AddMinutes(10);

            // Bitmaps come from SetCachedImage and byte arrays from SetCachedBytes, so both forms
            // are accepted.
            if (cacheObject is BitmapSource directBitmapSource)
            {
                cacheBitmap = directBitmapSource;
            }
            else if (cacheObject is byte[] cacheBytes)
            {
                try
                {
                    using (var cacheStream = new MemoryStream(cacheBytes))
                    {
                        // OnLoad decodes the whole image now, so the stream can be disposed when
                        // the using block ends.
                        cacheBitmap = BitmapFrame.Create(cacheStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    }
                }
                catch (Exception ex)
                {
                    // An undecodable entry is logged and treated as a miss.
                    GLog.LogWarning("Failed to parse byte array image from cache: {0}\n{1}", cacheKey, ex);
                }
            }

            if (cacheBitmap != null)
            {
                // Read the expiration date stored in the image metadata
                if (cacheBitmap.Metadata is BitmapMetadata bm)
                {
                    if (bm.DateTaken != null)
                    {
                        // Reads the expiry SetCachedImage wrote into DateTaken; if parsing fails,
                        // TryParse sets cacheExp to DateTime.MinValue rather than keeping the
                        // ten-minute default.
                        DateTime.TryParse(bm.DateTaken, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out cacheExp);
                    }
                }

                // Every hit counts as reuse, whether it came from a bitmap or from bytes.
                this.mapSourceDiagnostics?.IncrementTileReuseCount(1);
            }

            return (cacheBitmap, cacheExp);
        }

        /// <summary>
        /// Returns the image, the URI used and the expiry, and can throw; a null image means the
        /// tile has no data.
        /// </summary>
        private (BitmapSource img, Uri uri, DateTime exp) FetchTileFromSource(TileSource tileSource, string sourceName, int xIndex, int x, int y, int z)
        {
            BitmapSource tileImg = default;
            BitmapSource downloadImg = default;
            byte[] bytes = default;
            // File tiles and failed downloads keep this maximum expiry because nothing sets
            // another one for them.
            DateTime expiration = DateTime.MaxValue;

            // Go to tileSource for network or local data
            Uri uri = tileSource.GetUri(xIndex, y, z);
            // A null URI sends the request to an IGeodeTileGetter source, if the source is one;
            // otherwise the result is a null image.
            if (uri != null)
            {
                if (uri.Scheme == "file")
                {
                    // Avoid cache of local image files to improve performance (tiles are cached by the OS anyhow)
                    try
                    {
                        // A missing file gives a null image rather than an exception.
                        tileImg = LoadTileFromFile(uri.LocalPath);
                    }
                    catch (Exception e)
                    {
                        GLog.LogError("Error creating map tile image from path {0}: {1}", uri.LocalPath, e);
                        // The error is rethrown so the caller falls back to its cached image and
                        // raises the error event.
                        throw;
                    }
                }
                else
                {
                    try
                    {
                        (downloadImg, expiration, bytes) = DownloadTile(uri);

                        if(downloadImg != null)
                        {
                            // Only a successful decode counts as a download.
                            this.mapSourceDiagnostics?.IncrementDownloadCount(1);
                        }
                    }
                    catch (CreateImageFailedException ex)
                    {
                        // Prefers the decoder's own exception over the wrapper when reporting.
                        Exception exception = ex.InnerException ?? ex;
                        GLog.LogError("Request {0} did NOT return the expected image.", uri);

                        GLog.LogError("Exception while trying to create image from returned data: {0}", exception);
                        // Try to find the actual error in the response
                        var geodeTileGetter = tileSource as IGeodeTileGetter;
                        // If the source is a getter and the tile is within its bounds, the failure
                        // is swallowed and the tile gets a null image. Otherwise the server error
                        // is looked for in the response bytes and thrown.
                        if (geodeTileGetter == null || !geodeTileGetter.TileInBounds(x, y, z))
                        {
                            using (var stream = new MemoryStream(ex.DownloadedBytes))
                            {
                                // A getter that returns null, or no getter at all, leaves the
                                // decode exception as the one thrown.
                                exception = geodeTileGetter?.GetServerError(stream) ?? exception;
                            }

                            throw exception;
                        }
                    }

                    tileImg = downloadImg;
                }
            }
            else if (tileSource is IGeodeTileGetter genericGetter)
            {
                // Allow specialized tile source classes to override GetUri and GetBitmap where needed
                downloadImg = genericGetter.GetBitmap(xIndex, y, z, out expiration);
                // Getter images are cached in a MemoryCache, but no bytes exist here, so a
                // FileCache stores nothing.
                tileImg = downloadImg;
            }

            // A MemoryCache stores the decoded bitmap and a FileCache stores the raw download
            // bytes; any other cache type stores nothing here.
            if (downloadImg != null && Cache is MemoryCache)
            {
                var cacheKey = this.formatCacheKey(sourceName, xIndex, y, z);
                if (!string.IsNullOrEmpty(cacheKey))
                {
                    SetCachedImage(cacheKey, downloadImg, expiration);
                }
            }
            else if (bytes != null && Cache is FileCache)
            {
                var cacheKey = this.formatCacheKey(sourceName, xIndex, y, z);
                if (!string.IsNullOrEmpty(cacheKey))
                {
                    SetCachedBytes(cacheKey, bytes, expiration);
                }
            }


            return (tileImg, uri, expiration);
        }

        /// <summary>
        /// Returns null when the file does not exist; read and decode errors propagate to the
        /// caller.
        /// </summary>
        private static BitmapSource LoadTileFromFile(string path)
        {
            BitmapSource image;
            if (File.Exists(path))
            {
                // FileShare.Read lets other readers open the same tile file at the same time.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Must not use BitmapCacheOption.OnDemand, which caches and references the stream when it has been closed.
                    image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
            }
            else
            {
                return null;
            }
            return image;
        }

        private (BitmapSource img, DateTime exp, byte[] bytes) DownloadTile(Uri uri)
        {
            BitmapSource image = null;
            DateTime expiration = DateTime.MaxValue;
            byte[] bytes = null;
            // The request type follows the URI scheme, which is why the user agent is only set for
            // HTTP.
            var webRequest = WebRequest.Create(uri);
            if (webRequest is HttpWebRequest httpWebRequest)
            {
                httpWebRequest.UserAgent = this.HttpUserAgent;
            }

            // Build the request
            webRequest.Credentials = this.HttpCredentials;
            if (this.HttpProxy != null)
            {
                webRequest.Proxy = this.HttpProxy;
            }
            // The timeout comes from application settings, converted to whole milliseconds.
            webRequest.Timeout = (int)Properties.Settings.Default.PreviewTileDownloadTimeout.TotalMilliseconds;

            using (var response = webRequest.GetResponse())
            using (var responseStream = response.GetResponseStream())
            using (var memoryStream = new MemoryStream())
            {
                // The whole body is read first, and the bytes are kept both for the file cache and
                // for finding a server error when decoding fails.
                responseStream?.CopyTo(memoryStream);
                bytes = memoryStream.ToArray();

                // The buffer is rewound so decoding starts at the first byte.
                memoryStream.Position = 0;
                try
                {
                    // Must not use BitmapCacheOption.OnDemand, which caches and references the stream when it has been closed.
                    image = BitmapFrame.Create(memoryStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
                catch (Exception exception)
                {
                    // The downloaded bytes travel with the exception so FetchTileFromSource can
                    // search them for a server error message.
                    throw new CreateImageFailedException(exception, bytes);
                }

                // The expiry is only read after a successful decode.
                expiration = GetExpiration(response.Headers);
            }

            return (image, expiration, bytes);
        }

        /// <summary>
        /// Carries the raw response bytes of a download that could not be decoded as an image.
        /// </summary>
        private class CreateImageFailedException : Exception
        {
            public CreateImageFailedException(Exception innerException, byte[] downloadedBytes) : base("No image", innerException)
            {
                this.DownloadedBytes = downloadedBytes;
            }

            public byte[] DownloadedBytes { get; }

            [SecurityCritical]
            public override void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                base.GetObjectData(info, context);
                if (this.DownloadedBytes != null)
                {
                    // The bytes are added to the serialized data only when present.
                    info.AddValue("DownloadedBytes", this.DownloadedBytes);
                }
            }
        }

        /// <summary>
        /// Example: an expiry five minutes from now is skipped, while one seven days away is stored
        /// as a frozen frame that carries its expiry in metadata.
        /// </summary>
        private void SetCachedImage(string cacheKey, BitmapSource image, DateTime expiration)
        {
            // Do not cache images that expire within the next 10 minutes
            if ((expiration - this.GetNowForCacheType()) < TimeSpan.FromMinutes(10))
            {
                return;
            }

            // Store the expiration date in the image metadata
            var metadata = new BitmapMetadata("png");
            // Written with the invariant culture; TryFetchTileFromCache reads it back with the
            // current culture.
            metadata.DateTaken = expiration.ToString(CultureInfo.InvariantCulture);
            metadata.Freeze();

            var frameToCache = BitmapFrame.Create(image, null, metadata, null);
            // Freezing the metadata and the frame lets worker threads and the UI thread share the
            // cached image.
            frameToCache.Freeze();
            Cache?.Set(cacheKey, frameToCache, new CacheItemPolicy { AbsoluteExpiration = expiration });
        }

        /// <summary>
        /// Same ten-minute rule as SetCachedImage; the raw bytes are stored so the image is decoded
        /// again on each cache read.
        /// </summary>
        private void SetCachedBytes(string cacheKey, byte[] downloadedBytes, DateTime expiration)
        {
            // Do not cache images that expire within the next 10 minutes
            if ((expiration - this.GetNowForCacheType()) < TimeSpan.FromMinutes(10))
            {
                return;
            }

            Cache?.Set(cacheKey, downloadedBytes, new CacheItemPolicy { AbsoluteExpiration = expiration });
        }

        /// <summary>
        /// Cache-Control takes precedence over Expires, and the result is capped at
        /// DefaultCacheExpiration from now.
        /// </summary>
        private DateTime GetExpiration(WebHeaderCollection headers)
        {
            var cacheControl = headers["Cache-Control"];
            DateTime expiration;
            if (cacheControl != null)
            {
                // Cache-Control possible values: public, private, no-cache, no-store, max-age=<seconds> and others.
                int index = cacheControl.IndexOf("max-age=");
                // A Cache-Control header without max-age, such as "no-cache", gets the full
                // default expiry.
                int maxAge = (int)DefaultCacheExpiration.TotalSeconds;
                if (index >= 0)
                {
                    string sub = cacheControl.Substring(index + "max-age=".Length);
                    // Example: "max-age=3600, public" cuts at the comma, giving "3600" and an
                    // expiry one hour from now.
                    int end = sub.IndexOf(',');
                    if (end > 0)
                    {
                        sub = sub.Substring(0, end).Trim();
                    }
                    // An unparsable value leaves maxAge at 0, so the expiry is now, and the
                    // ten-minute rule then prevents caching.
                    int.TryParse(sub, out maxAge);
                }
                // Example: max-age=86400000 is capped at 604800 seconds, the seven-day default.
                maxAge = Math.Min(maxAge, (int)DefaultCacheExpiration.TotalSeconds);
                expiration = this.GetNowForCacheType().AddSeconds(maxAge);
            }
            else
            {
                string expires = headers["Expires"];
                DateTime maxExpiration = this.GetNowForCacheType().Add(DefaultCacheExpiration);
                // Expires is used only without Cache-Control. A missing or unparsable value, or
                // one later than the cap, becomes the cap from now. The date is read in the
                // cache's own clock, local time for the memory cache.
                if (expires == null
                    || !DateTime.TryParse(expires, CultureInfo.InvariantCulture, Cache is MemoryCache ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expiration)

                    || expiration > maxExpiration)
                {
                    expiration = maxExpiration;
                }
            }
            return expiration;
        }

        /// <summary>
        /// Gives callers one tile at a time, looking in the loader's cache first and then at the
        /// source; errors are logged and returned as a null image.
        /// </summary>
        class TileGetterImpl : IGeodeTileGetter
        {
            private readonly TileSource tileSource;
            private readonly GeodeTileLoader tileLoader;
            private readonly string sourceName;

            public TileGetterImpl(GeodeTileLoader tileLoader, TileSource tileSource, string sourceName)
            {
                this.tileLoader = tileLoader;
                this.tileSource = tileSource;
                this.sourceName = sourceName;
            }

            public BitmapSource GetBitmap(int x, int y, int zoom, out DateTime cacheExp)
            {
                // On a cache hit this stored expiry, or the ten-minute default, is what the caller
                // receives.
                var (tileImg, tileExp) = tileLoader.TryFetchTileFromCache(sourceName, x, y, zoom);
                Uri uri = null;
                if (tileImg == null)
                {
                    try
                    {
                        (tileImg, uri, tileExp) = tileLoader.FetchTileFromSource(tileSource, sourceName, x, x, y, zoom);
                    }
                    catch (Exception e)
                    {
                        GLog.LogError("Exception processing tile image for {0}\n{1}", uri?.ToString() ?? "TileSource.GetBitmap()", e);
                    }
                }

                // When the fetch throws, the expiry stays the one from the cache lookup, ten
                // minutes from now by default.
                cacheExp = tileExp;
                return tileImg;
            }

            public Exception GetServerError(Stream serverResponse)
            {
                // Returns null when the wrapped source is not an IGeodeTileGetter.
                return (tileSource as IGeodeTileGetter)?.GetServerError(serverResponse);
            }

            public bool TileInBounds(int x, int y, int zoom)
            {
                // Example: a source that is not an IGeodeTileGetter gives null, and null != false
                // is true, so every tile counts as in bounds; only an explicit false marks a tile
                // as out of bounds.
                return (tileSource as IGeodeTileGetter)?.TileInBounds(x, y, zoom) != false;
            }
        }

        /// <summary>
        /// The returned getter shares this loader's cache, key format and HTTP settings.
        /// </summary>
        public IGeodeTileGetter CreateTileGetter(TileSource tileSource, string sourceName)
        {
            return new TileGetterImpl(this, tileSource, sourceName);
        }
    }
}
