using System;
using System.Xml.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates data returned within a UpdateResponse.
    /// </summary>
    [XmlRoot("update")]
    public class UpdateResponseData
    {
        /// <summary>
        /// Gets the notes data provided in the response.
        /// </summary>
        [XmlAttribute("notes")]
        public string NotesUrl { get; set; }

        /// <summary>
        /// Gets the release data provided in the response.
        /// </summary>
        [XmlAttribute("date")]
        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Gets the download data provided in the response.
        /// </summary>
        [XmlElement("download")]
        public UpdateResponseDownloadData Download { get; set; }

        /// <summary>
        /// Gets the product data provided in the response.
        /// </summary>
        [XmlElement("product-key")]
        public UpdateResponseProductData Product { get; set; }

        /// <summary>
        /// Gets the product file data provided in the response.
        /// </summary>
        [XmlElement("product-file")]
        public UpdateResponseFileData File { get; set; }

        /// <summary>
        /// Returns update information in string format.
        /// </summary>
        /// <returns>Information in string format.</returns>
        public override string ToString()
        {
            // Builds a multi-line summary for logs; any of the three child elements may be absent
            // from the feed, so each is checked for null before use.
            var builder = new System.Text.StringBuilder();

            // A missing download element prints a placeholder instead of throwing, while an
            // element with no url is reported as none by its own ToString.
            builder.AppendLine("Download url: " + (Download == null ? "<not provided>" : Download.ToString()));
            builder.AppendLine();

            // Product and file sections are left out entirely when absent, so the output never
            // holds empty headings.
            if (Product != null)
            {
                builder.AppendLine("Product key details:");
                builder.AppendLine(Product.ToString());
            }

            if (File != null)
            {
                builder.AppendLine("Product file details:");
                builder.AppendLine(File.ToString());
            }

            return builder.ToString();
        }
    }
}
