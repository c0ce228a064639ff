// Stand-in for the ZXing.Windows.Compatibility package (BarcodeReader over System.Drawing.Bitmap,
// and ZXing.BarcodeReaderBitmapSourceExtensions for WPF images): the pixels are copied as BGRA
// and decoded by the served ZXing.Net reader.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZXing.Windows.Compatibility
{
    public class BarcodeReader : BarcodeReader<Bitmap>
    {
        public BarcodeReader() : base(ToLuminanceSource)
        {
        }

        private static LuminanceSource ToLuminanceSource(Bitmap bitmap)
        {
            int width = bitmap.Width, height = bitmap.Height, rowLength = width * 4;
            var pixels = new byte[rowLength * height];
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                for (var y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * rowLength, rowLength);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
        }
    }
}

namespace ZXing
{
    public static class BarcodeReaderBitmapSourceExtensions
    {
        public static Result Decode(this IBarcodeReaderGeneric reader, BitmapSource source)
        {
            var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
            var pixels = new byte[stride * height];
            bgra.CopyPixels(pixels, stride, 0);
            return reader.Decode(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
        }
    }
}
