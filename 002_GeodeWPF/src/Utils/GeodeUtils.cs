using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using GeodeWPF.Model;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF.Utils
{
    public static class GeodeUtils
    {
        /// <summary>
        /// A request for uri with the server's credentials, proxy, user agent and timeout, and the
        /// extra headers given.
        /// </summary>
        public static WebRequest CreateWebRequest(this Uri uri, RemoteServerInfo rsi, IEnumerable<KeyValuePair<string, string>> headers = null)
        {
            WebRequest request = WebRequest.Create(uri);
            request.Credentials = rsi.Credentials;
            if (rsi.Proxy != null)
            {
                request.Proxy = rsi.Proxy;
            }
            request.Timeout = (int)rsi.Timeout.TotalMilliseconds;
            if (request is HttpWebRequest http)
            {
                http.UserAgent = rsi.UserAgent;
            }
            foreach (KeyValuePair<string, string> header in headers ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                request.Headers[header.Key] = header.Value;
            }
            return request;
        }

        /// <summary>
        /// Downloads and decodes an image. Data that is no image is handed to onInvalidImage,
        /// which may throw a better error, such as the server's own.
        /// </summary>
        /// <param name="maxBytes">the most bytes to accept; 0 for no limit</param>
        public static BitmapSource DownloadImage(WebRequest request, long maxBytes, IProgress<Tuple<double, long>> progress,
            CancellationToken cancelToken, Action<MemoryStream, Exception> onInvalidImage)
        {
            var data = new MemoryStream();
            try
            {
                using (cancelToken.Register(request.Abort))
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    var buffer = new byte[65536];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        data.Write(buffer, 0, read);
                        if (maxBytes > 0 && data.Length > maxBytes)
                        {
                            throw new ApplicationException(string.Format("The server sent more than {0}.", FormatUtils.FormatByteSize(maxBytes)));
                        }
                        progress?.Report(Tuple.Create(response.ContentLength > 0 ? (double)data.Length / response.ContentLength : 0.0, data.Length));
                    }
                }
            }
            catch (WebException) when (cancelToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancelToken);
            }
            data.Position = 0;
            try
            {
                BitmapFrame frame = BitmapFrame.Create(data, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
            catch (Exception ex) when (onInvalidImage != null)
            {
                onInvalidImage(data, ex);
                throw;
            }
        }

        /// <summary>
        /// The pixels of an image of imgBounds that show area, both bounds being projected into
        /// the image's CRS.
        /// </summary>
        public static Int32Rect GetImageRect(System.Drawing.Size imageSize, LatLonBounds imgBounds, LatLonBounds area, string crs)
        {
            CoordConverter cc = CoordConverter.Create("EPSG:4326", crs);
            Rect image = cc.Transform(new Rect(new Point(imgBounds.West, imgBounds.South), new Point(imgBounds.East, imgBounds.North)));
            Rect part = cc.Transform(new Rect(new Point(area.West, area.South), new Point(area.East, area.North)));
            double sx = imageSize.Width / image.Width;
            double sy = imageSize.Height / image.Height;
            int x = (int)Math.Round((part.Left - image.Left) * sx);
            int y = (int)Math.Round((image.Bottom - part.Bottom) * sy);
            return new Int32Rect(x, y, (int)Math.Round((part.Right - image.Left) * sx) - x, (int)Math.Round((image.Bottom - part.Top) * sy) - y);
        }

        public static string GetDefaultUserAgent()
        {
            return "Geode/" + Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// PNG where the map offers it, then JPEG, then its first format; null when it has none.
        /// </summary>
        public static string GetPreferredImageFormat(this MapContainer map)
        {
            ICollection<string> formats = map.OutputFormats;
            return formats.FirstOrDefault(f => f == "image/png")
                ?? formats.FirstOrDefault(f => f == "image/jpeg")
                ?? formats.FirstOrDefault();
        }
    }
}
