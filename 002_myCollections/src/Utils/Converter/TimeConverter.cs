using System;
using System.Globalization;
using System.Windows.Data;

namespace myCollections.Utils.Converter
{
    class TimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-null value must be a boxed int, or the unboxing below throws
            // InvalidCastException.
            if (value == null)
                return null;
            // change the `int` seconds into a human readable string.
            var ts = TimeSpan.FromSeconds((int)value);
            // Under an hour gives "m:ss", for example 185 becomes "3:05". Otherwise it is
            // "h:mm:ss", for example 3725 becomes "1:02:05". Hours excludes whole days, so 90000
            // becomes "1:00:00".
            if (ts.Hours <= 0)
                return string.Format("{0}:{1:D2}", ts.Minutes, ts.Seconds);
            return string.Format("{0}:{1:D2}:{2:D2}", ts.Hours, ts.Minutes, ts.Seconds);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // received `value` will be a string.
            var timeAsString = value as string;
            if (string.IsNullOrWhiteSpace(timeAsString))
                // if it's null or empty, there is nothing to convert.
                // yes that's an exit door
                return null;
            // A non-blank string is returned unchanged and is not parsed back into seconds.
            return value;
        }
    }
}
