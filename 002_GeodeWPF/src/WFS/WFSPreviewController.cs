/*
 * Drives the map preview of one WFS layer. On activation it shows coverage tiles for the layer's
 * bounds. On request it downloads the layer's features for a latitude/longitude area on a
 * background task, imports them as points and lines, thins them, and draws them on the GUI thread.
 * The request and cancel commands depend on whether a task is stored in dataDownloadTask, which
 * StartPreviewDownload sets and a final continuation clears. The worker fills previewPolys and
 * previewPoints, and AddVectorDataToMap reads them on the GUI thread only after the worker has
 * completed successfully.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using MapControl;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop.CoordLib;
using GeodeWPFInterop.IO;


namespace GeodeWPF.WFS
{
    /// <summary>
    // Class that controls the preview of a WFS data source/layer/feature.
    /// </summary>
    class WFSPreviewController : MapPreviewController
    {
        /// <summary>
        // Constructor. 
        /// </summary>
        public WFSPreviewController(WFSMapLayer map, IMapPreviewer previewer)
            : base(previewer, "EPSG:3857")
        {
            if (map == null) { throw new ArgumentNullException(nameof(map)); }
            this.map = map;
            // Preview shapes are converted into this CRS, the same Web Mercator CRS passed to the
            // base class and used for the coverage tiles.
            this.CRS = "EPSG:3857";

            // init commands
            this.cancelPreviewCmd = new ActionCommand(
                (o) => { this.dataDownloadTask?.CancelSource.Cancel(); },
                (o) => { return this.dataDownloadTask != null; }
            );
            // Cancel is enabled only while a download task is stored, and it signals that task's
            // token rather than stopping the task directly.
            this.CancelPreviewCommand = this.cancelPreviewCmd;
            // Request is enabled only when no download is stored, so at most one download task
            // exists at a time, and its parameter is read as the area to preview.
            this.reqPreviewCmd = new ActionCommand(
                (o) => { this.StartPreviewDownload(o as LatLonBounds); },
                (o) => { return this.dataDownloadTask == null; }
            );
            this.RequestPreviewCommand = this.reqPreviewCmd;
        }

        /// <summary>
        // Activate this object.
        /// </summary>
        protected override void DoActivate()
        {
            // The loader uses the layer's server credentials, proxy and user agent, and its events
            // below turn tile loading into DataStatus changes and send load errors to
            // OnPreviewError.
            var tileLoader = new GeodeTileLoader(
                null, null, null
            ) {
                HttpCredentials = map.RemoteServerInfo.Credentials,
                HttpProxy = map.RemoteServerInfo.Proxy,
                HttpUserAgent = map.RemoteServerInfo.UserAgent
            };
            tileLoader.StartingLoadTiles += new EventHandler<EventArgs<int>>(
                (s, e) => { this.DataStatus = PreviewDataStatus.DOWNLOADING; }
            );
            tileLoader.FinishedLoadTiles += new EventHandler(
                (s, e) => { this.DataStatus = PreviewDataStatus.READY; }
            );
            tileLoader.TileLoadError += new EventHandler<EventArgs<Exception>>(
                (s, e) => { this.OnPreviewError(e.Item); }
            );
            var tileSource = new WFSTileSource(map, "EPSG:3857");
            this.previewTiles = new MapControl.TileLayer(tileLoader) {
                DownloadAllScales = false,
                MaxParallelDownloads = 1,
                SourceName = tileSource.TileSourceName,
                TileSource = tileSource
            };
            // Set background fill for previewer
            this.Previewer.AddTileLayer(MapControl.TileLayer.Default);

        // Added after the default background layer.
        this.Previewer.AddTileLayer(this.previewTiles);
         }

        /// <summary>
        // Deactivate this object.
        /// </summary>
        protected override void DoDeactivate()
        {
            // Cancelling first lets the download observe its token; the wait is capped at half a
            // second so deactivation never blocks the GUI for longer. It waits on a continuation,
            // which ends normally however the download ends.
            this.dataDownloadTask?.CancelSource.Cancel();
            this.dataDownloadTask?.Task.ContinueWith(t => { }).Wait(TimeSpan.FromMilliseconds(500));
            // Status is forced back to READY even if the download has not ended within the
            // half-second wait.
            this.DataStatus = PreviewDataStatus.READY;
        }

        /// <summary>
        // Initiate a task to download preview data for the given map area.
        /// </summary>
        private void StartPreviewDownload(LatLonBounds b)
        {
            // Each download gets a new token source, and the same token is given to the Task
            // constructor, so a cancel before the task starts leaves it Canceled without running
            // DownloadMapData.
            var ctokenSource = new CancellationTokenSource();
            var t = new Task(
                () => { this.DownloadMapData(b, ctokenSource.Token); },
                ctokenSource.Token
            );
            // All three continuations use the synchronization context that is current when this
            // method runs, so it must be called on the GUI thread; without a current context
            // FromCurrentSynchronizationContext throws.
            t.ContinueWith(
                (Task t1) => {
                    // Runs only when DownloadMapData returned normally; a
                    // ThrowIfCancellationRequested with this token leaves the task Canceled, so
                    // neither this nor the error continuation runs.
                    this.AddVectorDataToMap(ctokenSource.Token);
                },
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.FromCurrentSynchronizationContext()
           );
            t.ContinueWith(
                (Task t1) => {
                    // t1.Exception is an AggregateException wrapping whatever DownloadMapData
                    // threw, such as a ServerErrorException for an exception report or empty data.
                    this.OnPreviewError(t1.Exception);
                },
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.FromCurrentSynchronizationContext()
            );
            t.ContinueWith(
                (Task t1) => {
                    // Runs after every outcome (completed, faulted or canceled), which re-enables
                    // Request and disables Cancel.
                    this.dataDownloadTask = null;
                    this.DataStatus = PreviewDataStatus.READY;
                    this.reqPreviewCmd.OnCanExecuteChanged();
                    this.cancelPreviewCmd.OnCanExecuteChanged();
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.FromCurrentSynchronizationContext()
            );
            // Stored and announced before Start; the clearing continuation is queued to this same
            // GUI context, so it cannot run before this method returns and its reset always
            // follows this assignment.
            this.dataDownloadTask = new TaskInfo() {
                CancelSource = ctokenSource,
                Task = t
            };
            this.reqPreviewCmd.OnCanExecuteChanged();
            this.cancelPreviewCmd.OnCanExecuteChanged();
            t.Start();
        }

        /// <summary>
        // Class that adapts a "percent complete" value to a "string msg" value.
        /// </summary>
        private class ProgressAdapter : IProgress<Tuple<double, string>>
        {
            /// <summary>
            /// defMsg is captured once, so each adapter falls back to the status text that was
            /// current when it was created: the download message or the import message.
            /// </summary>
            public ProgressAdapter(WFSPreviewController c, string defMsg) {
                this.owner = c;
                this.defMsg = defMsg;
            }
            public void Report(Tuple<double, string> value) {
                this.owner?.SetCompletionPercent(value.Item1);
                // Blank or whitespace-only progress text shows the default message instead of
                // clearing the status.
                if (string.IsNullOrWhiteSpace(value.Item2)) {
                    this.owner?.SetStatusMsg(this.defMsg);
                } else {
                    this.owner?.SetStatusMsg(value.Item2);
                }
            }
            private WFSPreviewController owner;
            private string defMsg;
        }

        /// <summary>
        // Importer that collects the preview points and lines from the downloaded data.
        /// </summary>
        private class WFSPreviewImporter : IObjectImporter, IImportObjVisitor
        {
            /// <summary>
            /// A null converter falls back to CoordConverter.Identity.
            /// </summary>
            public WFSPreviewImporter(CoordConverter c) {
                this.converter = c ?? CoordConverter.Identity;
            }
            public void OnImportError(string errorMsg) {
                // Throws instead of collecting, so an import error ends the import with a
                // ServerErrorException that carries the message.
                throw new ServerErrorException(errorMsg);
            }
            public void OnImportObject(ImportObj obj) {
                // Dispatches through the visitor, so the object's own type selects which Visit
                // overload handles it.
                obj.Accept(this);
            }
            public ICollection<FixedMapPoint> Points { get; } = new List<FixedMapPoint>();
            public ICollection<FixedMapPolyline> Polys { get; } = new List<FixedMapPolyline>();
            public void Visit(ImportPoint point) {
                var p = this.converter.Transform(new System.Windows.Point(point.X, point.Y));
                // The transformed Y is passed as the first Location argument and X as the second.
                this.Points.Add(new FixedMapPoint(
                    new Location(p.Y, p.X))
                );
            }
            private LocationCollection GetMapLocationsFromPoints(
                ICollection<System.Windows.Point> points
            ) {
                var mapPts = new LocationCollection();
                foreach (var p in points) {
                    var t = this.converter.Transform(p);
                    mapPts.Add(new Location(t.Y, t.X));
                }
                return mapPts;
            }
            public void Visit(ImportPolygon polygon) {
                // Empty shapes are skipped, which also keeps mapPts[0] below from failing.
                if (polygon.Points.Count == 0) { return; }
                // keep it simple for the preview
                var simplePts = SimplifyForPreview(polygon.Points, 700);
                // Thinned before transforming: a 2800-vertex ring gets a stride of 4 and keeps
                // indices 0, 4, …, 2796, which is 700 points; the closing vertex added below turns
                // 4 corners into 5 locations.
                var mapPts = this.GetMapLocationsFromPoints(simplePts);
                // complete the outline of the polygon
                mapPts.Add(new Location(mapPts[0].Latitude, mapPts[0].Longitude));
                this.Polys.Add(new FixedMapPolyline(mapPts));
            }
            public void Visit(ImportPolyline polyline) {
                if (polyline.Points.Count == 0) { return; }
                // keep it simple for the preview
                var simplePts = SimplifyForPreview(polyline.Points, 700);
                var mapPts = this.GetMapLocationsFromPoints(simplePts);
                // Unlike polygons, polylines are left open.
                this.Polys.Add(new FixedMapPolyline(mapPts));
            }
            private readonly CoordConverter converter;
        }
        private void SetCompletionPercent(double p) {
            this.CompletionPercent = p;
        }
        private void SetStatusMsg(string msg) {
            this.StatusMsg = msg;
        }
        private void AddVectorDataToMap(CancellationToken cancelToken) {
            // Runs on the GUI thread after a successful download, and removes the previous
            // preview's shapes before adding the new ones.
            this.Previewer.RemoveAllFixedLines();
            this.Previewer.RemoveAllFixedPoints();
            foreach (var v in this.previewPolys) {
                this.Previewer.AddFixedLine(v);
                // keep the GUI thread free
                DispatcherExtensions.DoEvents(Dispatcher.CurrentDispatcher);
                // DoEvents lets deactivation or cancellation happen in the middle of this loop, so
                // the loop stops then and leaves the shapes added so far on the map.
                if (!this.IsActive || cancelToken.IsCancellationRequested) { return; }
            }
            foreach (var v in this.previewPoints) {
                this.Previewer.AddFixedPoint(v);
                // keep the GUI thread free
                DispatcherExtensions.DoEvents(Dispatcher.CurrentDispatcher);
                if (!this.IsActive || cancelToken.IsCancellationRequested) { return; }
            }
        }

        /// <summary>
        /// A throwaway method that just does a trivial simplification of a collection of items into a different list.
        /// </summary>
        private static ICollection<T> SimplifyForPreview<T>(ICollection<T> items, int targetCount) {
            // Count/targetCount is rounded to a stride, and every stride-th item from index 0 is
            // kept. For example, 2100 items with a target of 700 give a stride of 3 and keep 700
            // items. 1049 items give 1.499, a stride of 1, and come back unchanged, so a result
            // can exceed the target by almost half. Empty input gives a stride of 0 and is
            // returned as is. When nothing is thinned, the same collection instance is returned.
            int skip = (int)Math.Round((double)items.Count / targetCount);
            if (skip <= 1) { return items; }
            return items.Where((item, index) => index % skip == 0).ToList();
        }

        /// <summary>
        // Download data for the preview.
        /// </summary>
        private void DownloadMapData(LatLonBounds b, CancellationToken cancelToken) {
            this.CompletionPercent = -1;
            this.DataStatus = PreviewDataStatus.DOWNLOADING;
            this.StatusMsg = "Downloading preview from server...";
            var mapInfo = new MapInfo(this.map, null, null, null, null, null);
            // The request bounds are converted from latitude/longitude (EPSG:4326) into the
            // layer's CRS, while the cache key below uses the unconverted area.
            var rect = b.ToRect();
            rect = CoordConverter.Create(
                "EPSG:4326", this.map.CRS, false).Transform(rect);
            var mapBounds = new MapCRSBounds(this.map.CRS, rect);
            // check the cache
            var dataCacheId = WFSUtils.GetDataCacheID(this.map, b);
            // A cache hit skips the download, and an entry that is not a GeodeVectorDrawing counts
            // as a miss.
            var wfsData = WFSUtils.DataCache.Get(dataCacheId) as GeodeVectorDrawing;
            if (wfsData == null) {
                wfsData = WFSMapService.DownloadVectorData(
                    mapInfo, b, mapBounds,
                    new ProgressAdapter(this, this.StatusMsg),
                    cancelToken
                );
            }
            // Because this token is also the task's token, throwing here ends the task as Canceled
            // rather than Faulted, so no error is reported.
            cancelToken.ThrowIfCancellationRequested();
            // check for server-side errors
            if (WFSUtils.IsExceptionReportFile(wfsData.DataFilePath)) {
                // IsExceptionReportFile returns false on any read failure, so only a parsable
                // exception report reaches this throw.
                throw new ServerErrorException(
                    WFSUtils.ReadExceptionReportFromFile(
                        wfsData.DataFilePath, "Error getting preview data", cancelToken
                    )
                );
            }
            // check for an empty data set
            if (new FileInfo(wfsData.DataFilePath).Length == 0) {
                // An exception report or an empty file throws before the cache write below, so
                // neither is ever cached. Every other result is written back with an expiry one
                // hour from now, even one just read from the cache, which renews that entry.
                throw new ServerErrorException("The server returned an empty data set.");
            }
            // cache the download
            WFSUtils.DataCache.Set(dataCacheId, wfsData,
                new DateTimeOffset(DateTime.UtcNow + TimeSpan.FromHours(1)));
            this.DataStatus = PreviewDataStatus.PROCESSING;
            this.StatusMsg = "Importing data for preview...";
            this.CompletionPercent = double.NaN;
            // Features are converted from the layer's CRS into the preview CRS as they are
            // imported.
            var importer = new WFSPreviewImporter(
                CoordConverter.Create(this.map.CRS, this.CRS, true)
            );
            FormatReader.ImportFromFile(
                importer,
                wfsData.DataFilePath,
                wfsData.MIMEType,
                new ProgressAdapter(this, this.StatusMsg),
                cancelToken
            );
            cancelToken.ThrowIfCancellationRequested();
            // The second thinning pass limits the total number of shapes to keep drawing on the
            // GUI thread manageable. New lists replace the last preview's, which the GUI thread
            // may still be drawing.
            var simpPolys = SimplifyForPreview(importer.Polys, 2500);
            this.previewPolys = new List<FixedMapPolyline>(simpPolys);
            // Example: 12000 points give a stride of round(3.0) = 3 and keep 4000, while 5000
            // polylines give a stride of 2 and keep 2500.
            var simpPoints = SimplifyForPreview(importer.Points, 4000);
            this.previewPoints = new List<FixedMapPoint>(simpPoints);
            // Because SimplifyForPreview returns its input unchanged when it doesn't thin, equal
            // counts mean nothing was dropped from that list.
            this.PreviewIsSimplified = (
                simpPolys.Count != importer.Polys.Count ||
                simpPoints.Count != importer.Points.Count
            );
        }

        private readonly WFSMapLayer map;
        private TileLayer previewTiles;
        /// <summary>
        /// The worker replaces these as whole lists, and AddVectorDataToMap reads them on the GUI
        /// thread.
        /// </summary>
        private List<FixedMapPolyline> previewPolys = new List<FixedMapPolyline>();
        private List<FixedMapPoint> previewPoints = new List<FixedMapPoint>();
        /// <summary>
        /// Set by StartPreviewDownload and cleared by its final continuation, and both commands'
        /// CanExecute checks depend on whether it is null.
        /// </summary>
        private TaskInfo dataDownloadTask;
        private ActionCommand reqPreviewCmd;
        private ActionCommand cancelPreviewCmd;
    }
}
