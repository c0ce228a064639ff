/*
 * Turns a byte array holding encoded image data into a frozen WPF BitmapImage for one-way
 * bindings. A null or empty array gives null, and so does any decoding failure, because the catch
 * swallows it. ConvertBack throws, so the converter cannot be used for two-way binding.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace myCollections.Utils.Converter
{
    [ValueConversion(typeof(byte[]), typeof(byte[]))]
    [ValueConversion(typeof(byte[]), typeof(BitmapImage))]
    class ByteArrayToBitmapImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                var array = value as byte[];
                if (array != null && array.Length != 0)
                {
                    using var ms = new MemoryStream(array);
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad decodes the whole stream inside EndInit, so the MemoryStream can be
                    // disposed when this block ends.
                    bi.CacheOption = BitmapCacheOption.OnLoad; // Sufficient pour la conversion
                    bi.StreamSource = ms;
                    bi.EndInit();
                    bi.Freeze(); // Facultatif
                    return bi;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
