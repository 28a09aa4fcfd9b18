/*
 * Event data for a download request. The map info, area and optional image size are fixed at
 * construction, while a handler may attach a fixed image with its bounds and report back through
 * the nullable Result.
 */
using GeodeWPF.Common;
using GeodeWPF.Model;
using System;

namespace GeodeWPF
{
    public class StartDownloadEventArgs : EventArgs
    {
        public StartDownloadEventArgs(Common.MapInfo mi, LatLonBounds downloadArea, System.Drawing.Size? downloadImageSize) : base()
        {
            MapInfo = mi;
            DownloadArea = downloadArea;
            DownloadImageSize = downloadImageSize;
        }
        
        public MapInfo MapInfo { get; private set; }

        public LatLonBounds DownloadArea { get; private set; }

        public System.Drawing.Size? DownloadImageSize { get; private set; }

        public System.Windows.Media.Imaging.BitmapSource FixedImage { get; private set; }

        public LatLonBounds FixedImageBounds { get; private set; }

        /// <summary>
        /// The image and its bounds can only be set together through this method, so they always
        /// describe the same picture.
        /// </summary>
        public void SetFixedImageSource(System.Windows.Media.Imaging.BitmapSource img, LatLonBounds imgBounds)
        {
            FixedImage = img;
            FixedImageBounds = imgBounds;
        }

        public bool? Result { get; set; }
    }
}
