/*
 * Turns a ThumbItem into tooltip text made of its name plus the value behind whichever sort order
 * the application currently uses. The order is read from the App object on every conversion, so
 * tooltips follow a change of order whenever the binding re-evaluates. Any other value gives an
 * empty string, and conversion only runs one way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using myCollections.Data;
using myCollections.Utils.Enums;

namespace myCollections.Utils.Converter
{
    class ToolTipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var resultNameToShow = string.Empty;
            var item = value as ThumbItem;

            if (item != null)
            {
                // Casting Application.Current to App throws if the running application is of
                // another type.
                var currentOrder = ((App)System.Windows.Application.Current).CurrentOrder;
                switch (currentOrder)
                {
                    case Order.Name:
                        resultNameToShow = item.Name;
                        break;
                    case Order.Added:
                        if (item.Added.HasValue)
                            resultNameToShow = item.Name + " - " + item.Added.Value.ToShortDateString();
                        else
                            resultNameToShow = item.Name + " - " + DateTime.Now.ToShortDateString();
                        break;
                    case Order.Runtime:
                        var runtime = item.Runtime;
                        // Without a runtime the bare name is shown, with no separator.
                        if (!runtime.HasValue) return item.Name;

                        // Runtime is read as a number of seconds.
                        var time = TimeSpan.FromSeconds((long)runtime.Value);
                        // Hours appear only when non-zero, so 3725 seconds gives "1:02:05" and 125
                        // seconds gives "2:05".
                        string timeString = (time.Hours > 0) ? $"{time.Hours}:{time.Minutes:D2}:{time.Seconds:D2}" : $"{time.Minutes}:{time.Seconds:D2}";
                        resultNameToShow = item.Name + " - " + timeString;
                        break;
                    case Order.Media:
                        resultNameToShow = item.Name + " - " + item.Media;
                        break;
                    case Order.MyRating:
                        // The rating is scaled by four, so a rating of 2 shows as "Name - 8".
                        resultNameToShow = $"{item.Name} - {item.MyRating*4}";
                        break;
                    case Order.Artist:
                        resultNameToShow = $"{item.Name} - {item.Artist}";
                        break;
                    case Order.Type:
                        resultNameToShow = $"{item.Name} - {item.Type}";
                        break;
                    case Order.PublicRating:
                        if (item.PublicRating.HasValue)
                            resultNameToShow = $"{item.Name} - {item.PublicRating*4}";
                        else
                            return item.Name;
                        break;
                    case Order.NumId:
                        if(item.NumId.HasValue)
                            resultNameToShow = $"{item.Name} - {item.NumId}";
                        else
                            return item.Name;
                        break;
                    default:
                        // An Order value with no case here throws rather than falling back to the
                        // name.
                        throw new ArgumentOutOfRangeException();
                }
            }
            return resultNameToShow;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Tooltips are display-only, so converting back is refused.
            throw new NotSupportedException(@"ConvertBack");
        }
    }
}
