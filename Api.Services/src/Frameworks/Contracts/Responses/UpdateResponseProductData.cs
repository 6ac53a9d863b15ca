using System;
using System.Xml.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates data returned within a UpdateResponseData.
    /// </summary>
    [XmlRoot("product-key")]
    public class UpdateResponseProductData
    {
        /// <summary>
        /// Product bitness enumeration.
        /// </summary>
        public enum Architecture
        {
            /// <summary>
            /// Unknown has no XmlEnum name and is the default value, so a missing bitness attribute
            /// reads back as Unknown; an unlisted value makes deserialization fail.
            /// </summary>
            Unknown,
            [XmlEnum("ANY")] Any,
            [XmlEnum("X32")] X32,
            [XmlEnum("X64")] X64
        }

        /// <summary>
        /// Gets the code data provided in the response.
        /// </summary>
        [XmlAttribute("product-code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets the version data provided in the response.
        /// </summary>
        [XmlAttribute("version")]
        public string VersionAsString { get; set; }

        /// <summary>
        /// Gets the version data provided in the response.
        /// </summary>
        [XmlIgnore]
        public Version Version
        {
            get
            {
                // Any null, empty or malformed version string yields 0.0 instead of an exception,
                // so callers comparing versions see it as older than any real release.
                try { return new Version(VersionAsString); }
                catch { return new Version(); }
            }
            set
            {
                // Assigning null leaves the stored string untouched, so the previous version
                // survives.
                if (value != null)
                {
                    VersionAsString = value.ToString();
                }
            }
        }

        /// <summary>
        /// Gets the bitness data provided in the response.
        /// </summary>
        [XmlAttribute("bitness")]
        public Architecture Bitness { get; set; }

        /// <summary>
        /// Gets the language data provided in the response.
        /// </summary>
        [XmlAttribute("language")]
        public string Language { get; set; }

        /// <summary>
        /// Returns a product in string format.
        /// </summary>
        /// <returns>Information in string format.</returns>
        public override string ToString()
        {
            // Version goes through the parsing getter, so a bad version attribute prints as 0.0
            // rather than its raw text.
            return string.Format("Product code: {0}, version: {1}, bitness: {2}, language: {3}", Code, Version, Bitness, Language);
        }
    }
}
