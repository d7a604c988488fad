using System;
using System.Globalization;
using System.Windows.Data;

namespace GifClient.Converters
{
    /// <summary>
    /// A byte count as KB, or as MB from 1 MB up; for example 3145728 gives "3 MB".
    /// </summary>
    public class FileSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double size = System.Convert.ToDouble(value);
            return size >= 1024 * 1024 ? $"{size / 1024 / 1024:0.##} MB" : $"{size / 1024:0.##} KB";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
