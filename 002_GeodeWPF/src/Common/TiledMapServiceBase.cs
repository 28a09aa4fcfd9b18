/*
 * Downloads map images from tiled servers by fetching tiles in parallel and stitching them into
 * one bitmap. DownloadImage asks the subclass for a queue of tiles and starts up to
 * MaxDownloadTasks workers running the subclass's DownloadTiles. It also starts one PatchImage
 * task that drains the shared patch queue, copying each cropped tile into an InteropCachedBitmap.
 * On failure PatchImage cancels a shared error source; because that source is linked with the
 * caller's token, every task stops. DownloadDEM reuses DownloadImage and turns its pixels into
 * elevations, and TileProgressCoordinator folds per-tile progress into one overall fraction.
 */
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using static GeodeWPFInterop.InteropCachedBitmap;

namespace GeodeWPF.Common
{
    /// <summary>
    /// Implements the image and DEM downloads of IMapService on top of two abstract tile hooks;
    /// fixed-image and vector downloads throw NotSupportedException.
    /// </summary>
    public abstract class TiledMapServiceBase : IMapService
    {
        public abstract GeodeWPF.Model.MapContainer CreateServer(GeodeWPF.Model.PersistentMapContainer pmc);

        public virtual BitmapSource DownloadFixedImage(MapInfo map,
            CancellationToken cancelToken,
            IProgress<Tuple<double,string>> progress)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Allocates the full output bitmap, then fills it from tiles. Progress covers 0 to 0.05
        /// for setup, and the other 0.95 is split evenly across tiles. Returns only after every
        /// task has ended.
        /// </summary>
        public virtual InteropCachedBitmap DownloadImage(MapInfo map,
            GeodeWPF.Model.LatLonBounds downloadArea,
            System.Drawing.Size downloadSize,
            CancellationToken cancelToken,
            IProgress<Tuple<double,string>> progress)
        {

            if (progress == null) progress = new NullProgress<Tuple<double,string>>();

            //we need to construct one of our image result objects
            progress.Report(Tuple.Create(0.0,"Reserving image space"));
            var mapImage = new InteropCachedBitmap((uint)downloadSize.Width, (uint)downloadSize.Height);
            cancelToken.ThrowIfCancellationRequested();

            progress.Report(Tuple.Create(0.05, "Downloading map..."));
            // The subclass decides how the area maps onto tiles, each with its crop rectangle and
            // output position.
            var downloadQueue = GetDownloadTiles(map, downloadArea, downloadSize);
            // An empty queue would leave a blank image and a zero divisor in the progress split
            // below, so it is reported as an error.
            if (downloadQueue.IsEmpty)
            {
                GLog.LogError(String.Format(
                    "Unable to get download tiles for download area: {0}",
                    downloadArea));
                throw new ApplicationException("Internal error preparing for download.");
            }
            // Bounded to the tile count; with one patch per tile, adding to it never blocks on a
            // full collection.
            using (var patchQueue = new BlockingCollection<DownloadTile>(downloadQueue.Count))
            {
                // PatchImage cancels this source when it fails, so the remaining tasks stop too.
                using (var errorCancellationSource = new CancellationTokenSource())
                {
                    // Fires on either an internal error or the caller's cancel; every task, Take
                    // call and StartNew uses this combined token.
                    using (var anyCancel = CancellationTokenSource.CreateLinkedTokenSource(
                        errorCancellationSource.Token, cancelToken))
                    {
                        // calculate download task counts
                        var numTasks = downloadQueue.Count;
                        // Example: 12 tiles with MaxDownloadTasks 4 give 4 workers sharing the
                        // queue, plus one patcher.
                        var dlParallelism = Math.Min(numTasks, map.Map.MaxDownloadTasks);
                        // Example with 10 tiles: each tile is worth 0.095, split into 0.0855 for
                        // its download and 0.0095 for patching, so all tiles move progress from
                        // 0.05 to 1.0.
                        var tileProgressCoordinator = new TileProgressCoordinator(progress, 0.05, "Downloading map...",
                            (0.95 / numTasks) * 0.9,  // actual downloading
                            (0.95 / numTasks) * 0.1); // patching the patch into the main image
                        var downloadTasks = new Task[dlParallelism + 1];
                        for (var i = 0; i < dlParallelism; ++i)
                        {
                            // Passing the token to StartNew keeps a worker from running at all if
                            // cancellation fires before it starts.
                            downloadTasks[i] = Task.Factory.StartNew(() =>
                                    DownloadTiles(downloadQueue, patchQueue, anyCancel.Token, errorCancellationSource, tileProgressCoordinator, map.DownloadTileGetter),
                                anyCancel.Token);
                        }
                        // PatchImage takes exactly numTasks patches, so the workers must supply
                        // one per queued tile, or it blocks until cancellation.
                        downloadTasks[dlParallelism] =
                            Task.Factory.StartNew(() => PatchImage(patchQueue, numTasks, mapImage, anyCancel.Token,
                                    errorCancellationSource,
                                    tileProgressCoordinator),
                                anyCancel.Token);
                        try
                        {
                            // Every task watches the linked token, so a cancellation ends them
                            // all; waiting for each keeps them from touching the queue, the token
                            // sources or the image after this method has left. The faulted tasks
                            // are examined below.
                            Task.WaitAll(downloadTasks);
                        }
                        catch (Exception ex)
                        {
                            // Cancellation and task failures both land here; failures are rethrown
                            // below, and a caller cancellation is rethrown after them.
                            GLog.LogInfo("Map download failed due to exception: {0}", ex);
                        }
                        // Faults are checked before cancellation, so a worker's error is reported
                        // even when it also set off the linked cancel. Each task's Exception is
                        // itself an AggregateException, so the thrown exception nests them.
                        if (downloadTasks.Any(t => t.IsFaulted))
                        {
                            var exceptions = downloadTasks.Where(w => w.IsFaulted).Select(w => w.Exception);
                            throw new AggregateException("Errors while downloading map image:", exceptions);
                        }
                        cancelToken.ThrowIfCancellationRequested();

                    }
                }
            }
            return mapImage;
        }

        /// <summary>
        /// Fetches legend.URL with one web request, building the server info from that URL alone.
        /// Progress goes through a web document adapter labelled "Downloading data".
        /// </summary>
        public BitmapSource DownloadLegendImage(MapInfo map,
            GeodeWPF.Model.MapLegendInfo legend,
            CancellationToken cancelToken,
            IProgress<Tuple<double, string>> progress)
        {
            if (progress == null) progress = new NullProgress<Tuple<double, string>>();
            var webProgress = new WebDocProgressAdapter("Downloading data", progress);
            
            // download legend image
            return GeodeUtils.DownloadImage(
                 GeodeUtils.CreateWebRequest(new Uri(legend.URL),
                    new RemoteServerInfo(legend.URL),
                    null),
                0, // no max
                webProgress,
                cancelToken,
                null);
        }

        /// <summary>
        /// Builds an elevation lattice by downloading the area as an image and converting its
        /// pixels to heights. The heights are written to a temp file that the lattice keeps.
        /// </summary>
        public virtual GeodeWPF.Model.GeodeLattice DownloadDEM(MapInfo map,
            GeodeWPF.Model.LatLonBounds downloadArea,
            System.Drawing.Size? downloadSize,
            CancellationToken cancelToken,
            IProgress<Tuple<double,string>> progress)
        {
            // The grid is the downloaded image's pixel size, so a size must be given here even
            // though the shared signature makes it optional.
            if (!downloadSize.HasValue)
                throw new ArgumentNullException("downloadSize", "The tiled map service requires a grid size for downloading.");

            if (progress == null) progress = new NullProgress<Tuple<double,string>>();

            var layer = new GeodeWPF.Model.GeodeLattice();

            layer.Size[0] = downloadSize.Value.Width;
            layer.Size[1] = downloadSize.Value.Height;
            layer.Size[2] = 1;

            Rect origBounds = new Rect(new System.Windows.Point(downloadArea.West, downloadArea.South),
                            new System.Windows.Point(downloadArea.East, downloadArea.North));

            // Converts the lon/lat box into the map's CRS, so the origin and spacing are in CRS
            // units.
            Rect bounds = GeodeWPFInterop.CoordLib.CoordConverter.Create("EPSG:4326",
                    map.Map.CRS, true)
               .Transform(origBounds);

            // A WPF Rect keeps Left and Top as its smallest x and y, so in a y-up CRS this pair is
            // the south-west corner.
            layer.LLOrigin[0] = bounds.Left;
            layer.LLOrigin[1] = bounds.Top;
            // N samples span the box with N-1 gaps. Example: 1000 units wide at 11 samples gives a
            // spacing of 100.
            layer.VoxelSize[0] = Math.Abs(bounds.Width) / (downloadSize.Value.Width - 1);
            layer.VoxelSize[1] = Math.Abs(bounds.Height) / (downloadSize.Value.Height - 1);
            layer.CRSBounds = new MapCRSBounds(map.Map.CRS, bounds.Left, bounds.Right, bounds.Top, bounds.Bottom);

            cancelToken.ThrowIfCancellationRequested();
            // Heights come from the image itself, so the full tiled download runs first, using the
            // caller's token and progress.
            var zmIntensities = DownloadImage(map, downloadArea, downloadSize.Value, cancelToken, progress);

            using (var tmpFile = new TempFile())
            {
                // Progress restarts at 0 for this phase, and the conversion callback's fraction is
                // passed through unchanged.
                progress.Report(Tuple.Create(0.0, "Converting to elevation data..."));
                //convert to ZM and write to the temp file
                var minMax = zmIntensities.ConvertToIntensity(
                        tmpFile.Path,
                        cancelToken,
                        new ProgressCallback(d => progress.Report(Tuple.Create(d, "Converting to elevation data..."))));
                layer.DataFilePath = tmpFile.Path;
                // don't delete the temp file, it's the model data
                tmpFile.Release();

                layer.MinZ = minMax.Item1;
                layer.MaxZ = minMax.Item2;
            }

            return layer;
        }

        public GeodeWPF.Model.GeodeVectorDrawing DownloadVector(MapInfo map,
            GeodeWPF.Model.LatLonBounds downloadArea,
            CancellationToken cancelToken,
            IProgress<Tuple<double, string>> progress)
        {
            throw new NotSupportedException("This server cannot provide vector data.");
        }

        /// <summary>
        /// An empty result makes DownloadImage throw.
        /// </summary>
        protected abstract ConcurrentQueue<DownloadTile> GetDownloadTiles(MapInfo map,
                GeodeWPF.Model.LatLonBounds downloadArea, System.Drawing.Size downloadSize);

        /// <summary>
        /// Called on several threads at once against the same queues. Reports reach
        /// TileProgressCoordinator, which computes deltas per key, so a tile's reports must reuse
        /// one key.
        /// </summary>
        protected abstract void DownloadTiles(
            ConcurrentQueue<DownloadTile> downloadQueue,
            BlockingCollection<DownloadTile> patchQueue,
            CancellationToken cancelToken,
            CancellationTokenSource errorCancellationSource,
            IProgress<Tuple<object, double, TileProgressOperation>> progress,
            IGeodeTileGetter tileGetter = null);

        /// <summary>
        /// The single consumer: it takes numTiles patches, blocking in Take until one arrives or
        /// the token cancels. For each patch it converts the pixel format if needed, copies the
        /// CropRect pixels to ImagePos, and reports EXPAND at 1.0 keyed by the tile.
        /// </summary>
        protected virtual void PatchImage(
            BlockingCollection<DownloadTile> patchQueue,
            int numTiles,
            InteropCachedBitmap mapImage,
            CancellationToken cancelToken,
            CancellationTokenSource errorCancellationSource,
            IProgress<Tuple<object, double, TileProgressOperation>> progress)
        {
            try
            {
                for (var i = 0; i < numTiles; ++i)
                {
                    var dt = patchQueue.Take(cancelToken);

                    // Throwing here reaches the catch below, which cancels the download workers.
                    if (dt.Bitmap == null)
                    {
                        throw new ApplicationException("Invalid download image.");
                    }

                    // convert the image to our chosen format
                    // note that the formats we download here are not
                    // currently supported by our lower level libraries
                    if (dt.Bitmap.Format != Constants.EXPORT_PIXEL_FORMAT)
                    {
                        // Source and DestinationFormat must be set between BeginInit and EndInit.
                        FormatConvertedBitmap fcb = new FormatConvertedBitmap();
                        fcb.BeginInit();
                        fcb.Source = dt.Bitmap;
                        fcb.DestinationFormat = Constants.EXPORT_PIXEL_FORMAT;
                        fcb.EndInit();
                        dt.Bitmap = fcb;
                    }

                    cancelToken.ThrowIfCancellationRequested();

                    // now patch the bitmap into the result image.
                    // get the pixels
                    // hack to round up number of bytes...
                    int dlBytesPerPixel = (dt.Bitmap.Format.BitsPerPixel + 7) / 8;
                    // Stride and length cover only the crop rectangle, with no row padding.
                    // Example: a 256x256 crop at 32 bpp gives a stride of 1024 and 262144 bytes;
                    // rounding up turns 24 bpp into 3 bytes and 1 bpp into 1.
                    int dlStride = dt.CropRect.Width * dlBytesPerPixel;
                    int dlLen = dt.CropRect.Height * dlStride;
                    byte[] pixels = new byte[dlLen];
                    int pixWidth = dt.Bitmap.PixelWidth;
                    dt.Bitmap.CopyPixels(dt.CropRect, pixels, dlStride, 0);
                    // copy to the result

                    mapImage.StoreRegion(pixels, dlStride, dt.ImagePos.X, dt.ImagePos.Y, dt.CropRect.Width, dt.CropRect.Height);
                    progress.Report(new Tuple<object, double, TileProgressOperation>(dt, 1.0, TileProgressOperation.EXPAND));

                    cancelToken.ThrowIfCancellationRequested();
                }

            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown untouched, so the error source is cancelled only for
                // real failures.
                throw;
            }
            catch (Exception)
            {
                // we got an exception, make sure everyone else knows to quit too
                errorCancellationSource.Cancel();
                throw;
            }
        }

        protected TiledMapServiceBase() { }

        public abstract MapPreviewController GetPreviewController(MapInfo map, IMapPreviewer previewer);

        public abstract string ValidateAndFixServerURI(string uri);

        public abstract IList<string> GetSupportedProtocolVersions();

        public abstract IList<ServerProperty> GetServerProperties(RemoteServerInfo rsi, IDictionary<string, object> parameters, CancellationToken cancelToken);

        /// <summary>
        /// Returns a new set on each call, holding only IMAGE.
        /// </summary>
        public ISet<MapDataType> GetImpliedMapDataTypes()
        {
            return new HashSet<MapDataType> { MapDataType.IMAGE };
        }
    }

    /// <summary>
    /// PatchImage reads Bitmap and copies its CropRect pixels to ImagePos in the output image. It
    /// may replace Bitmap with a format-converted copy.
    /// </summary>
    public class DownloadTile
    {
        public BitmapSource Bitmap { get; set; }
        public RemoteServerInfo RSI { get; set; }
        public Int32Rect CropRect { get; set; }
        public System.Drawing.Point ImagePos { get; set; }
    }

    /// <summary>
    /// Tags a (fraction, long) report with a fixed key and operation for TileProgressCoordinator;
    /// the long value is dropped.
    /// </summary>
    public class TileProgressAdapter : IProgress<Tuple<double, long>>
    {
        readonly IProgress<Tuple<object, double, TileProgressOperation>> adaptedProgress;
        readonly object key;
        readonly TileProgressOperation op;

        public TileProgressAdapter(object k, TileProgressOperation o,
            IProgress<Tuple<object, double, TileProgressOperation>> p)
        {
            adaptedProgress = p;
            key = k;
            op = o;
        }

        public void Report(Tuple<double, long> value)
        {
            adaptedProgress.Report(new Tuple<object, double, TileProgressOperation>(key, value.Item1, op));
        }
    }

    // Track progress on individual tiles and aggregate to total progress
    public class TileProgressCoordinator : IProgress<Tuple<object,double,TileProgressOperation>>
    {
        /// <summary>
        /// Last fraction seen per key for each operation, so each report adds only its change.
        /// </summary>
        Dictionary<object, double> downloadProgress;
        Dictionary<object, double> expandProgress;
        IProgress<Tuple<double, string>> topProgress;
        double curProgress;
        String message;
        double downloadScale;
        double expandScale;

        public TileProgressCoordinator(IProgress<Tuple<double, string>> p,
            double cur, string msg, double dscale, double escale)
        {
            downloadProgress = new Dictionary<object, double>();
            expandProgress = new Dictionary<object, double>();
            topProgress = p;
            curProgress = cur;
            message = msg;
            downloadScale = dscale;
            expandScale = escale;
        }

        /// <summary>
        /// Example: with a download scale of 0.0855, a tile moving from 0.4 to 1.0 adds 0.0513 to
        /// the running total.
        /// </summary>
        public void Report(Tuple<object, double, TileProgressOperation> value)
        {
            // This one lock guards both dictionaries and curProgress, since the workers and the
            // patcher report at the same time.
            lock (downloadProgress)
            {
                double lastp = 0.0;
                double scale = 1.0;
                if (value.Item3 == TileProgressOperation.DOWNLOAD)
                {
                    if (!downloadProgress.TryGetValue(value.Item1, out lastp))
                        lastp = 0.0;
                    scale = downloadScale;
                    downloadProgress[value.Item1] = value.Item2;
                }
                else
                if (value.Item3 == TileProgressOperation.EXPAND)
                {
                    if (!expandProgress.TryGetValue(value.Item1, out lastp))
                        lastp = 0.0;
                    scale = expandScale;
                    expandProgress[value.Item1] = value.Item2;
                }

                float delta = (float)((value.Item2 - lastp) * scale);
                curProgress += delta;
                topProgress.Report(Tuple.Create(curProgress, message));
            }

        }
    }

    /// <summary>
    /// Selects which table and scale a coordinator report updates.
    /// </summary>
    public enum TileProgressOperation
    {
        DOWNLOAD,
        EXPAND
    }
}
