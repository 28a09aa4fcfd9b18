using System;
using System.Windows.Input;
using GeodeWPF.Utils;

namespace GeodeWPF.Common
{
    /// <summary>
    /// Drives the preview of one map on a previewer: Activate puts the map's layers on it and
    /// Deactivate takes everything off again.
    /// </summary>
    public abstract class MapPreviewController : BindableBase
    {
        private PreviewDataStatus dataStatus = PreviewDataStatus.READY;
        private double completionPercent = -1;
        private string statusMsg;
        private bool previewIsSimplified;

        protected MapPreviewController(IMapPreviewer previewer, string crs)
        {
            Previewer = previewer ?? throw new ArgumentNullException(nameof(previewer));
            CRS = crs;
        }

        public IMapPreviewer Previewer { get; }

        /// <summary>The CRS the preview is drawn in.</summary>
        public string CRS { get; set; }

        public bool IsActive { get; private set; }

        public PreviewDataStatus DataStatus
        {
            get { return dataStatus; }
            set { SetProperty(ref dataStatus, value); }
        }

        /// <summary>-1 while unknown, NaN while importing.</summary>
        public double CompletionPercent
        {
            get { return completionPercent; }
            set { SetProperty(ref completionPercent, value); }
        }

        public string StatusMsg
        {
            get { return statusMsg; }
            set { SetProperty(ref statusMsg, value); }
        }

        public bool PreviewIsSimplified
        {
            get { return previewIsSimplified; }
            set { SetProperty(ref previewIsSimplified, value); }
        }

        /// <summary>Null when the preview can't be cancelled.</summary>
        public ICommand CancelPreviewCommand { get; protected set; }

        /// <summary>Null when the preview loads by itself; else executed with the LatLonBounds to show.</summary>
        public ICommand RequestPreviewCommand { get; protected set; }

        public event EventHandler<EventArgs<Exception>> PreviewError;

        public void Activate()
        {
            if (!IsActive)
            {
                IsActive = true;
                DoActivate();
            }
        }

        public void Deactivate()
        {
            if (IsActive)
            {
                IsActive = false;
                DoDeactivate();
                Previewer.RemoveAllTileLayers();
                Previewer.RemoveAllFixedImages();
                Previewer.RemoveAllFixedLines();
                Previewer.RemoveAllFixedPoints();
            }
        }

        public void OnPreviewError(Exception ex)
        {
            PreviewError?.Invoke(this, new EventArgs<Exception>(ex));
        }

        protected abstract void DoActivate();

        protected abstract void DoDeactivate();
    }
}
