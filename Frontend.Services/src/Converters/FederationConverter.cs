/*
 * Moves federation state values between the Entities and Controls types by plain casts, so a
 * two-way binding can carry them either way.
 */
namespace Frontend.Services.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    public class FederationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Input that cannot be cast to the target type throws InvalidCastException.
            return (Controls.FederationStates) value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (Entities.FederationStates) value;
        }

    }
}
