using System;
using System.Globalization;
using System.Windows.Data;

namespace GifClient.Converters
{
    /// <summary>
    /// The ConverterParameter (a number) divided by the bound scale: a size inside a scaled
    /// preview that stays that many pixels on screen.
    /// </summary>
    public class InverseScaleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return double.Parse((string)parameter, CultureInfo.InvariantCulture) / (double)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
