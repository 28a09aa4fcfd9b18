/*
 * Draws attribution text onto a cached bitmap. It copies the bitmap's bottom right corner into a
 * GDI+ bitmap, paints the box and text there, and stores the pixels back. The fetched region is
 * packed at four bytes per pixel with no row padding, but the GDI+ bitmap's stride may differ, so
 * rows are copied one at a time in both directions.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using GeodeWPF.Model;
using GeodeWPFInterop;

namespace GeodeWPF.Utils
{
    public static class AttributionRenderer
    {
        /// <summary>
        /// Pixels between the text and each edge of the box; it is added on both sides of the width
        /// and of the height.
        /// </summary>
        private const int Margin = 4;

        /// <summary>
        /// Writes the attribution texts meant for still images in the bottom right corner of the
        /// image, in black on a translucent white box.
        /// </summary>
        public static void BurnAttributionOnInteropCachedBitmap(InteropCachedBitmap image, AttributionInfo attribution)
        {
            string text = string.Join(" ", attribution.TextItems.Where(t => t.HasStillVisibility).Select(t => t.Text));
            // Returns when there are no still-visible items or their texts are blank, so the image
            // is left untouched.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            using (var font = new Font(FontFamily.GenericSansSerif, 9))
            using (var measure = new Bitmap(1, 1))
            {
                Size size;
                using (Graphics g = Graphics.FromImage(measure))
                {
                    // Ceiling rounds the measured size up, so the box is never a pixel short of
                    // the text.
                    size = Size.Ceiling(g.MeasureString(text, font));
                }
                // The box is clamped to the image. For example, 300 pixels of text plus 8 of
                // margin on a 250-pixel image gives width 250 and x 0, and the text is clipped.
                int width = System.Math.Min(size.Width + 2 * Margin, image.PixelWidth);
                int height = System.Math.Min(size.Height + 2 * Margin, image.PixelHeight);
                int x = image.PixelWidth - width;
                int y = image.PixelHeight - height;
                var pixels = new byte[width * height * 4];
                image.FetchRegion(pixels, width * 4, x, y, width, height);
                using (var corner = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    var rect = new Rectangle(0, 0, width, height);
                    BitmapData data = corner.LockBits(rect, ImageLockMode.WriteOnly, corner.PixelFormat);
                    for (int row = 0; row < height; row++)
                    {
                        // Each row starts at row * Stride in the locked bitmap but at row * width
                        // * 4 in the array.
                        Marshal.Copy(pixels, row * width * 4, data.Scan0 + row * data.Stride, width * 4);
                    }
                    corner.UnlockBits(data);
                    using (Graphics g = Graphics.FromImage(corner))
                    using (var box = new SolidBrush(Color.FromArgb(160, Color.White)))
                    {
                        // The alpha of 160 lets the copied pixels show through the white box.
                        g.FillRectangle(box, rect);
                        g.DrawString(text, font, Brushes.Black, Margin, Margin);
                    }
                    // The bitmap is locked again to read the painted pixels back into the same
                    // array before storing them.
                    data = corner.LockBits(rect, ImageLockMode.ReadOnly, corner.PixelFormat);
                    for (int row = 0; row < height; row++)
                    {
                        Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * width * 4, width * 4);
                    }
                    corner.UnlockBits(data);
                }
                image.StoreRegion(pixels, width * 4, x, y, width, height);
            }
        }
    }
}
