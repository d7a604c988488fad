using System;
using System.Globalization;
using System.Windows.Data;

namespace GifClient.Converters
{
    /// <summary>
    /// A TimeSpan as its total seconds (a double) and back.
    /// </summary>
    public class TimeSpanSecondsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((TimeSpan)value).TotalSeconds;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return TimeSpan.FromSeconds((double)value);
        }
    }
}
