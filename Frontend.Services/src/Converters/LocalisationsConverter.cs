namespace Frontend.Services.Converters
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Provides translations for enums or simple strings depending on the name of the enum/string.
    /// </summary>
    /// <remarks>
    /// For enums, the translation has to be done with the name that is created by the part 'Infrastructure_' + EnumTypeName + '_' + EnumItemName. Otherwise, the enum will not be translated and passed through. Strings are looked up by their own value.
    /// 
    /// If there is no resource like this or the result is empty, the passed through value is returned.
    /// </remarks>
    /// <example>
    /// Binding that can handle translations of enums.
    /// <code>
    /// <![CDATA[
    /// <DataTemplate.Resources>
    ///     <Converters:LocalisationsConverter x:Key="LocalisationsConverter"/>
    /// </DataTemplate.Resources>
    /// <TextBlock Text="{Binding BatteryLowAlarm, Converter={StaticResource LocalisationsConverter}}"/>
    /// ]]>
    /// </code>
    /// </example>
    public class LocalisationsConverter : IValueConverter
    {
        /// <summary>
        /// Converts a enum into its localised equivalent.
        /// </summary>
        /// <remarks>
        /// It tries to find a localisation. If no localisation is found the enum itself is returned.
        /// </remarks>
        /// <param name="value">The input that should be translated.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Returns the translation or the passed value if no translation is found.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Resource key. For an enum it is "Infrastructure_" + type name + "_" + item name, so
            // a value Low of an enum named Level gives Infrastructure_Level_Low. For anything else
            // it is the value's ToString text.
            String searchPattern;

            var enum2Translate = value as Enum;
            if (enum2Translate != null)
            {
                searchPattern = String.Format("Infrastructure_{0}_{1}", enum2Translate.GetType().Name, enum2Translate);
            }
            else
            {
                searchPattern = value != null ? value.ToString() : null;
            }

            // A null, empty or whitespace key skips the lookup, and the value is returned
            // unchanged.
            if (String.IsNullOrWhiteSpace(searchPattern))
            {
                return value;
            }

            try
            {
                // GetString without a culture reads the current UI culture, not the culture
                // argument. It returns null when no entry matches, and the original value is then
                // shown.
                var translation = Localisations.Resources.ResourceManager.GetString(searchPattern);
                return !String.IsNullOrWhiteSpace(translation)
                    ? translation
                    : value;
            }
            catch (Exception exception)
            {
                // A failed lookup is written only to debug output. The binding still receives the
                // untranslated value.
                Debug.WriteLine("{0}.Convert() - Exception: {1}", GetType().Name, exception.Message);
                return value;
            }
        }

        /// <summary>
        /// Not used.
        /// </summary>
        /// <param name="value">n.a.</param>
        /// <param name="targetType">n.a.</param>
        /// <param name="parameter">n.a.</param>
        /// <param name="culture">n.a.</param>
        /// <returns>n.a.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
