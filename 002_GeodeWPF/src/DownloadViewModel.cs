/*
 * Runs a modal map-download dialog: a background task either downloads map data (an image with
 * optional legends, vector data or a DEM lattice) through MapServiceProxy, or crops and converts a
 * fixed image already in memory. Progress goes back to the dialog through IProgress. The finished
 * result goes either to a parent application or to files named through the filename events. The
 * constructor captures the dispatcher and creates one cancellation source, which the task, its
 * checkpoints and the Cancel button all share. SetFixedImageSource must be called before
 * StartExportTask to select the extract path; the result fields written by the worker are read by
 * the UI-thread continuation.
 */
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF
{
    /// <summary>
    /// Implements IProgress so that MapServiceProxy calls and this class's own steps can report a
    /// (fraction, message) pair. Disposal only releases the cancellation source.
    /// </summary>
    public class DownloadViewModel : BindableBase, IProgress<Tuple<double, string>>, IDisposable
    {
        /// <summary>
        /// Uses image mode, the LatLonBounds.All area, a 512 by 512 Pbgra32 image and no legend;
        /// with null map info, map, style and parameters stay null.
        /// </summary>
        public DownloadViewModel()
            : this(ExportMode.IMG, "Download Map", null, LatLonBounds.All, PixelFormats.Pbgra32, new System.Drawing.Size(512, 512), false)
        { }

        /// <summary>
        /// A null downloadSize makes the image branch of DownloadAndExport throw. A null mapInfo is
        /// tolerated here through the null-conditional reads, but DownloadAndExport dereferences
        /// it.
        /// </summary>
        public DownloadViewModel(ExportMode exportMode, string title, MapInfo mapInfo, LatLonBounds downloadArea, PixelFormat pixformat, System.Drawing.Size? downloadSize, bool downloadLegend)
        {
            this.exportMode = exportMode;
            this.map = mapInfo?.Map;
            this.downloadArea = downloadArea;
            this.style = mapInfo?.Style;
            this.parameters = mapInfo?.Parameters;
            this.downloadSize = downloadSize;
            this.title = title;
            this.exportImageFormat = pixformat;
            this.mapInfo = mapInfo;
            this.downloadLegend = downloadLegend;

            // Report posts to this dispatcher, so the instance must be constructed on the UI
            // thread that owns the bound dialog.
            dispatcher = Dispatcher.CurrentDispatcher;
            // The same source is passed to the task, checked at every checkpoint and cancelled by
            // the Cancel button and by declining the blank-image prompt.
            cancelTokenSource = new CancellationTokenSource();

            buttonLabel = "Cancel";
            buttonEnabled = true;
            // CanExecute reads buttonEnabled, which is why the ButtonEnabled setter raises
            // CanExecuteChanged.
            buttonCommand = new ActionCommand(o => { CancelDownload(); }, o => buttonEnabled);

            this.downloadArea = downloadArea;
        }

        /// <summary>
        /// Image and bounds must be both null or both non-null, otherwise ArgumentException.
        /// Non-null bounds narrow downloadArea to its intersection with the image bounds, so the
        /// later crop stays inside the image. Passing two nulls restores the download path in
        /// StartExportTask.
        /// </summary>
        public void SetFixedImageSource(BitmapSource img, LatLonBounds imgBounds)
        {
            if (img == null && imgBounds != null)
            {
                throw new ArgumentException("Null image must have null bounds.");
            }
            if (img != null && imgBounds == null)
            {
                throw new ArgumentException("Fixed image must have bounds.");
            }

            this.fixedImage = img;
            this.fixedImageBounds = imgBounds;
            if (imgBounds != null)
                downloadArea = imgBounds.Intersection(downloadArea);
        }

        public string Title
        {
            get { return this.title; }
            set { this.SetProperty(ref this.title, value); }
        }

        public string MapTitle
        {
            get { return this.map?.Title; }
        }

        public ActionCommand ButtonCommand
        {
            get { return this.buttonCommand; }
            set { this.SetProperty(ref this.buttonCommand, value); }
        }

        public ActionCommand SecondaryButtonCommand
        {
            get { return this.secondaryButtonCommand; }
            set
            {
                // The dependent notification is raised only when SetProperty reports that the
                // value actually changed.
                if (this.SetProperty(ref this.secondaryButtonCommand, value))
                    this.OnPropertyChanged("HasSecondaryButtonCommand");
            }
        }

        public bool HasSecondaryButtonCommand { get { return this.secondaryButtonLabel != null; } }

        /// <summary>
        /// Private so that only CancelDownload toggles it; an unchanged value skips the
        /// CanExecuteChanged notification.
        /// </summary>
        private bool ButtonEnabled
        {
            get { return this.buttonEnabled; }
            set
            {
                if (this.buttonEnabled != value)
                {
                    this.buttonEnabled = value;
                    this.buttonCommand.OnCanExecuteChanged();
                }
            }
        }

        public string ButtonLabel
        {
            get { return this.buttonLabel; }
            set { this.SetProperty(ref this.buttonLabel, value); }
        }

        public string SecondaryButtonLabel
        {
            get { return this.secondaryButtonLabel; }
            set { this.SetProperty(ref this.secondaryButtonLabel, value); }
        }

        /// <summary>
        /// Picks ExtractAndExport when a fixed image is set, otherwise DownloadAndExport. The
        /// continuation uses CancellationToken.None and no options, so it runs after success, fault
        /// or cancellation alike. FromCurrentSynchronizationContext means this method must be
        /// called on the UI thread, where DownloadTaskCompleted will then run.
        /// </summary>
        public void StartExportTask(Window window)
        {
            Task task = (fixedImage != null
                ? new Task(this.ExtractAndExport, this.cancelTokenSource.Token)
                : new Task(this.DownloadAndExport, this.cancelTokenSource.Token));

            task.ContinueWith(t => this.DownloadTaskCompleted(t, window),
                CancellationToken.None, TaskContinuationOptions.None,
                TaskScheduler.FromCurrentSynchronizationContext());

            // Started only after the continuation is attached.
            task.Start();
        }

        public bool IsIndeterminiteProgress
        {
            get { return this.indeterminate; }
            set { this.SetProperty(ref this.indeterminate, value); }
        }

        public int PercentComplete
        {
            get { return this.percentComplete; }
            set { this.SetProperty(ref this.percentComplete, value); }
        }

        public string ProgressMessage
        {
            get { return this.progressMessage; }
            set { this.SetProperty(ref this.progressMessage, value); }
        }

        public string ErrorMessage
        {
            get { return this.errMessage; }
            set { this.SetProperty(ref this.errMessage, value); }
        }

        public bool ShowError
        {
            get { return this.showErrorMessage; }
            set { this.SetProperty(ref this.showErrorMessage, value); }
        }

        /// <summary>
        /// Called on the worker thread. It rewrites the dialog synchronously on the UI dispatcher,
        /// then blocks the worker until one of the two buttons completes taskSource. It returns
        /// true for Continue and false for Cancel. It must not run on the UI thread, because that
        /// thread has to stay free to process the click that ends the wait.
        /// </summary>
        private bool PromptContinueWithEmptyImage()
        {
            var taskSource = new TaskCompletionSource<bool>();
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Snapshot of the current dialog state so that closeDialog can put the progress
                // view back after either answer.
                var restoreMessage = this.ProgressMessage;
                var restoreButtonLabel = this.ButtonLabel;
                var restoreButtonCommand = this.ButtonCommand;
                var restoreSecondaryButtonLabel = this.SecondaryButtonLabel;
                var restoreSecondaryButtonCommand = this.SecondaryButtonCommand;

                void closeDialog(bool result)
                {
                    // Releases the blocked worker first; the restore that follows runs on the UI
                    // thread, where the button commands execute.
                    taskSource.SetResult(result);

                    this.ProgressMessage = restoreMessage;
                    this.ButtonLabel = restoreButtonLabel;
                    this.ButtonCommand = restoreButtonCommand;
                    this.SecondaryButtonLabel = restoreSecondaryButtonLabel;
                    this.SecondaryButtonCommand = restoreSecondaryButtonCommand;
                };

                this.ProgressMessage =
                    "The downloaded base map is blank because the"
                    + " selected resolution is not available from this server."
                    + "\n\n"
                    + "Select 'Continue' to proceed with the blank image.\n\n"
                    + "Select ‘Cancel’ to try again.";

                // The Cancel answer returns false, and DownloadAndExport turns that into a
                // cancellation of the shared token.
                this.SecondaryButtonLabel = "Cancel";
                this.SecondaryButtonCommand = new ActionCommand(_ => closeDialog(false));

                this.ButtonLabel = "Continue";
                this.ButtonCommand = new ActionCommand(_ => closeDialog(true));
            });

            return taskSource.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Branches on the running App's ExportMode rather than the constructor argument; if
        /// Application.Current is not an App, it takes the image/vector branch. Each branch either
        /// exports straight to the parent application or stores the result in a downloaded field
        /// for DownloadTaskCompleted. The checkpoints throw OperationCanceledException on the
        /// task's own token, so a cancelled run ends in the Canceled state rather than Faulted.
        /// </summary>
        private void DownloadAndExport()
        {
            var mi = mapInfo;
            if (!(Application.Current is App app) || app.ExportMode == ExportMode.IMG)
            {
                if (!this.downloadSize.HasValue)
                    throw new InvalidOperationException("This server does not provide image data.");

                // Legends are fetched before the map image, so a cancel during legend download
                // skips the image request entirely.
                if (mi.Map.DataType == MapDataType.IMAGE)
                {
                    var legendImages = new List<InteropCachedBitmap>();
                    if (downloadLegend)
                    {
                        // Null providers or legend lists collapse to an empty list, and the Where
                        // drops the nulls that FetchLegendBitmap returns for zero-size legends.
                        legendImages = mi.Map.GetApplicableLegendProvider()?.Legend
                            ?.Select(l => this.FetchLegendBitmap(mi, l))
                            ?.Where(b => b != null)
                            ?.ToList() ?? new List<InteropCachedBitmap>();

                        // Legends from the named style are appended after the provider's legends;
                        // this order decides the numbering suffix of the saved legend files.
                        legendImages.AddRange(mi.Map.FirstNamedStyleOrDefault(mi.Style)?.Legends
                            ?.Select(l => this.FetchLegendBitmap(mi, l))
                            ?.Where(b => b != null)
                            ?? new List<InteropCachedBitmap>()
                            );
                    }

                    this.cancelTokenSource.Token.ThrowIfCancellationRequested();
                    var image = MapServiceProxy.DownloadImage(
                        mi, 
                        this.downloadArea,
                        this.downloadSize.Value, 
                        this.cancelTokenSource.Token, 
                        this);

                    // The user is prompted only when the image is blank; declining cancels the
                    // source, and the checkpoint below then ends the task as Canceled.
                    if (IsImageEmpty(image) && !PromptContinueWithEmptyImage())
                        cancelTokenSource.Cancel();

                    this.cancelTokenSource.Token.ThrowIfCancellationRequested();
                    if (mi.AttributionProvider?.Attribution != null)
                    {
                        // Blocks the worker until the attribution arrives, then draws it into the
                        // image pixels before either the export or the save.
                        var attribution = mi.AttributionProvider.GetAttributionAsync(cancelTokenSource.Token).Result;
                        AttributionRenderer.BurnAttributionOnInteropCachedBitmap(image, attribution);
                    }

                    this.cancelTokenSource.Token.ThrowIfCancellationRequested();
                    if (ParentApp.Default.HasParent)
                    {
                        this.ExportImage(image);
                        this.ExportLegendImages(legendImages, "Legend - " + mi.Map.PathName);
                    }
                    else
                    {
                        // Kept for DownloadTaskCompleted, which saves on the UI thread once the
                        // task finishes.
                        downloadedImage = image;
                        downloadedLegendImages = legendImages;
                    }
                }
                else if (mi.Map.DataType == MapDataType.VECTOR)
                {
                    var vector = MapServiceProxy.DownloadVector(
                        mi, 
                        this.downloadArea, 
                        this.cancelTokenSource.Token, 
                        this);

                    this.cancelTokenSource.Token.ThrowIfCancellationRequested();
                    if (ParentApp.Default.HasParent)
                    {
                        this.ExportVector(vector);
                    }
                    else
                    {
                        downloadedVector = vector;
                    }
                }
                else
                {
                    // Any other data type faults the task, so the dialog shows this message with a
                    // Close button.
                    throw new InvalidOperationException(
                        $"Unhandled image transfer type: {this.map.DataType}");
                }

            }
            else if (Application.Current is App app2 && app2.ExportMode == ExportMode.DEM)
            {
                // Here downloadSize is passed as a nullable; unlike the image branch, a null value
                // is not rejected before the call.
                var lattice = MapServiceProxy.DownloadDEM(
                    mi, 
                    this.downloadArea, 
                    this.downloadSize, 
                    this.cancelTokenSource.Token, 
                    this);

                this.cancelTokenSource.Token.ThrowIfCancellationRequested();
                if (ParentApp.Default.HasParent)
                {
                    this.ExportDEM(lattice);
                }
                else
                {
                    downloadedDEM = lattice;
                }
            }
        }

        /// <summary>
        /// A null or zero-sized bitmap counts as empty. Otherwise every byte is read at 4 bytes per
        /// pixel, and the bitmap is empty only if all of them are zero; a 2 by 2 bitmap gives a
        /// 16-byte buffer. A failed read returns false, so it never triggers the prompt.
        /// </summary>
        private static bool IsImageEmpty(InteropCachedBitmap bitmap)
        {
            if (bitmap == null || bitmap.PixelWidth == 0 || bitmap.PixelHeight == 0)
                return true;

            try
            {
                int bytesPerPixel = 4;
                var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * bytesPerPixel];
                bitmap.FetchRegion(pixels, bitmap.PixelWidth * bytesPerPixel, 0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
                return pixels.All(b => b == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Normalises each legend to Bgra32 so that every stored legend has the same 4-byte pixel
        /// layout whatever format the server returned.
        /// </summary>
        private static BitmapSource ConvertLegendToAppropriatePixelFormat(BitmapSource source)
        {
            var converted = new FormatConvertedBitmap();
            converted.BeginInit();
            converted.Source = source;
            converted.DestinationFormat = PixelFormats.Bgra32;
            converted.EndInit();
            return converted;
        }

        /// <summary>
        /// Checks for cancellation before and after the download. It returns null for a zero-byte
        /// legend, or else a new InteropCachedBitmap holding the tightly packed pixels.
        /// </summary>
        private InteropCachedBitmap FetchLegendBitmap(MapInfo mapInfo, MapLegendInfo legend)
        {
            cancelTokenSource.Token.ThrowIfCancellationRequested();

            BitmapSource converted =
                MapServiceProxy.DownloadLegendImage(mapInfo, legend, cancelTokenSource.Token, this);
            cancelTokenSource.Token.ThrowIfCancellationRequested();

            converted = ConvertLegendToAppropriatePixelFormat(converted);
            // Rounds bits up to whole bytes. For Bgra32, (32 + 7) / 8 = 4, so a 100 by 20 legend
            // has a stride of 400 and a size of 8000 bytes.
            int bytesPerPixel = (converted.Format.BitsPerPixel + 7) / 8;
            int stride = converted.PixelWidth * bytesPerPixel;
            int size = converted.PixelHeight * stride;
            // Disallow empty legends.
            if (size == 0)
                return null;

            var pixels = new byte[size];
            // CopyPixels and StoreRegion receive the same stride, so rows stay aligned between the
            // WPF buffer and the interop bitmap.
            converted.CopyPixels(pixels, stride, 0);

            var bitmap = new InteropCachedBitmap((uint)converted.PixelWidth, (uint)converted.PixelHeight);
            bitmap.StoreRegion(pixels, stride, 0, 0, converted.PixelWidth, converted.PixelHeight);

            return bitmap;
        }

        /// <summary>
        /// Crops the fixed image to downloadArea, converts it to the export pixel format, copies it
        /// into an InteropCachedBitmap, then exports or stores it. Progress is reported at 25%, 65%
        /// and 100%, with cancellation checked between the steps.
        /// </summary>
        private void ExtractAndExport()
        {
            if (downloadArea != fixedImageBounds)
            {
                // GetImageRect maps the lat/lon download area into a pixel rectangle of the fixed
                // image, using the image size, its bounds and the map CRS.
                Int32Rect imgPixelRect =
                    GeodeUtils.GetImageRect(
                        new System.Drawing.Size(fixedImage.PixelWidth, fixedImage.PixelHeight),
                        fixedImageBounds,
                        downloadArea,
                        map.CRS);

                fixedImage = new CroppedBitmap(fixedImage, imgPixelRect);
            }

            this.cancelTokenSource.Token.ThrowIfCancellationRequested();
            Report(Tuple.Create(0.25, "Extracted selected area"));

            // Conversion happens after the crop, and only when the format differs from the one
            // requested in the constructor.
            if (fixedImage.Format != this.exportImageFormat)
            {
                var cvtFixedImage = new FormatConvertedBitmap();
                cvtFixedImage.BeginInit();
                cvtFixedImage.Source = this.fixedImage;
                cvtFixedImage.DestinationFormat = this.exportImageFormat;
                cvtFixedImage.EndInit();

                // Crops with different pixel formats seems to cause some sort of issue with the
                // native code.
                fixedImage = cvtFixedImage;
            }

            this.cancelTokenSource.Token.ThrowIfCancellationRequested();
            var image = new InteropCachedBitmap((uint)fixedImage.PixelWidth, (uint)fixedImage.PixelHeight);

            // Row size in whole bytes; for example, 300 pixels at 32 bits per pixel give a stride
            // of 1200 bytes.
            int stride = fixedImage.PixelWidth * ((fixedImage.Format.BitsPerPixel + 7) / 8);
            byte[] pixels = new byte[fixedImage.PixelHeight * stride];
            fixedImage.CopyPixels(pixels, stride, 0);
            Report(Tuple.Create(0.65, "Converted to correct image format"));

            this.cancelTokenSource.Token.ThrowIfCancellationRequested();
            image.StoreRegion(pixels, stride, 0, 0, fixedImage.PixelWidth, fixedImage.PixelHeight);
            this.cancelTokenSource.Token.ThrowIfCancellationRequested();         

            if (ParentApp.Default.HasParent)
            {
                Report(Tuple.Create(1.0, "Importing map..."));
                ExportImage(image);
            }
            else
            {
                Report(Tuple.Create(1.0, "Saving map..."));
                downloadedImage = image;
            }

        }

        /// <summary>
        /// Builds a Rect with longitude as x and latitude as y, from the south-west to the
        /// north-east corner. It transforms the Rect from EPSG:4326 into the map CRS and sends the
        /// image with those bounds to the parent. A TimeoutException from the parent is absorbed,
        /// so the task still completes normally; any other exception faults it.
        /// </summary>
        private void ExportImage(InteropCachedBitmap transferBitmap)
        {
            var downloadAreaInLonLat =
                new Rect(
                    new System.Windows.Point(
                        this.downloadArea.West,
                        this.downloadArea.South),
                    new System.Windows.Point(
                        this.downloadArea.East,
                        this.downloadArea.North));

            var crsXfm = CoordConverter.Create("EPSG:4326", map.CRS, true);
            this.cancelTokenSource.Token.ThrowIfCancellationRequested();
            Rect bboxUTM = crsXfm.Transform(downloadAreaInLonLat);
            var bounds = new MapCRSBounds(map.CRS, bboxUTM.Left, bboxUTM.Right, bboxUTM.Top, bboxUTM.Bottom);

            this.cancelTokenSource.Token.ThrowIfCancellationRequested();
            try
            {
                ParentApp.Default.ExportImageToApplication(this.map, transferBitmap, bounds);
            }
            catch (TimeoutException) { }
        }

        /// <summary>
        /// As with the image, a parent timeout is absorbed and other exceptions fault the task.
        /// </summary>
        private void ExportLegendImages(IEnumerable<InteropCachedBitmap> legendImages, string legendNameBase)
        {
            try
            {
                ParentApp.Default.ExportLegendImagesToApplication(legendImages, legendNameBase);
            }
            catch (TimeoutException) { }
        }

        private void ExportDEM(GeodeLattice lattice)
        {
            try
            {
                ParentApp.Default.ExportLatticeToApplication(this.map, lattice);
            }
            catch (TimeoutException) { }
        }

        /// <summary>
        /// Reports 100% before the hand-off, so the dialog shows "Importing..." while the parent
        /// call runs.
        /// </summary>
        private void ExportVector(GeodeVectorDrawing vectorData)
        {
            try
            {
                Report(Tuple.Create(1.0, "Importing..."));
                ParentApp.Default.ExportVectorToApplication(this.map, vectorData);
            }
            catch (TimeoutException) { }
        }

        /// <summary>
        /// Runs on the UI thread. Cancellation closes the dialog with false, and a fault shows the
        /// error and turns the button into Close. With a parent, the dialog closes with true;
        /// otherwise it saves whichever result was stored, checking image, then DEM, then vector. A
        /// save failure shows the error and leaves the dialog open; a declined filename still
        /// closes it with true.
        /// </summary>
        private void DownloadTaskCompleted(Task t, Window w)
        {
            if (t.IsCanceled)
            {
                w.DialogResult = false;
            }
            else if (t.IsFaulted)
            {
                // The message is built from t.Exception through GetChainedMessage, and it is also
                // logged.
                this.ErrorMessage = "Error downloading:\n" + t.Exception.GetChainedMessage().Trim();
                GLog.LogError(this.ErrorMessage);
                this.ShowError = true;
                this.ButtonLabel = "Close";
                // CloseDialog only closes the window if the command parameter is a Window.
                this.ButtonCommand = new ActionCommand(o => CloseDialog(o));
            }
            else if (ParentApp.Default.HasParent)
            {
                w.DialogResult = true;
            }
            else
            {
                try
                {
                    if (this.downloadedImage != null)
                    {
                        SaveImageToFile();
                    }
                    else if (this.downloadedDEM != null)
                    {
                        SaveDEMToFile();
                    }
                    else if (this.downloadedVector != null)
                    {
                        SaveVectorToFile();
                    }
                }
                catch (Exception ex)
                {
                    this.ErrorMessage = ex.GetChainedMessage();
                    this.ShowError = true;
                    this.ButtonLabel = "Close";
                    this.ButtonCommand = new ActionCommand(o => CloseDialog(o));
                    return;
                }
                w.DialogResult = true;
            }
        }

        /// <summary>
        /// Handlers must set Filename and Result to true for anything to be written; with no
        /// handler, Result stays false and the save is skipped.
        /// </summary>
        public event EventHandler<GetFilenameEventArgs> GetImageFilename;
        public event EventHandler<GetFilenameEventArgs> GetGridFilename;
        public event EventHandler<GetFilenameEventArgs> GetVectorFilename;

        /// <summary>
        /// Suggests "&lt;map title&gt;.png". Legends are saved next to the chosen file; for
        /// example, a choice of maps\area.png gives maps\area.Legend_0.png, maps\area.Legend_1.png
        /// and so on, in list order.
        /// </summary>
        private void SaveImageToFile()
        {
            var filename = new GetFilenameEventArgs(this.map.Title + ".png");
            this.OnGetImageFilename(filename);
            if (filename.Result)
            {
                this.downloadedImage.ExportToPng(filename.Filename);
                int legendNum = 0;
                if (this.downloadedLegendImages != null)
                {
                    string path = Path.GetDirectoryName(filename.Filename);
                    // When the chosen name has no directory part, the legend base is just the bare
                    // file name.
                    string legendNameBase =
                        (!string.IsNullOrEmpty(path) ? path + Path.DirectorySeparatorChar : "")
                        + Path.GetFileNameWithoutExtension(filename.Filename);
                    foreach (var legendImage in this.downloadedLegendImages)
                    {
                        string legendSuffix = ("_" + (legendNum++));
                        string legendFilename = legendNameBase + ".Legend" + legendSuffix + ".png";
                        legendImage.ExportToPng(legendFilename);
                    }
                }
            }
        }

        /// <summary>
        /// A null type means a raw lattice, which SaveDEMToFile exports as a grid, hence ".grd".
        /// The TIFF types map to ".tif", "image/netcdf" maps to ".nc", and any other type falls
        /// back to ".bin".
        /// </summary>
        private static string GetDefaultExtension(string mimetype)
        {
            if (mimetype == null)
                return ".grd";

            switch (mimetype)
            {
                case "image/tiff":
                case "image/geotiff":
                    return ".tif";

                case "image/netcdf":
                    return ".nc";

                default:
                    return ".bin";
            }
        }
        /// <summary>
        /// A typed DEM file is copied as it is, overwriting any existing target. An untyped file is
        /// wrapped in an InteropTrUniformLattice built from the lattice's size, scan order, value
        /// range, origin and voxel size, then written out as a grid.
        /// </summary>
        private void SaveDEMToFile()
        {
            string defext = GetDefaultExtension(downloadedDEM.DataFileType);
            var filename = new GetFilenameEventArgs(this.map.Title + defext);
            this.OnGetGridFilename(filename);
            if (filename.Result)
            {
                if (downloadedDEM.DataFileType != null)
                {
                    File.Copy(downloadedDEM.DataFilePath, filename.Filename, true);
                }
                else
                {
                    var lattice = new InteropTrUniformLattice(downloadedDEM.Size[0], downloadedDEM.Size[1], downloadedDEM.DataFilePath)
                    {
                        Flags = downloadedDEM.Flags,
                        ScanOrigin = (int)downloadedDEM.Origin,
                        ScanOrder = (int)downloadedDEM.Order,
                        ComponentMin = downloadedDEM.MinZ,
                        ComponentMax = downloadedDEM.MaxZ,
                        OriginI = downloadedDEM.LLOrigin[0],
                        OriginJ = downloadedDEM.LLOrigin[1],
                        VoxelSizeI = downloadedDEM.VoxelSize[0],
                        VoxelSizeJ = downloadedDEM.VoxelSize[1],
                        OriginAndSizeKnown = true
                    };
                    try
                    {
                        lattice.ExportToGrid(filename.Filename);
                    }
                    finally
                    {
                        // Disposal runs in finally, so the native lattice is released even when
                        // ExportToGrid throws.
                        lattice?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// The downloaded vector file is copied unchanged, with ".gml" as the suggested extension,
        /// overwriting any existing target.
        /// </summary>
        private void SaveVectorToFile()
        {
            string defext = ".gml";
            var filename = new GetFilenameEventArgs(this.map.Title + defext);
            this.OnGetVectorFilename(filename);
            if (filename.Result)
            {
                File.Copy(downloadedVector.DataFilePath, filename.Filename, true);
            }
        }

        protected void OnGetImageFilename(GetFilenameEventArgs e)
        {
            // Copying the handler first means an unsubscribe between the check and the call cannot
            // leave a null delegate.
            var handler = this.GetImageFilename;
            handler?.Invoke(this, e);
        }

        protected void OnGetGridFilename(GetFilenameEventArgs e)
        {
            var handler = this.GetGridFilename;
            handler?.Invoke(this, e);
        }

        protected void OnGetVectorFilename(GetFilenameEventArgs e)
        {
            var handler = this.GetVectorFilename;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Disables the button first, so repeated clicks do nothing. The worker stops at its next
        /// checkpoint or inside a proxy call that observes the token.
        /// </summary>
        private void CancelDownload()
        {
            this.ButtonEnabled = false;
            this.cancelTokenSource.Cancel();
        }

        private static void CloseDialog(object o)
        {
            if (o is Window w)
                w.DialogResult = false;
        }

        /// <summary>
        /// A negative fraction switches the bar to indeterminate and updates only the message.
        /// Otherwise the fraction is scaled to a percentage and rounded, with Clamp(0, 100) applied
        /// before the int cast; for example, 0.654 gives 65. Updates are posted with BeginInvoke,
        /// so the worker never waits on the UI.
        /// </summary>
        public void Report(Tuple<double, string> value)
        {
            if (value.Item1 < 0.0)
            {
                this.dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        this.IsIndeterminiteProgress = true;
                        this.ProgressMessage = value.Item2;
                    }), DispatcherPriority.DataBind);
            }
            else
            {
                int percentComplete = (int)Math.Round(value.Item1 * 100.0).Clamp(0, 100);
                this.dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        this.IsIndeterminiteProgress = false;
                        this.PercentComplete = percentComplete;
                        this.ProgressMessage = value.Item2;
                    }), DispatcherPriority.DataBind);
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Only the cancellation source is owned and disposed; later calls do nothing because of
        /// disposedValue.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    if (this.cancelTokenSource != null)
                        this.cancelTokenSource.Dispose();
                }

                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        private ExportMode exportMode;

        private MapContainer map;

        /// <summary>
        /// Starts as the constructor area and may be narrowed by SetFixedImageSource.
        /// </summary>
        private LatLonBounds downloadArea;
        private string style;

        private IDictionary<string, string> parameters;
        private System.Drawing.Size? downloadSize;

        /// <summary>
        /// Replaced by its cropped and converted versions during ExtractAndExport.
        /// </summary>
        private BitmapSource fixedImage;
        private LatLonBounds fixedImageBounds;

        private CancellationTokenSource cancelTokenSource;
        private ActionCommand buttonCommand;
        private ActionCommand secondaryButtonCommand;
        private bool buttonEnabled;
        private string buttonLabel;
        private string secondaryButtonLabel;
        private string errMessage;
        private bool showErrorMessage;

        private Dispatcher dispatcher;
        private bool indeterminate;
        private int percentComplete;
        private string progressMessage;

        private string title;

        private System.Windows.Media.PixelFormat exportImageFormat;

        /// <summary>
        /// The downloaded fields are written by the worker task and read by DownloadTaskCompleted
        /// after it finishes; their order of checks decides which one gets saved.
        /// </summary>
        private InteropCachedBitmap downloadedImage;
        private IEnumerable<InteropCachedBitmap> downloadedLegendImages;

        private GeodeLattice downloadedDEM;

        private GeodeVectorDrawing downloadedVector;

        private MapInfo mapInfo;

        private bool downloadLegend;

        private bool disposedValue;
    }

    /// <summary>
    /// Result starts false; a handler sets it to true, and may replace Filename, to go ahead with
    /// the save.
    /// </summary>
    public class GetFilenameEventArgs : EventArgs
    {
        public bool Result;

        public GetFilenameEventArgs()
        { }

        public GetFilenameEventArgs(string fname)
        {
            this.Filename = fname;
        }

        public string Filename { get; set; }
    }
}
