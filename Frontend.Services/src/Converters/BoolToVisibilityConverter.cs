namespace Frontend.Services.Converters
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Markup;

    /// <summary>
    /// Turns bool, char and int values into Visibility, and Visibility back into bool, flipping the
    /// result when Reverse is set. As a multi-value converter it gives Visible only when every
    /// bound value is true or positive. ProvideValue returns the instance itself, so it works
    /// inline in markup as well as from a resource dictionary.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    internal class BoolToVisibilityConverter : MarkupExtension, IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BoolToVisibilityConverter"/> class.
        /// </summary>
        public BoolToVisibilityConverter()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BoolToVisibilityConverter"/> class.
        /// </summary>
        /// <param name="reverse">If set to <c>true</c> the result of the conversion is reversed.</param>
        public BoolToVisibilityConverter(Boolean reverse)
        {
            // Set from a positional markup argument. A true argument gives a converter that
            // collapses on true and shows on false.
            Reverse = reverse;
        }

        /// <summary>
        /// Converts a bool, char, int or Visibility value into a Visibility or a bool.
        /// </summary>
        /// <param name="value">The object that might be converted.</param>
        /// <param name="targetType">The target type to convert to.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>A Visibility object if one or all values are Visible or Collapsed otherwise the passed through value as object.</returns>
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // Forward and back share one routine. The type of the incoming value, not the
            // direction, decides whether a Visibility or a bool comes out.
            return this.ConvertInternal(value, targetType, parameter, culture);
        }

        /// <summary>
        /// Converts the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Returns the input after reversing.</returns>
        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // With Reverse set, converting back Visible gives false, the inverse of what Convert
            // gave for true, so a two-way binding round-trips.
            return this.ConvertInternal(value, targetType, parameter, culture);
        }

        /// <summary>
        /// Converts the specified value.
        /// </summary>
        /// <param name="value">The value that should be tested for being true or false.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Returns a converted value if the value was a bool, number or Visibility. In all other cases Binding.DoNothing.</returns>
        private Object ConvertInternal(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // Only bool, Visibility or object targets are served. A null value or any other
            // target, such as string, leaves the target untouched.
            if (value == null || (targetType != typeof(Boolean) && targetType != typeof(Visibility) && targetType != typeof(Object)))
            {
                return Binding.DoNothing;
            }

            // A value already of the target type passes through without Reverse being applied. An
            // object target never equals a runtime type, so there a bool still becomes a
            // Visibility.
            if (targetType == value.GetType())
            {
                return value;
            }

            if (value is Visibility)
            {
                // Visible maps to true, and both Hidden and Collapsed map to false. Reverse then
                // flips the result.
                return ((Visibility)value == Visibility.Visible) ^ this.Reverse;
            }

            if (value is Boolean)
            {
                // False gives Collapsed, never Hidden, so the element also gives up its layout
                // space.
                return ((Boolean)value ^ this.Reverse) ? Visibility.Visible : Visibility.Collapsed;
            }

            if (value is Char || value is Int32)
            {
                // Char and int count as true when above zero. 5 or 'A' (65) gives Visible, while
                // 0, -3 or '\0' gives Collapsed. The digit '0' has code 48, so it counts as true.
                return (System.Convert.ToInt32(value) > 0) ^ this.Reverse ? Visibility.Visible : Visibility.Collapsed;
            }

            // Other types, for example long, double or string, leave the target untouched.
            return Binding.DoNothing;
        }

        /// <summary>
        /// Lets markup create the converter inline, with Reverse as an optional positional
        /// argument, without a resource entry.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        /// <summary>
        /// Converts bool, char or int values into Visible if all of them are true or greater than zero, otherwise Collapsed.
        /// </summary>
        /// <param name="values">The values.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>A Visibility object if one or all values are Visible or Collapsed or a number.</returns>
        public Object Convert(Object[] values, Type targetType, Object parameter, CultureInfo culture)
        {
            // Only Visibility targets are served, and Reverse is not applied on this path.
            if (targetType != typeof(Visibility))
            {
                return Binding.DoNothing;
            }

            // At least one value must be a bool, char or int. A null or empty array, or one
            // holding only other types, leaves the target untouched.
            if (values != null
                && values.Any(v => v is Boolean || v is Char || v is Int32))
            {
                // Every value must pass: bools as they are, chars and ints above zero. {true, 3}
                // gives Visible and {true, 0} gives Collapsed. Any other entry, such as null or a
                // binding not yet resolved, does not pass and so collapses.
                return values.All(v => (v is Boolean) ? (Boolean)v : (v is Char || v is Int32) && System.Convert.ToInt32(v) > 0)
                    ? Visibility.Visible : Visibility.Collapsed;
            }

            return Binding.DoNothing;
        }

        /// <summary>
        /// Converts the specified value back.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetTypes">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Returns Binding.DoNothing.</returns>
        public Object[] ConvertBack(Object value, Type[] targetTypes, Object parameter, CultureInfo culture)
        {
            // Nothing is written back to the sources. The single DoNothing entry is returned
            // whatever targetTypes holds.
            return new[] { Binding.DoNothing };
        }

        /// <summary>
        /// Maps the constructor's reverse parameter to this property, so markup readers and writers
        /// treat the positional argument and Reverse as one value.
        /// </summary>
        [ConstructorArgument("reverse")]
        public Boolean Reverse
        {
            get;
            set;
        }
    }
}
