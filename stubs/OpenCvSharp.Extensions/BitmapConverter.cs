// Stand-in for the OpenCvSharp4.Extensions package (BitmapConverter.ToBitmap): copies the rows
// of an 8-bit Mat (1, 3 or 4 channels, OpenCV's BGR/BGRA order) into a System.Drawing.Bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Bitmap ToBitmap(this Mat src)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            if (src.Depth() != MatType.CV_8U) throw new NotSupportedException("Only 8-bit images are supported.");

            int width = src.Width, height = src.Height, channels = src.Channels();
            var format = channels switch
            {
                1 => PixelFormat.Format8bppIndexed,
                3 => PixelFormat.Format24bppRgb,
                4 => PixelFormat.Format32bppArgb,
                _ => throw new NotSupportedException("Only 1, 3 or 4 channels are supported.")
            };

            var bitmap = new Bitmap(width, height, format);
            if (format == PixelFormat.Format8bppIndexed)
            {
                var palette = bitmap.Palette;
                for (var i = 0; i < 256; i++)
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                bitmap.Palette = palette;
            }

            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, format);
            try
            {
                var rowLength = width * channels;
                var row = new byte[rowLength];
                var step = src.Step();
                for (var y = 0; y < height; y++)
                {
                    Marshal.Copy(src.Data + (nint)(y * step), row, 0, rowLength);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, rowLength);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            return bitmap;
        }
    }
}
