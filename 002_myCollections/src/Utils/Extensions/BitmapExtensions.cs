/*
 * Converts a System.Drawing bitmap into a WPF BitmapSource by locking its pixels and reading them
 * directly.
 */
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;

namespace myCollections.Utils.Extensions;

public static class BitmapExtensions
{
    public static BitmapSource ToBitmapSource(this Bitmap bitmap)
    {
        BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);

        // The pixels are read while still locked, before UnlockBits. Stride is the byte width of
        // one row including padding, so stride times height covers the whole buffer.
        BitmapSource bitmapSource = BitmapSource.Create(bitmapData.Width, bitmapData.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution, PixelFormats.Bgr24, null, bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride);

        bitmap.UnlockBits(bitmapData);

        return bitmapSource;
    }
}
