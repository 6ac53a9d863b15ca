using System.Xml.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates data returned within a UpdateResponseData.
    /// </summary>
    [XmlRoot("product-file")]
    public class UpdateResponseFileData
    {
        /// <summary>
        /// Gets the name data provided in the response.
        /// </summary>
        [XmlAttribute("file-name")]
        public string FileName { get; set; }

        /// <summary>
        /// Gets the size data provided in the response.
        /// </summary>
        [XmlAttribute("file-size")]
        public long FileSize { get; set; }

        /// <summary>
        /// Gets the hash-md5 data provided in the response.
        /// </summary>
        [XmlAttribute("file-hash")]
        public string FileHashMd5 { get; set; }

        /// <summary>
        /// Gets the hash-sha256 data provided in the response.
        /// </summary>
        [XmlAttribute("file-hash256")]
        public string FileHashSha256 { get; set; }

        /// <summary>
        /// Returns current object in string format.
        /// </summary>
        /// <returns>Information in string format.</returns>
        public override string ToString()
        {
            // Null attributes print as nothing after the label, since string concatenation treats
            // null as empty.
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("File name:\t" + FileName);
            // FileSize is a long that defaults to zero, so a feed without file-size shows 0 rather
            // than a blank.
            builder.AppendLine("File size:\t" + FileSize);
            builder.AppendLine("File md5:\t" + FileHashMd5);
            builder.AppendLine("File sha256:\t" + FileHashSha256);
            return builder.ToString();
        }
    }
}
