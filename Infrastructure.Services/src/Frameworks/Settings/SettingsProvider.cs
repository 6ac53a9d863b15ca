namespace Infrastructure.Services.Frameworks.Settings
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Interfaces;

    /// <summary>
    /// Reads the plain settings file of a service, "&lt;service assembly&gt;.settings" beside the
    /// binaries: one "Key=Value" a line, lines starting with # ignored, list values separated by
    /// commas. A key that is missing, or whose value does not convert, gives the default.
    /// </summary>
    public class SettingsProvider : IProvideSettings
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Initialise(string serviceAssemblyFileName)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, serviceAssemblyFileName + ".settings");
            if (string.IsNullOrEmpty(serviceAssemblyFileName) || !File.Exists(file)) return;

            foreach (var line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var separator = line.IndexOf('=');
                if (separator > 0)
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }

        public T Get<T>(string key, T defaultValue = default)
        {
            if (!values.TryGetValue(key, out var text)) return defaultValue;

            try
            {
                var type = typeof(T);
                if (type == typeof(log4net.Core.Level))
                    return (T)(object)log4net.LogManager.GetRepository().LevelMap[text] ?? defaultValue;
                if (type.IsAssignableFrom(typeof(List<string>)))
                    return (T)(object)text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToList();
                return (T)TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
