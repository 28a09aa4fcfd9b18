/*
 * Gets tile bitmaps by x, y and zoom along with a cache expiry, checks tile bounds, and turns a
 * server response into an exception.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace GeodeWPF.Utils
{
    public interface IGeodeTileGetter
    {
        BitmapSource GetBitmap(int x, int y, int zoom, out DateTime cacheExp);
        bool TileInBounds(int x, int y, int zoom);
        Exception GetServerError(Stream serverResponse);
    }
}
