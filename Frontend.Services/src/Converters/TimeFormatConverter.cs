/*
 * Shows DateTime values as long time strings in one-way bindings and passes every other value
 * through.
 */
namespace Frontend.Services.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    public class TimeFormatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DateTime dateTime;
            if (value is DateTime)
            {
                dateTime = (DateTime)value;
            }
            else
            {
                // Input that is not a DateTime, including null, is returned as it is.
                return value;
            }

            // ToLongTimeString follows the current thread culture, not the culture parameter.
            return dateTime.ToLongTimeString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
