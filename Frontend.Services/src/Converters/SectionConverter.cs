/*
 * Picks a section name from the bound item's type: PrimaryData maps to Primary and everything else
 * to Desktop, one way only.
 */
namespace Frontend.Services.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using Controls;
    using Entities;

    public  class SectionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and any value that is not PrimaryData fall through to Desktop.
            return value is PrimaryData
                ? SectionNames.Primary
                : SectionNames.Desktop;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
