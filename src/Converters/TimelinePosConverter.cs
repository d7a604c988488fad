using System;
using System.Globalization;
using System.Windows.Data;

namespace GifClient.Converters
{
    /// <summary>
    /// The x of a time on a timeline: values are the time, the length (same unit) and the
    /// timeline's width; 0 while the length is 0.
    /// </summary>
    public class TimelinePosConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values[0] is not double pos || values[1] is not double max || values[2] is not double width || max <= 0)
                return 0d;
            return pos / max * width;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
